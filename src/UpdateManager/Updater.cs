using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Deployment.Application;
using System.Reflection;
using System.ComponentModel;

using Fw = System.Windows.Forms.Application;
using CT;
using System.Diagnostics;

namespace UpdateManager
{
    /// <summary>
    /// A top-level class to (possibly) perform updates when the application starts.
    /// Tries to use a ClickOnce service to determine if update is needed, and
    /// can use below that to optionally download an install the update.
    /// Host application completely decides the actual update policy.
    /// Initially, two options are supported: never update, and always update.
    /// 
    /// This application and/or events must not require any Dispatch skills,
    /// because events (that UI gets from it) may come back on different threads.
    /// </summary>
    public class Updater : SimpleUpdater
    {
        #region low-level stuff
        /// <summary>
        /// Helper for NotifyPropertyChanged; use the current job's dispatch
        /// to talk to windows -- this code might be being called from
        /// a thread other than the one windows thinks of as 'nice'.
        /// </summary>
        protected void SchedBackground(Action a)
        { if (TrackedJob.SupportsScheduling) TrackedJob.SchedBackground(a); else a(); }
        /// <summary>
        /// Magically wrap any window notifications so you're not angry when
        /// they're called on a thread that doesn't agree with your UI's
        /// requirement that every widget be touched by the same (friggin') thread.
        /// </summary>
        protected new void RaisePropertyChanged(string n)
        { SchedBackground((new OneArgAction<string>(Raise, n)).Call); }
        /// <summary>
        /// Raise a property change, plus the changes of any properties
        /// that are computed from it.
        /// </summary>
        protected void Raise(string n)
        {
            // The named property is raised first, then every computed property that reads it, so
            // bindings to UpdateNeedsAttention, UpdatingAvailable and IsBusy refresh too.
            _Raise(n);
            // A null name is passed through once and is not matched against the dependent names.
            if (n == null) return;
            // UpdateNeedsAttention is RestartNeeded || UpdateDetected, so either one changing can
            // change it.
            if (n == "RestartNeeded" || n == "UpdateDetected")
                _Raise("UpdateNeedsAttention");
            // UpdatingAvailable and IsBusy both read GettingUpdate and Checking.
            if (n == "GettingUpdate" || n == "Checking")
            {
                _Raise("UpdatingAvailable");
                _Raise("IsBusy");
            }
            // UpdatingAvailable also reads UpdateEngineRunning.
            if (n == "UpdateEngineRunning")
                _Raise("UpdatingAvailable");
        }
        #endregion

        /// <summary>
        /// Some status messages use this to indicate what's going
        /// on with update services. Not sure what might display this.
        /// </summary>
        private string stato = "Status unknown";
        /// <summary>
        /// Some states are errors, and the exception message goes here,
        /// so other objects and UI can get to the error information.
        /// </summary>
        private string err = null;
        /// <summary>
        /// Means the updater has an update that requires an app restart
        /// in order to finalize, and we can reboot:
        /// call Reboot immediately or later.
        /// </summary>
        private bool restartneeded = false;
        /// <summary>
        /// Means the updater has detected an update that is available,
        /// but that has not been downloaded. Call Get on that day.
        /// </summary>
        private bool updatedetected = false;
        /// <summary>
        /// Means the updater is retrieving an update.
        /// This may be happening periodically in the background,
        /// or in response to the first discovery of an update.
        /// </summary>
        private bool gettingupdate = false;
        /// <summary>
        /// Means the update engine is running and can serve update requests;
        /// false means it's not working on a request either.
        /// </summary>
        private bool updatingavail = false;
        /// <summary>
        /// Provide a thinner version of ApplicationDeployment.
        /// It's null if we're using the Debugger, and also if not using a ClickOnce
        /// deployment as the application's deployment mechanism.
        /// </summary>
        private ApplicationDeployment _appDeployment = null;
        /// <summary>
        /// True while a check for updates is in progress.
        /// </summary>
        private bool doingcheck = false;
        /// <summary>
        /// Typically, if we're restarting the app, we won't need this
        /// information, because we won't run this code. However, we
        /// bookmark what version our installed version is before an
        /// update is detected (lastinstall). This is initialized
        /// when Initialize is called.
        /// </summary>
        private Version lastinst = null;
        /// <summary>
        /// Wraps a version found in the entry assembly when the application
        /// is not running under ClickOnce; displays it with a "/sa" suffix.
        /// </summary>
        public class StandAloneVersion
        {
            private Version wraps;
            public StandAloneVersion(Version wr) { wraps = wr; }
            public override string ToString()
            {
                return (wraps != null) ? wraps.ToString() + "/sa" : null;
            }
        }
        /// <summary>
        /// Percent downloaded.
        /// </summary>
        private int pcnt = 0;
        /// <summary>
        /// Set to true to always get the updates that are detected.
        /// </summary>
        private bool _alwaysget = false;
        /// <summary>
        /// Delay between automatic checks in milliseconds;
        /// -1 means don't check automatically.
        /// </summary>
        private int timerdelay = -1;
        /// <summary>
        /// Zero means manual checking; ProcessCheckInterval treats zero or negative as "no timer".
        /// </summary>
        private TimeSpan tspan = new TimeSpan(0, 0, 0);

