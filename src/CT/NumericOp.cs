/*
 * Holds a numeric operand as a decimal, and the magnitude also encodes its state. Values below
 * OutOfRange are constant, values from OutOfRange up to Sensitive are variable, and anything from
 * Sensitive up is context-sensitive. Alongside num it keeps the text it was parsed from, and
 * AsString returns that text verbatim. Assigning num drops the text, and formatting falls back to
 * trimming zeros. Add sums only while the combined state stays constant, and the IConvertible
 * members pass num to Convert.
 */
using System;
using System.Linq;
using CommonExtensions;

namespace CT
{
	public class NumericOp : Op, IConvertible
	{
		#region this is a number
		
		/// <summary>
		/// Assigning num sets the saved text to null, so AsString formats the number instead of
		/// echoing old input.
		/// </summary>
		public decimal num { get { return _num; } set { _num = value; _underlying = null; } }
		public string underlying { get { return _underlying; } }
		protected decimal _num = 0; // if undefined, is OutOfRange
		/// <summary>
		/// Stays empty with the parameterless constructor, so AsString returns "" and ShowValue
		/// shows 0 until num or Consume is used.
		/// </summary>
		protected string _underlying = string.Empty;
		
		/// <summary>
		/// AsString prints these exact bounds for any value at or beyond them.
		/// </summary>
		public static decimal Min = -5000000000000000m;
		public static decimal LoEpsilon = -0.0000000000000001m;
		public static decimal HiEpsilon = -LoEpsilon;
		public static decimal Max = 4999999999999999.9999999999999m;

		/// <summary>
		/// Sentinels stored in num to mark variable and sensitive values. They lie far above Max,
		/// so no in-range constant reaches them.
		/// </summary>
		internal static decimal OutOfRange = 100000000000000000000m;
		internal static decimal Sensitive = 200000000000000000000m;
		
		public NumericOp( decimal numi )
		{
			num = numi;
		}
		public NumericOp()
		{
		}
		// A plain int such as new NumericOp(0) would otherwise match both the decimal and the
		// TriState constructor.
		public NumericOp(int numi) : this((decimal)numi)
		{
		}
		public NumericOp(TriState st)
		{
			State = st;
		}
		
		public override Op Clone ()
		{
			NumericOp n = new NumericOp(num);
			CloneBase(n);
			// The saved text is parsed again through Consume, so the clone echoes the same input.
			if ( underlying != null )
				n.Consume(underlying);
			return n;
		}
		
		public void Consume( string s)		
		{
			// Empty text sets zero and keeps the empty text, so AsString yields "" and ShowValue
			// shows 0.
			if ( s == "" ) {
				_num = 0;
				_underlying = s;
				return;
			}
			try {
				// decimal.Parse uses the current culture. On failure it rethrows with the text,
				// and num and the saved text are left unchanged.
				num = decimal.Parse(s); // but save the string.
			}
			catch ( Exception e ) {
				throw new Exception("Invalid numeric value: "+s,e);
			}
			_underlying = s;
	
		}
		
		public override bool logic
		{
			get
			{
				return Convert.ToBoolean(num);
			}
		}

		public override void Add(Op b)
		{
			decimal t = (( NumericOp ) b).num;
			// When the combined state is not Constant, the State setter has already replaced num
			// with a sentinel, so nothing is added.
			State = State | b.State;
			if ( State == TriState.Constant )
				num += t;
		}
		
		public override int compare(Op with)
		{
			NumericOp p = (NumericOp) with;
			return num.CompareTo(p.num );
		}
		public override bool islowerlimit {
			get {
				return num <= Min;
			}
		}
		bool isupperlimit {
			get {
				return num >= Max;
			}
		}
		public override string ShowValue {
			get {
				string ns = AsString();
				if ( string.IsNullOrEmpty(ns) )
					ns = "0";
				return ns;
			}
		}
		
		public override string AsString()
		{
			if ( !constant )
			{
				if ( contextSensitive )
					return "<sensitive number>";
				return "<variable number>";
			}
				
			// The limits are checked before the saved text, so a value at or beyond a limit prints
			// as that limit.
			if ( islowerlimit)
				return "-5000000000000000";
			if ( isupperlimit)
				return "4999999999999999.9999999999999999";
			
			if ( underlying != null )
				return underlying;
			
			string n = "";
			
			// The magnitude is formatted, trimmed of zeros, and then the sign is put back. For
			// example, -0.50 becomes "0.50", "0.5", ".5", "0.5" and finally "-0.5".
			if ( num < 0 )
				n = decimal.Negate(num).ToString();
			else
				n = num.ToString();
			if ( n.Contains(".") )
				n = n.TrimEnd('0').TrimEnd('.');
			n = n.TrimStart('0');
			if ( n == "" )
				return "0";
			if ( n[0] == '.' )
				n = "0" + n;
			if ( num < 0 )
				n = "-"+n;
			return n;

			
		}
		public override void Input (string s)
		{
			Consume(s);
		}
		public override TriState State {
			get {
				if ( num < OutOfRange )
					return TriState.Constant;
				if ( num < Sensitive )
					return TriState.NonConst;
				return TriState.CSense;
			}
			set {
				// Setting Constant only turns a sentinel into zero. A real value and its saved
				// text are kept.
				if ( value == TriState.Constant )
				{
					if ( num >= OutOfRange )
						num = 0;
				}
				else if ( value == TriState.NonConst )
					num = OutOfRange;
				else
					num = Sensitive;
			}
		}
		
		#endregion this is a number

		#region IConvertible Members

		public object ToType(Type conversionType, IFormatProvider provider )
		{
			// Conversion goes through num, so narrow targets throw OverflowException when num does
			// not fit, sentinels included.
			return Convert.ChangeType(num, conversionType, provider);
		}

		public TypeCode GetTypeCode()
		{
			return TypeCode.Object;
		}

		public string ToString( IFormatProvider p )
		{
			return ToString();
		}

		public DateTime ToDateTime( IFormatProvider p) 
		{
			return DateTime.MinValue;
		}

		public decimal ToDecimal(IFormatProvider p)
		{
			return num;
		}

		public double ToDouble( IFormatProvider p )
		{
			return Convert.ToDouble(num);
		}

		public float ToSingle(IFormatProvider p)
		{
			return Convert.ToSingle(num);
		}

		public ulong ToUInt64(IFormatProvider p)
		{
			return Convert.ToUInt64(num);
		}

		public uint ToUInt32(IFormatProvider p)
		{
			return Convert.ToUInt32(num);
		}

		public ushort ToUInt16(IFormatProvider p)
		{
			return Convert.ToUInt16(num);
		}

		public byte ToByte(IFormatProvider p)
		{
			return Convert.ToByte(num);
		}

		public long ToInt64(IFormatProvider p)
		{
			return Convert.ToInt64(num);
		}

		public int ToInt32(IFormatProvider p)
		{
			return Convert.ToInt32(num);
		}

		public short ToInt16(IFormatProvider p)
		{
			return Convert.ToInt16(num);
		}

		public sbyte ToSByte(IFormatProvider p)
		{
			return Convert.ToSByte(num);
		}

		public char ToChar( IFormatProvider p )
		{
			return Convert.ToChar(num);
		}

		public bool ToBoolean(IFormatProvider p)
		{		
			return Convert.ToBoolean(num);
		}
		#endregion
	}

}
