using System;
using System.Collections.Generic;
using System.Linq;
namespace CT
{
	public static class PullPropTracking
	{
		static long totalseen=0;
		static List<WeakReference<ICleanCalc>> allcollected = new List<WeakReference<ICleanCalc>>();
		/// <summary>
		/// Every 1024th registration first removes collected entries, so the list stays bounded
		/// without a sweep on every call. Example: the 2048th call sweeps.
		/// </summary>
		internal static void Collect(ICleanCalc o)
		{
			if (o == null) return;
			var treee = System.Threading.Interlocked.Increment(ref totalseen);
			bool gc = (treee % 1024) == 0;
			var wr = new WeakReference<ICleanCalc>(o);
			lock (allcollected)
			{
				if (gc)
					_GC();
				allcollected.Add(wr);
			}		
		}

		/// <summary>
		/// Just get the garbage collection specified for weak references over a running
		/// calc list.  Called every once awhile, but might be good to call this manually.
		/// </summary>
		public static long[] GC()
		{
			lock (allcollected)
			{
				_GC();
				return new long[] { totalseen, allcollected.Count };
			}
		}
		static ICleanCalc GetRef(WeakReference<ICleanCalc> m)
		{
			if (m == null) return null;
			ICleanCalc n;
			if (!m.TryGetTarget(out n))
			{
				return null;
			}
			return n;
		}
		static bool NotValidRef(WeakReference<ICleanCalc> m)
		{
			return GetRef(m) == null;
		}
		static void _GC()
		{
			allcollected.RemoveAll(NotValidRef);
		}
		static bool NotNull(ICleanCalc m)
		{
			return m != null;
		}
		/// <summary>
		/// Sweeps, then returns only targets that are still alive; a target collected between sweep
		/// and read is filtered out.
		/// </summary>
		public static ICleanCalc[] Snapshot()
		{
			lock (allcollected)
			{
				_GC();
				return allcollected.Select(GetRef).Where(NotNull).ToArray();
			}
		}
	}



}
