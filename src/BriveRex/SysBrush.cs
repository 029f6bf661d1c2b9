/*
 * Exposes WPF brush helpers: a cast from object and a dark-red brush.
 */
using System.Windows.Media;
using System.Windows;

namespace BriveRex
{
	public static class SysBrush
	{
		public static Brush ToBrush( object o )
		{ return o as Brush; }
		public static Brush DarkRed = Brushes.DarkRed;
	}
}
