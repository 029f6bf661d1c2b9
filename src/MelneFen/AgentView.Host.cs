using System;
using System.Linq;
using CT;
using System.Windows;
using System.Windows.Controls.Primitives;
using BriveRex;

namespace MelneFen
{
	/// <summary>
	/// AgentView's members that its other files use and none defines: the window hosting it, the
	/// first Loaded (floating controls, the start link's folder).
	/// </summary>
	public partial class AgentView
	{
		/// <summary>The main window hosting this view (choosetarget sets it).</summary>
		public choosetarget Within { get; set; }
		public Window ParentWin { get { return (Window)Within ?? Window.GetWindow(this); } }

		/// <summary>The session's roles (the repository's "RoleCh", as the form manager reads it).</summary>
		CT.RolesPresentation RoleCh { get { return CT.Repository.InProcess.Get<CT.RolesPresentation>("RoleCh"); } }

		/// <summary>The program's saved settings (CT.CTRegistry, under the current user).</summary>
		public static object ReadRegistry(string path) { return CT.CTRegistry.Read(path); }
		public static bool WriteRegistry(string path, object value) { return CT.CTRegistry.Write(path, value); }

		/// <summary>
		/// Credit vendors' machine-level settings (ProfileManager.FromMachine/ToMachine), kept with
		/// the program's other settings: a null value removes the key and all below it, an empty
		/// one removes the value.
		/// </summary>
		static string ProfileManager_GetMachinePreference(string path)
		{
			var v = ReadRegistry(path);
			return v == null ? null : v.ToString();
		}

		static bool ProfileManager_SetMachinePreference(string path, string value)
		{
			if (!string.IsNullOrEmpty(value)) return WriteRegistry(path, value);
			try
			{
				var app = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Northwind Studio\\" + CT.CTRegistry.ApplicationName, true);
				if (app == null) return true;
				int cut = path.LastIndexOf('/');
				var parent = cut < 0 ? app : app.OpenSubKey(path.Substring(0, cut).Replace('/', '\\'), true);
				if (parent == null) return true;
				string leaf = path.Substring(cut + 1);
				if (value == null) parent.DeleteSubKeyTree(leaf, false);
				parent.DeleteValue(leaf, false);
				return true;
			}
			catch { return false; }
		}

		/// <summary>The tooltips of the current target, read again from the tooltip service.</summary>
		void RefreshToolTips() { Tip.RefreshToolTips(Target); }

		/// <summary>
		/// A tip edited in ToolTipView: set in the target's tooltip list, the list saved through the
		/// tooltip service, and the tips read again.
		/// </summary>
		void ToolTipViewInstance_OnToolTipChange(string topic, string data)
		{
			TrackedJob.SchedBackground(() =>
			{
				try
				{
					if (ttupdater == null) ttupdater = new ToolTipService.TTService();
					if (!string.IsNullOrEmpty(Target)) ttupdater.Target = Target;
					var list = ttupdater.GetToolTips();
					var tip = list.Elements("tooltip").FirstOrDefault(t => (string)t.Attribute("id") == topic);
					if (tip == null) list.Add(tip = new System.Xml.Linq.XElement("tooltip", new System.Xml.Linq.XAttribute("id", topic)));
					tip.SetElementValue("text", data);
					ttupdater.Update(list);
					RefreshToolTips();
				}
				catch (Exception ex) { Message.Show("The tooltip could not be saved: " + ex.Message); }
			});
		}

		void CheckAuditFiltered() { _Raise("AuditFiltered"); }
		void CheckFormColumnWidth() { _Raise("FormColumnWidth"); }
		/// <summary>The forms column's width (the setting FormColumnWidth moved by the user's adjustment).</summary>
		public GridLength FormColumnWidth { get { return pull_formcolumnwidth.Get(); } }
		void CheckIsCritical() { _Raise("IsCritical"); }
		void CheckPresetsPreparing() { _Raise("PresetsPreparing"); }
		void CheckShowCritical() { _Raise("ShowCritical"); }

