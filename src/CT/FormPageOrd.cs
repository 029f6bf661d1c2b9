using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CT
{
	/// <summary>
	/// The address of one data spot: form, page and ordinal, written "f/p/ord" (as in
	/// "output:12/1/$skip" or the xdict key "target:12/1/a"). The form part may carry an event
	/// index, "12[2]", or mark a prototype (any form of the same type), "~12" or "12[#]".
	/// Ordinals starting with "$" are metadata ("$" alone is the page-wide wildcard), "r(n)" is a
	/// redirected global, "x..y..w..h.." a location, and "block(disp\name)ord" a control inside an
	/// input block.
	/// </summary>
	public class FormPageOrd
	{
		public int f;
		public int p;
		public string ord;

		/// <summary>
		/// Which event of the form: -1 (none given) is the newest, as _GetEvent reads it.
		/// </summary>
		public int index { get; private set; } = -1;
		public bool IsProto { get; private set; }

		/// <summary>
		/// Passed as the ordinal, asks the path to be read from the left: "12" is a form, "12/1" a
		/// form and page. Recognised by reference, so no ordinal text can be taken for it.
		/// </summary>
		public static readonly string FillFromLeft = new string('<', 1);
		public static readonly IEqualityComparer<FormPageOrd> ICompareIgnIndex = new FPOCompare(false);

		public FormPageOrd()
		{
		}

		/// <summary>
		/// Parts missing from path are taken from f, p and ord: "a" is ordinal a on page p of form
		/// f, "2/a" is page 2. A part that does not parse leaves the whole address empty (ord
		/// null).
		/// </summary>
		public FormPageOrd(string path, int f = 0, int p = 0, string ord = null)
		{
			bool fromleft = ReferenceEquals(ord, FillFromLeft);
			this.f = f;
			this.p = p;
			this.ord = fromleft ? null : ord;
			if (path == null) return;
			var parts = Split(path);
			int n = parts.Count;
			bool ok = true;
			if (fromleft || n == 3) ok = ParseForm(parts[0]);
			if (ok && n >= 2) ok = int.TryParse(fromleft || n == 3 ? parts[1] : parts[0], out this.p);
			if (ok && (n == 3 || !fromleft)) this.ord = parts[n - 1];
			if (!ok)
			{
				this.f = this.p = 0;
				this.ord = null;
				index = -1;
				IsProto = false;
			}
		}

		// splits at the slashes outside parentheses, into at most three parts
		static List<string> Split(string path)
		{
			var parts = new List<string>();
			int depth = 0, start = 0;
			for (int i = 0; i < path.Length && parts.Count < 2; i++)
			{
				if (path[i] == '(') depth++;
				else if (path[i] == ')' && depth > 0) depth--;
				else if (path[i] == '/' && depth == 0)
				{
					parts.Add(path.Substring(start, i - start).Trim());
					start = i + 1;
				}
			}
			parts.Add(path.Substring(start).Trim());
			return parts;
		}

		bool ParseForm(string s)
		{
			if (s.StartsWith("~"))
			{
				IsProto = true;
				s = s.Substring(1);
			}
			int b = s.IndexOf('[');
			if (b >= 0)
			{
				if (!s.EndsWith("]")) return false;
				var dex = s.Substring(b + 1, s.Length - b - 2);
				s = s.Substring(0, b);
				int i;
				if (dex == "#") IsProto = true;
				else if (int.TryParse(dex, out i)) index = i;
				else return false;
			}
			return int.TryParse(s, out f);
		}

		/// <summary>
		/// True unless form, page and ordinal are all given (input blocks use form -11).
		/// </summary>
		public bool Empty { get { return f == 0 || p <= 0 || string.IsNullOrEmpty(ord); } }
		public bool IsMetaData { get { return ord != null && ord.StartsWith("$"); } }
		public bool IsMetaDataWild { get { return ord == "$"; } }
		public bool Redirected { get { return ord != null && ord.StartsWith("r(") && ord.EndsWith(")"); } }
		public bool IsLocation { get { return ord != null && Regex.IsMatch(ord, @"^x-?[\d.]+y-?[\d.]+w[\d.]+h[\d.]+$"); } }

		public bool BlockBased { get { return BlockEnd > 0; } }
		// index of the ")" closing "block(", or -1
		int BlockEnd
		{
			get
			{
				if (ord == null || !ord.StartsWith("block(")) return -1;
				int depth = 0;
				for (int i = 5; i < ord.Length; i++)
				{
					if (ord[i] == '(') depth++;
					else if (ord[i] == ')' && --depth == 0) return i;
				}
				return -1;
			}
		}
		string BlockSpec { get { return BlockBased ? ord.Substring(6, BlockEnd - 6) : null; } }
		public string BlockName { get { var b = BlockSpec; return b == null ? null : b.Substring(b.LastIndexOf('\\') + 1); } }
		/// <summary>
		/// The data path before the block name, as in "block(disp\name)ord"; null when none.
		/// </summary>
		public string Displacement
		{
			get
			{
				var b = BlockSpec;
				if (b == null || b.LastIndexOf('\\') < 0) return null;
				return b.Substring(0, b.LastIndexOf('\\'));
			}
		}
		public string OrdInBlock { get { return BlockBased ? ord.Substring(BlockEnd + 1) : null; } }

		/// <summary>
		/// The same spot of the form, not of one event of it: index and prototype mark dropped.
		/// </summary>
		public FormPageOrd AsFormOnlyReference()
		{
			return new FormPageOrd { f = f, p = p, ord = ord };
		}

		/// <summary>
		/// A form (and page, ordinal) to go to, read from the left; null when no form is named.
		/// </summary>
		public static FormPageOrd NewToSet(string s)
		{
			var fpo = new FormPageOrd(s, 0, 0, FillFromLeft);
			return fpo.f > 0 ? fpo : null;
		}

		public bool SameAs(FormPageOrd o)
		{
			return o != null && f == o.f && p == o.p && ord == o.ord && index == o.index && IsProto == o.IsProto;
		}

		/// <summary>
		/// Ignores which event (index, prototype); the "$" wildcard matches any metadata ordinal.
		/// </summary>
		public bool SameAsIgnIndex(FormPageOrd o)
		{
			if (o == null || f != o.f || p != o.p) return false;
			return ord == o.ord || (IsMetaData && o.IsMetaData && (IsMetaDataWild || o.IsMetaDataWild));
		}

		public int hashcode()
		{
			return ((f * 397) ^ (p * 31) ^ (ord == null ? 0 : ord.GetHashCode())) + index + (IsProto ? 7 : 0);
		}

		public override bool Equals(object obj)
		{
			return SameAs(obj as FormPageOrd);
		}

		public override int GetHashCode()
		{
			return hashcode();
		}

		public override string ToString()
		{
			var s = (IsProto ? "~" : "") + f + (index >= 0 ? "[" + index + "]" : "");
			if (p > 0 || ord != null) s += "/" + p;
			if (ord != null) s += "/" + ord;
			return s;
		}
	}
}
