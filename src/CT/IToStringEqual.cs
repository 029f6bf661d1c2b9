namespace CT
{
	/// <summary>
	/// Marks a type whose values are equal when their texts are (GeneralCompare.GenerallyEqual).
	/// </summary>
	public interface IToStringEqual
	{
	}
}
