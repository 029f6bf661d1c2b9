/*
 * A control that, once loaded, fetches a ping resource through WebManager one minute after each
 * success. On a fetch error it asks the user whether to continue, or raises OnFatalError. A
 * PingState field guarded by lock(this) moves through NotStarted, Started, Delayed and InProgress,
 * then back to Started on success, or through Failed and then Delayed with a 5-second retry. Each
 * step first checks the state it expects, so a Halt (Stopped) at any point ends the cycle. lastwm
 * holds the in-flight fetch so Halt can cancel it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using CT;
using CT.Net;

namespace BriveRex
{
    /// <summary>
    /// Implement a fatal error handler to cut off operation after an extended network outage.
    /// </summary>
    public class Pinger : Control
    {
        public Pinger()
        {
            Focusable = IsTabStop = false;
            Loaded += Pinger_Loaded;
        }

        void Pinger_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing, plus the NotStarted check, starts the loop only once even if the
            // control loads again.
            Loaded -= Pinger_Loaded;
            lock (this)
            {
                if (mystate != PingState.NotStarted)
                    return;
                mystate = PingState.Started;
            }
            Sched();
        }

        private void Sched()
        {
            // Without scheduling support the state stays Started and no ping runs.
            if (!TrackedJob.SupportsScheduling)
                return;
            lock (this)
            {
                if (mystate != PingState.Started)
                    return;
                mystate = PingState.Delayed;
            }
            TrackedJob.RunDelayed(DoPing, OneMinute);
        }
        private const int OneMinute = 60000;
        public enum PingState { NotStarted, Started, Delayed, InProgress, Failed, Stopped }
        private PingState mystate = PingState.NotStarted;

        private void DoPing()
        {
            lock (this)
            {
                if (mystate != PingState.Delayed)
                    return;
                mystate = PingState.InProgress;
            }
            WebManager wm = new WebManager("Pinging web access");
            wm.Url = Values.StaticResource(null, "resource/ping.htm");
            wm.CacheLevel = System.Net.Cache.RequestCacheLevel.NoCacheNoStore;
            wm.OnError = OnPingError;
            wm.RetryCount = 1;
            // The state is rechecked after the request is built, since Halt may have run
            // meanwhile; only then is lastwm published for Halt to cancel.
            lock (this)
            {
                if (mystate != PingState.InProgress)
                    return;
                lastwm = wm;
            }
            // The fetched content is ignored; success only triggers the next schedule.
            wm.Fetch(DoNothing);
        }

        private void DoNothing(string ign)
        {
            lock (this)
            {
                lastwm = null;
                if (mystate != PingState.InProgress)
                    return;
                mystate = PingState.Started;
            }
            Sched();
        }

        private void QuietlyDie()
        {
            lock (this)
            {
                lastwm = null;
            }
        }

        private WebManager lastwm = null;

        /// <summary>
        /// Sets Stopped under the lock, then cancels the in-flight fetch and the pending DoPing
        /// timer outside it; repeated calls return early.
        /// </summary>
        public void Halt()
        {
            WebManager cancelme = null;
            lock (this)
            {
                if (mystate == PingState.Stopped)
                    return;
                mystate = PingState.Stopped;
                cancelme = lastwm;
                lastwm = null;
            }
            if (cancelme != null)
                cancelme.Cancel();
            TrackedJob.StopTimer(DoPing);
        }

        public event RoutedEventHandler OnFatalError = null;

        private void OnPingError(Exception ex)
        {
            lock (this)
            {
                lastwm = null;
                // A cancelled fetch, such as one cancelled by Halt, is not treated as an outage.
                if (ex is CancelException)
                    return;
                if (mystate != PingState.InProgress)
                    return;
                mystate = PingState.Failed;
            }
            // With no OnFatalError subscriber the user can only acknowledge, and pinging then
            // resumes.
            if (OnFatalError == null)
            {
                Message.Show("Access to the Internet may have been lost. Currently there is no automatic shutdown established for this condition. Try to correct the problem, and when you are ready to continue, select 'OK'", "Important", MessageBoxButton.OK, MessageBoxImage.Hand);
            } else
            {
                var r = Message.Show("Access to the Internet may have been lost.\r\nIf you can correct the problem, please do so.\r\nOtherwise shut down MelneFen now by selecting 'No' below.\r\n\r\nRe-establish access to the Internet?", "Important", MessageBoxButton.YesNo, MessageBoxImage.Hand);
                if (r == MessageBoxResult.No)
                {
                    // Choosing No leaves the state at Failed, which stops the cycle, and raises
                    // OnFatalError in the background.
                    TrackedJob.SchedBackground(() => OnFatalError(this, new RoutedEventArgs()));
                    return;
                }
            }
            lock (this)
            {
                if (mystate != PingState.Failed)
                    return;
                mystate = PingState.Delayed;
            }
            // The retry waits 5 seconds instead of a minute.
            TrackedJob.RunDelayed(DoPing, 5000);
        }

    }
}