        /// <summary>
        /// Seconds left until the next scheduled check, shown through IntervalRemaining and counted
        /// down by TickDown.
        /// </summary>
        private int remainsec = 0;
        /// <summary>
        /// Counts simulated checks; InvokeAsyncCheckForUpdates and InvokeAsyncDownload pick the
        /// simulated outcome from this count.
        /// </summary>
        private int test_checkcount = 0;

        /// <summary>
        /// Read when an install completes: true makes OnUpdateComplete reboot at once instead of
        /// raising RestartReady.
        /// </summary>
        private bool rebootafter = false;
        /// <summary>
        /// Captured just before shutdown so Current_Exit can relaunch through the activation
        /// address.
        /// </summary>
        private string appactivation = null;
        private bool dotnetissue = false;

        /// <summary>
        /// Simulation modes used when not running under ClickOnce.
        /// </summary>
        public enum TestMode
        {
            Production = 0,
            TestOnce = 1,
            TestHeavily = 2,
            // the program's own setting (App): the simulations rolled back, i.e. the Production behaviour
            Rollback = Production,
        }

        #region interesting properties
        /// <summary>
        /// This can be called at any time to refresh the UI
        /// state regarding updating. It is called from several
        /// places internally, but is also exported for host app's use.
        /// </summary>
        public string Status
        {
            get { return stato; }
            internal set
            {
                if (stato == value) return;
                stato = value;
                RaisePropertyChanged("Status");
            }
        }
        /// <summary>
        /// Some status messages come with exceptions; they end up here.
        /// </summary>
        public string Error
        {
            get { return err; }
            internal set
            {
                if (err == value) return;
                err = value;
                RaisePropertyChanged("Error");
            }
        }
        /// <summary>
        /// Conditions for RestartReady and similar info is here.
        /// </summary>
        public bool RestartNeeded
        {
            get { return restartneeded; }
            internal set
            {
                if (restartneeded == value) return;
                restartneeded = value;
                RaisePropertyChanged("RestartNeeded");
            }
        }
        /// <summary>
        /// True when an update has been detected but not yet downloaded.
        /// </summary>
        public bool UpdateDetected
        {
            get { return updatedetected; }
            internal set
            {
                if (updatedetected == value) return;
                updatedetected = value;
                RaisePropertyChanged("UpdateDetected");
            }
        }
        /// <summary>
        /// Display download status; say whether downloading or not.
        /// </summary>
        public bool GettingUpdate
        {
            get { return gettingupdate; }
            internal set
            {
                if (gettingupdate == value) return;
                gettingupdate = value;
                RaisePropertyChanged("GettingUpdate");
            }
        }
        /// <summary>
        /// Say whether the deployment service is available and ready to accept
        /// requests.
        /// </summary>
        public bool UpdatingAvailable
        {
            // Derived: true only when the engine runs and neither a check nor a download is in
            // flight. Raise refreshes it when any of the three changes.
            get { return UpdateEngineRunning && !GettingUpdate && !Checking; }
        }
        /// <summary>
        /// Display whether we're running the services, not whether the above condition is true,
        /// or not; we can still suppress updates but be running the updater pretending it's
        /// going to do stuff.
        /// </summary>
        public bool UpdateEngineRunning
        {
            get { return updatingavail; }
            internal set
            {
                if (updatingavail == value) return;
                updatingavail = value;
                RaisePropertyChanged("UpdateEngineRunning");
            }
        }
        /// <summary>
        /// Useful property for status bar display or change color behavior.
        /// </summary>
        public bool UpdateNeedsAttention
        {
            get { return RestartNeeded || UpdateDetected; }
        }
        /// <summary>
        /// True while checking for or retrieving an update.
        /// </summary>
        public bool IsBusy
        {
            get { return GettingUpdate || Checking; }
        }
        #endregion

        #region updater properties