		/// <summary>No folder shows while none is loaded or the placeholder stands in ("NoFolderShowing").</summary>
		bool compute_nofolder(IMarkDirty m)
		{
			var f = pullf_currentlyloaded.Get(m);
			return f == null || f == NoneLoaded;
		}

		/// <summary>The forms column's width from the setting FormColumnWidth (Startup sets 300).</summary>
		GridLength compute_configuredfcw(IMarkDirty m)
		{
			return new GridLength(Repository.InProcess.Get<double>(MarkDirty.GetHandle(m), "FormColumnWidth"));
		}

		/// <summary>The configured width moved by the user's adjustment, never below zero.</summary>
		GridLength compute_formcolumnwidth(IMarkDirty m)
		{
			return new GridLength(System.Math.Max(0.0, pull_configuredfcw.Get(m).Value + pullf_formcolumnadjust.Get(m)));
		}

		/// <summary>The data-change monitor of the loaded folder's container (smart style as the folder's mode).</summary>
		CTData.DataHMonitor compute_dmon(IMarkDirty m)
		{
			var db = Repository.InProcess.Get<BriveRex.CTDataProviderBase>(MarkDirty.GetHandle(m), "DB");
			if (db == null || db.MyContainer == null) return null;
			return new CTData.DataHMonitor(db.MyContainer, pull_smartmode.Get(m));
		}

		/// <summary>A folder not yet in Web storage: it has no server id yet.</summary>
		static bool IsNew(BankBoxPortal.Folder f) { return f != null && f.IdSync <= 0; }

		/// <summary>Brings one of the folder's tabs to the front.</summary>
		void PresentTab(System.Windows.Controls.TabItem t) { if (t != null) FolderTabs.SelectedItem = t; }

		/// <summary>A line of text shown where input would be; takefocus gives it the keyboard focus once shown.</summary>
		FrameworkElement MessageFocus(string msg, bool takefocus = false)
		{
			var tb = new System.Windows.Controls.TextBlock { Text = msg, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8), Focusable = takefocus };
			if (takefocus) tb.Loaded += (s, a) => tb.Focus();
			return tb;
		}

		/// <summary>A note another session sent to this one (published on this session's id).</summary>
		void GotANote(DisplayedMessage dm, string topic, long len)
		{
			if (dm != null) TrackedJob.SchedAfter(() => DisplayedMessages.Add(dm));
		}

		/// <summary>Messages for the user raised on the main thread; the view lists them.</summary>
		public event Action<DisplayedMessage> OnGotSystemMessageMainThread;
		void PostDisplayedMessage(DisplayedMessage dm) { if (dm != null) DisplayedMessages.Add(dm); }

		/// <summary>
		/// Proposes tab index n for a spot while tab order is set by clicking: shown on the spot
		/// at once, saved with the page's other proposals by SaveTabsNow.
		/// </summary>
		void TempBindTabIndex(FrameworkElement fe, FormPageOrd mfpo, int n)
		{
			fe.SetValue(Output.ProposedTIndexProperty, n);
			var shs = MyShowMode;
			shs.DirtyTabs = true;
			shs.TabContainer = fe.Ancestors().OfType<IDocPage>().FirstOrDefault() ?? shs.TabContainer;
		}

		/// <summary>Saves the spots' tab indexes through the tab-index service for the current target.</summary>
		bool BindTabIndex(System.Collections.Generic.List<IDocSpot> spots)
		{
			var items = spots.Select(s => TabIndexClient.PrepareBinditem(s.MainFPO, s.TIndex)).ToList();
			return new TabIndexClient().Bind(0, Target, items, ErrorManagement.ReportException);
		}

		/// <summary>Takes the attention marks off every spot of the page.</summary>
		void ClearAffected(IDocPage page)
		{
			foreach (var s in ((DependencyObject)page).Descendants().OfType<IDocSpot>().ToList())
				s.Affected = false;
		}

