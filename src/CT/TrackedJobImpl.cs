using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using CommonExtensions;

namespace CT
{
	public class DispatcherStuckEventArgs : EventArgs
	{
		public Dispatcher Dispatcher { get; internal set;}
	}
	public static class DispatcherMonitor
	{
		public static int ops = 0;
		public static bool idle = false;
		public static int mainthreadnativeid = -1;
		private static Dispatcher dmon;
		public static event EventHandler<DispatcherStuckEventArgs> DispatcherStuck = null;
		public static event EventHandler<DispatcherStuckEventArgs> DispatcherUnStuck = null;
		/// <summary>
		/// Not started while a debugger is attached. The watcher thread is a background thread, so
		/// it does not keep the process alive.
		/// </summary>
		public static void StartMonitor(Dispatcher d)
		{
			if (d == null) return;
			if (System.Diagnostics.Debugger.IsAttached) return;
			dmon = d;
			mainthreadnativeid = AppDomain.GetCurrentThreadId();
			d.Hooks.DispatcherInactive += Hooks_DispatcherInactive;
			d.Hooks.OperationPosted += Hooks_OperationPosted;
			d.Hooks.OperationAborted += Hooks_AbortProgress;
			d.Hooks.OperationCompleted += Hooks_Progress;
			new Thread(watch)
			{
				Name="Main thread watcher",
				IsBackground=true,
				Priority=ThreadPriority.AboveNormal
			}.Start();
		}
		/// <summary>
		/// Setting true raises DispatcherStuck on every call, so a stall is reported again each
		/// 5-second poll. Setting false raises DispatcherUnStuck only when leaving the stuck state.
		/// Handler exceptions are swallowed.
		/// </summary>
		public static bool IsStuck
		{
			get
			{
				return _isstuck;
			}
			internal set
			{
				if (value)
				{
					_isstuck = value;
					try
					{
						if (DispatcherStuck != null) DispatcherStuck(dmon, new DispatcherStuckEventArgs { Dispatcher = dmon});
					}
					catch { }
				}
				else if (IsStuck)
				{
					_isstuck = false;
					try
					{
						if (DispatcherUnStuck != null)
						{
							DispatcherUnStuck(dmon, new DispatcherStuckEventArgs { Dispatcher = dmon });
						}
					}
					catch { }
		
				}
			}
		}

		/// <summary>
		/// Polls every 5 seconds. An idle dispatcher is never stuck. A busy one that completed no
		/// operation since the last poll is flagged, so a stall is reported 5 to 10 seconds after
		/// the last completion. lockpoint is held while each poll updates IsStuck.
		/// </summary>
		static void watch()
		{
			ThreadGather.Detect();
			int marker = 0;
			// never exit
			for (; ; )
			{
				Thread.Sleep(5000);
				lock (lockpoint)
				{
					int current=ops;
					if (idle)
					{
						marker = current;
						IsStuck = false;
					}
					else
					{
						if (current == marker)
						{
							IsStuck = true;
						}
						else
						{
							marker = current;
							IsStuck = false;
						}
					}
				}
			}
		}
		static byte[] lockpoint = new byte[0];
		// call this before app exits to make sure it is NOT stuck anywhere
		public static void GetStuck()
		{
			lock (lockpoint){}
		}
		static void Hooks_DispatcherInactive(object sender, EventArgs e)
		{
			idle = true;
			IsStuck = false;
		}

		static void Hooks_OperationPosted(object sender, DispatcherHookEventArgs e)
		{
			idle = false;
		}

		static void Hooks_Progress(object sender, DispatcherHookEventArgs e)
		{
			ops++;
			IsStuck = false;
		}
		static void Hooks_AbortProgress(object sender, DispatcherHookEventArgs e)
		{
			idle = false;
		}
		static bool _isstuck = false;
	}

	public static class ExtendTrackedJob
	{
		// to call from a DispatcherTimer, event Tick
		public static void DoTimerEvent(this TrackedJob th, object ign, EventArgs eign)
		{
			th.Do();
		}

	}
	

	/// <summary>
	/// This is the default WPF implementation of TrackedJobImpl for main thatread scheduling
	/// </summary>
    public class TrackedJobImpl : ITrackedJobImpl
    {
		// For WPF a dispatcher directly implements scheduling each action very quickly. We just need a dispatcher to work with
		public Dispatcher DefaultDispatcher;
		public Boolean SupportsScheduling
		{
			get
			{
				return DefaultDispatcher != null;
			}
		}
		/// <summary>
		/// SoonAfter still queues, even at Send priority. Only Inline runs
		/// synchronously and returns the result. TestMainThread only reports whether the
		/// caller is on the dispatcher thread.
		/// </summary>
		object __WhenScheduling(Action act, TrackedJob.Urgency urge)
		{

