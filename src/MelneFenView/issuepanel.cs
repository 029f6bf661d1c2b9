/*
 * Defines a WPF control that lists issues and lets the user filter and act on them, plus the
 * Directive type used in keyword filtering. The issues come from an IssuesManager looked up
 * through the data provider found in the DataContext. compute_dataview combines that manager's
 * issues with the FilterRed, IncludeGroups and JustMe flags, the phrase match and the filter
 * directives, then sorts the result. The constructor wires each pull's generate and notify
 * delegates before any field is set. Row buttons act on the Issue in the sender's DataContext. A
 * column-move handler keeps the columns named g0 to g2 at the front and drops any column after
 * "glast".
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Ink;
using CT;
using BriveRex;

namespace MelneFenView
{
	public partial class issuepanel : UserControl, System.ComponentModel.INotifyPropertyChanged
	{
		/// <summary>
		/// Static hook called by viewdef and viewgroupdef; the default only shows a message, and
		/// since it is public and static, host code can assign a real viewer for every panel.
		/// </summary>
		public static Action<Issue> DoPopupIssueProperties = ign => Message.Show ("Issue definition viewer has not been defined.");

		#region extracted from pettern:wwhub
		/// <summary>
		/// Subscriptions are handed to CT.PropertyChanges.EventManager keyed by this control, and
		/// _Raise fires through the same manager with this control as the source.
		/// </summary>
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged {
			add { CT.PropertyChanges.EventManager.AddListener (this, value); }
			remove { CT.PropertyChanges.EventManager.RemoveListener (this, value); }
		}

		internal void _Raise (string s)
		{
			CT.PropertyChanges.EventManager.Fire (this, new System.ComponentModel.PropertyChangedEventArgs (s));
		}
		
	        /// <summary>
	        /// Holds the data provider taken from DataContext; compute_issuesmanager reads it.
	        /// </summary>
	        PullField<CTDataProviderBase> pullf_db = new PullField<CTDataProviderBase> ();
		#endregion extracted from pettern:wwhub
		
		/// <summary>
		/// Pulls runs first so the generate and notify delegates are in place before any field is
		/// set; the handler is attached before InitializeComponent so DataContext changes made
		/// while loading are caught, and the last line picks up a DataContext already present.
		/// </summary>
		public issuepanel ()
		{
			Pulls ();
			DataContextChanged += Issuepanel_DataContextChanged;
			InitializeComponent ();
			pullf_db.Set (DataContext as CTDataProviderBase);
		}
		
		/// <summary>
		/// A DataContext that is not a CTDataProviderBase stores null, which empties the data view.
		/// </summary>
		void Issuepanel_DataContextChanged (object sender, DependencyPropertyChangedEventArgs e)
		{
			pullf_db.Set (e.NewValue as CTDataProviderBase);
		}
		
		/// <summary>
		/// Number of leading columns, named g0, g1 and g2, that Columns_CollectionChanged pins to
		/// the front.
		/// </summary>
		const int fixedcolumns = 3;
		
		/// <summary>
		/// Each user-set field and the data view notify by raising PropertyChanged for their public
		/// property; the internal pulls notify nothing, and each computed pull gets its compute_
		/// method as generator.
		/// </summary>
		void Pulls ()
		{
			pullf_db.MainThreadNotify = MarkDirty.DoNothing;
			pullf_filterred.MainThreadNotify = CheckFilterRed;
			pullf_includegroups.MainThreadNotify = CheckIncludeGroups;
			pullf_justme.MainThreadNotify = CheckJustMe;
			pullf_keywords.MainThreadNotify = CheckKeywords;
			pull_dataview.generate = compute_dataview;
			pull_dataview.MainThreadNotify = CheckDataView;
			pull_filterdirectives.generate = compute_filterdirectives;
			pull_filterdirectives.MainThreadNotify = MarkDirty.DoNothing;
			pull_issuesmanager.generate  = compute_issuesmanager;
			pull_issuesmanager.MainThreadNotify = MarkDirty.DoNothing;
			pull_phrasematch.generate = compute_phrasematch;
			pull_phrasematch.MainThreadNotify = MarkDirty.DoNothing;
			
		}
		
		PullProperty<IssuesManager> pull_issuesmanager = new PullProperty<IssuesManager> ();
		/// <summary>
		/// Null when there is no provider or no container, which makes compute_dataview return
		/// null; an association that is not an IssuesManager also yields null through the as cast.
		/// </summary>
		IssuesManager compute_issuesmanager (IMarkDirty m)
		{
			var dp = pullf_db.Get (m);
			var c  = dp != null ? dp.MyContainer : null;
			if (c == null) return null;
			return c.GetAssoc (m.GetResponsiveHandle (), "IssuesManager") as IssuesManager;
		}
		
		PullField<string> pullf_keywords = new PullField<string> ();
		PullProperty<string> pull_phrasematch = new PullProperty<string> ();
		/// <summary>
		/// Search text of the form (phrase){directive}{directive}..., where (phrase) is looked for in the issue itself or in its
		/// group parent, and each directive is of the form (directive-name)=(value). Known directives are form and context;
		/// others are ignored.
		/// </summary>
		public string Keywords {
			get { return pullf_keywords.Get (); }
			set { pullf_keywords.Set (value); }
		}
		
		void CheckKeywords ()
		{
			_Raise ("Keywords");
		}
		
		PullListProperty<Directive> pull_filterdirectives = new PullListProperty<Directive> ();
		/// <summary>
		/// The phrase is the text before the first '{': "late{form=12}" gives "late", and
		/// "{form=12}" gives "", which compute_dataview treats as no phrase filter.
		/// </summary>
		string compute_phrasematch (IMarkDirty m)
		{
			var kw = pullf_keywords.Get (m);
			if(kw == null) return null;
			return kw.Split ('{')[0];
		}
		/// <summary>
		/// Only the first entry of the effective form positions is compared, as a string; a null or
		/// empty list fails the test.
		/// </summary>
		static bool TestForm (IMarkDirty m, Issue i, string v)
		{
			var fpos = i.pullf_effectivefpos.Get (m);
			if (fpos == null) return false;
			var theonepage = fpos.FirstOrDefault ();
			if (theonepage == null) return false;
			return theonepage.f.ToString () == v;
		}
		/// <summary>
		/// Matches only when the issue's data context has a SafeSerial exactly equal to the value;
		/// an issue without a data context fails.
		/// </summary>
		static bool TestContext (IMarkDirty m, Issue i, string v)
		{
			var con = i.pull_datacontext.Get (m);
			if (con == null) return false;
			return con.SafeSerial == v;
		}
		
		/// <summary>
		/// Each '{' starts a directive that ends at the next '}'. For
		/// "tax{form=1040}{context=7}{x=1}" this builds form=1040, context=7 and x=1, and x=1 is
		/// dropped because only form and context with a non-empty value get a predicate. Text
		/// between a '}' and the next '{' is ignored. Returns null when there are no keywords, no
		/// '{', or no usable directive.
		/// </summary>
		IEnumerable<Directive> compute_filterdirectives (IMarkDirty m)
		{
			var kw = pullf_keywords.Get (m);
			if (string.IsNullOrEmpty (kw) || !kw.Contains ('{')) return null;
			var nvalsp = kw.Split ('{');
			var nvalss = nvalsp.Skip (1).Select (j => j.Split ('}').First ()).ToList ();
			var nvals  = nvalss.Select (i => new Directive (i)).ToList ();
			foreach (var nval in nvals)
				if (nval.Name == "form") {
					if (!string.IsNullOrEmpty (nval.Value))
						nval.Pred = TestForm;
				} else if (nval.Name == "context") {
					if (!string.IsNullOrEmpty (nval.Value))
						nval.Pred = TestContext;
				}
			// Removing directives without a predicate means every directive returned can be
			// applied.
			nvals.RemoveAll (j => j.Pred == null);
			if (!nvals.Any ())
				return null;
			// Current holds the previous result; when the new list matches it element by element
			// (Directive.Equals compares Name and Value), the previous list object is returned
			// instead of the new one.
			var fpov = (pull_filterdirectives as PullProperty<IEnumerable<Directive>>).Current;
			if (nvals.SequenceEqual (fpov))
				return fpov;
			return nvals;
		}
		
		
		/// <summary>
		/// When true, compute_dataview keeps only issues whose noticed value is set.
		/// </summary>
		public bool FilterRed {
			get { return pullf_filterred.Get (); }
			set { pullf_filterred.Set (value); }
		}
		
	        PullField<bool> pullf_filterred = new PullField<bool> ();
		void CheckFilterRed ()
		{
			_Raise ("FilterRed");
		}
		
		
		void CheckIncludeGroups ()
		{
			_Raise ("IncludeGroups");
		}

		/// <summary>
		/// When false, compute_dataview removes issues that are group definitions.
		/// </summary>
		public bool IncludeGroups {
			get { return pullf_includegroups.Get (); }
			set { pullf_includegroups.Set (value); }
		}
		
	        PullField<bool> pullf_includegroups = new PullField<bool> ();

		void CheckJustMe ()
		{
			_Raise ("JustMe");
		}

		/// <summary>
		/// When true, compute_dataview keeps only issues that need my attention.
		/// </summary>
		public bool JustMe {
			get { return pullf_justme.Get (); }
			set { pullf_justme.Set (value); }
		}
		
	        PullField<bool> pullf_justme = new PullField<bool> ();

		private void ClearIssueSearch (object sender, RoutedEventArgs e)
		{
			// Clearing Keywords removes both the phrase and the directive filters, since both
			// compute methods return null for null keywords.
			Keywords = null;
		}

		private void viewdef (object sender, RoutedEventArgs e)
		{
			var f = sender as FrameworkElement;
			if (f == null) return;
			var i = f.DataContext as Issue;
			if (i == null) return;
			DoPopupIssueProperties (i);

		}

		/// <summary>
		/// Shows the group parent's definition; an issue without a group parent does nothing.
		/// </summary>
		private void viewgroupdef (object sender, RoutedEventArgs e)
		{
			var f = sender as FrameworkElement;
			if (f == null) return;
			var i = f.DataContext as Issue;
			if (i == null) return;
			var p = i.GroupParent;
			if (p == null) return;
			DoPopupIssueProperties (p);
		}
		
		
		/// <summary>
		/// User expresses specific interest in a particular issue.
		/// </summary>
		private void Clickedme (object sender, RoutedEventArgs e)
		{
			var f = sender as FrameworkElement;
			if (f == null) return;
			var i = f.DataContext as Issue;
			if (i == null) return;
			IssueOfChoice (i);
			
		}

		/// <summary>
		/// ScrollIntoView comes first so the row's container can be generated; with list
		/// virtualization ContainerFromItem returns null for rows not realized, and then neither
		/// the selection nor OnIssueGoto happens.
		/// </summary>
		public void IssueOfChoice (Issue sue)
		{
			if (sue == null) return;
			ListOfIssues.ScrollIntoView (sue);
			var corecon = ListOfIssues.ItemContainerGenerator.ContainerFromItem(sue);
			if (corecon == null) return;
			var index = ListOfIssues.ItemContainerGenerator.IndexFromContainer(corecon);
			if (index >= 0 && index < ListOfIssues.Items.Count) ListOfIssues.SelectedIndex = index;
			Issue.OnIssueGoto (sue);
		}

		private void Removeattachment (object sender, RoutedEventArgs e)
		{
			var f = sender as FrameworkElement;
			if (f == null) return;
			var i = f.DataContext as Issue;
			if (i == null) return;
			// An issue with no attachment is left untouched.
			if (i.Attachment == Guid.Empty) return;
			i.Attachment = Guid.Empty;
		}



		/// <summary>
		/// Toggles dismissal of the issue, but only for a user with a login name whose chosen roles
		/// include an employee role named "Compliance Manager". An already dismissed issue has
		/// DismissedData cleared; otherwise it stores the login name, a semicolon and the UTC time
		/// in the "s" pattern (yyyy-MM-ddTHH:mm:ss).
		/// </summary>
		private void Dismissme (object sender, RoutedEventArgs e)
		{
			var f = sender as FrameworkElement;
			if (f == null) return;
			var i = f.DataContext as Issue;
			if (i == null) return;
			var dp = i.Context;
			if (dp == null || dp.Session == null) return;
			var logn = dp.Session.Pull <string> (ForceWait.Handle, "LoginName");
			if (string.IsNullOrEmpty (logn)) {
				Message.Show ("Unable to determine current login identity. Dismissing an issue is a restricted operation");
				return;
			}
			var prch = dp.Session.Get <RolesPresentation> ("RoleCh");
			var chos = new List <RoleCh> ();
			// Without a RolesPresentation the list stays empty, so the role check below fails with
			// its message.
			if (prch != null)
				chos = prch.GetChosen (ForceWait.Handle);
			if (chos == null
			|| !chos.Any (cr => cr.employee && cr.simplename == "Compliance Manager")) {
				Message.Show ("You must be a compliance manager to perform this function.");
				return;
			}
			if (i.pull_dismissed.Get (ForceWait.Handle))
				i.DismissedData = null;
			else
				i.DismissedData = logn + ";" + DateTime.UtcNow.ToString ("s");
		}

        void CheckDataView ()
        {
            _Raise ("DataView");
        }

		/// <summary>
		/// Exposes pull_dataview's collection; CheckDataView raises "DataView" when it changes.
		/// </summary>
		public IList<Issue> DataView {
			get {
				return pull_dataview.collection;
			}
		}
		
		PullCollection<BriveRex.Issue> pull_dataview = new PullCollection<BriveRex.Issue> ();
		/// <summary>
		/// Returns null when there is no manager, when the repository's NoFolderShowing flag is
		/// set, or when the manager has no issues; if filters remove every issue, an empty list
		/// comes back instead. Filters run in a fixed order on a copy made by ToList: group
		/// definitions, red, just-me, phrase, then each directive. Sorting with IssueSorter happens
		/// only when more than one issue remains.
		/// </summary>
		IList<BriveRex.Issue> compute_dataview (IMarkDirty m)
		{
			var ism = pull_issuesmanager.Get (m);
			if (ism == null)
				return null;
			if (Repository.InProcess.Pull <bool> (m, "NoFolderShowing"))
				return null;

			var src = ism.pull_allissues.Get (m).ToList ();
			if (src.Count == 0) return null;
			bool ig  = pullf_includegroups.Get (m);
			bool red = pullf_filterred.Get (m);
			if (!ig) src.RemoveAll (i => i.pull_groupdef.Get (m));
			if (red) src.RemoveAll (i => !i.pull_noticed.Get (m).HasValue);

			bool jm = pullf_justme.Get (m);
			if (jm) src.RemoveAll (i => !i.pull_needsmyattention.Get (m));

			var phr = pull_phrasematch.Get (m);
			if (!string.IsNullOrEmpty (phr))
				src.RemoveAll (i => !FindPhrase (m, i, phr));
			var fd = pull_filterdirectives.Get (m).ToList ();
			foreach (var d in fd)
				src.RemoveAll (i => !d.Apply (m, i));

			if (src.Count > 1) src.Sort (new IssueSorter (m));
			return src;
		}


		/// <summary>
		/// Case-sensitive substring search on the issue's wrapped value as text, falling back to
		/// its group parent's; the phrase "Tax" does not match "tax".
		/// </summary>
		static bool FindPhrase (IMarkDirty m, Issue i, string phr)
		{
			var wc = i.pullf_wrapped.Get (m);
			if (wc != null && wc.ToString ().Contains (phr)) return true;
			var pa = i.pull_groupparent.Get (m);
			if (pa == null) return false;
			wc = pa.pullf_wrapped.Get (m);
			if (wc == null) return false;
			return wc.ToString ().Contains (phr);
		}
		
		/// <summary>
		/// Attached on Initialized, once the XAML has created mygridview.
		/// </summary>
		private void mycontrol_Initialized (object sender, EventArgs e)
		{
			mygridview.Columns.CollectionChanged += Columns_CollectionChanged;
		}
		
		/// <summary>
		/// Acts only on Move. The first of g0 to g2 found out of place is moved to its index, and
		/// the handler returns, because that Move raises another Move event that re-enters here to
		/// check the next column. Once all three are in place, every column after "glast" is
		/// removed.
		/// </summary>
		void Columns_CollectionChanged (object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Move) {
				var cols = mygridview.Columns.ToList ();
				if (cols.Count < fixedcolumns) return;
				for (int c = 0; c < fixedcolumns ; ++c ) {
					var mc = cols.OfType<MyGridViewColumn> ().FirstOrDefault (ca => ca.CName == ("g" + c));
					if (mc == null) continue;
					var ix = cols.IndexOf (mc);
					if (ix == c) continue;
					mygridview.Columns.Move (ix, c);
					return; // just wait for more events
				}
				// ok.
				if (cols.Count <= fixedcolumns + 1) return;
				// With six columns and "glast" at index 4, extracols is 1 and the column at index
				// 5 is removed.
				var lastc = cols.OfType <MyGridViewColumn> ().FirstOrDefault (ca => ca.CName == "glast");
				if (lastc == null) return;
				var lasti = cols.IndexOf (lastc);
                var extracols = cols.Count - lasti - 1;
				while (extracols > 0) {
					// Each removal shifts the next column into lasti + 1, so the same index is
					// removed repeatedly; RemoveAt raises Remove, not Move, so the handler does no
					// work on that event.
					mygridview.Columns.RemoveAt (lasti + 1);
                    --extracols;
				}
			}
		}

		private void columclicked (object sender, RoutedEventArgs e)
		{
			var head = e.OriginalSource as GridViewColumnHeader;
			if (head == null) return;
			var cola = head.Column as MyGridViewColumn;
		    if (cola == null) return;
			if (cola.NoSort) return;
		}

		/// <summary>
		/// Setting SelectedItem to null lets the same entry be chosen again; it re-raises
		/// SelectionChanged, and that nested call returns at the null check because the item was
		/// read first.
		/// </summary>
		private void columnadd (object sender, SelectionChangedEventArgs e)
		{
			var cb = sender as ComboBox;
			if (cb == null) return;
			var cbi = cb.SelectedItem as ComboBoxItem;
			cb.SelectedItem = null;
			if (cbi == null) return;
			var selname = cbi.Content as string;
			if (selname == "Form/Page/Ordinal") {
				Message.Show ("Under construction");
			}
		}
	}
		
	/// <summary>
	/// One name=value filter from the keyword text; compute_filterdirectives assigns Pred, and
	/// Apply calls it with this directive's Value.
	/// </summary>
	public class Directive
	{
		public string Name;
		public string Value;
		public Func<IMarkDirty,Issue,string,bool> Pred;
		public bool Apply (IMarkDirty m, Issue i)
		{
			return Pred (m, i, Value);
		}
		/// <summary>
		/// Without '=', Name and Value stay null; "form=12" gives Name "form" and Value "12", and
		/// "a=b=c" gives Value "b".
		/// </summary>
		public Directive (string nv)
		{
			if (nv == null || !nv.Contains ('='))
				return;
			var np = nv.Split ('=');
			Name  = np [0];
			Value = np [1];
		}
		/// <summary>
		/// Compares only Name and Value, not Pred; compute_filterdirectives relies on this through
		/// SequenceEqual.
		/// </summary>
		public override bool Equals (object obj)
		{
			var d = obj as Directive;
			if (d == null) return false;
			if (object.ReferenceEquals (this, d)) return true;
			if (this == null) return false;
			return Name == d.Name && Value == d.Value;
		}
		
		public override int GetHashCode ()
		{
			return base.GetHashCode ();
		}
    }
}