        /// <summary>
        /// ClickOnce app deployment facility. Set once, at initialization, and
        /// leave alone.
        /// </summary>
        internal ApplicationDeployment appDeployment
        {
            get { return _appDeployment; }
            set
            {
                if (_appDeployment == value) return;
                // Write-once: reassigning the same instance is a no-op, but replacing a deployment
                // already set throws.
                if (_appDeployment != null)
                    throw new Exception("Attempting to set app deployment a second time");
                _appDeployment = value;
                // Publishes the activation address for other code; value must be non-null here, so
                // this runs only after the null check above.
                Repository.InProcess.SetValue("ActivationUri", _appDeployment.ActivationUri);
                // AppVersion prefers the deployment's version, so the displayed version can change
                // now.
                RaisePropertyChanged("AppVersion");
            }
        }
        /// <summary>
        /// Indicate if we're checking for updates.
        /// </summary>
        public bool Checking
        {
            get { return doingcheck; }
            internal set
            {
                if (doingcheck == value) return;
                doingcheck = value;
                RaisePropertyChanged("Checking");
            }
        }
        /// <summary>
        /// Version before update, updates here.
        /// </summary>
        public Version LastInstalledVersion
        {
            get { return lastinst; }
            internal set
            {
                if (lastinst == value) return;
                lastinst = value;
                RaisePropertyChanged("LastInstalledVersion");
            }
        }


        /// <summary>
        /// Return the loaded application's curent version.
        /// Note: if not running under ClickOnce, the version is taken
        /// from the entry assembly's name.
        /// </summary>
        public override object AppVersion
        {
            get
            {
                object Vers;
                if (appDeployment != null)
                    Vers = appDeployment.CurrentVersion;
                else if (TestingMode != TestMode.Production)
                    // for testing behavior
                    Vers = new Version(1, 0, 0, 0);
                else
                {
                    Assembly ea;
                    string a, vr;

                    try
                    {
                        // Debugger attached or not launched by ClickOnce gives null here, and the
                        // version falls back to the assembly name below.
                        var ad = SafeDeployment;
                        if (ad != null) return ad.CurrentVersion;
                    }
                    catch
                    { // this should never happen, and is also safe.
                    }

                    // Can be null when the process entry point is not managed; no version is shown
                    // in that case.
                    ea = Assembly.GetEntryAssembly();
                    if (ea == null) return null;
                    a = ea.FullName;
                    if (a == null) return null;

                    // look for version number in our own assembly's full name
                    vr = a.Split(new char[] { ',' })                         // break symbolic name into comma-separated segments
                        .Select(n => n.Trim())                               // clean segments
                        .Where(n => n.StartsWith("Version="))                // find which starts with Version=
                        .Select(n => n.Split(new char[] { '=' })[1])         // break up same segment at '='
                        .FirstOrDefault();                                  // extract the part after '='--if it exists
                    // The full name carried no "Version=" segment, for example "App,
                    // Culture=neutral".
                    if (string.IsNullOrEmpty(vr)) return null;
                    try
                    {
                        // Version throws on malformed text; that case shows no version at all.
                        Vers = new StandAloneVersion(new Version(vr));
                    }
                    catch
                    {
                        return null;
                    }
                }
                return Vers;
            }
        }
        #endregion

        #region logic properties


        /// <summary>
        /// Are we Releasing, or testing? Meaningful only when not under ClickOnce.
        /// From host app's perspective, we behave normally. Checking
        /// "sees" simulated updates, but never downloads anything; getting
        /// an update "downloads" quickly while we pretend installing it and requesting
        /// a restart.
        /// </summary>
        public TestMode TestingMode { get; set; }
        /// <summary>
        /// Returns true if we have no ClickOnce deployment and are not in Test mode.
        /// In that case we have no updates, because we weren't designed to work
        /// under those circumstances.
        /// </summary>
        internal bool initfailed
        {
            // Without ClickOnce, a test mode still counts as a working updater; only Production
            // without a deployment disables checking and timers.
            get { return appDeployment == null && TestingMode == TestMode.Production; }
        }

        /// <summary>
        /// Gets application deployment context, if available. Returns only something
        /// that's an ApplicationDeployment (i.e., ClickOnce found), ignores exception
        /// and returns null if it comes back (app started with Shell, not ClickOnce)
        /// or Debugger forces ClickOnce disabled.
        /// </summary>
        public static System.Deployment.Application.ApplicationDeployment SafeDeployment
        {
            get
            {
                // Checked on every read, so attaching a debugger later hides a deployment that was
                // already cached.
                if (Debugger.IsAttached) return null;
                // The lookup runs once: the cache holds either the deployment or the exception it
                // threw, so a failed lookup is not retried.
                if (curdeployment == null)
                    try
                    {
                        curdeployment = System.Deployment.Application
                            .ApplicationDeployment.CurrentDeployment;
                    }
                    catch (Exception me)
                    {
                        // Caching the exception keeps the field non-null, which stops later reads
                        // from trying again; the cast below turns it into null.
                        curdeployment = me;
                    }
                return curdeployment as System.Deployment.Application.ApplicationDeployment;
            }
        }
        /// <summary>
        /// Holds an ApplicationDeployment or the exception from the first lookup; shared by all
        /// instances.
        /// </summary>
        private static object curdeployment = null;
        #endregion

