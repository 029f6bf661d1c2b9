using System;
using System.Linq;
using System.Deployment.Application;

using CT;

namespace UpdateManager
{
    /// <summary>
    /// Preliminary class. Lays framework for updates, and allows simple
    /// suppression of updates. More specialized classes will do more
    /// actual update work by using ClickOnce deployment.
    /// 
    /// SimpleUpdater knows how to raise events when restart or download
    /// is ready. But it needs delegates to know how to actually do them.
    /// </summary>
    public class SimpleUpdater : PropertyNotifier
	{
        /// <summary>
        /// For displaying the currently running version of the application
        /// (or a relevant statement if anything's amiss).
        /// </summary>
        public virtual object AppVersion { get { return null; } }

        /// <summary>
        /// This event is raised when Restart is complete,
        /// after a restart is requested -- but not automatically.
        /// Application shell (i.e., app launcher) developers
        /// must attach their own handler, to determine at
        /// what point to restart (e.g., launcher might need to shutdown the app too).
        /// </summary>
        public event EventHandler<EventArgs> RestartReady;
        /// <summary>
        /// This event is raised when the download of an update is complete.
        /// Presumably, host app will attach an event and offer the user
        /// a chance to restart at their convenience.
        /// </summary>
        public event EventHandler<EventArgs> DownloadReady;
        /// <summary>
        /// Raise for derived classes. (Can't invoke event from derived class).
        /// </summary>
        protected void RaiseDownloadReady()
        {
            // With no handlers attached there is nothing to schedule; handlers run later on a
            // background job, so the caller never waits on them.
            if (DownloadReady == null) return;
            TrackedJob.SchedBackground(() => DownloadReady(this, new EventArgs()));
        }
        /// <summary>
        /// Raise for derived classes. (Can't invoke event from derived class).
        /// </summary>
        protected void RaiseRestartReady()
        {
            // Same pattern as DownloadReady: skip when unsubscribed, otherwise hand the handlers
            // to a background job instead of calling them inline.
            if (RestartReady == null) return;
            TrackedJob.SchedBackground(() => RestartReady(this, new EventArgs()));
        }

        /// <summary>
        /// Initialize is called at a point considered to be
        /// 'at application load' after other properties
        /// have been set up (e.g., CheckInterval).
        /// </summary>
        public virtual void Initialize() { }
        /// <summary>
        /// This function is expected to restart the app.
        /// Base does nothing, so a launcher can determine
        /// what to do in a way reasonable for the entire application.
        /// </summary>
        public virtual void Reboot() { }
        /// <summary>
        /// Check for and possibly get an update.
        /// </summary>
        public virtual void Check() { }
        /// <summary>
        /// Display appropriate immediate-notice of users's intention
        /// to check, and call Check.
        /// </summary>
        public virtual void ManualCheck() { Check(); }
        /// <summary>
        /// Figure out what the issue is, and call the appropriate cancel method.
        /// </summary>
        public virtual void CancelInProgress() { }
        /// <summary>
        /// SimpleUpdater doesn't get into this; it always reports false
        /// and ignores attempts to set it.
        /// </summary>
        public virtual bool DotNetIssue
        {
            // Always false here; the setter discards the value so callers can assign it without
            // checking which updater they hold.
            get { return false; }
            set { }
        }
	}
}
