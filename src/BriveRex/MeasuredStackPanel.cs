/*
 * A StackPanel that can report whether any of its content would actually show, by walking nested
 * panels recursively.
 */
namespace BriveRex
{
    using System.Windows;
    using System.Windows.Controls;

    public class MeasuredStackPanel : StackPanel
    {

        public MeasuredStackPanel()
        {
        }

        /// <summary>
        /// A non-panel element shows unless it is a FrameworkElement with an explicit Height or
        /// Width of zero. A panel shows only if some child shows, and children always get the
        /// visibility test, while the top element gets it only when asked. Example: a panel holding
        /// one collapsed button and one empty panel returns false.
        /// </summary>
        public static bool WillShow(object o, bool testvisibility)
        {
            UIElement ui = o as UIElement;
            if (ui == null) return false;
            if (testvisibility)
            { if (ui.Visibility != Visibility.Visible) return false; }
            Panel p = ui as Panel;
            if (p == null)
            {
                FrameworkElement fe = ui as FrameworkElement;
                if (fe != null)
                {
                    if (fe.Height == 0) return false;
                    if (fe.Width == 0) return false;
                } 
                return true;
            }
            foreach (var x in p.Children)
            {
                if (WillShow(x, true)) return true;
            }
            return false;
        }



        protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
        {
            base.OnVisualChildrenChanged(visualAdded, visualRemoved);
        }

        public bool HasVisibleContent => WillShow(this, false);
    }
}