		/// <summary>Print (Ctrl+P): the form on screen, through the one-form print dialog.</summary>
		void OnPrintCommand(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
		{
			var fic = pullf_currentformshowing.Look;
			if (fic == null) { Message.Show("There is no form to print."); return; }
			DralaLio.OnePrint.DoOneDocPrint(fic);
		}

		/// <summary>Print preview: the form on screen written to an XPS file the user picks.</summary>
		void OnPrintXpsToFile(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
		{
			var fic = pullf_currentformshowing.Look;
			if (fic == null) { Message.Show("There is no form to print."); return; }
			var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "XPS document|*.xps", DefaultExt = ".xps" };
			if (dlg.ShowDialog() != true) return;
			DralaLio.CTPrintManager.PrintManager.PrintFormXps(fic, true, job =>
			{
				if (job.Error != null) Message.Show("The form could not be written: " + job.Error.Message);
				else System.IO.File.WriteAllBytes(dlg.FileName, job.XpsData);
			});
		}

		/// <summary>Properties: the form on screen, each of its properties with its value.</summary>
		void OnShowFormProperties(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
		{
			var fic = pullf_currentformshowing.Look;
			if (fic == null) return;
			var list = new System.Windows.Controls.StackPanel { Margin = new Thickness(8) };
			foreach (System.ComponentModel.PropertyDescriptor pd in System.ComponentModel.TypeDescriptor.GetProperties(fic))
			{
				object v;
				try { v = pd.GetValue(fic); } catch (Exception ex) { v = ex.Message; }
				list.Children.Add(new System.Windows.Controls.TextBlock { Text = pd.Name + ": " + v });
			}
			var w = new MelneFenView.PropertyWindow { Title = "Form properties", Width = 500, Height = 600, DataContext = fic };
			w.ContentHolder.Content = new System.Windows.Controls.ScrollViewer { Content = list };
			((IWindow)w).Show();
		}

		/// <summary>
		/// The loaded folder's journal entries (those naming a symbol); with an audit filter, only
		/// the entries of the symbols it names.
		/// </summary>
		System.Collections.Generic.IEnumerable<TNBO> compute_auditrecords(IMarkDirty m)
		{
			var h = MarkDirty.GetHandle(m);
			var db = Repository.InProcess.Get<CTDataProviderBase>(h, "DB");
			var journal = db == null ? null : db.MyContainer.Journal(h);
			if (journal == null) return new TNBO[0];
			var filt = pullf_auditfilter.Get(m);
			var rows = journal.Descendants().Where(x => x.Attribute("q") != null);
			if (filt != null && filt.Length > 0) rows = rows.Where(x => filt.Contains(x.Attribute("q").Value));
			return rows.Select(x => new TNBO(x)).ToList();
		}

		/// <summary>
		/// A pause while the page's (and spot's) values that activation asked for are still being
		/// computed; activation then asks again.
		/// </summary>
		System.Threading.Tasks.Task WaitForInputInfo(IDocPage d, IDocSpot ids = null)
		{
			return System.Threading.Tasks.Task.Delay(100);
		}

		/// <summary>No form on screen any more (Close form, or nothing found to show).</summary>
		System.Threading.Tasks.Task ShowNoForms(IMarkDirty m = null)
		{
			TrackedJob.InMainThread(() => pullf_currentformshowing.Set(null));
			return System.Threading.Tasks.Task.FromResult(0);
		}

		/// <summary>The folder's journal (AuditRecords, narrowed by the audit filter) in a floater.</summary>
		void ShowAuditView()
		{
			var gv = new System.Windows.Controls.GridView();
			foreach (var c in new[] { "What:W:200", "By:B:120", "When:T:160", "Was:O:120", "Now:N:120" })
			{
				var p = c.Split(':');
				gv.Columns.Add(new System.Windows.Controls.GridViewColumn { Header = p[0], DisplayMemberBinding = new System.Windows.Data.Binding(p[1]), Width = double.Parse(p[2]) });
			}
			// A record's menu: its symbol becomes the filter (the What cell's menu, OnFilter); with a
			// filter set, the row's menu puts its value back (OnReversion, enabled by TestRevert).
			var filter = new System.Windows.Controls.MenuItem { Header = "Only this item's records" };
			filter.Click += OnFilter;
			var revert = new System.Windows.Controls.MenuItem { Header = "Revert to this value" };
			revert.Click += OnReversion;
			var what = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
			what.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new System.Windows.Data.Binding("W"));
			what.SetValue(ContextMenuProperty, new System.Windows.Controls.ContextMenu { ItemsSource = new[] { filter } });
			gv.Columns[0].DisplayMemberBinding = null;
			gv.Columns[0].CellTemplate = new DataTemplate { VisualTree = what };
			var row = new Style(typeof(System.Windows.Controls.ListViewItem));
			row.Setters.Add(new Setter(ContextMenuProperty, new System.Windows.Controls.ContextMenu { ItemsSource = new[] { revert } }));
			row.Setters.Add(new EventSetter(ContextMenuOpeningEvent, new System.Windows.Controls.ContextMenuEventHandler(TestRevert)));
			var lv = new System.Windows.Controls.ListView { Width = 760, Height = 400, View = gv, ItemContainerStyle = row };
			lv.SetBinding(System.Windows.Controls.ItemsControl.ItemsSourceProperty, new System.Windows.Data.Binding("AuditRecords") { Source = this });
			ErrorManager.ShowFloater(lv, null, false, null);
		}

		/// <summary>Setup of the target's folder types and the company's starting data (one window, kept in mysetup).</summary>
		void OpenSetup(object sender, RoutedEventArgs e)
		{
			if (mysetup == null)
			{
				mysetup = new Window { Owner = ParentWin, Title = "Setup", Content = new MelneFenView.Setup(FolderComponent.platform) };
				mysetup.Closed += (s, a) => mysetup = null;
			}
			mysetup.Show();
			mysetup.Activate();
		}

		/// <summary>
		/// Form setup (020's FormSetupView: the forms each state's profiles use) for the owning
		/// company, in one window kept in FormSetupWindow; only for those with an admin role.
		/// </summary>
		void OpenFormSetup(object sender, RoutedEventArgs e)
		{
			if (!HasAdminRole()) { Message.Show("Form setup is open to administrators only."); return; }
			if (FormSetupWindow == null)
			{
				var setup = new FormSetup.FormSetupView { MyCompany = presenter.Company };
				var exitcheck = new FormSetup.Terminate(setup); // closing the program asks about its unsaved changes
				FormSetupWindow = new Window { Owner = ParentWin, Title = "Form setup", Content = setup };
				Within?.RegisteredTerminations.Add(exitcheck);
				FormSetupWindow.Closed += (s, a) => { FormSetupWindow = null; Within?.RegisteredTerminations.Remove(exitcheck); };
			}
			FormSetupWindow.Show();
			FormSetupWindow.Activate();
		}

		/// <summary>The web services' reachability check (MelneFenView.WebDiagnostics) in its own window.</summary>
		void RunWebDiagnostics(object sender, RoutedEventArgs e) { MelneFenView.WebDiagnostics.RunTest(ParentWin); }

		/// <summary>Tools > Script tester: the main window's tester over the loaded folder's data (Ctrl-X runs its script again).</summary>
		void OpenScriptTester(object sender, RoutedEventArgs e) { Within?.ToTryScripting(() => DBForAll); }

		/// <summary>Input shows in a floating pop-up (wizard-level content) rather than in the data tab.</summary>
		void StartPopupInputMode() { inpopupinputmode = true; }

		/// <summary>
		/// The element named getit under obj, looked for at most depth levels down the logical
		/// tree; an error text when there is none.
		/// </summary>
		object _FindControl(object obj, string getit, int depth)
		{
			var level = new System.Collections.Generic.List<DependencyObject> { obj as DependencyObject };
			for (int d = 0; d <= depth && level.Any(); d++)
			{
				object found = level.OfType<FrameworkElement>().FirstOrDefault(f => f.Name == getit);
				if (found == null) found = level.OfType<FrameworkContentElement>().FirstOrDefault(f => f.Name == getit);
				if (found != null) return found;
				level = level.Where(p => p != null).SelectMany(p => LogicalTreeHelper.GetChildren(p).OfType<DependencyObject>()).ToList();
			}
			return "ERROR: no control named " + getit;
		}

		/// <summary>Session and system messages waiting for the user, first shown first (the view lists them).</summary>
		public System.Collections.ObjectModel.ObservableCollection<DisplayedMessage> DisplayedMessages { get; } = new System.Collections.ObjectModel.ObservableCollection<DisplayedMessage>();
		/// <summary>The message the panel shows (its Reply, Retry and Discard act on it); null while there is none.</summary>
		public DisplayedMessage FirstMessage { get { return DisplayedMessages.FirstOrDefault(); } }

		/// <summary>The folder on its way in, and the one on its way out, while that goes on.</summary>
		BankBoxPortal.Folder beingLoaded, beingUnloaded;

		/// <summary>A message shown in place of content that could not be made.</summary>
		static System.Windows.Controls.TextBlock ErrorText(string msg)
		{
			return new System.Windows.Controls.TextBlock { Text = msg, Foreground = System.Windows.Media.Brushes.Red, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		void _Raise(string name)
		{
			var h = PropertyChanged;
			if (h != null) h(this, new System.ComponentModel.PropertyChangedEventArgs(name));
		}

		/// <summary>
		/// The first time the view shows: floating controls open over it (ErrorManager.ShowFloater),
		/// and a start link's folder is opened, only when the link was made for this login.
		/// </summary>
		async void AgentView_Loaded(object sender, RoutedEventArgs e)
		{
			if (loadedalready) return;
			loadedalready = true;
			ErrorManager.ShowFloatingControl = ShowFloating;
			// The program's timed notices ("Saving changes...") show in the view's pop-up border.
			CT.ErrorManagement.TimedNotification = (msg, seconds, details) => CT.TrackedJob.InMainThread(() => ErrorManagement_OnError(new CT.CTErrorEventArgs { Timed = true, Message = msg, Seconds = seconds }));
			CT.ErrorManagement.EndTimedNotification = () => CT.TrackedJob.InMainThread(() => ErrorManagement_OnError(new CT.CTErrorEventArgs { Timed = true }));
			var app = Application.Current as App;
			if (app != null && app.FolderWasAssigned && app.FolderToLoad.HasValue)
				await LoadFolder(app.FolderToLoad.Value);
		}

		/// <summary>
		/// Shows a notice in the view's pop-up border; after the given seconds (0: until
		/// StopPoppyMessage) it is taken down unless another notice has replaced it.
		/// </summary>
		void ShowPoppyMessage(string msg, int seconds, object details)
		{
			var shown = new System.Windows.Controls.TextBlock { Text = msg, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) };
			PrimaryPoppyBorder.PoppyBorderHolder.Child = shown;
			PrimaryPoppyBorder.Visibility = Visibility.Visible;
			ZOrderManager.TopOfZOrder(PrimaryPoppyBorder);
			if (seconds <= 0) return;
			var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
			t.Tick += (s, a) => { t.Stop(); if (PrimaryPoppyBorder.PoppyBorderHolder.Child == shown) StopPoppyMessage(); };
			t.Start();
		}

		void StopPoppyMessage()
		{
			PrimaryPoppyBorder.PoppyBorderHolder.Child = null;
			ZOrderManager.BottomOfZOrder(PrimaryPoppyBorder);
			PrimaryPoppyBorder.Visibility = Visibility.Collapsed;
		}

		/// <summary>The floater on screen; ShowFloater(null) takes it down.</summary>
		Popup floating;
		void ShowFloating(FrameworkElement content, FrameworkElement relativeto, object position, Action<object> donefloating)
		{
			if (content == null) { if (floating != null) floating.IsOpen = false; return; }
			var pop = floating = new Popup
			{
				Child = content,
				PlacementTarget = relativeto ?? this,
				Placement = position == ErrorManager.FloatBareOnTop ? PlacementMode.Center : PlacementMode.Bottom,
				StaysOpen = false
			};
			pop.Closed += (s, a) => { if (donefloating != null) donefloating(null); };
			pop.IsOpen = true;
		}
	}
}
