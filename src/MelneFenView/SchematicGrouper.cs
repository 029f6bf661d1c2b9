/*
 * SmartHeaderMaker turns a group's Guid name into header text, and SchematicGrouper is the group
 * header that shows that text beside a hamburger menu. The grouper's text binds to the group's
 * Name through the shared converter. Its one menu item looks up the group's scheme in the target's
 * smart data and opens a modal window for managing it. The session and data provider the menu
 * needs come from the enclosing Setup on first load.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CT;
using BriveRex;
using MelneFen;
using TorraVio;

namespace MelneFenView
{
    /// <summary>
    /// A null or non-Guid value gives null and Guid.Empty gives a fixed label. Any other Guid's
    /// header comes from evaluating the scheme's "header" element as a script, found through the
    /// in-process repository's smart data.
    /// </summary>
    [ValueConversion(typeof(Guid?), typeof(string))]
    public class SmartHeaderMaker : IValueConverter
    {
        public static SmartHeaderMaker Common = new SmartHeaderMaker();
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var gvalue = value as Guid?;
            if (!gvalue.HasValue) return null;
            var gv = gvalue.Value;
            if (gv == Guid.Empty) return "EMPTY GROUP";
            
            var smartie = smartdata.FindSmart(null, Repository.InProcess);
            // Whenever a header cannot be resolved, the Guid's text is returned in its place.
            if (smartie == null) return gv.ToString();

            var scheme = smartie.FindScheme(gv);
            if (scheme == null) return gv.ToString();

            var scriptleft = scheme.Element("header")?.Value;
            if (string.IsNullOrEmpty(scriptleft)) return gv.ToString();

            var envi = new DoScript.Environment();
            var result = envi.EvaluateScript(scriptleft, 'i') as string;
            if (string.IsNullOrWhiteSpace(result)) return gv.ToString();
            return result;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Conversion is one-way only, so any binding using this converter must not write back.
            throw new NotSupportedException();
        }
    }
    
    public class SchematicGrouper : StackPanel
    {
        Repository MySession = null;
        CTDataProviderBase MyDB = null;
        TextBlock tex = new TextBlock { FontWeight = FontWeights.Bold, FontSize = 15 };
        public SchematicGrouper()
        {
            Orientation = Orientation.Horizontal;
            Children.Add(tex);
            var menu = new Menu() { IsTabStop = false, Focusable = false };

            var hamburger = new MenuItem { Header = BriveRex.Standard.HamburgerMenu };

            var configureschematic = new MenuItem { Header = "View/Edit Details" };
            configureschematic.Click += Configure_Schematic;
            hamburger.Items.Add(configureschematic);
            menu.Items.Add(hamburger);
            Children.Add(menu);
            Loaded += SchematicGrouper_Loaded;
        }
        private void SchematicGrouper_Loaded(object sender, RoutedEventArgs e)
        {
            // The binding is set and the Setup's session and data provider are captured once. With
            // no Setup ancestor both stay null and the menu item does nothing.
            Loaded -= SchematicGrouper_Loaded;
            tex.SetBinding(TextBlock.TextProperty,
                new Binding("Name") { Converter = SmartHeaderMaker.Common });
            var MySetup = this.Ancestors().OfType<Setup>().FirstOrDefault();
            MySession = MySetup?.Session;
            MyDB = MySetup?.DataContext as CTDataProviderBase;
        }

        private async void Configure_Schematic(object sender, RoutedEventArgs e)
        {
            var CVG = this.DataContext as System.Windows.Data.CollectionViewGroup;
            if (CVG == null) return;
            var asguid = CVG.Name as Guid?;
            if (!asguid.HasValue) return;

            if (MySession == null) return;
            // Unlike the header converter, this looks up smart data through the session's
            // TargetInfo repository, and it also requires that repository's dna.
            var tinf = MySession.Get<Repository>("TargetInfo");
            if (tinf == null) return;

            var dd = tinf.Get<dna>("dna");
            if (dd == null) return;

            // Waits up to two seconds for the smart data with AllowDefault off; a null result ends
            // the handler without a window.
            var wspinner = new SyncEval<smartdata>(h => smartdata.FindSmart(h, tinf)) { AllowDefault = false };
            var smartie = await wspinner.Get(TimeSpan.FromSeconds(2));
            if (smartie == null) return;

            var xscheme = smartie.FindScheme(asguid.Value);
            if (xscheme == null) return;
            var dxx = xscheme.Element("dna");
            if (dxx == null) return;

            var fwork = Render.SmartDataManagerFrom(dd, asguid.Value, dxx, MyDB);

            // The window is modal and centered on the main window stored in the in-process
            // repository. ShowDialog blocks until it closes, and only then does the using block
            // dispose the wrapper.
            var win = new Window
            {
                Owner = Repository.InProcess.Get<Window>("MainWindow"),
                Height = 500,
                Width = 350,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false,
                Title = "Manage Smart Data"
            };
            var scr = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            scr.Content = fwork;
            using (var dbbc = new DockBackButtonAndContent(scr))
            {
                win.Content = dbbc;
                win.ShowDialog();
            }
        }
    }
}