			switch (urge)
			{
				case TrackedJob.Urgency.Lowest :
						DefaultDispatcher.BeginInvoke(DispatcherPriority.ContextIdle, act);
						return null;
				case TrackedJob.Urgency.Background:
						DefaultDispatcher.BeginInvoke(DispatcherPriority.Background, act);
						return null;
				case TrackedJob.Urgency.SoonAfter:
						DefaultDispatcher.BeginInvoke(DispatcherPriority.Send, act);
						return null;
				case TrackedJob.Urgency.Inline :
					return  DefaultDispatcher.ImmediateSend(act);

				case TrackedJob.Urgency.TestMainThread : return DefaultDispatcher.CheckAccess();
			}
			return null;
				
		}
		/// <summary>
		/// Prefers the application's dispatcher over the current thread's and throws when neither
		/// exists. Once set, the dispatcher is never replaced.
		/// </summary>
		void GetDefaultDispatcher()
		{
			if (DefaultDispatcher == null)
			{
				Application mapp = Application.Current;
				if (mapp != null && mapp.Dispatcher != null) DefaultDispatcher = mapp.Dispatcher;
				else
				{
					Dispatcher d = Dispatcher.FromThread(System.Threading.Thread.CurrentThread);
					if (d != null) DefaultDispatcher = d;
				}
				if (DefaultDispatcher == null)
				{
					throw new Exception("TrackedJobImpl.GetDefaultDispather was unable to locate the main thread UI synchronization context.");
				}
			}
		}
		/// <summary>
		/// After the first call, scheduling goes straight to __WhenScheduling without passing
		/// through this setup again.
		/// </summary>
		public object InitializeScheduling(Action n,TrackedJob.Urgency urge)
		{
			GetDefaultDispatcher();
			TrackedJob.WhenScheduling = __WhenScheduling;
			return __WhenScheduling(n, urge);
		}
		public Boolean StopMainThreadTimer(object mytimer)
		{
			var casted = mytimer as DispatcherTimer;
			if (casted == null) return false;
			TrackedJob.SchedAfter(casted.Stop);
			return true;
		}
		public object GetMainThreadTimer(int milli, Boolean repeat)
		{
			DispatcherTimer t = new DispatcherTimer(DispatcherPriority.Background);
			t.Interval = TimeSpan.FromMilliseconds(milli);
			return t;
		}
		/// <summary>
		/// The timer's Tick runs the job; the job's Do unschedules it, which stops the timer.
		/// </summary>
		public void SetMainThreadTimerAction(object t, TrackedJob tj)
		{
			var casted = t as DispatcherTimer;
			if (casted != null) casted.Tick += tj.DoTimerEvent;
		}
		public void StartMainThreadTimer(object t)
		{
			var casted = t as DispatcherTimer;
			if (casted != null) casted.Start();
		}
		/// <summary>
		/// Copies only the interval; to is stopped and then restarted with it.
		/// </summary>
		public void TransferMainThreadTimerInfo(object from, object to)
		{
			var casted = to as DispatcherTimer;
			var casted2 = from as DispatcherTimer;
			if (casted == null || casted2 == null) return;
			casted.Stop();
			casted.Interval = casted2.Interval;
			StartMainThreadTimer( casted);
		}

		public bool Init()
		{
			if (DefaultDispatcher != null) return true;
			var d=Dispatcher.FromThread(System.Threading.Thread.CurrentThread);
			if (d == null) return false;
			DefaultDispatcher = d;
			return true;
		}

		public Boolean GeneralIsInMainThread()
		{
			GetDefaultDispatcher();
			// Replaces TrackedJob.IsInMainThread with the dispatcher's own check, so later calls
			// skip this lookup.
			Interlocked.Exchange(ref TrackedJob.IsInMainThread, DefaultDispatcher.CheckAccess);
			return DefaultDispatcher.CheckAccess();
		}

		public T GetInMainThread<T>(Func<T> f)
		{
			var dd = DefaultDispatcher;
			if (dd == null)
			{
				T res = default(T);
				TrackedJob.InMainThread(() => res = f());
				return res;
			}
			object iret = dd.ImmediateSend(f);
			// A null result becomes default(T) instead of failing the cast.
			if (iret == null) return default(T);
			return (T)iret;
		}
		/// <summary>
		/// False until a dispatcher is known and once shutdown has begun, the case in which
		/// ImmediateSend throws.
		/// </summary>
		public bool CanDispatch
		{
			get
			{
				var d = DefaultDispatcher;
				if (d == null) return false;
				if (d.HasShutdownStarted) return false;
				return true;
			}
		}
	}

	public static class Blend
	{

		public static bool BlendEnv { get; private set; }
		public static void DesignInit()
		{
			// just incase it is called more than once
			Init(false);
		}

		public static void AppInit()
		{
			Init(true);
		}

		static Boolean blendinit = false;
		/// <summary>
		/// Only the first call counts. An implementation already installed, other than
		/// NoTrackedJobImpl, is left in place, and BlendEnv keeps its default.
		/// </summary>
		private static void Init(bool forapp)
		{
			if (blendinit) return;
			if (TrackedJob.impl == null || TrackedJob.impl is NoTrackedJobImpl)
			{
				BlendEnv = !forapp;
				TrackedJob.impl = new TrackedJobImpl();
				TrackedJob.TrackedJobInit();
			}
			Blend.blendinit = true;
		}
		public static void MainThreadIdle(Object o)
		{ 
		}
	}
}