        #region methods for operating updater

        /// <summary>
        /// Initialize is called whenever the primary shell of the
        /// application is running. We attempt to set up a ClickOnce deployment
        /// service, if it's available, and schedule update heuristics.
        /// </summary>
        public override void Initialize()
        {
            Status = "Initializing...";
            // Engine stays off until a deployment or simulation is ready, which keeps Check and
            // Get from running during setup.
            UpdateEngineRunning = false;

            try
            {
                #region Exceptional deployment


                ApplicationDeployment ad = SafeDeployment;
                if (ad == null) // then unable to Deploy (standalone or Debugger)
                {
                    if (TestingMode == TestMode.Production)
                        Status = "Updating services are unavailable";
                    else DoTestInit();
                    // Returns before any handlers are wired and before ProcessCheckInterval; in
                    // Production that leaves automatic checking off.
                    return;
                }
                #endregion
                // Everything is all fine! but
                appDeployment = ad;

                // now get more recent version info and react to events
                LastInstalledVersion = appDeployment.CurrentVersion;
                // Raised explicitly because the setter above returns early when the same instance
                // was already assigned.
                RaisePropertyChanged("AppVersion"); // won't see deployment before now
                // Handlers are wired before the engine is marked running, so no check can start
                // before its completion is observed.
                appDeployment.CheckForUpdateCompleted += new CheckForUpdateCompletedEventHandler(appDeployment_CheckForUpdateCompleted);
                appDeployment.UpdateCompleted += new AsyncCompletedEventHandler(appDeployment_UpdateCompleted);
                appDeployment.UpdateProgressChanged += new DeploymentProgressChangedEventHandler(appDeployment_UpdateProgressChanged);
                UpdateEngineRunning = true;
                Status = "Updating services are available.";
                // CheckInterval may have been set before Initialize; apply it now that checking
                // can run.
                ProcessCheckInterval(); // reconsider automatic or manual
            }
            catch (Exception e)
            {
                // Any failure during setup, including the write-once throw, is treated like having
                // no deployment.
                if (TestingMode == TestMode.Production)
                {
                    Status = "Updating services are unavailable";
                    Error = e.Message;
                }
                else DoTestInit();
            }
        }
        /// <summary>
        /// Simulated services for testing when ClickOnce is not available.
        /// </summary>
        private void DoTestInit()
        {
            LastInstalledVersion = new Version(1, 0, 0, 0);
            UpdateEngineRunning = true;
            Status = "Simulated update services available.";
            RaisePropertyChanged("AppVersion");
            // Simulated mode honours CheckInterval the same way a real deployment does.
            ProcessCheckInterval();
        }

        /// <summary>
        /// Progress indicator in ClickOnce DownloadProgressChanged property.
        /// </summary>
        public int PercentDownloaded
        {
            get { return pcnt; }
            internal set
            {
                if (pcnt == value) return;
                pcnt = value;
                RaisePropertyChanged("PercentDownloaded");
            }
        }
        /// <summary>
        /// ClickOnce helper event.
        /// </summary>
        private void appDeployment_UpdateProgressChanged(object sender, DeploymentProgressChangedEventArgs e)
        {
            // ClickOnce reports 0..100; the setter raises a change only when the value actually
            // moves.
            PercentDownloaded = e.ProgressPercentage;
        }//appDeployment_UpdateProgressChanged

        /// <summary>
        /// Convenient control for the host UI -- call Get when UpdateDetected is true
        /// if you don't want to do it with this control.
        /// 
        /// Setting AlwaysGet to true gets an already detected update,
        /// and auto-gets the next update detected.
        /// Setting AlwaysGet to false won't disrupt an in-progress update.
        /// </summary>
        public bool AlwaysGet
        {
            get { return _alwaysget; }
            set
            {
                if (AlwaysGet == value) return;
                _alwaysget = value;
                RaisePropertyChanged("AlwaysGet");
                // Turning AlwaysGet on with an update already found starts the download right
                // away; Get ignores the call if busy.
                if (AlwaysGet && UpdateDetected) Get();
            }
        }

