/*
 * Draws hint text over a TextBox to explain the override convention. Empty text means normal
 * output, and shows two green lines on how to overwrite it. Text made only of whitespace means
 * overwritten blank, and shows two brown lines on how to stop. Any other text shows no hint.
 */
using System;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows;
using CT;

namespace BriveRex
{
    /// <summary>
    /// Special hints for inputter box to override the output.
    /// </summary>
    public class OverrideAdorner : Adorner
    {
        public OverrideAdorner(System.Windows.UIElement ui)
            : base(ui)
        {
            // Redrawing is driven by the box's TextChanged event, so the hint follows each edit; a
            // non-TextBox gets no subscription.
            TextBox tb = ui as TextBox;
            if (tb != null)
                tb.TextChanged += v_TextChanged;
            // Hit-testing is off so clicks pass through the hint to the TextBox underneath.
            IsHitTestVisible = false;
        }

        void v_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            InvalidateVisual();
        }


        /// <summary>
        /// The four texts are static and built once with the current culture, at 9 units in Arial.
        /// </summary>
        static FormattedText ft = new FormattedText("Normal output. To overwrite,",
            System.Globalization.CultureInfo.CurrentCulture,
            System.Windows.FlowDirection.LeftToRight, new Typeface("Arial"), 9, System.Windows.Media.Brushes.DarkGreen);
        static FormattedText ft2 = new FormattedText("enter SPACE or other data",
            System.Globalization.CultureInfo.CurrentCulture,
            System.Windows.FlowDirection.LeftToRight, new Typeface("Arial"), 9, System.Windows.Media.Brushes.DarkGreen);

        static FormattedText ft3 = new FormattedText("Overwritten BLANK",
            System.Globalization.CultureInfo.CurrentCulture,
            System.Windows.FlowDirection.LeftToRight, new Typeface("Arial"), 9, System.Windows.Media.Brushes.Brown);
        static FormattedText ft4 = new FormattedText("Remove all space to stop override.",
           System.Globalization.CultureInfo.CurrentCulture,
           System.Windows.FlowDirection.LeftToRight, new Typeface("Arial"), 9, System.Windows.Media.Brushes.Brown);

        protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
        {
            TextBox tb = AdornedElement as TextBox;
            if (tb == null) return;
            // Null or empty text selects the "normal output" hint pair, drawn at y 2 and y 12.
            if (String.IsNullOrEmpty(tb.Text))
            {
                drawingContext.DrawText(ft, new Point(2, 2));
                drawingContext.DrawText(ft2, new Point(2, 12));

                return;
            }
            // Text such as "   " trims to nothing and selects the brown pair. Text such as "abc"
            // falls through, and no hint is drawn.
            if (tb.Text.Trim().Length == 0)
            {
                drawingContext.DrawText(ft3, new Point(2, 2));
                drawingContext.DrawText(ft4, new Point(2, 12));
                return;
            }
        }

    }
}
