/*
 * Lets UI-thread code wait until the dispatcher has worked through queued work above idle
 * priority. It does this by pushing a nested dispatcher frame that an idle-priority callback ends.
 */
using System;
using System.Threading;
using System.Windows.Threading;

namespace BriveRex
{
    public static class DispatcherHelper
    {
        static readonly DispatcherOperationCallback exitFrameCallback = new DispatcherOperationCallback(ExitFrame);
        /// <summary>
        /// Blocks current execution while background processing and redraw occurs
        /// </summary>
        public static void WaitForPriority()
        {
            Dispatcher d = Dispatcher.FromThread(Thread.CurrentThread);
            if (d == null) throw new Exception("WaitForPriority() must be called from a UI thread");

            DispatcherFrame f = new DispatcherFrame();
            DispatcherOperation op = d.BeginInvoke(DispatcherPriority.ApplicationIdle, exitFrameCallback, f);
            // Runs a nested message loop here until ExitFrame sets Continue to false, which
            // happens once the dispatcher reaches ApplicationIdle priority.
            Dispatcher.PushFrame(f);

            // in case it really wasn't processed
            if (op.Status != DispatcherOperationStatus.Completed)
            {
                op.Abort();
            }
        }

        static object ExitFrame(object state)
        {
            DispatcherFrame f = state as DispatcherFrame;
            f.Continue = false;
            return null;
        }
    }
}
