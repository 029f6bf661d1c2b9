using CT;

namespace BriveRex
{
	/// <summary>
	/// A TraceHandle that collects every data path visited while a script or formula runs under it
	/// (traced); data spaces that see one trace through formulas too (GlobalDS.TraceValueOf).
	/// IHandle is listed again so that visits reach TraceHandle.Visited.
	/// </summary>
	public class MultiTraceHandle : TraceHandle, IHandle
	{
		public MultiTraceHandle(IHandle h) : base(h) { }
	}
}
