using System;
using System.Collections.Generic;

namespace CT
{
	/// <summary>
	/// A queue ordered by a priority key, lowest key first; items of the same key leave in the
	/// order they came. Not thread-safe: TrackedJob uses it under its tracker lock.
	/// </summary>
	public class PriorityList<T>
	{
		readonly Func<T, int> keyof;
		readonly SortedDictionary<int, LinkedList<T>> byprio = new SortedDictionary<int, LinkedList<T>>();

		public PriorityList(Func<T, int> key)
		{
			keyof = key;
		}

		public void Add(T item)
		{
			LinkedList<T> l;
			int k = keyof(item);
			if (!byprio.TryGetValue(k, out l)) byprio[k] = l = new LinkedList<T>();
			l.AddLast(item);
		}

		/// <summary>
		/// The item must still carry the key it was added with.
		/// </summary>
		public bool Remove(T item)
		{
			LinkedList<T> l;
			int k = keyof(item);
			if (!byprio.TryGetValue(k, out l) || !l.Remove(item)) return false;
			if (l.Count == 0) byprio.Remove(k);
			return true;
		}

		/// <summary>
		/// Takes out and returns the first item of the lowest key, or default(T) when empty.
		/// </summary>
		public T Next()
		{
			foreach (var kv in byprio)
			{
				var item = kv.Value.First.Value;
				kv.Value.RemoveFirst();
				if (kv.Value.Count == 0) byprio.Remove(kv.Key);
				return item;
			}
			return default(T);
		}

		public bool Empty()
		{
			return byprio.Count == 0;
		}
	}
}
