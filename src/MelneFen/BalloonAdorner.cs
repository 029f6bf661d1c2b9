/*
 * Draws a speech balloon beside the adorned element on each render pass. It draws one large
 * ellipse just past the element's right edge, puts the stored text inside it, and adds two smaller
 * circles stepping down and to the left as the balloon's tail.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace MelneFen
{
    public class BalloonAdorner : Adorner
    {
        private const int bigbubbler = 50;
        private const int drop = 50;

        private string willsay = null;

        public BalloonAdorner(UIElement i, string say)
            : base(i)
        {
            willsay = say;
        }
        
        protected override void OnRender(DrawingContext drawingContext)
        {
            FrameworkElement e = AdornedElement as FrameworkElement;
            // Without a FrameworkElement there is no ActualWidth to place the balloon from, so
            // nothing is drawn.
            if (e == null) return;

            // The balloon centre sits 50 units past the right edge. For example, a 200-wide
            // element puts the centre at x=250, the tail circles at x=230 and x=210, and the text
            // start at x=230.
            double b = e.ActualWidth + 50;

            Pen p = new Pen(Brushes.Black, 1);

            drawingContext.DrawEllipse(Brushes.Cornsilk, p, new Point(b, 75), 50, 25);
            drawingContext.DrawEllipse(Brushes.Cornsilk, p, new Point(b - 20, 120), 15, 15);
            drawingContext.DrawEllipse(Brushes.Cornsilk, p, new Point(b - 40, 145), 7, 7);

            FormattedText s = new FormattedText(willsay, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Arial"), 12, Brushes.Black);
            drawingContext.DrawText(s, new Point(e.ActualWidth + 30, 70));
        }
    }
}
