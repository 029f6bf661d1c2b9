namespace BriveRex
{
	/// <summary>
	/// The caller of a script that is both a control and a named place (ScriptManager reads both).
	/// </summary>
	public class ComplexCaller
	{
		public object control;
		public string Identity;
		public override string ToString() { return Identity; }
	}
}
