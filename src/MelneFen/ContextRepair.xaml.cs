/*
 * Shows a dictionary that maps data providers to problem values in a floating panel and lets the
 * user ask for a repair. ShowProblems sets the dictionary as the control's DataContext, and
 * dcchanged reads it to fill the list and gate the repair button. A click raises AskRepair, whose
 * handler runs the caller's callback and then calls ShowFloater with null in place of the control.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;

using CT;

using CTData;
using BriveRex;

namespace MelneFen
{
    /// <summary>
    /// Interaction logic for ContextRepair.xaml
    /// </summary>
    public partial class ContextRepair : UserControl
    {
        public ContextRepair()
        {
            InitializeComponent();
        }

        public event Action AskRepair = null;

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            if (AskRepair != null)
                AskRepair();
        }

        private void dcchanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Disabled first, so a DataContext that is not such a dictionary leaves the button
            // off.
            repairbutton.IsEnabled = false;
            var probs = this.DataContext as Dictionary<CTDataProviderBase, object>;
            if (probs == null)
                return;
            this.listView1.ItemsSource = probs;
            // Enabled only when some value is itself a provider: values {string, provider} enable
            // it, while all strings keep it disabled.
            this.repairbutton.IsEnabled = probs.Values.OfType<CTDataProviderBase>().Any();
        }

        public static void ShowProblems(Dictionary<CTDataProviderBase, object> d, Action onrepair)
        {
            var cr = new ContextRepair();
            cr.DataContext = d;

            cr.AskRepair += () =>
                {
                    // The callback runs before ShowFloater is called with null.
                    onrepair();
                    ErrorManager.ShowFloater(null, null, null, null);
                };
            ErrorManager.ShowFloater(cr, null, null, null);
        }
    }
}
