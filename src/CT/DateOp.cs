/*
 * Holds a date operand as a UTC DateTime, and the value of dt also encodes the operand's state.
 * DateTime.MinValue marks a context-sensitive date, the year-1600 sentinel marks a variable date,
 * and any year at or below 1800 counts as empty. Input parses text into dt, Add shifts it by whole
 * days, and AddMonths and CalendarDays step through CursoredDate with a DateCursor. MonthsBetween
 * and DaysBetween return zero when either operand is empty. The IConvertible members give dt for
 * dates, logic for booleans and zero for every numeric type.
 */
using System;
using System.Linq;
using CommonExtensions;
using BriveRex;

namespace CT
{
	public class DateOp : Op, IConvertible, ICTDate
	{
		#region This is a date
		public static readonly int minimumYear = 1800;   // should keep us in range
		public static readonly DateTime minimumdate = new DateTime(minimumYear,1,1,0,0,0,DateTimeKind.Utc);
		public DateTime dt = minimumdate; // all DB dates are to be utc.
		/// <summary>
		/// Sentinel for a variable date. State reports NonConst only when dt equals exactly this
		/// value, and setting Constant resets anything at or before it to minimumdate.
		/// </summary>
		static internal DateTime nonconstant = new DateTime(1600, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		
		/// <summary>
		/// Cursor that CursoredDate uses for month steps on this instance. Clone builds a new one
		/// through the DateCursor copy constructor.
		/// </summary>
		public DateCursor cursored = new DateCursor();
		
		public DateOp( TriState state )
		{
			State = state;
		}

		public DateOp( DateTime dti )
		{
			// ToUniversalTime treats a DateTime of Unspecified kind as local before converting it.
			dt = dti.ToUniversalTime();
		}
		
		public override Op Clone ()
		{
			DateOp d = new DateOp(dt);
			d.dt = dt;
			CloneBase( d );
			d.cursored = new DateCursor( cursored );
			return d;
		}
		public DateTime? GetDate()
		{
			if ( !logic )
				return null;
			return dt;
		}

		public override bool logic
		{
			get
			{
				return dt.Year > minimumYear;			
			}
		}
		
		public override void Add(Op b)
		{
			// The cast throws unless b is a NumericOp. The states are OR-ed, and the shift happens
			// only when the combined state is still Constant.
			decimal t = (( NumericOp ) b).num;
			State = State | b.State;
			if ( State == TriState.Constant ) {
				// The count is rounded to a whole number before AddDays, so only whole-day shifts
				// occur.
				decimal rounded = t.RoundWhole();
				double d = Convert.ToDouble(rounded); // we have to ditch any fractional component
				dt = dt.AddDays(d);
				if ( cursored != null )
					cursored.Reset();
			}
		}
		
		public static decimal MonthsBetween(DateOp a, DateOp b)
		{
			if ( a.islowerlimit || b.islowerlimit || a.compare(b)==0 )
				return 0;
			
			// Months are counted on a year*12+month scale and the day is ignored. For example,
			// 2020-01-31 to 2020-02-01 gives 24242 - 24241 = 1. The result is negative when b is
			// earlier than a.
			int blag	 = b.dt.Year * 12 + b.dt.Month;
			int alag = a.dt.Year * 12 + a.dt.Month;
			int dif =  blag - alag;
			
			return Convert.ToDecimal(dif);
		}

		public static decimal DaysBetween(DateOp a, DateOp b)
		{
			if ( a.islowerlimit || b.islowerlimit || a.compare(b)==0 )
				return 0;
			
			DateTime at = a.dt;
			DateTime bt = b.dt;
			
			int dif = bt.CompareTo(at);  // does the CVF rounding.
			if ( dif != 0 ) 
			{
				TimeSpan ts = bt.Subtract(at);
				// TotalDays is rounded to the nearest integer, so a partial day can round either
				// way.
				int t = Convert.ToInt32(ts.TotalDays);
				at = at.AddDays(t); // should be as close as possible.
				
				// These loops walk at one day at a time into bt's year, adjusting t to match, so
				// the day-of-year term below compares within a single year.
				while ( at.Year > bt.Year ) {
					at = at.AddDays(-1);
					--t;
				}
				while ( at.Year < bt.Year ) {
					at = at.AddDays(1);
					++t;
				}
				
				// The result counts calendar days. For example, a = Jan 1 20:00 and b = Jan 3
				// 06:00 give 1.4167 days, so t = 1 and at = Jan 2 20:00. Then dif = 1 + (3 - 2) =
				// 2.
				dif = t + (bt.DayOfYear - at.DayOfYear);
			}
			return Convert.ToDecimal(dif);
		}

		public static DateOp FromObject( object o )
		{
			// Null, exceptions and empty strings all give an empty constant date at minimumdate.
			if ( o == null || o is Exception)
				return new DateOp(TriState.Constant);
			if ( o is DateTime )
				return new DateOp((DateTime) o );
			if ( o is DateTime? )
				return new DateOp((o as DateTime?).Value);
			// An existing DateOp is returned as is, not cloned, so the caller shares it.
			if ( o is DateOp )
				return (o as DateOp);
			if ( o is IndeterminateValue )
				return new DateOp(TriState.Constant) { indeterminate = true }; // we don't know what this means.
				
			if ( o is string ) {
				string s = o as string;
				if ( string.IsNullOrEmpty(s) )
					return new DateOp(TriState.Constant);
				DateOp dto = new DateOp(TriState.Constant);
				dto.Input(s);
				return dto;
			}
			
			// Convert.ToDateTime throws for types it cannot convert.
			return new DateOp(  Convert.ToDateTime(o) );
		}
		
		public override int compare(Op with)
		{
			// The cast throws unless with is a DateOp. Sentinels compare by their raw DateTime, so
			// a sensitive date sorts before a variable one, which sorts before an empty one.
			DateOp p = (DateOp) with;
			return dt.CompareTo(p.dt);
		}
		public override bool islowerlimit {
			get {
				return dt.Year <= minimumYear;
			}
		}
		public override string AsString()
		{
			if ( contextSensitive )
				return "<sensitive date>";
			if ( ! constant )
				return "<variable date>";

			if (islowerlimit) // year <= 1800, lower limit for db (sqlserver) safety
				return string.Empty;
			// Uses the same DataStandards.DateFormat that Input tries for 14-character all-digit
			// strings.
			return dt.ToString(DataStandards.DateFormat, System.Globalization.DateTimeFormatInfo.InvariantInfo);
			
		}
		public override string ShowValue {
			get {
				string ns = AsString();
				if ( string.IsNullOrEmpty(ns) )
					ns = "<empty date>";
				return ns;
			}
		}
		public override void Input (string s)
		{
			if ( string.IsNullOrEmpty(s) ) {
				dt = minimumdate;
				return;
			}
			// Such strings are parsed exactly as UTC. Other text goes through culture parsing,
			// which takes an unmarked time as local and converts it to UTC.
			if ( s.Length == 14 && s.All(char.IsDigit) ) // special parsing
			{
				if ( !DateTime.TryParseExact(s,DataStandards.DateFormat, null, System.Globalization.DateTimeStyles.AdjustToUniversal |  System.Globalization.DateTimeStyles.AssumeUniversal, out dt) )
				{
					dt = minimumdate;
				}
					
			}
			else if ( !DateTime.TryParse(s,null,System.Globalization.DateTimeStyles.NoCurrentDateDefault | System.Globalization.DateTimeStyles.AdjustToUniversal |  System.Globalization.DateTimeStyles.AssumeLocal,out dt) || dt.Year < minimumYear ) {
				// Failed parses and years before 1800 become the empty date. For example, a time
				// alone such as "10:30" gets year 1 under NoCurrentDateDefault.
				dt = minimumdate;
					
			}
		
				
		}
		public override TriState State {
			get {
				// State is derived from dt alone, so the setter changes state by storing a
				// sentinel into dt.
				if ( dt == DateTime.MinValue )
					return TriState.CSense;
				if ( dt == nonconstant )
					return TriState.NonConst;
				return TriState.Constant;
			}
			set {
				if ( value == TriState.Constant ) {
					// Setting Constant on a sensitive or variable date makes it empty, and a real
					// date is kept.
					if ( dt <= nonconstant ) // kills sensitivity and variability
						dt = minimumdate;
				}
				else if ( value == TriState.NonConst )
					dt = nonconstant;
				else
					dt = DateTime.MinValue;
			}
		}
		
		public void AddMonths(int mo)
		{
			if ( mo == 0 )
				return;

			dt = CursoredDate.AddMonths(dt,cursored, mo);
		}

		/// <summary>
		/// Measures the days from dat back nmo months, plus half a month when andhalf is set,
		/// moving the given cursor as it goes. When countleap is false, the span twelve months
		/// later is also measured and the shorter one is returned. For example, if the start is
		/// 2020-02-01 and dat is 2020-03-01, the spans are 29 and 28, and 28 is returned.
		/// </summary>
		public static int CalendarDays( DateTime dat, DateCursor cursor, bool countleap, int nmo, bool  andhalf)
		{
			DateTime dt = dat;
			
			if ( nmo != 0 )
				dt = CursoredDate.AddMonths(dt,cursor, -1 * nmo);  // advance the background cursor instead.
			
			if ( andhalf )
				dt = CursoredDate.SubtractHalfMonth(dt,cursor);
				
			double dayspan = dat.Subtract(dt).TotalDays;
			
			if ( countleap )
				return Convert.ToInt32(dayspan);

			DateTime intermediate = dat.AddMonths(12);
			dt = dt.AddMonths(12);
			
			double leapdayspan =  intermediate.Subtract(dt).TotalDays;
			if ( leapdayspan < dayspan )
				return Convert.ToInt32(leapdayspan); // switch to the no-leap-day dayspan
			
			return Convert.ToInt32(dayspan);

		}
		#endregion
		
		#region IConvertible Members

		public object ToType(Type conversionType, IFormatProvider provider )
		{
			return Convert.ChangeType(dt, conversionType, provider);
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
			return dt;
		}

		/// <summary>
		/// All numeric conversions return zero instead of deriving a value from the date.
		/// </summary>
		public decimal ToDecimal(IFormatProvider p)
		{
			return 0m;
		}

		public double ToDouble( IFormatProvider p )
		{
			return 0.0;
		}

		public float ToSingle(IFormatProvider p)
		{
			return 0.0f;
		}

		public ulong ToUInt64(IFormatProvider p)
		{
			return 0;
		}

		public uint ToUInt32(IFormatProvider p)
		{
			return 0;
		}

		public ushort ToUInt16(IFormatProvider p)
		{
			return 0;
		}

		public byte ToByte(IFormatProvider p)
		{
			return 0;
		}

		public long ToInt64(IFormatProvider p)
		{
			return 0L;
		}

		public int ToInt32(IFormatProvider p)
		{
			return 0;
		}

		public short ToInt16(IFormatProvider p)
		{
			return 0;
		}

		public sbyte ToSByte(IFormatProvider p)
		{
			return 0;
		}

		public char ToChar( IFormatProvider p )
		{
			return '\0';
		}

		public bool ToBoolean(IFormatProvider p)
		{		
			return logic;
		}
		#endregion
	}
}
