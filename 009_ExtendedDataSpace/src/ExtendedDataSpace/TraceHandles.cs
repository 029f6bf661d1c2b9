using CT;

namespace BriveRex
{
	/// <summary>
	/// Collects every serial/path the computation under it visits (traced); data spaces that see
	/// it compute global scripts step by step so their inputs are traced as well.
	/// </summary>
	public class MultiTraceHandle : TraceHandle
	{
		public MultiTraceHandle(IHandle h) : base(h) { }
	}

	/// <summary>
	/// Traces until one input has been visited: HasInput tells work under it that it can stop.
	/// </summary>
	public class TraceHandleJustOne : TraceHandle
	{
		public TraceHandleJustOne(IHandle h) : base(h) { }
		public bool HasInput { get { return traced.Count > 0; } }
	}
}
