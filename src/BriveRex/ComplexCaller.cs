namespace BriveRex
{
	/// <summary>
	/// The caller handed to a script run: the control it runs for and a text naming the run for
	/// logs and errors (ScriptManager reads both).
	/// </summary>
	public class ComplexCaller
	{
		public object control;
		public string Identity;

		public override string ToString()
		{
			return Identity;
		}
	}
}