        /// <summary>
        /// Changing this value affects checking after the current countdown,
        /// not the current countdown itself.
        /// </summary>
        public TimeSpan CheckInterval
        {
            get { return tspan; }
            set
            {
                if (value == tspan) return;
                tspan = value;
                // Applied before the change notification, so bindings see the new interval only
                // after timers are set up.
                ProcessCheckInterval();
                RaisePropertyChanged("CheckInterval");
            }
        }
        /// <summary>
        /// Interpret CheckInterval, and AutoCheck if there's appropriate
        /// information in CheckInterval.
        /// </summary>
        private void ProcessCheckInterval()
        {
            if (initfailed) return;
            TimeSpan ti = CheckInterval;
            // Zero or negative intervals mean manual checking only.
            if (ti.Days < 0 || (ti.Days == 0 && ti.TotalSeconds <= 0))
            {
                CheckRepeatedly(0);
            } // manual checking
            else
            {
                // Clamps the local copy only; the milliseconds passed on come from tspan, and
                // CheckRepeatedly applies its own 10-second minimum.
                if (ti.TotalSeconds < 10) ti = new TimeSpan(0, 0, 10); // 10s default
                double tm = tspan.TotalMilliseconds;
                // An interval longer than int milliseconds (about 24.8 days) cannot be timed, so
                // it falls back to manual checking.
                if (tm > Int32.MaxValue) CheckRepeatedly(0); // manual checking
                else CheckRepeatedly(System.Convert.ToInt32(tm));
            }
        }
        /// <summary>
        /// This property is changed about once a second it turns out;
        /// bindings aren't supposed to use this information for visual
        /// impact because of this high frequency of change.
        /// 
        /// Tooltip in Status Bar should be just fine for this.
        /// </summary>
        public string IntervalRemaining
        {
            get
            {
                if (Checking) return "in progress";
                // -1 is the manual-checking marker set by CheckRepeatedly.
                if (timerdelay == -1) return "manual";
                // For example remainsec = 90 shows "in 00:01:30".
                TimeSpan s = new TimeSpan(0, 0, remainsec);
                return "in " + s.ToString();
            }
        }


