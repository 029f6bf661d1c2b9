/*
 * Marks a TextBox that has an opinion with a small purple dot; anything other than a TextBox gets
 * no drawing.
 */
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace BriveRex
{
    /// <summary>
    /// Draw the fact that a box has an opinion.
    /// </summary>
    public class OpinionAdorner : Adorner
    {
        public OpinionAdorner(System.Windows.UIElement ui)
            : base(ui)
        {

        }

        protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
        {
            TextBox tb = AdornedElement as TextBox;
            if (tb == null) return;
            // A radius-4 dot is centred on the box's top-right corner, so part of it falls outside
            // the box.
            drawingContext.DrawEllipse(System.Windows.Media.Brushes.Purple, new System.Windows.Media.Pen(), new System.Windows.Point(tb.ActualWidth, 0), 4, 4);
        }
    }
}
