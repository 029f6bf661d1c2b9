using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using CommonExtensions;
using BriveRex;

namespace GradualClosing {
	public class EndTimes {
		/// <summary>
		/// termination points. they will run in the order they are listed here.
		/// </summary>
		public List<TerminationPoint> regterm = new List<TerminationPoint>();
		private Window w;
		private bool infinalclosing = false, inclosing = false;

		/// <summary>
		/// prepare the window to work with graceful closing, hooking it's events
		/// </summary>
		/// <param name="wi"></param>
		public void Entwine(Window wi) {
			// Allow flexible retargeting of Entwine.
			if (w != null) {
				w.Closing -= MainWindow_Closing;
				w.Closed -= MainWindow_Closed;
			}

			w = wi;

			if (w != null) {
				w.Closing += MainWindow_Closing;
				w.Closed += MainWindow_Closed;
			}
		}

		/// <summary>
		/// Call when all termination points has been pass and you are sure no other actions are in progress
		/// </summary>
		public void FinalClose() {
			if (w == null) return;

			if (infinalclosing) return;
			infinalclosing = true;

			if (!inclosing) w.Close();
		}

		private void MainWindow_Closed(object sender, EventArgs e) {
			if (w == null) return;
			var d = w.Dispatcher;
			if (d == null) return;
			// Ends the dispatcher loop only after idle work drains, once the window is gone.
			d.BeginInvokeShutdown(DispatcherPriority.ApplicationIdle);
		}
		/// <summary>
		/// async void: the first await returns control to WPF, so e.Cancel must already be true by
		/// then; closing resumes later via w.Close() re-entering this handler.
		/// </summary>
		private async void MainWindow_Closing(object sender, CancelEventArgs e) {
			if (w == null) throw new Exception("EndTimes class not associated with a window.");
			// Set before the re-entrant w.Close() so the second Closing event passes straight
			// through.
			if (infinalclosing) return;

			if (!regterm.Any()) {
				infinalclosing = true;
				return; // we are signing off
			}

			// A close requested while steps are still awaiting is ignored, and FinalClose skips
			// calling Close.
			if (inclosing) { e.Cancel = true; return; }
			inclosing = true;

			TextBlock head = new TextBlock() { Text = "Application closing down" };
			TextBlock msg = new TextBlock() { Text = "Preparing..." };
			StackPanel mstack = new StackPanel() { Margin = new Thickness(5.0) };
			mstack.Children.Add(head);
			mstack.Children.Add(msg);

			try {
				// something to do: show it to the user.
				e.Cancel = true;

				foreach (var r in regterm) {
					// Every step must allow closing before any step runs.
					ErrorManager.ShowFloater(mstack, null, null, null);
					if (!await r.Allow()) return;
				}

				foreach (var r in regterm) {
					msg.Text = r.Description;
					ErrorManager.ShowFloater(mstack, null, null, null);
					if (!await r.Proceed()) return;
				}

				infinalclosing = true;
				w.Close();
			} finally {
				ErrorManager.ShowFloater(null, null, null, null);
				// On refusal or exception the flag resets so a later close attempt starts the
				// steps again; on success the re-entrant Close has already passed, so Cancel is
				// cleared.
				if (!infinalclosing) inclosing = false; else e.Cancel = false;
			}
		}
	}
}
