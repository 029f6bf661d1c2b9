using System;

namespace DralaLio
{
	/// <summary>Two print details (WorkingPrinter.AllDetails), serialized to the audit record as Item1, Item2.</summary>
	public class y<A, B> : Tuple<A, B>
	{
		public y(A a, B b) : base(a, b) { }
	}

	/// <summary>Four print details (WorkingPrinter.AllDetails), serialized to the audit record as Item1..Item4.</summary>
	public class r<A, B, C, D> : Tuple<A, B, C, D>
	{
		public r(A a, B b, C c, D d) : base(a, b, c, d) { }
	}
}
