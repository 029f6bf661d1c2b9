namespace BriveRex
{
	/// <summary>
	/// Marks a control that is not a TextBox but takes typed text, so it gets the text menu
	/// (ContextMenuSetup).
	/// </summary>
	public interface ITextboxLike
	{
	}
}