        /// <summary>
        /// Sets up periodic checking every given number of milliseconds
        /// (at least 10 seconds); zero or less means manual checking only.
        /// </summary>
        /// <param name="every"></param>
        public void CheckRepeatedly(int every)
        {
            // Normalizes the delay: above 10000 ms kept, 1..10000 raised to 10000, zero or
            // negative becomes -1 for manual.
            if (every > 10000)
            { } // leave value alone
            else if (every > 0)
                every = 10000;
            else every = -1;

            // no change no need to be careful
            if (every == timerdelay) return;
            // Stored before scheduling because CheckOnSchedule reads timerdelay for the countdown
            // and next delay.
            timerdelay = every;
            if (timerdelay == -1)
            {
                // Without scheduling support no timers could have been started, so there is
                // nothing to stop.
                if (!TrackedJob.SupportsScheduling) return;
                // Stops timed work by the delegates given here, including the scheduled
                // CheckOnSchedule chain.
                TrackedJob.StopTimer(CheckOnSchedule);
                TrackedJob.StopTimer(TickDown);
                // tick tock ends, let callers know
                Raise("IntervalRemaining");
            }
            else
            {
                // Earlier chains are stopped first; only the delayed CheckOnSchedule below starts
                // a chain, since the immediate first check does not reschedule itself.
                if (TrackedJob.SupportsScheduling)
                {
                    TrackedJob.StopTimer(CheckOnSchedule);
                    TrackedJob.StopTimer(TickDown);
                }
                TrackedJob.DispatchDelayed(CheckOnSchedule, timerdelay);
                TrackedJob.DispatchDelayed(TickDown, 1000); // countdown display, yuk
                // Runs the first check immediately instead of waiting a full interval.
                remainsec = timerdelay / 1000;
                Raise("IntervalRemaining");
                Check();
            }
        }
        /// <summary>
        /// Display appears to be decremented every second.
        /// </summary>
        public void TickDown()
        {
            // Clamped at zero so the display never goes negative when a check is late.
            remainsec--;
            if (remainsec < 0) remainsec = 0;
            Raise("IntervalRemaining");
            // Reschedules itself every second; it keeps going until stopped through TrackedJob.
            TrackedJob.DispatchDelayed(TickDown, 1000); // countdown display, yuk
        }
        #region ClickOnce update initiation
        /// <summary>
        /// Can be called immediate; doesn't call back to us necessarily in the
        /// current thread, so no blocking. Single entry point for async update.
        /// </summary>
        private void InvokeAsyncCheckForUpdates()
        {
            if (TestingMode != TestMode.Production)
            {
                // These conditions are set up per timing schedule for testing control
                bool cancel = false;
                Exception error = null;
                bool upavail = false;
                Version v = LastInstalledVersion;

                // Simulated sequence by call count: 1 cancelled, 2 throws immediately, 3 completes
                // with an error, 4 no update, 5 update at the current version, 6 and later version
                // 2.0. TestOnce reports 2.0 from the second call onward.
                test_checkcount++;
                if (((TestingMode == TestMode.TestOnce) &&
                    (test_checkcount > 1)) ||
                    (test_checkcount >= 6))
                {
                    upavail = true;
                    v = new Version(2, 0, 0, 0);
                }
                else if (test_checkcount == 1) cancel = true;
                else if (test_checkcount == 2)
                    throw new Exception("simulated immediate exception thrown");
                else if (test_checkcount == 3)
                    error = new Exception("Unexpected exception simulated.");
                else if (test_checkcount == 4) { } // no update available
                else if (test_checkcount == 5) upavail = true;
                // Completion arrives 2 seconds later, like the asynchronous ClickOnce event.
                TrackedJob.DispatchDelayed(() =>
                {
                    OnCheckComplete(cancel, error, upavail, v);
                }, 2000);
            }
            else if (appDeployment != null) appDeployment.CheckForUpdateAsync();
        }
        /// <summary>
        /// Resets the countdown, checks, and schedules the next check.
        /// </summary>
        public void CheckOnSchedule()
        {
            // Whole seconds; for example a 15000 ms delay starts the countdown at 15.
            remainsec = timerdelay / 1000;
            Raise("IntervalRemaining");
            // Check returns without doing anything when busy or unavailable, so an overlapping
            // tick skips a check instead of queueing one.
            Check();
            // Self-rescheduling; this is what keeps automatic checks going.
            TrackedJob.DispatchDelayed(CheckOnSchedule, timerdelay);
        }
        /// <summary>
        /// Check requested by the user; reports by message box why
        /// a check can't be started, or if starting it failed.
        /// </summary>
        public override void ManualCheck()
        {
            // Without a deployment in Production nothing can be checked; tell the user why.
            if (initfailed)
            {
                MessageBox.Show("Initialization failed -- Deployment system is down.\r\n" +
                    " Status: " + Status + "\r\n Error: " + Error);
                return;
            }
            if (!UpdatingAvailable)
            {
                if (GettingUpdate || Checking)
                {
                    MessageBox.Show("Already checking for, or retrieving, an update.\r\n" +
                        " Status: " + Status + "\r\n Error: " + Error);
                }
                else MessageBox.Show("Not sure why updating is unavailable.\r\n" +
                    " Status: " + Status + "\r\n Error: " + Error);
                return;
            }
            // Set before the async call so the completion handler's reset of Checking is not
            // overwritten.
            Checking = true;
            try
            {
                Status = "checking for updates...";
                InvokeAsyncCheckForUpdates();
            }
            catch (Exception e)
            {
                Status = "An error occurred while checking for updates";
                Error = e.Message;
                // An immediate failure means no completion will arrive, so Checking must be
                // cleared here.
                Checking = false;
                MessageBox.Show("Calling for async update failed.\r\n" +
                    " Status: " + Status + "\r\n Error: " + Error);
            }
        }
        private void ShowDeploymentInfo()
        {
            string s = "";
            if (appDeployment == null) s = "No app deployment";
            else
            {
                s += "ActivationUri:" + appDeployment.ActivationUri + "\r\n";
                s += "Version:" + appDeployment.CurrentVersion + "\r\n";
                s += "DataDirectory:" + appDeployment.DataDirectory + "\r\n";
                s += "IsFirstRun:" + appDeployment.IsFirstRun.ToString() + "\r\n";
                s += "TimeOfLastUpdateCheck:" + appDeployment.TimeOfLastUpdateCheck + "\r\n";
                s += "UpdatedVersion:" + appDeployment.UpdatedVersion + "\r\n";
                s += "UpdateLocation:" + appDeployment.UpdateLocation + "\r\n";
            }
            MessageBox.Show(s);
        }
        /// <summary>
        /// If updating is available, start an async check for updates;
        /// otherwise do nothing.
        /// </summary>
        public override void Check()
        {
            // Silent counterpart to ManualCheck: the timer calls this, and failures go only to
            // Status and Error.
            if (initfailed) return;
            if (!UpdatingAvailable) return;
            Checking = true;
            try
            {
                Status = "checking for updates...";
                InvokeAsyncCheckForUpdates();
            }
            catch (Exception e)
            {
                Status = "An error occurred while checking for updates";
                Error = e.Message;
                // No completion event follows a synchronous throw; clearing Checking keeps the
                // updater usable.
                Checking = false;
            }
        }
        #endregion
        /// <summary>
        /// One cancel call that does limited smart stuff.
        /// </summary>
        public override void CancelInProgress()
        {
            // Downloading takes priority; only one operation is cancelled per call.
            if (GettingUpdate) InvokeCancelGetting();
            else if (Checking) InvokeCancelChecking();
        }
        /// <summary>
        /// Stop downloading an update.
        /// </summary>
        private void InvokeCancelGetting()
        {
            if (TestingMode == TestMode.Production)
            {
                if (appDeployment != null) appDeployment.UpdateAsyncCancel();
            }
            else
            {
                if (!GettingUpdate) return;
                // Stops the simulated progress and reports a cancelled completion in its place.
                TrackedJob.StopTimer(LikeDownload);
                OnUpdateComplete(true, null, null);
            }
        }
        /// <summary>
        /// Stop looking for updates.
        /// </summary>
        private void InvokeCancelChecking()
        {
            if (TestingMode == TestMode.Production)
            {
                if (appDeployment != null) appDeployment.CheckForUpdateAsyncCancel();
            }
            else
            {
                if (!Checking) return;
                // Noplace to cancel this dumb implementation.
            }
        }
        /// <summary>
        /// True if Reboot is called as soon as a restart is needed.
        /// </summary>
        public bool RebootAfter
        {
            get { return rebootafter; }
            set
            {
                if (rebootafter == value) return;
                rebootafter = value;
                RaisePropertyChanged("RebootAfter");
                // Turning RebootAfter on while a restart is pending reboots right away.
                if (rebootafter && RestartNeeded) Reboot();
            }
        }
        /// <summary>
        /// Only called for testing when ClickOnce is not an option.
        /// </summary>
        private void LikeDownload()

