using CT;

namespace BriveRex
{
	/// <summary>
	/// Traces until one input has been visited: HasInput tells work under it that it can stop.
	/// </summary>
	public class TraceHandleJustOne : TraceHandle
	{
		public TraceHandleJustOne(IHandle h) : base(h) { }
		public bool HasInput { get { return traced.Count > 0; } }
	}
}
