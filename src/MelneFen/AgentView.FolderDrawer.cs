/*
 * Partial AgentView code behind the folder drawer, the side panel of cloud folders. Context-menu
 * and tooltip handlers read the Folder from the sender's DataContext and act on it through the
 * folder, the Web2Connector session or its web client: load, rename, refresh, undo checkout,
 * raw-XML repair and session messages. The drawer, the progress popup and similar panels are shown
 * and hidden by moving them in ZOrderManager's z-order. Exports of filtered folders go either
 * through issueexportmgr, whose progress popup's ZIndex also acts as its cancel signal, or through
 * MyAgentDataAdapter. Permission flags are computed through pull_ accessors and announced with
 * _Raise. A Do-Script built-in reports the current folder's to-do list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using CT;
using CT.Net;
using BriveRex;
using BankBoxPortal;
using MeldeTro;
using DoS = DoScript;
using Json = Newtonsoft.Json;
using CValueList = System.Collections.Generic.Dictionary<string, string>;
using Exp = FocusReporting.Exporting;

namespace MelneFen
{	/// <summary>
	/// Interaction logic for AgentView.xaml
	/// </summary>
	public partial class AgentView 
	{
		// Target (the repository's "Target") stands in AgentView.cs

		/// <summary>
		/// Instead of repair, display the raw xml of the folder after checking it out, and perhaps send it back to the 
		/// cloud's custody after the raw xml editing
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private async void RepairFolder(object sender, System.Windows.RoutedEventArgs e)
		{
			// Rename mode, an existing checkout, or missing fields or UUID stop the repair before
			// anything is checked out.
			var m = sender as FrameworkElement; if (null==m) return;
			var f = m.DataContext as BankBoxPortal.Folder; if (null==f) return;
			if (f.Renaming) return;
			if (f.CheckedOutAbs) { Message.Show("Can't repair a folder that is already checked out."); return; }
			if (!f.fieldsCurrent || f.UUIDEmpty) { Message.Show("The folder info is incomplete. Raw edit is not available"); return; }

			var tb = new System.Windows.Controls.TextBox { Width = 600, Height = 400, AcceptsReturn = true,
				HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
				Text = "Checking out for repair..." };
			// The floater's close callback completes this source, so awaiting tcs.Task below
			// suspends the handler until the user closes the edit box; TrySetResult ignores any
			// later calls.
			var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
			System.Action<object> final = (ign) => tcs.TrySetResult(true);
			ErrorManager.ShowFloater(tb, null, null, final);

			// Records the current step so the catch block can say which stage failed.
			string doing = "checking out folder";
			try 
			{
				await f.CheckOutTaskAsync(false);
				// The checked-out text is kept so unchanged text skips the save prompt.
				var sbeg = f.Data.ToString();
				tb.Text = sbeg;
				doing = "waiting for edit to complete";
				await tcs.Task;
				doing = "extracting XML data";
				var send = tb.Text;
				XElement xsend = null;
				// A parse failure is swallowed here; a null xsend is the only sign of invalid XML.
				try { xsend = XElement.Parse(send); }catch {}
				if (null == xsend) Message.Show("Unable to extract valid XML from edit text");
				// Saving needs valid XML, changed text and a 'y' answer. Invalid XML, unchanged
				// text or a 'no' all go to the else branch, which releases the checkout through
				// Unload.
				if (null != xsend && !string.Equals(send, sbeg) && 'y'== ErrorManagement.Show("Save changes to raw xml?","VERIFY","YN"))
				{
					f.Data = xsend;

					doing = "checking data in";
					ErrorManagement.DoTimedNotification("Saving changes...");
					// The catch block also ends the timed notification, so a failed check-in does
					// not leave "Saving changes..." on screen.
					await f.CheckInTaskAsync(false);					
					ErrorManagement.EndTimedNotification();
					return;
				}
				else 
				{
					doing = "undoing checkout, cancelling edit";
					await f.Unload();
					return ;
				}
			}catch(Exception ex)
			{ CT.ErrorManagement.EndTimedNotification(); Message.Show("ERROR " + doing + ": " + ex.Message); }

		}//eofun 

		/// <summary>
		/// True raises the drawer to the top of the z-order. False sends it to the bottom and
		/// disables it; the true branch does not touch IsEnabled.
		/// </summary>
		void ToggleFolderRibbon(bool tovalue)
		{
			if (tovalue)
				ZOrderManager.TopOfZOrder(FolderDrawer);
			else 
			{
				ZOrderManager.BottomOfZOrder(FolderDrawer);
				FolderDrawer.IsEnabled = false;
			}
		}

		/// <summary>
		/// Mouse-button entry point that forwards to the routed-event handler.
		/// </summary>
		private void ShowFolderRibbon(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{

			OpenFolderDrawer(sender,e);
		}

		

		private void OpenFolderDrawer(object sender, System.Windows.RoutedEventArgs e)
		{
			ToggleFolderRibbon(true);
		}

		private void OnCloseDrawer(object sender, System.Windows.RoutedEventArgs e)
		{
			ToggleFolderRibbon(false);
		}

		/// <summary>
		/// pull list of folders from web/cloud
		/// </summary>
		private void RefreshFolderDrawer(object sender, System.Windows.RoutedEventArgs e)
		{
			// Nothing happens without a connector. The refresh below runs synchronously inside an
			// MTWaits scope that is disposed when RefreshFolders returns, and it assumes the
			// connector is a session.
			var conn = Web2Connector; if (null == conn) return;
			using( new CT.MTWaits() ) ((BankBoxPortal.session)conn).RefreshFolders();
		}

		/// <summary>
		/// The Start Reporting button has been clicked, so we're gonna do it!
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void StartReporting(object sender, RoutedEventArgs e)
		{
			// One report window is created lazily and reused: closing it only hides it, and a
			// minimized window is restored before Show.
			if (null == reporting) 
			{
				this.reporting = new System.Windows.Window { Owner = this.ParentWin };
				reporting.Title = "Report Manager";
				var v = new MelneFenView.ReportManager();
				v.ArtificialHeader.Visibility = Visibility.Collapsed ;
				v.DataContext = DBForAll;
				v.Tag = this.Web2Connector;
				this.reporting.Content = v;
				reporting.MinHeight = 650;
				// Cancelling the close keeps the same instance, and its ReportManager view, alive
				// for the next click.
				reporting.Closing += (a,b) => { reporting.Hide(); b.Cancel = true; };
			}
			else if (reporting.WindowState == WindowState.Minimized)
				reporting.WindowState = WindowState.Normal;
			reporting.Show();
		}

		void GetConditionals(Action<CValueList> handler)
		{
			// The handler runs only when a handler, the policy dictionary and its input points all
			// exist; otherwise it is not called at all.
			if (null == handler) return;
			var ipc = PolicyDictionary;
			if (null == ipc || null == ipc.InputPoints) return;
			handler(ipc.InputPoints.rules);
		}// eofun GetConditionals 

		/// <summary>
		/// Exports the filtered folders, either as data records or as their issues, to a spreadsheet or XML file
		/// </summary>
		/// <param name="joinissues">true to export the issues of the folders</param>
		void ExportRecords(bool joinissues)
		{
			System.Windows.Forms.SaveFileDialog dlg;
			// Only folders with a nonzero IdSync are exported.
			var folders = Web2Connector.FilteredFolders.Where(ff => ff.IdSync != 0).ToList();
			if (!folders.Any()) { Message.Show("There are no folders to be exported"); return; }
			if (null == MyAgentDataAdapter) { Message.Show("Export function only available with agentdata.aspx"); return; }
			// Any issue export still running is cancelled before a new one is set up.
			if (joinissues) issueexportmgr.Cancel();
			var uuids = folders.Select(f => f.UUIDAbs).ToList();
			// The seed is empty, so the list starts with a comma: two folders give ",<32 hex>,<32
			// hex>", because "N" format drops the hyphens.
			var suuids = uuids.Aggregate(string.Empty, (a, b) => a + "," + b.ToString("N"));
			dlg = new System.Windows.Forms.SaveFileDialog {
				Filter = "Excel Spreadsheet Files(*.xlsx,*.xlsm,*.xls)|*.xls*|XML Files(*.xml)|*.xml", DefaultExt = "xlsx",
				OverwritePrompt = false, CreatePrompt = true, Title = "Export DataSet Records (" + folders.Count + ")" };
			if (joinissues) dlg.Title = "Export Issues (" + folders.Count + " folders)";
			// Record and issue exports remember their last file under separate registry keys.
			var regkey = joinissues ? "ExportIssueLocation" : "ExportLocation";
			var lastloc = ReadRegistry(regkey);
			if (null != lastloc)
			{
				dlg.FileName = lastloc.ToString();
				// If the last file was XML, the dialog opens on the second (XML) filter and
				// switches to overwrite-prompt behaviour instead of create-prompt.
				if (lastloc.ToString().ToUpper().EndsWith(".XML"))
				{
					dlg.FilterIndex = 2;
					dlg.OverwritePrompt = true;
					dlg.CreatePrompt = false;
				}
			}
			var res = FormsExtender.SafeShowDialog(dlg);
			// A cancelled dialog returns before the location is saved.
			if (res != System.Windows.Forms.DialogResult.OK) return;
			WriteRegistry(regkey, dlg.FileName);
			if (joinissues)
			{
				ZOrderManager.TopOfZOrder(ProgressPopup);
				ProgressTitle.Text = "Exporting issues...";
				ProgressPercent.Maximum = uuids.Count;
				ProgressCurrent.Text = null;
				ProgressTotal.Text = uuids.Count + " folders";
				ProgressCancel.Visibility = Visibility.Visible;
				issueexportmgr.onfinal = () => ZOrderManager.BottomOfZOrder(ProgressPopup);
				// Receives the number of folders done, updates the bar, and returns false once the
				// popup's ZIndex is negative. A non-int ZIndex returns true.
				issueexportmgr.oncompleted = n =>
				{
					ProgressCurrent.Text = n + " folders";
					ProgressPercent.Value = n;
					var zidx = ProgressPopup.GetValue(Panel.ZIndexProperty);
					if (!(zidx is int)) return true;
					return (int)zidx >= 0; // a popup sent below the z-order means the export was cancelled
				};
				issueexportmgr.getconditionals = GetConditionals;
				var db = DBForAll;
				// If the repository has no shared DB, a fresh data container is built from
				// FolderComponent and its main folder is used.
				if (null == db)
				{
					var dc = new Norbelor.DataContainer(FolderComponent.Session, FolderComponent.platform);
					db = dc.MainFolder;
				}
				issueexportmgr.db = db;
				issueexportmgr.Init(Target, uuids, MyAgentDataAdapter, dlg.FileName);
			}
			else
				MyAgentDataAdapter.BeginGatherTotals(new AsyncScope<XElement>(x =>
				{
					// Upper-casing makes the extension test case-insensitive, so "out.xml" and
					// "OUT.XML" are both saved as raw XML. Anything else goes to the Excel
					// exporter.
					if (dlg.FileName.ToUpper().EndsWith(".XML"))
					{
						try
						{
							x.Save(dlg.FileName);
							Message.Show("Data successfully exported to XML file.");
						}
						catch (Exception ex) { Message.Show("ERROR: " + ex.Message); }
					}
					else
					{
						var exporter = Exp.GetExporter();
						if (null == exporter) { Message.Show("Unable to load the exporting interface for reporting"); return; }
						var result = exporter.ExportToExcel(dlg.FileName, "FocusLoanData", x.ToString());
						// An empty result or "OK" counts as success; any other text is shown as
						// the error.
						if (!string.IsNullOrEmpty(result) && result != "OK") Message.Show(result);
					}
				}) { OnException = ex => Message.Show(ex.Message) }, suuids);
		}

		private void ExportIssues_Click(object sender, RoutedEventArgs e)
		{
			ExportRecords(true);
		}

		/// <summary>
		/// Hides the sender and sends its nearest z-ordered ancestor to the bottom
		/// </summary>
		private void DropZIndex(object sender, RoutedEventArgs e)
		{
			// Hides the clicked element, then finds its nearest ancestor known to ZOrderManager
			// and sends that panel to the bottom.
			var fe = sender as FrameworkElement; if (null == fe) return;
			fe.Visibility = Visibility.Hidden;
			var zel = VisualExtension.Ancestors(fe).OfType<FrameworkElement>().FirstOrDefault(g => ZOrderManager.InZOrder(g));
			ZOrderManager.BottomOfZOrder(zel);
		}

		/// <summary>
		/// If there is a mouse-over event on the folders in the drawer, goes after summaries of counts
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void PrepareFolderSummary(object sender, ToolTipEventArgs e)
		{
			var tb = sender as FrameworkElement; if (null == tb) return;
			var f = tb.DataContext as BankBoxPortal.Folder; if (null == f) return;
			// Three cases: an empty UUID only shows the UUID, the loaded folder gets a label, and
			// any other folder starts an asynchronous fetch of its totals.
			if (Guid.Empty == f.UUIDAbs)
				tb.ToolTip = "UUID " + f.UUIDAbs;//Don't forget UUID won't work unless the state is currently checked-in (because before that fields don't get filled in to begin with!)
			else if (f.LoadedAbs)
			{
				tb.ToolTip = "Currently Loaded Folder: " + f.UUIDAbs;
			}
			else {
				// Kept to pass to AFolderSummary, so the final tooltip can still name the folder
				// when no summary items come back.
				var dflttooltip = "Folder " + f.UUIDAbs;
				tb.ToolTip = dflttooltip;
				var sfolder = f.UUIDAbs.ToString("N");

				// if not summarized, go get it.
				tb.ToolTip = "Getting Summary...";
				var ad = Web2Connector.CTWebClient;
				var r = new AsyncScope<XElement>(xdata => tb.ToolTip = AFolderSummary(xdata, dflttooltip));
				r.InMainThread = TrackedJob.InMainThread;
				r.OnException = exx => tb.ToolTip = exx.Message;
				ad.BeginGatherTotals(r, sfolder);
			}
		}

		/// <summary>
		/// Joins two texts with CRLF and drops an empty side. ("Folder x", "No summary") gives
		/// "Folder x\r\nNo summary"; ("", "No summary") gives "No summary".
		/// </summary>
		string AddDefault(string df, string follow) { if (string.IsNullOrEmpty(df)) return follow;
		if (string.IsNullOrEmpty(follow)) return df; return df + "\r\n" + follow; }
		/// <summary>
		/// Returns either a string or a StackPanel, since ToolTip accepts any object. Only the
		/// first child element of the result is read, and a panel result omits the default text.
		/// </summary>
		object AFolderSummary(XElement xres, string dflttt)
		{
			if (null == xres) return AddDefault(dflttt,"No summary");
			var xvals= xres.Elements().FirstOrDefault(); if (null == xvals) return AddDefault(dflttt,"No summary");
			// Zero and empty values are dropped: a="3" b="0" c="" keeps only a.
			var xattrs = xvals.Attributes().Where(a => a.Value != string.Empty && a.Value != "0").ToList(); // the attribute values
			xattrs.RemoveAll(k => k.Name.LocalName == "xmlns");
			if (!xattrs.Any()) return AddDefault(dflttt,"No summary items");
			// Values go in a right-aligned column, then a 10-wide spacer, then bold names. Both
			// columns get one TextBlock per attribute in the same order and font size, so the rows
			// line up.
			var datastk = new System.Windows.Controls.StackPanel { Orientation = Orientation.Horizontal, };// holder for the two columns that force right alignment
			var valstk = new System.Windows.Controls.StackPanel(); datastk.Children.Add(valstk);
			datastk.Children.Add(new System.Windows.Controls.TextBlock { Width = 10 });
			var namestk = new System.Windows.Controls.StackPanel(); datastk.Children.Add(namestk);

			foreach (var k in xattrs)
			{
				var valtxt = new System.Windows.Controls.TextBlock { Text = k.Value, HorizontalAlignment = HorizontalAlignment.Right, FontSize = 10 };
				valstk.Children.Add(valtxt);
				var keytxt = new System.Windows.Controls.TextBlock {
					Text = k.Name.LocalName, HorizontalAlignment = HorizontalAlignment.Left, FontSize = 10, FontWeight = System.Windows.FontWeights.ExtraBold, };
				namestk.Children.Add(keytxt);
			}
			return datastk;
		}

		// Refresh only given folder
		private void RefreshOneFolder(object sender, System.Windows.RoutedEventArgs e)
		{
			var fe = sender as MenuItem; if (null == fe) return;
			var f = (fe.DataContext as BankBoxPortal.Folder); if (null == f) return;
			// Refreshes just this folder through the connector instead of reloading the whole
			// list.
			Web2Connector.Ding(f);
		}

		private void OnFolderRename(object sender, RoutedEventArgs e)
		{
			var fe = sender as MenuItem; if (null == fe) return;
			var f = (fe.DataContext as BankBoxPortal.Folder); if (null == f) return;
			// set proposed name to name
			f.ProposedName = f.Name;
			f.Renaming = true;
		}



		private void OnSendSessionMessage(object sender, RoutedEventArgs e)
		{
			var fe = sender as MenuItem; if (null == fe) return;
			Folder f = fe.DataContext as Folder; if (null == f) return;
			// A message needs the session that holds the checkout; the completion action does
			// nothing.
			if (string.IsNullOrEmpty(f.CheckedOutBySessionAbs)) { Message.Show("Message cannot be sent - folder not associated with a session"); return; }
			CollectAndSend("Send message to " + f.CheckedOutByUser, f.CheckedOutBySessionAbs, ()=> { });
		}

		/// <summary>
		/// The context menu item Load is clicked
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private async void LoadFolder(object sender, RoutedEventArgs e)
		{
			var fe = sender as MenuItem; if (null == fe) return;
			var f = fe.DataContext as BankBoxPortal.Folder; if (null == f) return;
			if (f.UUIDAbs == Guid.Empty) return;
			if (f.Renaming) return; // it'll load - we don't have to now

			// The load goes through the shared GetLoadedTaskAsync with no extra flags.
			await GetLoadedTaskAsync(f, FolderLoadFlags.None);
		}

		/// <summary>
		/// DBForAll is the process-wide "DB" entry in the in-process repository. DBHan looks up the
		/// entry for a given handle, and DBPull gets that handle from a dirty-tracking object.
		/// </summary>
		internal static CTDataProviderBase DBForAll { get { return Repository.InProcess.Get<CTDataProviderBase>("DB"); } }

		internal static CTDataProviderBase DBHan(IHandle h) { return Repository.InProcess.Get<CTDataProviderBase>(h, "DB"); }

		internal static CTDataProviderBase DBPull(IMarkDirty m) { return DBHan(MarkDirty.GetHandle(m)); }

		/// <summary>
		/// Raises the change notification for DBProp, whose value comes from pull_dbprop.
		/// </summary>
		void CheckDBProp() { _Raise("DBProp"); }

		public CTDataProviderBase DBProp { get { return pull_dbprop.Get(); } }

		/// <summary>
		/// The context menu item Undo Checkout is clicked; abandons the work in the folder after confirmation
		/// </summary>
		private async void OnUndoCheckout(object sender, RoutedEventArgs e)
		{
			var fe = sender as MenuItem; if (null == fe) return;
			var f = fe.DataContext as BankBoxPortal.Folder; if (null == f) return;
			// Only checked-out folders qualify, and the confirmation defaults to No.
			if (!f.CheckedOutAbs) { Message.Show("The selected folder is not checked out. Request to undo checkout will be ignored."); return; }
			if (Message.Show("Undo Checkout of " + f.Name + " and abandon all work done within it?", "Confirm",
				MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) != MessageBoxResult.Yes) return;
			((MeldeTro.CTWebClient)f.iface.CTWebClient).SuppressSessionId = true;
			try
			{
				// For the loaded folder, the data container's key must match the folder UUID. Its
				// modifications are cleared before unloading, so the unload finds no pending
				// changes recorded.
				if (null != currentlyLoaded && currentlyLoaded.UUIDAbs == f.UUIDAbs)
				{
					var dbfa = DBForAll;
					var dc = null == dbfa ? null : dbfa.MyContainer;
					if (null == dc) throw new Exception("Undo checkout requested of currently loaded folder, but cannot locate a data container.");
					if (IDataContainerHelper.GetKey<Guid>(dc) != f.UUIDAbs) throw new Exception("Undo checkout requested of currently loaded folder, but data container has a different folder UUID than expected.");
					dc.Modifications = ModifyStatus.None;
					await ExecuteUnloadTaskAsync();
				}
				else
					await f.Unload();
			}
			catch (Exception ex)
			{
				// Failures are logged, reported and shown but not rethrown, since this async void
				// handler has no caller to receive them.
				ErrorManagement.WriteToLog("FAILURE in OnUndoCheckout:\r\n");
				ErrorManagement.ReportException(ex);
				ShowException(ex);
			}
			finally
			{
				((MeldeTro.CTWebClient)f.iface.CTWebClient).SuppressSessionId = false;
			}
		}

		private void DoneRenaming(object sender, RoutedEventArgs e)
		{
			// Leaves rename mode without sending ProposedName; only LookForEnterEsc commits a
			// name.
			var tb = sender as TextBox; if (null == tb) return;
			var f = tb.DataContext as BankBoxPortal.Folder; if (null == f) return;
			f.Renaming = false;
		}

		/// <summary>
		/// Enter or Tab commits the proposed folder name, Escape restores the current name
		/// </summary>
		private void LookForEnterEsc(object sender, KeyEventArgs e)
		{
			// Return and Tab commit, Escape restores, and every other key returns without effect.
			bool commit = e.Key == Key.Return || e.Key == Key.Tab;
			if (!commit && e.Key != Key.Escape) return;
			var tb = sender as TextBox; if (null == tb) return;
			var f = tb.DataContext as BankBoxPortal.Folder; if (null == f) return;
			if (commit)
			{
				if (null != f.ProposedName)
				{
					// Whitespace is trimmed; a blank name skips the server call but still ends
					// rename mode.
					var newname = f.ProposedName.Trim();
					if (newname.Length != 0)
					{
						try
						{
							// The local name changes only when the server call returns true; an
							// exception is shown and rename mode still ends.
							if (f.iface.CTWebClient.RenameFolder(f.UUIDAbs, newname)) f.pullf_name.Set(newname);
						}
						catch (Exception ex) { ShowException(ex); }
					}
				}
				f.Renaming = false;
			}
			else f.ProposedName = f.Name;
		}

		/// <summary>
		/// Mouse enters a button in the file ribbon
		/// </summary>
		void MakeBackgroundWhite(object sender, System.Windows.Input.MouseEventArgs e)
		{
			// Hovered ribbon text gets a gray background; MakeBackgroundTransp clears it when the
			// mouse leaves.
			var g = sender as TextBlock ; if ( null != g ) g.Background = Brushes.Gray; 
		}
		void MakeBackgroundTransp(object sender, System.Windows.Input.MouseEventArgs e)
		{
			var g = sender as TextBlock ; if ( null != g ) g.Background = Brushes.Transparent;
		}

		/// <summary>
		/// Wraps a nonempty value in parentheses ("3d" gives "(3d)"); null or empty is returned
		/// unchanged.
		/// </summary>
		static string parenth(string v) { if (string.IsNullOrEmpty(v)) return v; return "(" + v + ")"; }

		/// <summary>
		/// Lists the satisfied (green) or unsatisfied (red) to-dos of the folder in the tooltip
		/// </summary>
		void PrepareIssueSummary(object sender, ToolTipEventArgs e)
		{
			var tb = sender as TextBlock; if (null == tb) return;
			var f = tb.DataContext as BankBoxPortal.Folder; if (null == f) return;
			// Red text lists unsatisfied to-dos and any other colour lists satisfied ones.
			// ReferenceEquals checks for the exact Brushes.Red instance, so another red brush
			// counts as green.
			bool isgreen = !ReferenceEquals(tb.Foreground, Brushes.Red);
			var todos = f.Todos.Where(td => td.Satisfied == isgreen);
			// Each line is age in parentheses, description, five spaces, comment, then CRLF, for
			// example "(3d)Appraisal     pending".
			tb.ToolTip = todos.Aggregate(string.Empty, (str, td) => str + parenth(td.Age) + td.Description + "     " + td.Comment + "\r\n");
		}

		/// <summary>
		/// Both properties parse a startup parameter ("issue" or "folder") into a nullable Guid
		/// through GuidParsing.
		/// </summary>
		public Guid? ImpliedIssue { get { var s = GetStartupParams()["issue"]; return GuidParsing.ToGuid(s, false); } }

		public Guid? ImpliedFolder { get { var s = GetStartupParams()["folder"]; return GuidParsing.ToGuid(s, false); } }

		private void ParamPresets()
		{
		} // eofun ParamPresets

		#region Is something in our system?

		bool compute_canstartinnew(IMarkDirty m) 
		{
			// New starts are allowed only when the sponsor value is positive; canstartinnew reads
			// this result through pull_canstartinnew.
			if ( pull_sponsorlong.Get(m) <= 0 ) 
				return false;
			return true;
		}
		public bool canstartinnew { get { return pull_canstartinnew.Get(); } } //readonly
		void CheckCanStartInNew(){ _Raise("canstartinnew"); }
		
		bool? compute_cancreatefolders(IMarkDirty m) 
		{
			// Each check must pass in turn: a connection, canstartinnew, logged in, a nonzero
			// sponsor, a role checker, and a known role that matches the sponsor or is a developer
			// role. Every path returns true or false, never null.
			var bbs = GetConnection(m);
			if (null == bbs) return false;
			if (! pull_canstartinnew.Get(m)) return false;
			if (! bbs.pull_isloggedin.Get(m)) return false;
			var sp = pull_sponsorlong.Get(m);
			if (0 == sp) return false;
			var pres = RoleCh;
			if (null == pres) return false;
			var knownroles = pres.pull_knownroles.Get(m).ToList();
			return  knownroles.Any(rc => rc.filt == sp || rc.IsDeveloper);
		}
		void	CheckCanCreateFolders() { _Raise("cancreatefolders"); }
		public bool? cancreatefolders { get{ return pull_cancreatefolders.Get();} }
		#endregion

		public bool openingnew
		{
			get { return _opnw; }
			set
			{
				// Change notification is raised only when the value actually changes.
				if (_opnw == value) return;
				_opnw = value;
				_Raise("openingnew");
			}
		}

		/// <summary>
		/// Helper function, registers a seed folder as a new program of a selected company
		/// </summary>
		/// <param name="company">A provider</param>
		/// <param name="label">The name that should be added to the dictionary</param>
		/// <param name="seed">The seed folder</param>
		async Task CreateProgram(string company, string label, Guid seed)
		{
			// Provider, label and seed are checked before any request is made.
			if (string.IsNullOrWhiteSpace(company)) throw new Exception("A new " + Target + " program must be assigned a non-blank provider");
			if (string.IsNullOrWhiteSpace(label)) throw new Exception("A new " + Target + " program must have a non-blank label");
			if (seed == Guid.Empty) throw new Exception("A new " + Target + " program must have a non-empty seed UUID");
			// The provider is escaped into the URL path (a space becomes %20), and the body is
			// JSON with name and seed.
			var wb = new WebManager("Registering a new " + Target + " program"){ Url= Values.BankBoxApi + @"addprogram/" + Uri.EscapeDataString(company)};
			var pargs = new { name = label, seed = seed, };
			wb.AppendData(Json.JsonConvert.SerializeObject(pargs), "application/json");			
			try
			{
				await wb.FetchTaskAsync();
			}catch (Exception ex) { throw new Exception("Error registering a new program: " + ex.Message); }
		}//eofun

		/// <summary>
		/// Script built-in: the to-do list of the current folder as indented JSON, or a message saying why it is unavailable
		/// </summary>
		[DoS.BuiltIn]
		public static object GetTodo(object env, params object[] actuals)
		{
			// Each missing piece returns an explanatory string instead of throwing, so the script
			// always gets a value back.
			var denv = env as DoS.IDoEnvironment; if (null == denv) return "No Do-Script environment detected.";
			var db = denv.DataContext as CTDataProviderBase; if (null == db) return "No data context detected.";
			var targ = db.Target; if (string.IsNullOrWhiteSpace(targ)) return "Target of application unknown.";
			var dc = db.MyContainer; if (null == dc) return "Unable to obtain the current data container.";
			var uuid = IDataContainerHelper.GetKey<Guid>(dc); if (uuid == Guid.Empty) return "UUID of folder cannot be empty.";
			bool nohandle = null == denv.FullHandle;
			var im = IDataContainerHelper.Get<IssuesManager>(dc, denv.FullHandle, "IssuesManager");
			if (null == im) return "The folder's issues manager cannot be located.";
			foldertodo todo;
			if (nohandle)
				todo = new SyncEval<Guid, string, foldertodo>(new Func<IHandle, Guid, string, foldertodo>(im.TodoJSON), uuid, targ) { AllowDefault = true }
					.Provide(TimeSpan.FromSeconds(10));
			else
				todo = im.TodoJSON((IMarkDirty)denv.FullHandle, uuid, targ);
			return Json.JsonConvert.SerializeObject(todo, Json.Formatting.Indented);
		}
	} // eofclass
} // eofnamespace
