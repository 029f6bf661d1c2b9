using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DralaLio
{
	/// <summary>
	/// Renders a page visual (sized in 96-per-inch units) to PNG bytes at the given dots per inch.
	/// </summary>
	public static class VisualToPng
	{
		public static byte[] ToPng(Visual v, int dpi, int width, int height)
		{
			var bmp = new RenderTargetBitmap((int)System.Math.Ceiling(width * dpi / 96.0), (int)System.Math.Ceiling(height * dpi / 96.0), dpi, dpi, PixelFormats.Pbgra32);
			// A white sheet under the page, as paper; the visual alone is transparent where it draws nothing.
			var sheet = new DrawingVisual();
			using (var dc = sheet.RenderOpen())
				dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
			bmp.Render(sheet);
			bmp.Render(v);
			var enc = new PngBitmapEncoder();
			enc.Frames.Add(BitmapFrame.Create(bmp));
			using (var ms = new MemoryStream())
			{
				enc.Save(ms);
				return ms.ToArray();
			}
		}
	}
}