        {
            // Simulated download: 10 percent per second, so about 10 seconds to finish.
            PercentDownloaded += 10;
            if (PercentDownloaded >= 100)
            {
                // The simulated new version differs from the simulated running 1.0, so a restart
                // becomes needed.
                OnUpdateComplete(false, null, new Version(2, 0, 0, 0));
            }
            else TrackedJob.DispatchDelayed(LikeDownload, 1000);
        }
        /// <summary>
        /// Can be returned immediately. Shouldn't block the current thread.
        /// </summary>
        private void InvokeAsyncDownload()
        {
            if (TestingMode != TestMode.Production)
            {
                if (TestingMode == TestMode.TestHeavily)
                {
                    // TestHeavily outcomes follow the check count: up to 6 throws immediately, 7
                    // cancels, 8 fails; later counts download normally.
                    if (test_checkcount <= 6) // num of test steps in CheckForUpdate up top
                        throw new Exception("Immediate exception simulated.");
                    else if (test_checkcount == 7)
                    {
                        OnUpdateComplete(true, null, null);
                        return;
                    }
                    else if (test_checkcount == 8)
                    {
                        OnUpdateComplete(false, new Exception("Unexpected exception simulated"),
                            null);
                        return;
                    }
                }
                // Reset so the simulated 10-percent steps start from zero.
                PercentDownloaded = 0;
                TrackedJob.DispatchDelayed(LikeDownload, 1000);
            }
            else if (appDeployment != null) appDeployment.UpdateAsync();
        }
        /// <summary>
        /// In the case that an update is underway, we can only download once.
        /// Suppress a second or subsequent Get request if one's already going.
        /// </summary>
        public void Get()
        {
            // Needs a detected update and no other check or download, which blocks a second
            // concurrent Get.
            if (!UpdatingAvailable || !UpdateDetected) return;
            try
            {
                // Set before starting so a recursive Get from AlwaysGet or a rapid second call
                // returns at the guard.
                GettingUpdate = true;
                PercentDownloaded = 0;
                Status = "Downloading update...";
                InvokeAsyncDownload();
            }
            catch (Exception e)
            {
                Status = "An error occurred while downloading an update";
                // No completion follows a synchronous failure, so GettingUpdate is cleared here.
                Error = e.Message;
                GettingUpdate = false;
            }
        }
        /// <summary>
        /// Ignore this command if no restart is needed and exit.
        /// </summary>
        public override void Reboot()
        {
            // Reboot is safe to call at any time; it only acts after an installed update needs a
            // restart.
            if (!RestartNeeded) return;
            RebootImmediately();
        }
        /// <summary>
        /// Do the reboot because it's been determined it's convenient.
        /// </summary>
        public void RebootImmediately()
        {
            // Marked off first so nothing starts another check or download during shutdown.
            UpdateEngineRunning = false;
            // The handler is attached before Shutdown so the relaunch happens on exit.
            Application.Current.Exit += new ExitEventHandler(Current_Exit);
            // The address is captured now because it is used after shutdown has begun.
            if (appDeployment != null && appDeployment.ActivationUri != null)
                appactivation = appDeployment.ActivationUri.ToString();
            // Only requests shutdown; the relaunch happens in Current_Exit.
            Application.Current.Shutdown();
        }
        /// <summary>
        /// Once we've been shut down, start the app again: through its
        /// activation address if there is one, otherwise by a plain restart.
        /// </summary>
        private void Current_Exit(object sender, ExitEventArgs e)
        {
            // Without an activation address, restart the executable directly; otherwise relaunch
            // through ClickOnce so the new version starts.
            if (string.IsNullOrEmpty(appactivation)) Fw.Restart();
            else Process.Start(appactivation);
        }
        #endregion

