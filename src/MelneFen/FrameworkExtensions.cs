/*
 * Scrolls an element into view with a margin. It maps the element's bounds into its parent's
 * coordinates and grows that rectangle by the given size on each side, so a 100x20 box inflated by
 * (10,5) becomes 120x30. It then asks the parent to bring that area into view, falling back to
 * plain BringIntoView when there is no usable parent.
 */
using System.Windows;

namespace MelneFen
{
    public static class FrameworkExtensions
    {
        public static void BringIntoView(this FrameworkElement f, Size sz)
        {
            if (f == null) return; 
            var fm = f as UIElement;
            if (fm == null)
            {
                f.BringIntoView(); 
                return; ;
            }

            var par = f.Parent as UIElement;
            if (par == null)
            {
                f.BringIntoView();
                return;
            }

            var rp = f.Parent as FrameworkElement; 
            if (rp == null)
            {
                f.BringIntoView();
                return;
            }

            var tr1 = fm.TranslatePoint(new Point(0,0), par);
            var tr2 = fm.TranslatePoint(new Point(f.ActualWidth, f.ActualHeight), par);

            var rc = new Rect(tr1, tr2);

            rc.Inflate(sz);

            rp.BringIntoView(rc); 
        }
    }
}
