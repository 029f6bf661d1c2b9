namespace CT
{
	public partial class GeneralCompare
	{
		/// <summary>
		/// Two boxed values of T? are equal when both hold a T and the two are equal.
		/// </summary>
		static bool CompareNullable<T>(object a, object b) where T : struct
		{
			var x = a as T?;
			var y = b as T?;
			return x.HasValue && y.HasValue && x.Value.Equals(y.Value);
		}
	}
}
