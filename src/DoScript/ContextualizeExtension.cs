using System;

namespace DoScript
{
	/// <summary>
	/// Walker.Contextualize called on the script text itself: the script bound to its form, page and
	/// ordinal.
	/// </summary>
	public static class ContextualizeExtension
	{
		public static string Contextualize(this string script, int form, int pg, string ordinal, Func<string, string> lookup = null)
		{
			return Walker.Contextualize(script, form, pg, ordinal, lookup);
		}
	}
}
