namespace BriveRex
{
	/// <summary>
	/// Marks an element that FrameworkExtensions.ForceFocus never gives focus to.
	/// </summary>
	public interface INotEligibleForFocus
	{
	}
}
