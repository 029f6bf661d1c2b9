using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows;

namespace CT
{
	/// <summary>
	/// The program's error handling: the log file, reports of exceptions and stacks, messages to the
	/// user, and the abort-or-retry question asked when a needed operation fails. The window layer
	/// may replace the notification hooks; by default messages go to a message box and timed
	/// notices to the log.
	/// </summary>
	public static class ErrorManagement
	{
		static readonly object logged = new object();

		/// <summary>
		/// Asked for the application's namespace (015 Startup.Main answers it from the running App).
		/// </summary>
		public static event Func<string> AppNameSpaceRequested;

		/// <summary>
		/// The application's namespace, which names its log file and its registry key; the entry
		/// assembly's name when nobody answers AppNameSpaceRequested.
		/// </summary>
		public static string ApplicationNameSpace
		{
			get
			{
				var ask = AppNameSpaceRequested;
				if (ask != null)
				{
					try
					{
						var s = ask();
						if (!string.IsNullOrEmpty(s)) return s;
					}
					catch { }
				}
				var entry = Assembly.GetEntryAssembly() ?? typeof(ErrorManagement).Assembly;
				return entry.GetName().Name;
			}
		}

		public static string LogFileName
		{
			get { return Path.Combine(Path.GetTempPath(), ApplicationNameSpace + ".log"); }
		}

		/// <summary>
		/// Appends the text to the log file; a log that can't be written is skipped.
		/// </summary>
		public static void WriteToLog(string msg)
		{
			try
			{
				lock (logged)
				{
					File.AppendAllText(LogFileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + msg + (msg != null && msg.EndsWith("\n") ? "" : "\r\n"));
				}
			}
			catch { }
		}

		public static void LogToDebugger(int level, string category, string msg)
		{
			if (Debugger.IsLogging()) Debugger.Log(level, category, msg + "\r\n");
		}

		/// <summary>
		/// Logs the exception with its inner exceptions and the extra information it carries
		/// (DeadLockException puts the other threads' stacks in Data["AdditionalInfo"]).
		/// </summary>
		public static void ReportException(Exception ex)
		{
			if (ex == null) return;
			string s = "EXCEPTION: " + ex + "\r\n";
			foreach (System.Collections.DictionaryEntry d in ex.Data)
				s += d.Key + ": " + d.Value + "\r\n";
			var content = GetContentError(ex);
			if (!string.IsNullOrEmpty(content)) s += "Content: " + content + "\r\n";
			WriteToLog(s);
		}

		public static void ReportStackTrace(string msg)
		{
			WriteToLog(msg + "\r\n" + new StackTrace(1, true));
		}

		/// <summary>
		/// Reports a stack taken elsewhere (another thread's), by who and why; tolog false sends it
		/// to an attached debugger only.
		/// </summary>
		public static void ReportStack(bool tolog, string who, string what, Exception ex, string stack)
		{
			string s = who + ": " + what + "\r\n" + (ex != null ? ex + "\r\n" : "") + stack;
			if (tolog) WriteToLog(s);
			else if (Debugger.IsLogging()) Debugger.Log(0, who, s);
		}

		/// <summary>
		/// The body of the server's answer that came with a failed web call, or null.
		/// </summary>
		public static string GetContentError(Exception ex)
		{
			for (; ex != null; ex = ex.InnerException)
			{
				var wex = ex as WebException;
				if (wex == null || wex.Response == null) continue;
				try
				{
					using (var r = new StreamReader(wex.Response.GetResponseStream()))
						return r.ReadToEnd();
				}
				catch { return null; }
			}
			return null;
		}

		/// <summary>
		/// Shows the text to the user and returns the lower-case first letter of the button chosen:
		/// buttons "YN" gives 'y' or 'n', "YNC" adds 'c', "OC" gives 'o' or 'c', none gives 'o'.
		/// </summary>
		public static char Show(string text, string caption = null, string buttons = null)
		{
			var b = (buttons ?? "").ToUpperInvariant();
			var mb = b == "YN" ? MessageBoxButton.YesNo : b == "YNC" ? MessageBoxButton.YesNoCancel : b == "OC" ? MessageBoxButton.OKCancel : MessageBoxButton.OK;
			var r = MessageBox.Show(text, caption ?? ApplicationNameSpace, mb);
			return r == MessageBoxResult.Yes ? 'y' : r == MessageBoxResult.No ? 'n' : r == MessageBoxResult.Cancel ? 'c' : 'o';
		}

		public static Action<string> DoMessageNotification = msg => Show(msg);

		/// <summary>
		/// Shows a notice for a while (seconds, 0 until EndTimedNotification); details are the window layer's.
		/// </summary>
		public static Action<string, int, object> TimedNotification = (msg, seconds, details) => WriteToLog(msg);
		public static Action EndTimedNotification = () => { };

		public static void DoTimedNotification(string msg, int seconds = 0, object details = null)
		{
			TimedNotification(msg, seconds, details);
		}

		/// <summary>
		/// The window layer's abort/retry questions (App hands them to 007's ErrorManager, whose
		/// DoAbortRetryIgnore the view answers); while unset, the message boxes below ask.
		/// </summary>
		public static Action<string, Exception, Action, Action<Exception>> OnAbortOrRetry, OnAbortRetryIgnore;

		/// <summary>
		/// Asked when an operation that the program can't go on without failed: retry it, or shut down.
		/// </summary>
		public static void AbortOrRetry(string action, Exception err, Action retry, Action<Exception> ignore)
		{
			WriteToLog("Error while " + action + ": " + err);
			if (OnAbortOrRetry != null) { OnAbortOrRetry(action, err, retry, ignore); return; }
			if (Show("Error while " + action + ": " + err.Message + "\r\n\r\nCompleting this activity is important to proper application function, and without it, the application will need to shut down.\r\n\r\nDo you want to retry this operation?", "Unexpected Error", "YN") == 'y')
				retry();
			else
				Shutdown();
		}

		/// <summary>
		/// Asked when an operation that some functions need failed: retry it, go on without them
		/// (ignore gets the error), or shut down.
		/// </summary>
		public static void AbortRetryIgnore(string action, Exception err, Action retry, Action<Exception> ignore)
		{
			WriteToLog("Error while " + action + ": " + err);
			if (OnAbortRetryIgnore != null) { OnAbortRetryIgnore(action, err, retry, ignore); return; }
			if (Show("Error while " + action + ": " + err.Message + "\r\n\r\nCompleting this activity is required for certain application functionality, but you may choose to continue running with this functionality disabled.\r\n\r\nDo you want to retry the operation so as to retain full functionality?", "Critical Error", "YN") == 'y')
				retry();
			else if (Show("Would you prefer to shut down the application now?", "Additional Options", "YN") != 'y')
			{
				if (ignore != null) ignore(err);
			}
			else
				Shutdown();
		}

		static void Shutdown()
		{
			var app = Application.Current;
			if (app != null) TrackedJob.SchedAfter(app.Shutdown);
			else Environment.Exit(1);
		}
	}
}
