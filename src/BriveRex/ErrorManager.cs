/*
 * Routes user-facing notices, floating controls and abort/retry/ignore prompts through replaceable
 * static delegates, each with a simple default. The default timed notification overlays a bordered
 * text block on the main window's first panel. It falls back to a message box when there is no
 * application, window or panel. Exception and stack-trace reporting pass straight through to
 * ErrorManagement. AbortOrRetry and AbortRetryIgnore build the prompt text and hand the retry and
 * ignore actions to DoAbortRetryIgnore, whose default can ask a follow-up question and shut the
 * application down.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CT;

namespace BriveRex
{
    public static class ErrorManager
    {
        /// <summary>
        /// Defaults apply when tnd is null: black background, yellow text and no drop action. The
        /// notice is removed after the given seconds.
        /// </summary>
        public static void DefaultTimedNotification(string msg, int seconds,TimedNotificationDetails tnd)
        {
            // The drop action runs after the overlay is removed, or after Message.Show returns on
            // the fallback paths.
            Action actionstotake = null;
            Brush bgcolor = Brushes.Black;
            Brush fgcolor = Brushes.Yellow;
            if (tnd != null)
            {
                actionstotake = tnd.dropaction;
                if (tnd.alert)
                {
                    bgcolor = Brushes.Red;
                    fgcolor = Brushes.White;
                }
            }
            if (Application.Current == null)
                ShowMessageBox(msg,actionstotake);
            else
            {
                Window w = Application.Current.MainWindow;
                if (w == null)
                    ShowMessageBox(msg, actionstotake);
                else
                {
                    // Uses the first Panel found among the main window's descendants; the notice
                    // is added there and removed again after the given seconds.
                    var p = w.Descendants().OfType<Panel>().FirstOrDefault();
                    if (p == null)
                        ShowMessageBox(msg, actionstotake);
                    else
                    {
                        var border = new Border() { BorderBrush = Brushes.Black, BorderThickness = new Thickness(4), Background = bgcolor, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                        border.Child = new TextBlock() { Text = msg, Foreground = fgcolor };
                        p.Children.Add(border);
                        // The delay is in milliseconds, so seconds = 5 gives 5000. Removal and the
                        // drop action happen together in the delayed callback.
                        TrackedJob.DispatchDelayed(() =>
                        {
                            p.Children.Remove(border);
                            if (actionstotake != null) actionstotake();
                        }, seconds * 1000);
                    }
                }
            }
        }
        /// <summary>
        /// Fallback used whenever no panel in the main window can host the notice. The drop action
        /// still runs, just without the timed delay.
        /// </summary>
        internal static void ShowMessageBox(string msg, Action dropaction)
        {
            Message.Show(msg);
            if (dropaction != null) dropaction();
        }

        /// <summary>
        /// Any replacement assigned to DoTimedNotificationBase must match this signature.
        /// </summary>
        public delegate void TimedNotificationFunc(string msg, int seconds,TimedNotificationDetails tnd);

        public static Action<string> DoMessageNotification = (msg) => { Message.Show(msg); };
        public static TimedNotificationFunc DoTimedNotificationBase = new TimedNotificationFunc(DefaultTimedNotification);
        /// <summary>
        /// Callers keep this single entry point while the implementation is swapped through
        /// DoTimedNotificationBase.
        /// </summary>
        public static void DoTimedNotification(string msg, int seconds,TimedNotificationDetails tnd)
        {
            DoTimedNotificationBase(msg, seconds,tnd);
        }
        public static Action EndTimedNotification = () => { };

        /// <summary>
        /// Empty marker types. Their shared instances below carry no data, so they can be told
        /// apart only by type or reference.
        /// </summary>
        public class FBOT { }
        public static FBOT FloatBareOnTop = new FBOT();
        public class UseAlt { }
        public static UseAlt UseAlternate = new UseAlt();
        public static Action<FrameworkElement, FrameworkElement, object, Action<object>> ShowFloatingControl = null;
        public static void ShowFloater(FrameworkElement content = null, FrameworkElement relativeto = null, object position = null, Action<object> donefloating = null)
        {
            // ShowFloatingControl is null by default. In that case the user is told floating
            // display is unavailable, and donefloating still receives null so the caller's
            // completion logic runs.
            if (ShowFloatingControl != null) ShowFloatingControl(content, relativeto, position, donefloating);
            else
            {
                Message.Show("Floating control display has not been implemented.");
                if (donefloating != null) donefloating(null);
            }
        }

        public static string ApplicationNameSpace { get { return ErrorManagement.ApplicationNameSpace; } }
        public static string LogFileName { get { return ErrorManagement.LogFileName; } }
        public static void ReportException(Exception ex)
        {
            ErrorManagement.ReportException(ex);
        }
        public static void ReportStackTrace(string msg)
        {
            ErrorManagement.ReportStackTrace(msg);
        }
        public static Action<string, bool, Action, Action> DoAbortRetryIgnore = new Action<string, bool, Action, Action>(DefaultAbortRetryIgnore);
        /// <summary>
        /// Schedules the shutdown of the current application through TrackedJob.SchedAfter instead
        /// of calling it directly.
        /// </summary>
        public static Action Shutdown = () => 
        {
            CT.TrackedJob.SchedAfter(Application.Current.Shutdown);
        };
        /// <summary>
        /// Ignoring is not offered here. With the default handler, declining the retry leads
        /// straight to Shutdown.
        /// </summary>
        public static void AbortOrRetry(string action, Exception err, Action a)
        {
            string msg = "Error while " + action + ": " + err.Message + "\r\n\r\nCompleting this activity is important to proper application function, and without it, the application will need to shut down.\r\n\r\nDo you want to retry this operation?";
            DoAbortRetryIgnore(msg, false, a, null);
        }
        public static void AbortRetryIgnore(string action, Exception err, Action a, Action<Exception> b)
        {
            string msg = "Error while " + action + ": " + err.Message + "\r\n\r\nCompleting this activity is required for certain application functionality, but you may choose to continue running with this functionality disabled.\r\n\r\nDo you want to retry the operation so as to retain full functionality?";
            Action reponignore = null;
            // Wraps the ignore callback so it receives the original exception. When b is null, no
            // ignore action is passed.
            if (b != null) reponignore = () => b(err);
            DoAbortRetryIgnore(msg, true, a, reponignore);
        }
        /// <summary>
        /// Yes retries by calling a. No leads to Shutdown unless ignoring is allowed and the user
        /// then declines shutting down, in which case onignore runs if given. For example, with
        /// allowignore true, answering No then No runs onignore, while No then Yes shuts down.
        /// </summary>
        private static void DefaultAbortRetryIgnore(string msg, bool allowignore, Action a, Action onignore)
        {
            var res = Message.Show(msg, allowignore ? "Critical Error" : "Unexpected Error", MessageBoxButton.YesNo);
            if (res == MessageBoxResult.Yes)
            {
                a();
            }
            else
            {
                if (allowignore)
                {
                    var res2 = Message.Show("Would you prefer to shut down the application now?", "Additional Options", MessageBoxButton.YesNo);
                    if (res2 != MessageBoxResult.Yes)
                    {
                        if (onignore != null) onignore();
                        return;
                    }
                }
                Shutdown();
            }
        }
    }
}
