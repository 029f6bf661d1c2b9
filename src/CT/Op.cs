using System;
using static CT.Enhanced;


namespace CT {
	#region The Op classes

	public class Undefined : Exception
	{
		public Undefined( string s) : base(s) {}
	}
	
	/// <summary>
	///  Ops correspond to the legs of the field of a Qif (string,list,number,date), or can be one of
	///  foreign data from COM, LISP, or Microsoft technology.  All.NET's supported coding conventions
	///  should be usable, if they can be cast to string.
	/// </summary>
	public abstract class Op : IComparable<Op>, ISameValue
	{
		/// <summary>
		/// These flags carry over on Clone through CloneBase.
		/// </summary>
		public bool plicit = false;

		public bool indeterminate = false;
		
		public abstract Op Clone();
		
		public abstract string AsString();
		
		// user strings in dialogs and error messages
		public virtual string ShowValue
		{
			get
			{
				return "<Undefined Operand>";
			}
		}
		
		public virtual void normalize()
		{
		}
		
		public virtual void Add(Op b)
		{
			throw new Exception("Addition on this type not allowed");
		}
		public virtual int compare(Op with)
		{
			throw new Exception("Type cannot be compared");
		}
		public int CompareTo(Op with)
		{
			return compare(with);
		}

		public virtual bool islowerlimit {
			get	{
				return false;
			}
		}

		/// <summary>
		/// Every subclass Clone must call this, or the flags are lost.
		/// </summary>
		protected void CloneBase( Op other )
		{
			other.plicit = plicit;
			other.indeterminate = indeterminate;
		}
		
		/// <summary>
		/// Equal means the same reference or compare returning 0. The subclass compare may throw
		/// for a different type.
		/// </summary>
		public bool SameValue(Op asval) {
			if ( this == asval ) return true;
			if ( asval == null ) return false;
			return this.compare(asval) == 0;
		}

		public bool SameValue(object x) {
			return SameValue( x as Op ); // returns false if not a Ops, including nulls
		}


		/// <summary>
		/// The base type is always non-constant, and setting the state has no effect.
		/// </summary>
		public virtual TriState State
		{
			get
			{
				return TriState.NonConst;
			}
			set
			{
			}
		}
	
		public virtual void Input(string s)
		{
			throw new Exception("Parsing from string data not supported for this type");
		}
		public override string ToString()
		{
			return AsString();
		}
		public bool contextSensitive { get { return State == TriState.CSense; } }
		public bool constant { get { return State == TriState.Constant; } }
		public virtual bool logic {
			get	{
				throw new Exception("Conversion to boolean not allowed");
			}
		}
	}
	#endregion

}
