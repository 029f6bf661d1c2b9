/*
 * Starts the WPF application in one of three modes chosen by the first command-line argument: a
 * background temp-file cleaner ("-bk"), the font cache utility ("-fontcache"), or the normal UI.
 * Before the UI runs, Main supplies delegates to shared libraries so their context-affine calls go
 * through the WPF dispatcher. It then starts a dispatcher monitor whose stuck and unstuck events
 * drive a watchdog. The watchdog samples the main thread's stack and CPU time and compares each
 * sample with the previous one to tell a lock-up from slow progress. It shows a notifier window on
 * its own STA thread. AppSettings exposes window and font preferences stored in the in-process
 * repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CT;
using ctsettings = CT.Properties.Settings;
using PubSub;
using CTData;
using BriveRex;
using CommonExtensions;
using DoScript;
using System.Threading;
using System.Diagnostics;

namespace MelneFen
{
	public static class Startup
	{
		/// <summary>
		/// Holds the full argument array only when at least one argument was given; otherwise it
		/// stays null.
		/// </summary>
		public static string[] Argsgiven=null;

		public static void Exit(int code)
		{
			System.Environment.Exit(code);
		}

		/// <summary>
		/// Returns the first dot-separated segment of the running Application subclass's full type
		/// name; for example, "MelneFen.App" gives "MelneFen".
		/// </summary>
		internal static string GetAppNameSpace()
		{
			var type = Application.Current.GetType();
			var s = type.FullName;
			return s.Split('.').First();
		}

		/// <summary>
		/// Cleans in a loop while holding the cleaning role. It exits with 100 when the role is
		/// taken, with 99 when cleaning fails, and with 200 when the semaphore is signalled during
		/// a wait.
		/// </summary>
		private static void RunAsTempFileCleaner()
		{
			// become a cleaner only if available
			var semaphore = LocalHost.AcquireCleaningRole(false);
			if (semaphore == null)
			{
				Exit(100);
				return;
			}
			while (true)
			{
				if (!LocalHost._CleanFiles())	// some problem, cannot delete files
				{
					Exit(99);
					return;
				}
				// A timeout only starts the next cleaning round; a successful wait is the signal
				// for this process to stop.
				if (semaphore.WaitOne(30 * 1000))	// do cleaning every 30 seconds
				{
					Exit(200);	// semaphore become available, exit process
					return;
				}
			}
		}

		// this method bring up the font cache utility window
		// odd thing is that this is waiting on elevation, which should be easy. 
		// it is invoked when the utility detects a problem, but also when this
		// is requested on the command line, in which case elevation will never
		// get kicked in.  This could be bad.
		public static bool RunFontCacheFix()
		{
			// Returns true only when the dialog was shown in this already-elevated process.
			// Otherwise it requests an elevated relaunch with -fontcache and returns false, which
			// Main uses to skip starting the UI.
			if (FontCache.IsElevated())
			{
				using (FontCache fonts = new FontCache())
				{
					fonts.ShowDialog();
				}
				return true;
			}
			// Should spawn a new elevated process with [cmd] argument
            FontCache.Elevate("-fontcache");
			return false;
		}

		/// <summary>
		/// Adapter given to Handle.MTDispatch so its work goes through TrackedJob's background
		/// scheduler.
		/// </summary>
		private static void ViaSchedBackground(Action a)
		{
			TrackedJob.SchedBackground(a);
		}

		[STAThread]
		public static void Main(params string[] args)
		{
			// The handler reads Application.Current, so it can yield a name only once the App
			// below exists.
			ErrorManagement.AppNameSpaceRequested += GetAppNameSpace;

			Notifs.subscribekey = "<pubsub-subscribe-key>";
			Notifs.publishkey = "<pubsub-publish-key>";

			// Also called at the start of the notifier thread; DeadlockReport later lists threads
			// through ThreadGather.GetAllThreads.
			ThreadGather.Detect();
			Handle.MTDispatch = ViaSchedBackground;

			// The -bk and -fontcache modes return before the splash screen and App are created, so
			// those processes never show the main UI.
			if (args != null && args.Any() && args.First() == "-bk")
			{
				RunAsTempFileCleaner();
				return;
			}
			if (args != null && args.Any() && args.First() == "-fontcache")
			{
				RunFontCacheFix();
				return;
			}
			// Cancel quits, Yes runs the fix and continues only if it ran in this process, and No
			// continues normally.
			if (FontCache.DetectFileFlag())
			{
				var choice = MessageBox.Show("Problems running MelneFen have been detected. Do you want to launch the WPF Font Cache Utility?",
					"DIAGNOSTIC", MessageBoxButton.YesNoCancel);
				if (choice == MessageBoxResult.Cancel) return;
				if (choice == MessageBoxResult.Yes)
				{
					if (!RunFontCacheFix()) return;
				}
			}

			var splash = new SplashScreen("splash.png");
			// Show(false) turns off automatic closing, so the splash stays up until it is closed
			// through app.splash.
			splash.Show(false);

			// equip with contextaffine methods.

			EnhancedSyncContext.improve = WPFSyncContext.improvecontext;

			MarkDirty.CreateCollection = CTUtil.CreateObservableCollection;

			EventTargets.TestContextAffine = DispatcherExtensions.TestNeedDispatcher;
			EventTargets.GetInContextAffine = DispatcherExtensions.GetInContextAffine;
			EventTargets.RunInContextAffine = DispatcherExtensions.RunInContextAffine;

			if (args != null && args.Any())
			{
				Argsgiven = args;
				// An argument that starts with '?' and is longer than one character, such as
				// "?home", becomes the default startup target; a bare "?" is ignored.
				if (Argsgiven.First().Length > 1 && Argsgiven.First()[0] == '?')
				{
					Startuparea.Defaultstartup = Argsgiven.First();
				}
			}

			var app = new App();
			app.splash = splash;

			// The stuck handler samples this dispatcher's thread and suspends it when the handler
			// is called from another thread.
			DispatcherMonitor.StartMonitor(app.Dispatcher);
			DispatcherMonitor.DispatcherStuck += DispatcherMonitor_DispatcherStuck;
			DispatcherMonitor.DispatcherUnStuck += DispatcherUnstuck;
			try
			{
				app.Run();
			}
			catch (Exception e)
			{
				// Reports the failure, then rethrows with the original stack, so the exception
				// still leaves Main unhandled.
				ErrorManagement.ReportException(e);
				throw;
			}
		}

        /// <summary>
        /// Stack text from the last stuck report; a match on the next report means the main thread
        /// has not moved. It is cleared when the dispatcher recovers.
        /// </summary>
        static string lastmtstack=null;
		/// <summary>
		/// Highest main-thread CPU time seen so far, used to judge whether a thread stuck at the
		/// same stack is still doing work.
		/// </summary>
		static TimeSpan mainthreadcpu=new TimeSpan();
        /// <summary>
        /// Non-null while a notifier thread exists, so only one notifier is launched at a time.
        /// </summary>
        static Thread notifier = null;
		/// <summary>
		/// Window shown by the notifier thread; it is taken and cleared atomically when closing.
		/// </summary>
		static Window notifierwindow=null;

		static void DispatcherUnstuck(object sender, DispatcherStuckEventArgs e)
		{
			lastmtstack = null;
			UnNotifyUserOfStuckApp();
		}

		/// <summary>
		/// Captures the given thread's stack into stack and returns its total CPU time, looked up
		/// by native id; a mainid of -1, or no matching thread, gives zero. Another thread is
		/// suspended for the capture and always resumed in finally. Suspend throws
		/// ThreadStateException if that thread has not started or is dead.
		/// </summary>
		static TimeSpan GetStackFrom(Thread main, int mainid, ref StackTrace stack)
		{
            stack = null;
			TimeSpan rv = new TimeSpan();

			if (main == Thread.CurrentThread)
			{
				stack = new StackTrace();
				if (mainid != -1)
				{
					ProcessThread thread =
						Process.GetCurrentProcess().Threads.OfType<ProcessThread>().FirstOrDefault(pt => pt.Id == mainid);
					if (thread!=null) rv = thread.TotalProcessorTime;
				}
				return rv;
			}

            main.Suspend();
            try
            {
            stack = new StackTrace(main, true);
			if (mainid != -1)
			{
				ProcessThread thread=Process.GetCurrentProcess().Threads.OfType<ProcessThread>().FirstOrDefault(pt => pt.Id == mainid);
				if (thread != null) rv = thread.TotalProcessorTime;
			}
            }
            finally
            {
			main.Resume();
            }
			return rv;
		}

		/// <summary>
		/// Reports the stack of every gathered thread except the main and current ones. It skips
		/// threads in the Running state and those whose stack text is empty. Each thread is sent as
		/// its own ReportStack.
		/// </summary>
		static void DeadlockReport(Thread main)
        {                // someone has stolen the main thread, so we're probably deadlocked
            var allthreads = ThreadGather.GetAllThreads();
            allthreads.Remove(main);
            allthreads.Remove(Thread.CurrentThread);

            foreach (var m in allthreads)
            {
                if (m.ThreadState == System.Threading.ThreadState.Running)
                {
                    continue;
                }
                StackTrace stack=null;
				GetStackFrom(m, -1, ref stack);

				var ss = stack.ToString();
                if (ss.Trim().Length == 0)
                {
                    continue;
                }

                ErrorManagement.ReportStack(true, "Thread " + m.ManagedThreadId, "DeadLock?", null, ss);
            }
        }

		static void DispatcherMonitor_DispatcherStuck(object sender, DispatcherStuckEventArgs e)
		{
            // With no dispatcher thread there is nothing to sample.
            if (e.Dispatcher.Thread == null)
            {
                return;
            }

            StackTrace stack = null;
            bool dead = false;

            try
            {
				var cpu=GetStackFrom(e.Dispatcher.Thread, DispatcherMonitor.mainthreadnativeid, ref stack);
				
                var stackstring = stack.ToString();
                if (stackstring == lastmtstack)
                {
					// If the stack is unchanged and CPU has not risen above the recorded peak, the
					// thread is treated as locked. For example, 1200 ms then 1200 ms marks it
					// dead, while 1200 then 1450 reports 250 ms of work.
					if (cpu <= mainthreadcpu)
					{
						ErrorManagement.ReportStack(true, "Thread Inspector", "Main Thread Still Non-Responsive, No Forward Progress Indicated.", null,
							"    *** Same stack as in previous report ***\r\n");
						// this detects whether the CPU dedicated has increased, which indicates the thread is not locked otherwise on a lock(),
						// which we are looking for.

						// We are locked up pretty clearly.

						dead = true;
					}
					else
					{
						ErrorManagement.ReportStack(true, "Thread Inspector", "Main Thread at same stack position, expended " + (cpu-mainthreadcpu).TotalMilliseconds + " msec of CPU.", null,
										"    *** Same stack as in previous report ***\r\n");
					}
                }
                else
                {
                    lastmtstack = stackstring;

                    ErrorManagement.ReportStack(true, "Thread Inspector", "Main Thread Non-Reponsive", null, stackstring);

					// check for signature of uninitialized cache.
					// look for this call: System.Windows.Media.MediaContext.MilComposition_SyncFlush

					int index=stackstring.IndexOf("MilComposition_SyncFlush");
					// For example, in a 3000-character trace a match at index 500 writes the flag
					// and a match at 1500 does not; index 0 does not count either.
					if (index > 0 && index < stackstring.Length / 3)	// if we are running within the first 33% of stack trace,
					{
						// strange system is not initialized problem as of 2/2017
						FontCache.WriteFileFlag();
					}
				}

				// Keeps mainthreadcpu as a running maximum, so the next comparison is against the
				// highest value seen.
				if (cpu > mainthreadcpu) mainthreadcpu = cpu;
			}
            catch (ThreadStateException)
            {
                // The notifier is closed and no new one is shown for this event.
                CloseStuckMTNotifierWindow();   // close it if we got a threadstate exception
                return;
            }
            catch
            {
            }

            // Reached after a successful sample or after any other exception; dead tells the
            // window whether no progress was seen.
            NotifyUserOfStuckApp(dead);
		}

		public static void UnNotifyUserOfStuckApp()
		{
			ErrorManagement.ReportStack(true, "Thread Inspector", "Main thread has resumed.", null, "   (no stack trace needed)\r\n\r\n");
			CloseStuckMTNotifierWindow();
		}

		private static void CloseStuckMTNotifierWindow()
		{
			// Exchange takes and clears the window in one step, so only one caller closes it.
			// Close is posted to the window's own dispatcher because the window lives on the
			// notifier thread.
			var tmp = Interlocked.Exchange(ref notifierwindow, null);
			if (tmp != null)
			{
				tmp.Dispatcher.BeginInvoke(new Action(tmp.Close));
			}
		}

		static Window CreateNotifier()
		{
			return new notifystuck();
		}

		public static void NotifyUserOfStuckApp(bool dead)
		{
			// IsDead is updated on every call, before the check for an existing notifier.
			notifystuck.IsDead = dead;

			if (notifier != null) return;		// already launched

			notifier = new Thread(Notify);
            // WPF windows need an STA thread. If the apartment cannot be set, the launch is
            // abandoned and notifier is cleared so a later call can try again.
            if (!notifier.TrySetApartmentState(ApartmentState.STA))
            {
                    ErrorManagement.WriteToLog("Unable to launch main thread stuck notify window\r\n");
                    notifier = null;
                    return;
            }
            notifier.Start();
		}

		private static void Notify()
		{
            ThreadGather.Detect();
            try
            {
				// Runs on the notifier thread and blocks in the modal dialog until it closes; the
				// finally clears both fields so a later stuck event can launch a new notifier.
				if (notifierwindow != null) return;

                var sobj = notifierwindow = CreateNotifier();
				sobj.SafeShowDialog();
			}
			catch // if we can't show the message box, tough doody.
			{
			}
			finally
		    {
				notifierwindow = null;
                notifier = null;
            }         
        }

    }

	/// <summary>
	/// Each getter reads Repository.InProcess, passing a Handle that wraps a method raising the
	/// matching property change. The constructor supplies a default for each key.
	/// </summary>
	public class AppSettings : PropertyNotifier
	{
        private bool windowmin = false;
		public AppSettings()
		{
			Repository.InProcess.EstablishSetting("WindowState", WindowState.Maximized);
			Repository.InProcess.EstablishSetting("UseBigFonts", false);
			Repository.InProcess.EstablishSetting("FormColumnWidth", 300.0);

			Repository.InProcess.EstablishSetting("NormalWindowHeight", choosetarget.absminheight);
			Repository.InProcess.EstablishSetting("NormalWindowWidth", choosetarget.absminwidth);
			Repository.InProcess.EstablishSetting("NormalWindowLeft", 0.0);
			Repository.InProcess.EstablishSetting("NormalWindowTop", 0.0);
		}

		public WindowState WindowState
		{
			get
			{
                // Minimized is kept only in windowmin and never written to the repository, so the
                // stored state stays the last non-minimized one. Setting Minimized raises the
                // change directly.
                if (windowmin) return WindowState.Minimized;
				return Repository.InProcess.Get<WindowState>(new Handle(CheckWindowState), "WindowState");
			}
			set
			{
                if (value==WindowState.Minimized)
                {
                    windowmin = true;
                    _Raise("WindowState");
                }
                else
                {
                    windowmin = false;
                    Repository.InProcess.SetValue("WindowState", value);
                }
			}
		}

		private void CheckWindowState()
		{
			_Raise("WindowState");
		}

		public bool UseBigFonts
		{
			get
			{
				return Repository.InProcess.Get<bool>(new Handle(CheckUseBigFonts), "UseBigFonts");
			}
			set
			{
				Repository.InProcess.SetValue("UseBigFonts", value);
			}
		}

		private void CheckUseBigFonts()
		{
			_Raise("UseBigFonts");
		}

		private void CheckNormalWindowHeight()
		{
			_Raise("NormalWindowHeight");
		}

		public double NormalWindowHeight
		{
			get
			{
				var rv= Repository.InProcess.Get<double>(new Handle(CheckNormalWindowHeight), "NormalWindowHeight");
				// Stored values below the minimum are clamped on read, and the stored value is
				// left unchanged; for example, if the minimum were 400, a stored 100 would read as
				// 400.
				if (rv < choosetarget.absminheight) rv = choosetarget.absminheight;
				return rv;
			}
			set
			{
				Repository.InProcess.SetValue("NormalWindowHeight", value);
			}
		}

		private void CheckNormalWindowWidth()
		{
			_Raise("NormalWindowWidth");
		}

		public double NormalWindowWidth
		{
			get
			{
                var rv= Repository.InProcess.Get<double>(new Handle(CheckNormalWindowWidth), "NormalWindowWidth");
                // Applies the same clamp as the height, against choosetarget.absminwidth.
                if (rv < choosetarget.absminwidth)
                    rv = choosetarget.absminwidth;
                return rv;
			}
			set
			{
                Repository.InProcess.SetValue("NormalWindowWidth", value);
			}
		}

		private void CheckNormalWindowLeft()
		{
			_Raise("NormalWindowLeft");
		}

		private void CheckNormalWindowTop()
		{
			_Raise("NormalWindowTop");
		}

		public double  NormalWindowLeft
		{
			get
			{
				// Left and top are not clamped, so any stored position is returned as is.
				return Repository.InProcess.Get<double>(new Handle(CheckNormalWindowLeft), "NormalWindowLeft");
			}
			set
			{
				Repository.InProcess.SetValue("NormalWindowLeft", value);
			}
		}

		public double NormalWindowTop
		{
			get
			{				
				return Repository.InProcess.Get<double>(new Handle(CheckNormalWindowTop), "NormalWindowTop");
			}
			set
			{				
				Repository.InProcess.SetValue("NormalWindowTop", value);
			}
		}


	}
}
