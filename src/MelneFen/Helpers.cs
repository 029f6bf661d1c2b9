/*
 * Builds the temp images folder path with backslashes, optionally adding a per-Guid subfolder
 * written as hex digits.
 */
using System;
using System.IO;

namespace MelneFen
{
    public static class Helpers
    {
		public static string imagedir(Guid? g)
		{
			string t = Path.GetTempPath();
			t = t.Replace("/", "\\");
			t = t.TrimEnd('\\') + "\\images";
			if (!g.HasValue || !g.HasValue) return t;

			return t + "\\" + g.Value.ToString("N");
		}
	}
}
