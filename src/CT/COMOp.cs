/*
 * Wraps an arbitrary foreign object as an operand. Clone shares the same object reference,
 * AsString renders it through Policy.Cast, and any non-null object counts as true.
 */
using System;

namespace CT
{
	public class COMOp : Op
	{
		#region this is a COM object
		public object o = null;
		public COMOp()
		{
		}
		public override Op Clone ()
		{
			COMOp c = new COMOp();
			CloneBase(c);
			c.o = o;
			return c;
		}

		public override string AsString()
		{
			return Policy.Cast.ToString(o);
		}
		public override string ShowValue {
			get {
				if ( o == null )
					return "<variable COM object>";
				return "COM Object " + o.ToString();
			}
		}
		
		public override bool logic {
			get {
				return o != null;
			}
		}
		public override int compare(Op with)
		{
			if ( this == with )
				return 0;
			if ( this == null )
				return -1;
			if ( with == null )
				return 1;
			
			COMOp c = with as COMOp;
			if ( c == null )
				return 1; // uh, i guess not equal
			if ( o == c.o )
				return 0;
			if ( o == null )
				return -1;
			if ( c.o == null )
				return 1;
			
			if ( GeneralCompare.GenerallyEqual(o, c.o) )  // comparable
				return 0;

			// Objects that GeneralCompare reports as equal count as the same. Otherwise the order
			// comes from the difference of their hash codes.
			return o.GetHashCode() - c.o.GetHashCode();
		}
		
		#endregion this is a COM object
	}
}
