using System;

namespace Policy
{
	using Math = System.Math;
	/// <summary>
	/// Cast's conversions as extension methods.
	/// </summary>
	public static class CastExtensions
	{
		public static DateTime ToDate(this object o) { return Cast.ToDate(o); }

		/// <summary>Cast.ToDecimal of the text: null, empty or non-numeric text gives 0 (016 AgentView sorts ords so).</summary>
		public static decimal ToDecimal(this string s) { return Cast.ToDecimal(s); }

		/// <summary>
		/// The value as a whole number by Cast.ToDecimal (a number, numeric text, or an object whose
		/// text is a number, as a page's is), the fraction cut off; beyond the int range it gives
		/// int.MinValue or int.MaxValue; a numbered form (INumberedForm, as AgentView's go-to is handed)
		/// gives its form number; anything else gives 0.
		/// </summary>
		public static int ToInt(this object o)
		{
			if (o is CT.INumberedForm) return ((CT.INumberedForm)o).NumberAsForm;
			decimal d = Math.Truncate(Cast.ToDecimal(o));
			if (d > int.MaxValue) return int.MaxValue;
			if (d < int.MinValue) return int.MinValue;
			return (int)d;
		}
	}
}
