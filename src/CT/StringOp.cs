/*
 * Holds a string operand where a null str means a non-constant value, and the sensitive flag then
 * separates context-sensitive from variable. Any non-null str, even an empty one, is constant. Add
 * concatenates only while the combined state stays constant, compare orders constant strings, and
 * ShowValue quotes the text. The IConvertible members read str, and ToDecimal tries a plain
 * number, then 0x hex, then bare hex before giving zero.
 */
using System;

namespace CT
{
	public class StringOp:Op, IConvertible
	{
		#region This is a string
		
		internal bool sensitive = false;
		public string str = string.Empty;
		
		public  StringOp(TriState st)
		{
			State = st;
		}
		public StringOp( string s)
		{
			str = s;
		}
		/// <summary>
		/// ToLower uses the current culture, and compare then uses culture-aware ordering on the
		/// lowered text.
		/// </summary>
		public override void normalize () // lower case it
		{
			if ( !string.IsNullOrEmpty(str) )
				str = str.ToLower();
		}
		
		public override Op Clone ()
		{
			StringOp q = new StringOp(str);
			CloneBase(q);
			q.sensitive = sensitive;
			return q;
		}
		
		public override bool logic
		{
			get
			{
				return ! string.IsNullOrEmpty(str);
			}
		}

		public override void Add(Op b)
		{
			string t = (( StringOp ) b).str;
			// When the combined state is not Constant, the setter nulls str, so a non-constant
			// addend makes this string non-constant.
			State = State | b.State;
			if ( State == TriState.Constant )
				str += t; // concats
		}
		public override int compare(Op with)
		{
			StringOp p = (StringOp) with;
			// Any non-constant side gives 1, so two variable strings never compare equal.
			// SameValue still holds when both sides are the same object.
			if ( ((State | p.State)) != TriState.Constant )
				return 1;
			
			return str.CompareTo(p.str);
			
		}


		public override bool islowerlimit {
			get {
				// A non-constant string, whose str is null, also counts as the lower limit.
				return string.IsNullOrEmpty(str);
			}
		}
		
		public override TriState State {
			get {
				if ( str!=null )
					return TriState.Constant;
				if ( sensitive )
					return TriState.CSense;
				return TriState.NonConst;
			}
			set {
				// Setting Constant turns null into the empty string and keeps existing text. Any
				// other state discards the text.
				if ( value == TriState.Constant ) {
					if ( str == null )
						str = "";
					sensitive = false;
				}
				else {
					str = null;
					sensitive = (value == TriState.CSense);
				}
			}
		}
		public override string ShowValue {
			get {
				if ( str == null ) {
					if ( sensitive )
						return "<sensitive string>";
					return "<variable string>";
				}
				return "\"" + str + "\"";
			}
		}
		public override string AsString()
		{
			if ( str == null )
				return string.Empty;
			return str;
		}
		public override void Input (string s)
		{
			// s is stored as is, so a null input makes the operand non-constant.
			str = s;
		}
		
		#endregion		
		#region IConvertible Members

		public object ToType( Type conversionType, IFormatProvider provider )
		{
			return Convert.ChangeType( str, conversionType, provider );
		}

		public TypeCode GetTypeCode()
		{
			return TypeCode.Object;
		}

		public string ToString( IFormatProvider p )
		{
			return str;
		}
 
		public DateTime ToDateTime(IFormatProvider p )
		{
			DateTime dt = DateTime.MinValue;
			// Parses with the provider's culture and does not convert to UTC. Unparseable text
			// gives DateTime.MinValue.
			if ( !DateTime.TryParse(str,p, System.Globalization.DateTimeStyles.None, out dt) )
				dt = DateTime.MinValue;
			return dt;
		}

		public decimal ToDecimal( IFormatProvider p )
		{
			decimal rval = 0;
			if ( string.IsNullOrEmpty(str) )
				return rval;
			
			// Accepts signs, grouping, currency symbols and surrounding spaces. For example, "
			// $1,234.50 " gives 1234.50 under a provider that uses $ and comma grouping.
			if (
				decimal.TryParse(str, 
								 System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite |
				                 System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint | 
				                 System.Globalization.NumberStyles.AllowThousands | System.Globalization.NumberStyles.AllowCurrencySymbol
				                , p,out rval) 
				)
				return rval;

			// A 0x or 0X prefix is read as hex, so "0x1F" gives 31. Bad digits or a value too
			// large for a ulong leave 0.
			if ( str.StartsWith("0x") || str.StartsWith("0X") )
			{
				ulong u = 0;
				if ( ulong.TryParse(str.Substring(2),System.Globalization.NumberStyles.HexNumber, null, out u ) )
					rval = Convert.ToDecimal(u);
			}
			else
			{
				// Text with a hex letter is tried as bare hex, so "ff" gives 255. Plain digits
				// like "12" never reach here because the decimal parse accepts them.
				if ( str.IndexOfAny(new char[] {'a','b','c','d','e','f','A','B','C','D','E','F'}) >= 0 )
				{
					ulong u = 0;
					if ( ulong.TryParse(str,System.Globalization.NumberStyles.HexNumber, null, out u ) )
						rval = Convert.ToDecimal(u);
				}
			}
			return rval;
		}

		public double ToDouble( IFormatProvider p)
		{
			// This and the following numeric conversions ignore p and use the current culture.
			// Null str gives zero, and non-numeric text throws FormatException.
			return Convert.ToDouble( str);
		}

		public float ToSingle( IFormatProvider p)
		{
			return Convert.ToSingle( str);
		}

		public ulong ToUInt64( IFormatProvider p)
		{
			return Convert.ToUInt64( str);
		}

		public uint ToUInt32( IFormatProvider p)
		{
			return Convert.ToUInt32( str);
		}

		public ushort ToUInt16( IFormatProvider p)
		{
			return Convert.ToUInt16( str);
		}

		public byte ToByte( IFormatProvider p)
		{
			return Convert.ToByte( str);
		}

		public long ToInt64( IFormatProvider p)
		{
			return Convert.ToInt64( str );
		}

		public int ToInt32( IFormatProvider p)
		{
			return Convert.ToInt32( str );
		}

		public short ToInt16(IFormatProvider p)
		{
			return Convert.ToInt16( str);
		}

		public sbyte ToSByte( IFormatProvider p)
		{
			return Convert.ToSByte( str );
		}

		public char ToChar( IFormatProvider p)
		{
			// Succeeds only for a one-character string.
			return Convert.ToChar( str );
		}

		public bool ToBoolean( IFormatProvider p )
		{
			return logic;
		}

		#endregion
		
	}
}
