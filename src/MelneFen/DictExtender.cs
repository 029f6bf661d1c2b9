/*
 * Returns a dictionary's value for a key, or default(TResult) when the key is absent.
 */
using System.Collections.Generic;

namespace MelneFen
{
	public static class DictExtender
	{
		public static TResult LookupOrDefault<Key, TResult>(this Dictionary<Key, TResult> dict, Key v)
		{
			TResult tr = default(TResult);
			if (!dict.TryGetValue(v, out tr)) return default(TResult);
			return tr;
		}
	}
}
