/*
 * Stands in for a tracked-job backend when there is no real UI: work runs at once on the calling
 * thread instead of being scheduled. Most members first log a warning through err. Scheduling
 * calls the action at once and returns null, and timers are inert FakeTimer objects whose start
 * and stop calls do nothing. Main-thread checks always report true.
 */
using System;
using System.Linq;
using CommonExtensions;

namespace CT
{
	/// <summary>Used when there's no real UI, but Deadlock threads are being used.</summary>
	public class NoTrackedJobImpl: ITrackedJobImpl
	{
		internal void err()
		{
			ErrorManagement.LogToDebugger(0, "WARNING", "NoTrackedJobImpl is not a suitable trackedjob implementation");
		}

		public bool SupportsScheduling { get { err(); return true; } }

		public bool Init()
		{
			err();
			return true;
		}

		/// <summary>
		/// Calls n synchronously before returning, and a null action is skipped, so the urgency is
		/// ignored and the null result carries no handle.
		/// </summary>
		public object InitializeScheduling(Action n, TrackedJob.Urgency urge)
		{
			err();
			n?.Invoke();
			return null;
		}

		/// <summary>
		/// The interval and repeat flag are ignored; the returned FakeTimer never fires.
		/// </summary>
		public object GetMainThreadTimer(int milli, bool repeat)
		{
			err();
			return new FakeTimer();
		}
		public class FakeTimer
		{
		}
		public void SetMainThreadTimerAction(object t, TrackedJob tj)
		{
		}

		public void StartMainThreadTimer(object t)
		{
		}

		public void TransferMainThreadTimerInfo(object from, object to)
		{
		}

		public bool StopMainThreadTimer(object mytimer)
		{
			return true;
		}

		public bool GeneralIsInMainThread()
		{
			err();
			return true;
		}

		public T GetInMainThread<T>(Func<T> f)
		{
			err();
			if (f == null) return default(T);
			return f();
		}

		public bool CanDispatch { get { err(); return true; } }
	}
}
