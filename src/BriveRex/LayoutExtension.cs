/*
 * Forces an element through measure and arrange at its unconstrained desired size, placed at the
 * origin, then flushes pending layout.
 */
using System.Windows;
using System.Windows.Threading;

namespace BriveRex
{
    public static class LayoutExtension
    {
        public static void ForceLayout(this UIElement u)
        {
            Size have = new Size(double.PositiveInfinity, double.PositiveInfinity);
            u.Measure(have);
            u.Arrange(new Rect(new Point(0, 0), u.DesiredSize));
            u.UpdateLayout();
        }
    }
}
