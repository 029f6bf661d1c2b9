/*
 * Content-based equality for logging and change detection. GenerallyEqual tries plain Equals
 * first, then a chain of type-specific rules (xml text, nullable wrappers, role and ISameValue
 * hooks, dictionaries, lists, hash sets), recursing into elements. SelfSame exposes it as a
 * comparer, which ListComparer uses once plain sequence equality fails, and GeneralDescribe
 * renders values recursively for log text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace CT
{
	/// <summary>
	/// Readable description of a value, for logs.
	/// </summary>
	public class GeneralDescribe
	{
		public static string Describe(object t)
		{
			if (t == null)
				return "(null)";
			var en = t as IEnumerable;
			// Strings are excluded because they enumerate as chars and should print as text.
			if (en != null && !(t is string))
			{
				var items = en.OfType<object>().ToList();
				string s = t.ToString() + " (count of " + items.Count + ")";
				// Over 20 items only the count is shown; three items give e.g. "X (count of
				// 3)(a),(b),(c)".
				if (items.Count <= 20)
				{
					foreach (var i in items)
						s = s + "(" + Describe(i) + "),";
					s = s.TrimEnd(',');
				}
				return s;
			}
			string str = t.ToString() ?? string.Empty;
			// Text longer than 500 characters keeps the first 500 and gains "...".
			if (str.Length > 500)
				return str.Substring(0, 500) + "...";
			return str;
		}
	}

	/// <summary>
	/// Compares values by content where plain equality is not enough
	/// (xml, dictionaries, lists, sets).
	/// </summary>
	public partial class GeneralCompare : IEqualityComparer<object>
	{
		public static bool GenerallyEqual(object a, object b)
		{
			if (a == null)
				return b == null;
			if (b == null)
				return false;
			if (a.Equals(b))
				return true;
			if (a is XElement)
				return a.ToString() == b.ToString();
			if (a is DateTime?)
				return CompareNullable<DateTime>(a, b);
			if (a is bool?)
				return CompareNullable<bool>(a, b);
			var rc = a as RoleCh;
			if (rc != null)
				return RoleCh.SameFinalRole.Equals(rc, b as RoleCh);
			var sv = a as Enhanced.ISameValue;
			if (sv != null)
				return sv.SameValue(b as Enhanced.ISameValue);
			if (a is IToStringEqual)
				return a.ToString() == b.ToString();

			var adic = a as IDictionary;
			if (adic != null)
			{
				var bdic = b as IDictionary;
				// A key-count or key-set mismatch does not return false here; control falls
				// through to the list and hash-set checks, which end in false unless one matches.
				if (bdic != null && bdic.Keys.Count == adic.Keys.Count)
				{
					var keys = new HashSet<object>(adic.Keys.OfType<object>());
					if (keys.SetEquals(bdic.Keys.OfType<object>())
						&& keys.Select(ky => GenerallyEqual(adic[ky], bdic[ky])).All(c => c))
						return true;
				}
			}

			if (a is HashSet<int>)
			{
				var y = b as HashSet<int>;
				if (y == null)
					return false;
				return y.SetEquals(a as HashSet<int>);
			}

			var al = a as IList;
			if (al != null)
			{
				var bl = b as IList;
				if (bl != null && bl.Count == al.Count
					&& al.Cast<object>().Select((ob, idex) => GenerallyEqual(ob, bl[idex])).All(t => t))
					return true;
			}

			var ty = a.GetType();
			// Hash sets of any element type compare as object sets using the elements' own Equals,
			// not GenerallyEqual.
			if (ty.IsGenericType && ty.GetGenericTypeDefinition().Name == "HashSet`1")
			{
				var set = new HashSet<object>((a as IEnumerable).OfType<object>());
				return set.SetEquals((b as IEnumerable).OfType<object>());
			}
			return false;
		}

		bool IEqualityComparer<object>.Equals(object x, object y)
		{
			return GenerallyEqual(x, y);
		}

		int IEqualityComparer<object>.GetHashCode(object obj)
		{
			if (obj == null)
				return 0;
			return obj.GetHashCode();
		}

		public static GeneralCompare SelfSame = new GeneralCompare();
	}

	public class ListComparer<T>
	{
		public static bool Same(IEnumerable<T> a, IEnumerable<T> b, out string detail)
		{
			detail = null;
			// Reference-equal inputs, including two nulls, succeed; a single null then counts as
			// empty, so null matches an empty sequence.
			if (a == b)
				return true;
			if (a == null)
				a = new T[0];
			if (b == null)
				b = new T[0];
			int ca = a.Count();
			int cb = b.Count();
			if (ca != cb)
			{
				detail = "(size " + ca + " vs. " + cb + ")";
				return false;
			}
			if (a.SequenceEqual(b))
				return true;
			// Runs only after default item equality fails, retrying each pair through
			// GenerallyEqual.
			if (a.OfType<object>().SequenceEqual(b.OfType<object>(), GeneralCompare.SelfSame))
				return true;
			detail = "(same size but at least one item differs)";
			return false;
		}
	}
}
