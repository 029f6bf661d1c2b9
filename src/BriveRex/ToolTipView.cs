/*
 * Provides a popup editor for tooltip text, with one shared popup per window. GetView finds the
 * window that contains a given element, then reuses or creates a Popup for it and returns the
 * ToolTipView hosted in that popup. ShowMe fills in the fields and opens the popup. Saving passes
 * the topic and edited text to the static OnToolTipChange hook. Both buttons then close the popup
 * and return focus to the window stored in the popup's Tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace BriveRex
{
    /// <summary>
    /// Interaction logic for ToolTipView.xaml
    /// </summary>
    public partial class ToolTipView : UserControl
    {
        public ToolTipView()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The version shown by ShowMe is display-only; only the topic and the edited text
            // reach the hook.
            string Topic = TopicTextBlock.Text;
            string Data = TipTextBox.Text;
            OnToolTipChange(Topic, Data);
            this.ClosePopup();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            ClosePopup();
        }

        /// <summary>
        /// This static hook is shared by every view, so reassigning it changes what saving does
        /// everywhere. Until it is replaced, saving only shows a message.
        /// </summary>
        public static Action<string, string> OnToolTipChange = (topic, data) =>
        {
            Message.Show("No updater for tooltips has been defined");
        };

        private void ClosePopup()
        {
            // The parent is a Popup only when this view is that popup's Child, as GetView
            // arranges. Otherwise nothing is closed.
            Popup p = LogicalTreeHelper.GetParent(this) as Popup;
            if (p != null)
            {
                p.IsOpen = false;
                // GetView stores the window in Tag, so focus goes back to that window.
                UIElement doref = p.Tag as UIElement;
                if (doref != null)
                    doref.Focus();
            }
        }

        public void ShowMe(string topic, string version, string currenttip)
        {
            TopicTextBlock.Text = topic;
            TipTextBox.Text = currenttip;
            TipVersion.Text = version;
            Popup p = LogicalTreeHelper.GetParent(this) as Popup;
            if (p != null)
                p.IsOpen = true;
            TipTextBox.Focus();
        }

        /// <summary>
        /// Caches one popup per window. This code adds entries but does not remove them.
        /// </summary>
        internal static Dictionary<Window, Popup> ttviews = new Dictionary<Window, Popup>();

        public static ToolTipView GetView(System.Windows.DependencyObject refr)
        {
            if (refr == null)
                return null;
            Window w = refr.VisualAncestorsOrSelf().OfType<Window>().FirstOrDefault();

            if (w == null)
                return null;

            // When the cache has no popup for the window, the code first looks for one named
            // ToolTipEditor and then falls back to creating it.
            Popup pop = null;

            // get pres
            if (!ttviews.TryGetValue(w, out pop) || pop == null)
            {
                //find one
                pop = w.Descendants().OfType<Popup>().FirstOrDefault(p => p.Name == "ToolTipEditor");
                ttviews[w] = pop;
                if (pop == null)
                {
                    //make one.
                    var viewroot = w.Descendants().OfType<Panel>().FirstOrDefault();
                    if (viewroot == null)
                        return null;
                    // Giving the new popup the same name lets later lookups find it by name.
                    pop = new Popup() { Name = "ToolTipEditor" };
                    viewroot.Children.Add(pop);
                    ttviews[w] = pop;
                }
            }

            // Set it up nicely!
            pop.StaysOpen = true;
            // These settings are reapplied on every call, so the popup opens at the mouse pointer.
            pop.Width = 400;
            pop.Height = 320;
            pop.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            pop.Tag = w;

            // Reusing the existing view keeps the same control instance. Any other child is
            // replaced by a new view.
            if (pop.Child != null && pop.Child is ToolTipView)
            {
                return pop.Child as ToolTipView;
            }
            else
            {
                var tp = new ToolTipView();
                pop.Child = tp;
                return tp;
            }

        }

    }
}
