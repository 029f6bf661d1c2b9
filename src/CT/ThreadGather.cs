using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CT
{
	/// <summary>
	/// Keeps the threads that announce themselves (Detect at the start of their work), so that a
	/// stalled program can report the stacks of all of them (015 Startup.DeadlockReport).
	/// </summary>
	public static class ThreadGather
	{
		static readonly List<Thread> known = new List<Thread>();

		public static void Detect()
		{
			Detect(Thread.CurrentThread);
		}

		public static void Detect(Thread th)
		{
			lock (known)
			{
				if (!known.Contains(th)) known.Add(th);
			}
		}

		/// <summary>
		/// The live threads detected so far, as a new list the caller may change; finished threads are forgotten.
		/// </summary>
		public static List<Thread> GetAllThreads()
		{
			lock (known)
			{
				known.RemoveAll(t => !t.IsAlive);
				return known.ToList();
			}
		}
	}
}
