using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace BriveRex
{
	using Math = System.Math;

	/// <summary>
	/// A watermark: its Text drawn once, pale, from the lower left to the upper right corner of the
	/// element, scaled to fill most of the diagonal. IsReady (and TextReady) once the text has been
	/// drawn at the element's size.
	/// </summary>
	public class DiagonalText : FrameworkElement
	{
		public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(DiagonalText),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, (d, e) => ((DiagonalText)d).drawn = false));

		public string Text
		{
			get { return (string)GetValue(TextProperty); }
			set { SetValue(TextProperty, value); }
		}

		public event EventHandler TextReady;

		bool drawn = false;

		public bool IsReady { get { return drawn || string.IsNullOrEmpty(Text); } }

		protected override void OnRender(DrawingContext dc)
		{
			string t = Text;
			double w = ActualWidth, h = ActualHeight;
			if (!string.IsNullOrEmpty(t) && w > 0 && h > 0)
			{
				var ft = new FormattedText(t, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Arial"), 96,
					new SolidColorBrush(Color.FromArgb(0x50, 0x80, 0x80, 0x80)), VisualTreeHelper.GetDpi(this).PixelsPerDip);
				double scale = Math.Sqrt(w * w + h * h) * 0.8 / Math.Max(1, ft.WidthIncludingTrailingWhitespace);
				dc.PushTransform(new TranslateTransform(w / 2, h / 2));
				dc.PushTransform(new RotateTransform(-Math.Atan2(h, w) * 180 / Math.PI));
				dc.PushTransform(new ScaleTransform(scale, scale));
				dc.DrawText(ft, new Point(-ft.WidthIncludingTrailingWhitespace / 2, -ft.Height / 2));
				dc.Pop(); dc.Pop(); dc.Pop();
			}
			drawn = true;
			TextReady?.Invoke(this, EventArgs.Empty);
		}
	}
}