        #region event handlers
        /// <summary>
        /// Wires to CheckForUpdateCompleted.
        /// </summary>
        private void appDeployment_CheckForUpdateCompleted(
            object sender, CheckForUpdateCompletedEventArgs e)
        {
            bool canc = e.Cancelled;
            Exception err = e.Error;
            bool upavail = false;
            Version ver = null;
            // The event's other fields are read only when not cancelled and no error, since
            // ClickOnce refuses them otherwise.
            if (!canc && err == null)
            {
                upavail = e.UpdateAvailable;
                if (upavail) ver = e.AvailableVersion;
            }
            OnCheckComplete(canc, err, upavail, ver);
        }
        /// <summary>
        /// Called from complete event, or timer.
        /// </summary>
        /// <param name="canc"></param>
        /// <param name="err"></param>
        /// <param name="upavail"></param>
        /// <param name="ver"></param>
        private void OnCheckComplete(bool canc, Exception err, bool upavail, Version ver)
        {
            // Cleared first so every outcome, including cancel and error, leaves the updater
            // available again.
            Checking = false;
            if (canc) // cancelled
            {
                Status = "Cancelled check for updates";
            }
            else if (err != null)
            {
                Status = "An error occurred while checking for updates";
                Error = err.Message;
            }
            else if (!upavail)
            {
                // Error is not cleared on later success; it keeps the last error message.
                Status = "There are no updates at this time";
            }
            else if (ver == LastInstalledVersion)
            {
                Status = "The current version has already been installed.";
            }
            else
            {
                UpdateDetected = true;
                Status = "An update is available";
                // DownloadReady tells the host an update is available; with AlwaysGet the download
                // starts right after.
                RaiseDownloadReady();
                if (AlwaysGet) Get();
            }
        }
        /// <summary>
        /// Wires to UpdateComplete.
        /// </summary>
        private void appDeployment_UpdateCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // UpdatedVersion is read on every completion, including cancelled and failed ones; it
            // is used only on success.
            OnUpdateComplete(e.Cancelled, e.Error, appDeployment.UpdatedVersion);
        }
        /// <summary>
        /// Called from complete event, or timer.
        /// </summary>
        private void OnUpdateComplete(bool canc, Exception err, Version newver)
        {
            // Cleared first so every outcome re-enables checking and Get.
            GettingUpdate = false;
            if (canc)
            {
                Status = "The installation of an update was cancelled";
            }
            else if (err != null)
            {
                Status = "An error occurred while downloading the update";
                Error = err.Message;
            }
            else
            {
                UpdateDetected = false;
                LastInstalledVersion = newver;
                Status = "Update has been installed";
                // Now figure out if there's something not yet running
                var d = AppVersion as Version;
                // With no comparable running version there is nothing to restart into.
                if (d == null) RestartNeeded = false;
                else RestartNeeded = (LastInstalledVersion != d);
                // RebootAfter restarts immediately; otherwise the host decides when to restart
                // through RestartReady.
                if (RestartNeeded && RebootAfter) Reboot();
                else if (RestartNeeded) RaiseRestartReady();
            }
        }
        /// <summary>
        /// Flags a problem with the .Net libraries the application depends on.
        /// </summary>
        public override bool DotNetIssue
        {
            get { return dotnetissue; }
            set
            {
                if (dotnetissue == value) return;
                dotnetissue = value;
                RaisePropertyChanged("DotNetIssue");
            }
        }
        #endregion
    }
}
