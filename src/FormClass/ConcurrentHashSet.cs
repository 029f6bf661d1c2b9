using System.Collections.Generic;

namespace FormClass
{
	/// <summary>
	/// A set of values shared between threads: each call takes the lock; Snapshot gives a copy to
	/// read or change freely.
	/// </summary>
	public class ConcurrentHashSet<T>
	{
		readonly HashSet<T> set;

		public ConcurrentHashSet()
		{
			set = new HashSet<T>();
		}

		public ConcurrentHashSet(IEnumerable<T> items)
		{
			set = new HashSet<T>(items);
		}

		public bool Add(T item)
		{
			lock (set) return set.Add(item);
		}

		public bool Remove(T item)
		{
			lock (set) return set.Remove(item);
		}

		public bool Contains(T item)
		{
			lock (set) return set.Contains(item);
		}

		public HashSet<T> Snapshot()
		{
			lock (set) return new HashSet<T>(set);
		}
	}
}
