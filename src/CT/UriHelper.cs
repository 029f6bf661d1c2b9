using System;

namespace CT
{
	/// <summary>Scheme checks of addresses that may be web addresses or local file paths.</summary>
	public static class UriHelper
	{
		/// <summary>The scheme of an absolute address, null for a relative one.</summary>
		public static string SafeScheme(Uri u)
		{
			if (u == null || !u.IsAbsoluteUri) return null;
			return u.Scheme;
		}

		public static bool IsHttpUri(Uri u)
		{
			var s = SafeScheme(u);
			return s == Uri.UriSchemeHttp || s == Uri.UriSchemeHttps;
		}

		public static bool IsHttpUri(string s)
		{
			Uri u;
			return !string.IsNullOrEmpty(s) && Uri.TryCreate(s, UriKind.Absolute, out u) && IsHttpUri(u);
		}
	}
}
