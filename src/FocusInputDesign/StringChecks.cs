using System;

namespace FocusInputDesign
{
	/// <summary>
	/// string.IsNullOrWhiteSpace in the extension form the outline designer calls it in
	/// (Node, patheditor): a null string is simply empty.
	/// </summary>
	public static class StringChecks
	{
		public static bool IsNullOrWhiteSpace(this string s) { return string.IsNullOrWhiteSpace(s); }
	}
}
