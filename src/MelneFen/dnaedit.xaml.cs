/*
 * Code-behind for a user control whose button handlers act on the DnaEditContext in its
 * DataContext and do nothing when that context is missing. Recompute, save and clear are forwarded
 * to the context directly. The two run handlers share TestDna: it parses the context's serialized
 * spec as a "dna" XML element, renders it as a tree or flat view, and passes the rendered element
 * back through Test, or reports a message through TestError.
 */
using System;
using System.Xml.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using LoanProspector;

namespace MelneFen
{
    /// <summary>
    /// Interaction logic for dnaedit.xaml
    /// </summary>
    public partial class dnaedit : UserControl
    {
        public dnaedit()
        {
            InitializeComponent();
        }
        void recompute(object sender, RoutedEventArgs e)
        {
            var dne = DataContext as DnaEditContext;
            if (dne == null) return;
            dne.Recompute(false);
        }
        void recompute2(object sender, RoutedEventArgs e)
        {
            var dne = DataContext as DnaEditContext;
            if (dne == null) return;
            dne.Recompute(true);
        }
        void savedna(object sender, RoutedEventArgs e)
        {
            var dne = DataContext as DnaEditContext;
            if (dne == null) return;
            dne.SaveDna();
        }
        void cleardna(object sender, RoutedEventArgs e)
        {
            var dne = DataContext as DnaEditContext;
            if (dne == null) return;
            dne.ClearDna();
        }
        async void runshold(object sender, RoutedEventArgs e)
        {
            var dnae = DataContext as DnaEditContext;
            if (dnae == null) return;
            // Passing false selects the flat AsXAML rendering in TestDna, while runshown passes
            // true for the tree rendering.
            await TestDna(dnae,  false);
        }
        async void runshown(object sender, RoutedEventArgs e)
        {
            var dnae = DataContext as DnaEditContext;
            if (dnae == null) return;
            await TestDna(dnae,  true);
        }
        async Task TestDna(DnaEditContext dnae,bool treestyle=true)
        {
            // Without sps there is no rendering context, so the method returns silently without
            // calling TestError.
            if (dnae.sps == null) return;
            var s = dnae.Serialization;
            if (string.IsNullOrEmpty(s))
            {
                dnae.TestError("dna spec is blank");
                return;
            }
            XElement asdna = null;
            try
            {
                asdna = XElement.Parse(s);
                // A spec that parses but has another root, such as "<x/>", is rejected with the
                // same message as malformed XML.
                if (asdna.Name.LocalName != "dna") asdna = null;
            }
            catch
            {
                asdna = null;
            }
            if (asdna == null) 
            { 
                dnae.TestError("spec is not a valid xml 'dna' element"); 
                return; 
            }
            var idscontext = dnae.sps.Context;
            FrameworkElement add;
            if (treestyle)
            {
                add = await TorraVio.Render.AsXAMLTree(asdna, idscontext.IsMainFolder,true,true);
            }
            else
            {
                add = await TorraVio.Render.AsXAML(asdna, idscontext.IsMainFolder, true);
            }

            if(add==null)
            {
                dnae.TestError("Unable to render dna.");return;
            }
            // The rendered element gets the doc spot, an indent of one line height and the sps
            // context before Test receives it.
            add.SetValue(BriveRex.Input.CurrentDocSpotProperty, dnae.sps);
            add.Margin = new Thickness(BriveRex.Standard.LineHeight, 0, 0, 0);
            add.DataContext = idscontext;
            dnae.Test(add);
        }
    }
}
