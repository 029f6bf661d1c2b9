/*
 * Republishes four System.Drawing FontStyle values as static fields under BriveRex.SysFonts.
 */
using System.Drawing;

namespace BriveRex
{
	public static class SysFonts
	{
		// Text styles like italic and underline
		public static FontStyle Italic = FontStyle.Italic;
public static FontStyle Regular = FontStyle.Regular;
public static FontStyle Underline = FontStyle.Underline;
		public static FontStyle Bold = FontStyle.Bold;
	}
}
