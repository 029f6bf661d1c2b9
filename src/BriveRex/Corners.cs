using System.Windows;

namespace BriveRex
{
	/// <summary>
	/// A box stored as its corners "x1,y1,x2,y2" (a signature's ink or date box) as a Thickness
	/// whose Left/Top is the first corner and Right/Bottom the second; null without four numbers.
	/// </summary>
	public static class Corners<T> where T : struct
	{
		public static T? From(double[] c)
		{
			if (c == null || c.Length < 4) return null;
			return (T)(object)new Thickness(c[0], c[1], c[2], c[3]);
		}
	}
}
