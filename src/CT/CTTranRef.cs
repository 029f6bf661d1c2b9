/*
 * Parses a dotted reference string such as "187.CT" into a numeric Identifier and a text
 * Extension, and keeps the raw text for display and for implicit conversion to string. Is matches
 * it against an ITran, and the constants list reference strings used elsewhere.
 */
using System;
using System.Linq;

namespace CT
{
	public class CTTranRef
	{
		public string Raw { get; set; }
		public string Extension { get; private set; }
		public int Identifier { get; private set; }
		public CTTranRef(string s)
		{
			Init(s);
		}
		private void Init(string s)
		{
			Raw = s;
			// Extension is the text after the last dot and Identifier the text before the first,
			// so "187.CT" gives 187 and "CT". A string with no dot yields the whole string for
			// both, and Convert.ToInt32 then throws FormatException unless it is numeric.
			Extension = s.Split('.').Last();
			Identifier = Convert.ToInt32(s.Split('.').First());
		}
		public CTTranRef(string s, string y)
		{
			Init(s);
		}
		/// <summary>
		/// True only when tr is non-null and both the identifier and the extension match;
		/// String.Equals compares ordinally and is case-sensitive.
		/// </summary>
		public bool Is(ITran tr)
		{
			if (tr == null)
				return false;
			if (tr.Identifier != Identifier)
				return false;
			if (String.Equals(tr.Extension, Extension))
				return true;

			return false;
		}
		public override string ToString()
		{
			return Raw;
		}

		public static implicit operator string(CTTranRef d)
		{
			return d.Raw;
		}

		public const string t2_ct = "2.CT";
		public const string t2_dd = "2.$$";
		public const string t51_dd = "51.$$";
		public const string t11_ct = "11.CT";
		public const string t61_ct = "61.CT";
		public const string t62_ct = "62.CT";
		public const string t187_ct = "187.CT";
		public const string t707_ct = "707.CT";
		public const string t41_ct = "41.CT";
		public const string t42_ct = "42.CT";
		public const string t55_ct = "55.CT";
		public const string t312_ct = "312.CT";
		public const string t203_ct = "203.CT";
		public const string t405_ct = "405.CT";
		public const string t467_ct = "467.CT";
		public const string t471_ct = "471.CT";
		public const string t475_ct = "475.CT";
		public const string t554_ct = "554.CT";
		public const string t555_ct = "555.CT";
		public string ct
		{
			// Returns Raw only for references ending in ".CT"; any other reference throws.
			get
			{
				if (this.Raw.EndsWith(".CT"))
					return this.Raw;
				else
					throw new Exception("This is not a CT symbol");	
			}
		}
		public const string t685_ct = "685.CT";
	}
}
