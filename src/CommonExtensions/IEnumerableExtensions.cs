/*
 * Treats a null sequence as empty.
 */
using System.Collections.Generic;
using System.Linq;

namespace CommonExtensions
{
	public static class IEnumerableExtensions
	{
		public static bool Empty<T>(this IEnumerable<T> list)
		{
			if (list == null) return true;
			// Any stops at the first element, so a lazy sequence is only partly run.
			return list.Any() == false;
		}
	}
}
