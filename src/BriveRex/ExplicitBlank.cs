namespace BriveRex
{
	/// <summary>
	/// A value that was set blank on purpose (an operand's plicit flag), told apart from a value
	/// never set. Shared as the single instance in Value.
	/// </summary>
	public class ExplicitBlank
	{
		protected ExplicitBlank() { }

		public static readonly ExplicitBlank Value = new ExplicitBlank();

		public override string ToString()
		{
			return string.Empty;
		}
	}
}
