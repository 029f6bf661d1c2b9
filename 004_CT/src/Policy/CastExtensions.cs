using System;

namespace Policy
{
	/// <summary>
	/// Cast's conversions as extension methods.
	/// </summary>
	public static class CastExtensions
	{
		public static DateTime ToDate(this object o) { return Cast.ToDate(o); }
	}
}
