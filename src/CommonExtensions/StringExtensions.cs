/*
 * String helpers written as extension methods. They cover URL form encoding and decoding, a
 * percent-letter escaping scheme whose encoder and decoder invert each other, XML attribute
 * escaping, a JWT shape check, tidying of number text and joining of paths. One BuiltIn overload
 * exposes UrlDecode to script callers that pass loose object arguments.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;

using DoScript;

namespace CommonExtensions
{
	[Extension]
	public static class StringExtensions
	{
		/// <summary>
		/// Strips a leading byte order mark that was decoded as three Latin-1 characters instead of
		/// as one UTF-8 character.
		/// </summary>
		/// <summary>TestSupport.TestAlternate in extension form (006 ListDef calls it so).</summary>
		public static string TestAlternate(this string path) { return CT.TestSupport.TestAlternate(path); }
		public static string TestAlternateUrl(this string path) { return CT.TestSupport.TestAlternateUrl(path); }

		/// <summary>
		/// Drops exactly three characters, and only when the string begins with that exact prefix.
		/// </summary>
		public static string RemoveUTF8(this string inpu)
		{
			if (inpu.StartsWith("ï»¿")) return inpu.Substring(3);
			return inpu;
		}

		public static string XmlEscape(this string v)
		{
			if (v == null) return null;
			// Escapes through XAttribute serialization, which gives a="...". Raw double quotes
			// inside the value become &quot;, so the second piece of the split is the whole
			// escaped value: for example a<b&c gives a&lt;b&amp;c.
			XAttribute x = new XAttribute(XName.Get("a"), v);
			string[] parts = x.ToString().Split('"');
			return parts[1];
		}

		/// <summary>
		/// Characters UrlEncode leaves as they are, besides letters and digits.
		/// </summary>
		public static readonly char[] Safepunc = {
			'-',
			'_',
			'.',
			'!',
			'*',
			'\'',
			'(',
			')'
		};

		public static string UrlEncode(this string inpu)
		{
			if (string.IsNullOrEmpty(inpu)) return string.Empty;
			StringBuilder sb = new StringBuilder(inpu.Length);
			var inp = inpu;
			foreach (var c in inp)
			{
				// char.IsLetterOrDigit also accepts non-ASCII letters, so é passes through
				// unescaped.
				if (char.IsLetterOrDigit(c))
				{
					sb.Append(c);
					continue;
				}
				if (Safepunc.Contains(c))
				{
					sb.Append(c);
					continue;
				}
				if (c == ' ')
				{
					sb.Append('+');
					continue;
				}
				// Otherwise, escape it
				foreach (byte b in Encoding.UTF8.GetBytes(c.ToString()))
				{
					sb.Append('%');
					sb.Append(b.ToString("X2"));
				}
			}
			return sb.ToString();
		}

		public static string UrlDecode(this string inpu)
		{
			if (inpu == null) return null;
			// Plus signs become spaces before percent-decoding, so a+b%2Fc gives "a b/c".
			return Uri.UnescapeDataString(inpu.Replace('+', ' '));
		}
		public static bool LooksLikeJwt(this string a)
		{
			if (string.IsNullOrEmpty(a)) return false;
			// Accepts only letters, digits, underscore, hyphen and dot, then needs exactly three
			// non-empty dot-separated parts: x.y.z passes, x..z does not.
			if (a.All(c => char.IsLetterOrDigit(c) || "_-.".Contains(c)))
			{
				var parts = a.Split('.');
				if (parts.Length == 3 && !parts.Any(par => par.Length < 1)) return true;
			}
			return false;
		}

		/// <summary>
		/// Script entry point. obj is ignored, and the first argument is turned into a string and
		/// decoded; no arguments or a null first one give null.
		/// </summary>
		[BuiltIn]
		public static object UrlDecode(object obj, params object[] args)
		{
			if (!args.Any()) return null;
			var item = args[0];
			if (item == null) return null;
			var s = item.ToString();
			return s.UrlDecode();
		}

		/// <summary>
		/// Reverses SlashEncode with a two-state scan. State 0 copies characters until a '%' is
		/// seen. State 1 maps the next character s, a, _ or c to /, apostrophe, space or colon, and
		/// copies any other character as it is, so "%%" gives "%". A trailing lone '%' is dropped.
		/// For example a%sb%_c gives "a/b c".
		/// </summary>
		public static string SlashDecode(this string eval)
		{
			if (string.IsNullOrWhiteSpace(eval) || !eval.Contains('%')) return eval;
			StringBuilder sb = new StringBuilder();
			int state = 0;
			foreach (var c in eval)
			{
				switch (state)
				{
					case 0:
						if (c == '%')
						{
							state = 1;
							continue;
						}
						sb.Append(c); continue;
					case 1: break;      // fall through
					default: continue;
				}
				if (c == 's')
				{
					state = 0;
					sb.Append('/');
					continue;
				}
				if (c == 'a')
				{
					state = 0;
					sb.Append('\'');
					continue;
				}
				if (c == '_')
				{
					state = 0;
					sb.Append(' ');
					continue;
				}
				if (c == 'c')
				{
					state = 0;
					sb.Append(':');
					continue;
				}
				state = 0;
				sb.Append(c); continue;         // pretty much an error condition...
			}
			return sb.ToString();
		}
		public static string SlashEncode(this string s)
		{
			if (s == null) return s;
			// Strings with none of the five special characters come back unchanged, with no new
			// allocation.
			if (s.IndexOfAny(new[] { '%', '/', '\'', ' ', ':' }) < 0) return s;
			StringBuilder sb = new StringBuilder();
			foreach (var c in s)
			{
				// '%' itself is doubled so that decoding stays unambiguous: "a b/c" becomes
				// a%_b%sc.
				if (c == '/') sb.Append("%s");
				else if (c == '%') sb.Append("%%");
				else if (c == '\'') sb.Append("%a");
				else if (c == ' ') sb.Append("%_");
				else if (c == ':') sb.Append("%c");
				else sb.Append(c);
			}
			return sb.ToString();
		}

		public static string SimpleNumber(this string s)
		{
			// Anything that is only minus signs, dots and zeros, such as -0.00, becomes "0".
			if (s == null || s.TrimEnd('-', '.', '0').Length==0) return "0";
			var splits = s.Split('.');
			var before = splits[0];
			if(before.Length > 0)
			{
				var negative = before[0] == '-';
				// Leading zeros go from the integer part and the minus sign is restored, and
				// trailing zeros go from the fraction: -007.500 becomes -7.5.
				before = before.TrimStart('-', '0');
				if (negative) before = "-" + before;
			}
			if(splits.Length > 1)
			{
				var after = splits[1];
				after = after.TrimEnd('0');
				if (after.Length > 0) before += "." + after;
			}
			return before;
		}
		public static string JoinPath(this string a, string b)
		{
			if (string.IsNullOrEmpty(a)) return b;
			if (string.IsNullOrEmpty(b)) return a;
			// An indexer-style segment joins with no slash: JoinPath("a","[2]") gives a[2], while
			// JoinPath("a","b") gives a/b.
			if (b.StartsWith("[")) return a + b;
			return a + "/" + b;
		}
	}
}
