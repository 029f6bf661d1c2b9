/*
 * Drives two interactive helpers inside AgentView. GotoOneOfFacilitator keeps retrying a jump to a
 * form page and ordinal until a final result comes back. Try is re-entered from several places:
 * the view's AchievedPage hook, a one-shot hook on the page source, a background job queued by
 * OnSpot, or a 2-second timer. CalcQualityChecker builds a floating panel with progress text, a
 * detail log and two buttons, and its helpers write to that panel and pause briefly after each
 * write. The cancellation source it holds is cancelled through the callback handed to the floater.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CT;
using BriveRex;
using Norbelor;

namespace MelneFen
{
	public partial class AgentView : UserControl, INotifyPropertyChanged
	{
		public partial class GotoOneOfFacilitator
		{
			/// <summary>
			/// Returns at once after Active is cleared, so every re-entry path does nothing once a
			/// final result has arrived.
			/// </summary>
			public async void Try()
			{
				if (!Active)
					return;
				view.AchievedPage.Add(TryUnsched);
				var res = await view.GotoFirstFormPageOrd(pg, ord, flag);
				// These results are final, so Active is cleared and no further retry is scheduled.
				if (res == GFFPOResult.Success || res == GFFPOResult.FailArgs || res == GFFPOResult.FailDelay || res == GFFPOResult.FailActivate)
				{
					Active = false;
					return;
				}
				// A missing page waits on the page source rather than the timer, and it does not
				// use up allowdelay. If the collection is not an IOneShot, nothing here re-runs
				// Try.
				if (res == GFFPOResult.PageMissing)
				{
					var connectto = view.PageListBox.PageSource.pull_pages.collection as IOneShot;
					if (connectto != null)
						connectto.Add(Try);
					return;
				}
				// Timer retries are rationed. With allowdelay at 2, two more attempts are made
				// 2000 ms apart, and the third ordinary failure just returns.
				if (allowdelay <= 0)
					return;
				allowdelay--;
				TrackedJob.DispatchDelayed(Try, 2000);
			}

			private void OnSpot(FormPageOrd fpo, CTDataProviderBase b)
			{
				if (spots.Contains(fpo))
					TrackedJob.SchedBackground(TryUnsched);
			}

			private void TryUnsched()
			{
				// Drops any queued background Try before calling it directly, so the same attempt
				// is not also run later from the background queue.
				TrackedJob.UnschedBackground(Try);
				Try();
			}
		}

		public partial class CalcQualityChecker
		{
			IDataContainer core;
			StackPanel pan;
			TextBlock progress;
			Button repair;
			Button runagain;
			TextBox detail;
			OneShotEvent corrections = new OneShotEvent();
			ICleanCalc[] allpulls;
			CancellationTokenSource cancan = new CancellationTokenSource();
			int obi = 0;
			string obname = null;
			string incontext = null;
			List<ObjNode> objects = new List<ObjNode>();

			public CalcQualityChecker(IDataContainer c, string reasonfornull)
			{
				core = c;
				pan = new StackPanel();
				string txt = "Calc Quality Check";
				if (reasonfornull != null)
					txt += " (" + reasonfornull + ")";
				pan.Children.Add(new TextBlock { Text = txt });
				progress = new TextBlock();
				pan.Children.Add(progress);
				repair = new Button { Content = "Make Corrections", Width = 200, Visibility = System.Windows.Visibility.Collapsed };
				repair.Click += Repair_Click;
				pan.Children.Add(repair);
				runagain = new Button { Content = "Check Again", Width = 200, };
				runagain.Click += Runagain_Click;
				pan.Children.Add(runagain);
				detail = new TextBox { Width = 600, Height = 200, AcceptsReturn = true, HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
				pan.Children.Add(detail);
				// StopAll is handed to the floater, and invoking it cancels cancan.
				ErrorManager.ShowFloater(pan, null, null, StopAll);
			}

			private async void Runagain_Click(object sender, RoutedEventArgs e)
			{
				await Run();
			}

			private void Repair_Click(object sender, RoutedEventArgs e)
			{
				// When nothing is registered in corrections the button is disabled without firing;
				// either way it is disabled after the click.
				if (!corrections.Any())
				{
					progress.Text = "No Corrections were necessary.";
					repair.IsEnabled = false;
					return;
				}
				corrections.Fire();
				progress.Text = "Corrections have been started.";
				repair.IsEnabled = false;
			}
			void StopAll(object ign)
			{
				cancan.Cancel();
			}

			async Task SetProgress(string more)
			{
				progress.Text = $"Object {obi} of {objects.Count}: {obname}\r\n{more}\r\n";
				// The short delay yields to the dispatcher so the new text can render between
				// steps.
				await Task.Delay(30);
			}

			async Task SetResults(string more)
			{
				// The object-context header is written only while incontext is null.
				if (incontext == null)
				{
					incontext = obname;
					detail.AppendText("Object context: " + incontext + "\r\n");
				}
				await AppendInfo(more);
			}
			async Task AppendInfo(string more)
			{
				detail.AppendText(more + "\r\n");
				await Task.Delay(30);
			}
		}
	}
}
