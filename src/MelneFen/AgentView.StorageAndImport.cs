/*
 * Lets the agent view open attachments, commit the current folder, upload XPS captures, score how
 * alike two document types are, keep the global picker in step with the editor, save tab order
 * edits, export form data and run imported scripts or preset strings. Attachment viewing goes from
 * LoadLooseAttachment's permission checks to LoadAttachment, which hands fetch and launch to
 * TrackedJob. PrePost commits a new folder through CommitFolderBackground before the caller's
 * action runs. TypeSimilarity builds on EndTypes and _EndTypes and caches its results in the
 * shared typesimilarities dictionary under a lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Automation.Peers;
using System.Xml.Linq;

using BankBoxPortal;
using CT;
using BriveRex;
using MeldeTro;
using BelroRel;
using FormClass;
using CTPlatform;
using GlobalDev;
using FPODirtinessList = System.Collections.Generic.List<CT.FormPageOrd>;
using static CTDev.CTDevSupport;
using ExtendedDataSpace;
using FPOList = System.Collections.Generic.List<CT.FormPageOrd>;
using DoScript;
using AttachmentManager;

namespace MelneFen
{
/// <summary>
/// Interaction logic for AgentView.xaml
/// </summary>
public partial class AgentView
	: UserControl, INotifyPropertyChanged
	{
	#region attachment handling
	/// <summary>
	/// Needs a script environment with a Run function and an attachment whose UUID is known to
	/// AttachmentSource. The rest is handed to TrackedJob.RunAsync: reuse the local URI from
	/// LocalHost if there is one, otherwise fetch the contents and create one, then launch it with
	/// a script.
	/// </summary>
	void LoadAttachment(Guid g)
		{
		if(!new DoScript.Environment()._IsFunction("Run")){
			Message.Show("Don't know how to load attachments for viewing");
			return;
		}

		var equiv = AttachmentSource.AllAttachments.FirstOrDefault(a
			=> a.UUID == g);
		if(equiv == null){
			Message.Show("Attachment " + g + " is not recognized");
			return;
		}
		
		Action load = () => {
			string tempuri = LocalHost.PeekLocalUri(g, true);
			if(tempuri == null){
				// Contents are fetched only when LocalHost has no URI for this guid, and the
				// attachment's recorded extension is passed along.
				var contents = MyAgentDataAdapter.RetrieveAttachment(g);
				tempuri = LocalHost.CreateLocalUri(contents, equiv.Extension, g, true);
				}

			// Don't even think about passing strings around!
			string com = string.Format("<uri>{0}</uri> Return(Run('*nowait', uri))", tempuri);
			// The uri goes in as a leading <uri> element rather than inside a script string
			// literal; a nonempty result is trouble text, shown to the user.
			string trouble = DoScript.Environment.RunScript(null, null, com);
			if(!string.IsNullOrEmpty(trouble))
				Message.Show(trouble);
			};

		TrackedJob.RunAsync(load);
		}
	#endregion

	#region Commit Work	
	/// <summary>
	/// afterward runs only if the commit did not throw. Any exception, including one thrown by
	/// afterward itself, goes to onerror, and is dropped when onerror is null.
	/// </summary>
	public async Task CommitFolderBackground(string title, bool staycheckedout = false,
		Action afterward = null, Action<Exception> onerror = null)
		{
		try
			{
			await CommitFolderAsyncExtra(title, false, staycheckedout);
			afterward?.Invoke();
			}
		catch(Exception ex)
			{
			onerror?.Invoke(ex);
			}
		}

	/// <summary>
	/// Returns false only when no folder is loaded. A true result while a commit is still running
	/// does not mean it succeeded; afterwards or onerror reports the outcome. afterwards must be
	/// non-null, since it is invoked directly for folders that are not new.
	/// </summary>
	public bool PrePost(string why, Action afterwards, Action<Exception> onerror)
		{
		// A no-op default lets every later path call onerror without a null check.
		if(onerror == null)
			onerror = (ign => { });

		Folder aFolder = currentlyLoaded;
		if(aFolder == null){
			onerror(new Exception("Cannot identify the current folder"));
			return false;
			}

		if(!IsNew(aFolder)){
			afterwards();
			return true; // already committed.
			}
			
		// The task is not awaited, so PrePost returns at once and the folder stays checked out
		// after the commit.
		Task justrunit = CommitFolderBackground(null, staycheckedout:true,
			afterward:afterwards, onerror:onerror);
		return true;
		}
	#endregion

	/// <summary>
	/// Pre-caches the capture under the job guid, then starts an upload of the XPS data tagged
	/// "xps". The callback clears the cancel handle and moves the job to UpdatingAttachments or
	/// records an error. Callbacks are scheduled through TrackedJob.SchedBackground, exceptions are
	/// set on the job, and one retry is allowed.
	/// </summary>
	void MyStoreXPSToWeb(FormManager.ArchiveJob j, int ifolderid, XElement distrib)
		{
		// Temporarily put the in memory data capture into web services cache until
		// we can get it uploaded.
		ImageDS.PreCacheDataCapture(j.g, j.printjob.XpsDataCapture);
		j.cancellablepost = MyAgentDataAdapter.BeginPostAttachment(
			new MeldeTro.AsyncScope<bool>(b =>
				{
				j.cancellablepost = null;
				if(b)
					j.MyStep = FormManager.ArchiveJob.AtStep.UpdatingAttachments;
				else
					j.SetError("Unable to post Attachment to web service");
				})
			{
				RetryCount = 1,
				InMainThread = a => TrackedJob.SchedBackground(a),
				OnException = e => j.SetError(e, true)
			}
		, j.g, j.printjob.XpsData
		, j.fic.Description, "xps", j.timogon, ifolderid, Guid.Empty, distrib);
		}
	#region Type Similarities
	/// <summary>
	/// Takes a "identifier.extension" string. "1.$$" collects every registered tran that derives
	/// into nothing. Any other input that does not split into exactly two pieces gives an empty
	/// set; for example, "12.abc" looks up FindTran("12","abc").
	/// </summary>
	HashSet<string> EndTypes(string fortype)
		{
		HashSet<string> asum = new HashSet<string>();
		if(string.IsNullOrEmpty(fortype))
			return asum;

		var dm = this.DictManager;
		if(dm == null)
			return asum;
		
		if(fortype == "1.$$"){
			int mh = dm.Platform.nthandles();
			// The bound is inclusive, so handle nthandles() itself is visited; null handles are
			// skipped.
			for(int q = 0; q <= mh; q++){
				Tran t = dm.Platform.fromhandle(q);
				if(t == null)
					continue;
				if(t.deriveinto != null && t.deriveinto.Any())
					continue;
				asum.Add(t.ToString());
				}
			return asum;
			}

		string[] pieces = fortype.Split('.');
		if(pieces.Length != 2)
			return asum;

		var atran = dm.Platform.FindTran(pieces[0], pieces[1]);
		return _EndTypes(atran);
		}

	/// <summary>
	/// Recursive: a tran with no derivations is its own end, written as Identifier.Extension;
	/// otherwise its ends are the union of the ends of each derived tran. If A derives into B and
	/// C, B derives into nothing and C into D, the result is {B, D}.
	/// </summary>
	HashSet<string> _EndTypes(Tran atran)
		{
		HashSet<string> asum = new HashSet<string>();
		if(atran == null)
			return asum;
		if(atran.deriveinto == null || !atran.deriveinto.Any()){
			asum.Add(atran.Identifier.ToString() + "." + atran.Extension);
			return asum;
			}

		// compute transitive end of derivations
		asum = new HashSet<string>(
			atran.deriveinto.SelectMany(dt => _EndTypes(dt))
			);
		
		return asum;
		}

	/// <summary>
	/// Jaccard ratio of the two end-type sets. Equal strings give 1, including two nulls, and one
	/// empty side gives 0. If a's ends are {X,Y} and b's are {Y,Z}, there is 1 shared end out of 3
	/// in the union, giving 0.333….
	/// </summary>
	decimal TypeSimilarity(string atype, string btype)
		{
		// Cummutative: reorder if need be.
		if(atype == btype)
			return 1M;

		if(string.IsNullOrEmpty(atype) || string.IsNullOrEmpty(btype))
			return 0M;

		// Ordering the pair makes ("q","p") and ("p","q") share the cache key "p,q".
		if(string.Compare(atype, btype) > 0)
			{
			string t = atype;
			atype = btype;
			btype = t;
			}
		
		string stupid = atype + "," + btype;
		decimal answ;
		// The lock covers only lookup and store. Two threads can compute the same pair at once,
		// and the last store wins.
		lock(typesimilarities){
			if(typesimilarities.TryGetValue(stupid, out answ))
				return answ;
			}
		
		var aends = EndTypes(atype);
		var bends = EndTypes(btype);

		var vend = aends.Intersect(bends).ToList();
		// No shared ends, which includes either set being empty, stores 0 and returns before the
		// union count is used as a divisor.
		if(!vend.Any()){
			lock(typesimilarities){
				typesimilarities[stupid] = 0;
				}
			return 0M;
			}
		var dend = aends.Union(bends).ToList();
		
		// Multiplying by 1M keeps the division in decimal, so 1/3 does not truncate to 0.
		answ = 1M*vend.Count/(1M*dend.Count);
		lock(typesimilarities){
			typesimilarities[stupid] = answ;
			}
		return answ;
		}
	#endregion

	#region Global Picker
	/// <summary>
	/// Unhooks ReUpGlobalPicker from the shared BindingEditor.MyEditor so the editor stops calling
	/// into this view.
	/// </summary>
	void DetachReUp(object obj, EventArgs args)
		{
		BindingEditor.MyEditor.PropertyChanged -= this.ReUpGlobalPicker;
		}
		
	/// <summary>
	/// Only InputBlockName changes matter. The new name becomes the Key of the GlobalPicker in
	/// GlobalLookupGrid, which is raised to the top; nothing happens if the grid holds something
	/// else.
	/// </summary>
	void ReUpGlobalPicker(object obj, PropertyChangedEventArgs args)
		{
		if(args.PropertyName != "InputBlockName")
			return;

		GlobalPicker aGP = GlobalLookupGrid.Content as GlobalPicker;
		if(aGP == null)
			return;

		aGP.Key = BindingEditor.MyEditor.InputBlockName;
		ZOrderManager.TopOfZOrder(GlobalLookupGrid);
		}
	#endregion

	async void readjustselecteditem(object sender,
		SelectionChangedEventArgs e)
		{
		if(e.AddedItems == null)
			return;
		// Only the first added item that is an IFormInContext is emphasized.
		var added = e.AddedItems.OfType<IFormInContext>().FirstOrDefault();
		if(added == null)
			return; // probably deselecting current input ...
			
		await EmphasizeCurrentForm(added);
		}

	#region PullProperty runs
	/// <summary>
	/// Compute function behind pull_inputtreecontext: builds the data provider from m's clearing
	/// handle. The InputTreeContext getter calls it with null, and CheckInputTreeContext raises the
	/// change notice.
	/// </summary>
	CTDataProviderBase compute_inputtreecontext(IMarkDirty m)
		{
		return DBHan(MarkDirty.GetClearingHandle(m));
		}
		
	void CheckInputTreeContext()
		{ _Raise("InputTreeContext"); }

	public CTDataProviderBase InputTreeContext
		{
		get {
			return pull_inputtreecontext.Get(null);
			}
		}
	#endregion

	// we abandon existing stale input every time a new one steps in.
	// Also do the reverse: for the tree view that can't track the input and data
	// context at the same time.
	void switchedinput(object sender, DependencyPropertyChangedEventArgs e)
		{
		if(FolderTabs == null)
			return;
		if(InputDisplayGrid == null)
			return;
		// When the input tab is selected, FolderTabs is moved to its first tab.
		if(InputTab.IsSelected)
			FolderTabs.SelectedIndex = 0; // select input tab

		// The policy dictionary restarts only when a stale input was actually removed.
		if(InputDisplayGrid.Child != null){
			InputDisplayGrid.Child = null;
			PolicyDictionary?.Restart();
			}
		}
	void inputgridunloaded(object sender, RoutedEventArgs e)
		{
		// Set(false) is called only when the flag is currently true.
		if(!pullf_fullinputpresent.Look)
			return;
		pullf_fullinputpresent.Set(false);
		}
	#region Modifier buttons in input tab
	void hideformspecials(object sender, RoutedEventArgs e)
		{
		MyShowMode.MustShowLive = true;
		}

	void nomorefocus(object sender, RoutedEventArgs e)
		{
		FrameworkElement fe = sender as FrameworkElement;
		if(fe != null){
			// Hidden rather than Collapsed keeps the element's layout space while it is unusable;
			// backinfocus undoes both settings.
			fe.Visibility = Visibility.Hidden;
			fe.IsEnabled = false;
			}
		}

	void backinfocus(object sender, RoutedEventArgs e)
		{
		FrameworkElement fe = sender as FrameworkElement;
		if(fe != null){
			fe.Visibility = Visibility.Visible;
			fe.IsEnabled = true;
			}
		}
	#endregion

	void savetabs(object sender, RoutedEventArgs e)
		{
		// Saves without asking and shows the wait indicator while it works.
		using(new MTWaits())
			SaveTabsNow(false);
		}

	#region Tab Index changes
	/// <summary>
	/// Gathers distinct IDocSpots under the tab container that have a locally set ProposedTIndex.
	/// With verify, the user is asked first and the "no changes" message is suppressed. If
	/// BindTabIndex fails, DirtyTabs stays true and the proposed values remain, so the save can be
	/// retried.
	/// </summary>
	void SaveTabsNow(bool verify)
		{
		if(!MyShowMode.DirtyTabs)
			return; // no changes were made.

		IDocPage dp = MyShowMode.TabContainer;
		if(dp == null){
			Message.Show("No container found for tab changes.");
			return;
			}

		// ReadLocalValue counts only values set directly on the element, not defaults or inherited
		// ones.
		List<IDocSpot> onall = ((DependencyObject)dp).Descendants().OfType<IDocSpot>().Distinct()
			.Where(ids => ((DependencyObject)ids)
				.ReadLocalValue(BriveRex.Output.ProposedTIndexProperty) != DependencyProperty.UnsetValue)
			.ToList();
		if(!onall.Any()){
			if(!verify)
				Message.Show("Therea are no changes to tabindex that need to be saved");
			MyShowMode.DirtyTabs = false;
			return;
			}
	
		if(verify
			&& Message.Show("Save changes to tab index values on page "
			+ dp.PageNumber + " form " + dp.FormNumber + "?", "VERIFY",
			MessageBoxButton.YesNo) != MessageBoxResult.Yes)
			return;

		if(!BindTabIndex(onall))
			{
			Message.Show("Unable to save changes");
			return;
			}
		
		foreach(IDocSpot ids in onall){
			XamlModifs.UpdateTab(ids.MainFPO, ids.TIndex);
			DependencyObject dobj = ids as DependencyObject;
			if(dobj != null)
				dobj.ClearValue(BriveRex.Output.ProposedTIndexProperty);
			}
		MyShowMode.DirtyTabs = false;
		}
	#endregion

	#region Export Utility
	/// <summary>
	/// The menu header picks the format: "XML" gives xml, otherwise "Flat" gives flat text, and xml
	/// wins if both appear. A wait floater with Cancel shows while definitions load; the handler is
	/// attached before LoadDefinitions is called.
	/// </summary>
	void ImageToXML(object sender, RoutedEventArgs e)
		{
		MenuItem mi = sender as MenuItem;
		if(mi == null) return;
		if(mi.Header == null) return;
		if(CurrentForm == null)
			return;
		int fnum = CurrentForm.NumberAsForm;
		if(fnum <= 0)
			return;

		var fwhatever = CurrentForm.AsAttachment;
		if(fwhatever == null){
			Message.Show("The current form must be completed before you can save its data.");
			return;
			}
			
		bool asxml = mi.Header.ToString().Contains("XML");
		bool asfll = mi.Header.ToString().Contains("Flat");
		if(!asxml && !asfll){
			Message.Show("Not Implemented");
			return;
			}
			
		FormDataExporting.Exporter fexp = new FormDataExporting.Exporter();

		fexp.DataSource = CurrentForm.AsAttachment;
		
		StackPanel sp = new StackPanel();
		sp.Orientation = Orientation.Horizontal;
		sp.Margin = new Thickness(20);
		sp.Background = Brushes.White;
		sp.Children.Add(new TextBlock(){
			Text = "Loading control definitions and data... "
			});
		Button cbutton = new Button();
		cbutton.Content = "Cancel";
		cbutton.Margin = new Thickness(10d);
		cbutton.Click += (aa, bb) => {
			// Cancels the exporter; ShowFloater with no argument hides the floater.
			fexp.Cancel();
			ErrorManager.ShowFloater();
			};
		sp.Children.Add(cbutton);
		ErrorManager.ShowFloater(sp);
		
		fexp.OnDefinitionsLoaded += (aa, bb) => {
			ErrorManager.ShowFloater();
			
			if(fexp.DataCapture == null){
				Message.Show("No form data available.");
				return;
				}
			
			XElement saveme = null;
			string flat = null;
			if(asxml)
				saveme = fexp.GenerateBestXml(fexp.DataCapture);
			else
				flat = fexp.GenerateFlat(fexp.DataCapture);
					
			if(saveme == null && flat == null){
				Message.Show("No upload data was generated.");
				return;
				}
			
			string title = "Save Form Data As...";
			List<XElement> errors = new List<XElement>();
			// Mapping errors are error_xml_mapping elements inside the generated xml, so only the
			// xml path can report them.
			if(saveme != null)
				errors = saveme.Elements("error_xml_mapping").ToList();
			
			if(errors.Any())
				{
				string rollup = "The following errors were detected while generating the upload:\r\n\r\n";
				int created = 0;
				// Lists at most five. With 8 errors, five lines appear, then "(plus 3 more)".
				foreach(var ue in saveme.Elements("error_xml_mapping")){
					if(created == 5){
						rollup += "    (plus " + (errors.Count - 5) + " more)\r\n";
						break;
						}
					rollup += "    " + ue.Value + "\r\n";	
					++created;
					}
				rollup += "\r\nAdditional detail may be available if you choose to save the xml to a file";
				
				Message.Show(rollup);
				title = "Save Exported Data and Errors to...";
				}
				
			System.Windows.Forms.SaveFileDialog sfd = new System.Windows.Forms.SaveFileDialog();
			sfd.Title = title;
			sfd.ValidateNames = true;
			// The exporter's own file type wins: ".csv" gives extension csv and the filter "CSV
			// Files(*.csv)|*.csv|All Files(*.*)|*.*". A type made only of dots falls through to
			// the format defaults.
			if(!string.IsNullOrEmpty(fexp.FileType) && fexp.FileType.TrimStart('.').Length > 0){
				sfd.DefaultExt = fexp.FileType.TrimStart('.');
				string ext = sfd.DefaultExt;
				sfd.Filter = ext.ToUpper() + " Files(*." + ext + ")|*." + ext + "|All Files(*.*)|*.*";
				}
			else if(asxml){
				sfd.DefaultExt = "xml";
				sfd.Filter = "XML files(*.xml)|*.xml";
				}
			else{
				sfd.DefaultExt = "txt";
				sfd.Filter = "Text files(*.txt)|*.txt|All Files(*.*)|*.*";
				}
			
			if(sfd.SafeShowDialog() != System.Windows.Forms.DialogResult.OK)
				return;
				
			// Disposing the writer flushes the text before the stream closes.
			using(Stream s = sfd.OpenFile())
				{
				using(StreamWriter w = new StreamWriter(s))
					{
					if(asxml)
						saveme.Save(w);
					else
						w.Write(flat);
					}
				}
			};
		
		fexp.LoadDefinitions();
		}
	#endregion
	
	void AttachmentView_Loaded(object sender, RoutedEventArgs e)
		{
		// AttachmentView lists AttachmentSource's Urchins, and DecideBest becomes the callback
		// that picks a form number for each attachment.
		AttachmentView.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Urchins"){Source = AttachmentSource});
		AttachmentSource.BestForm = DecideBest;
		}

	/// <summary>
	/// Order of fallbacks: the linked form's number, then a nonzero DesiredNumber, then the form of
	/// the first FPO of the first issue naming this attachment, found via the container's
	/// IssuesManager; 0 when none applies.
	/// </summary>
	int DecideBest(AttachmentManager.Attachment atta)
		{
		if(atta == null) return 0;

		var fm = atta.Form;
		if(fm != null)
			return fm.Number;

		if(atta.DesiredNumber != 0)
			return atta.DesiredNumber;

		IssuesManager im = (DBForAll?.MyContainer?.GetAssoc(null, "IssuesManager")) as IssuesManager;
		if(im == null)
			return 0;

		Issue i1 = im.ComputeIssuesForPredicate(ForceWait.Handle, i => i.Attachment == atta.UUID).FirstOrDefault();
		if(i1 == null)
			return 0;

		var fpo0 = i1.FPOsSync.FirstOrDefault();
		if(fpo0 == null)
			return 0;

		return fpo0.f;
		}

	public FormsDictionaryT MyFormsDict
		{ get { return CT.Repository.InProcess.Get<FormsDictionaryT>("FormsDict"); } }

	void LoadLooseAttachment(object sender, RoutedEventArgs e)
		{
		Button b0 = sender as Button;
		if(b0 == null) return;

		AttachmentManager.Attachment atm = b0.Tag as AttachmentManager.Attachment;
		if(atm == null) return;

		// Target selects which forms dictionary entry is used for the permission lookup.
		string target = CT.Repository.InProcess.Get<string>("Target");

		using(new MTWaits()){
			var onform = atm.OnForm;
			// Attachments linked to a form need that form's definition loaded and at least one
			// active role granting 'R'. Unlinked ones may be viewed only by an employee role.
			if(onform > 0){
				var fdi = MyFormsDict;
				Form f = null;
				if(fdi != null)
					f = fdi.TryLookup(target, onform);
				if(f == null || !f.IsLoaded){
					Message.Show("Unable to retrieve definition for form " + onform + ", please try again later.");
					return;
					}
				// Gathers the right characters across all active roles, so 'R' from any one role
				// is enough.
				var rights = presenter.ActiveRoles.SelectMany(ar => f.RightsTo(null, ar));
				if(rights == null || !rights.Contains('R')){
					Message.Show("You do not have read permission for this attachment.");
					return;
					}
				}
			else if(!presenter.ActiveRoles.Any(r => r.employee)){
				Message.Show("Unable to determine the form with which this attachment is connected. " +
					"Only an employee of the sponsoring company is allowed to view it.");
				return;
				}
			
			LoadAttachment(atm.UUID);
			}
		}

	#region Data Script Extensions
	void ImportScript(object sender, RoutedEventArgs e)
		{
		// Scripts run against DBForAll; without it nothing is offered.
		CTDataProviderBase dbfa = AgentView.DBForAll;
		if(dbfa == null){
			Message.Show("Unable to determine a data context for running a script");
			return;
		}
		
		System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();
		ofd.AutoUpgradeEnabled = true;
		ofd.AddExtension = true;
		ofd.CheckFileExists = true;
		ofd.CheckPathExists = true;
		ofd.DefaultExt = "txt";
		ofd.Filter = "Script files(*.txt)|*.txt";
		ofd.Multiselect = false;
		ofd.SupportMultiDottedExtensions = true;
		ofd.Title = "Select Script File to Execute";
		if(ofd.SafeShowDialog() != System.Windows.Forms.DialogResult.OK)
			return;

		string fn = ofd.FileName;
		try 
			{
			// The whole file is run as one script, labelled with its path. Read and execution
			// failures alike are logged, reported and announced to the user.
			string script = File.ReadAllText(fn);
			using(new MTWaits())
				dbfa.ExecuteScript("Import script " + fn, script);
			}
		catch(Exception ex)
			{
			ErrorManagement.WriteToLog("Error in load/execution of script file: " + fn + "\r\n");
			ErrorManagement.ReportException(ex);
			ErrorManagement.DoMessageNotification("A problem executing the script was encountered. See MelneFenLog.txt");
			}
		}

	/// <summary>
	/// Opens a modal tool window where a URL or raw query string can be pasted. Preset assigns each
	/// set_ parameter to a data path built by turning underscores into slashes; "set_Form_Field=7"
	/// writes "7" to Form/Field.
	/// </summary>
	void ImportURL(object sender, RoutedEventArgs e)
		{
		Window w = new Window();
		w.ShowInTaskbar = false;
		w.WindowStyle = WindowStyle.ToolWindow;
		w.Owner = this.ParentWin;
		w.Width = 400;
		w.Height = 200;
		w.MinWidth = 240;
		w.MinHeight = 200;
		w.Title = "Import A Preset String";

		Grid g = new Grid();
		w.Content = g;
		TextBox txt = new TextBox();
		txt.MinWidth = 200;
		txt.MinHeight = 100;
		txt.TextWrapping = TextWrapping.NoWrap;
		txt.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
		txt.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
		txt.HorizontalAlignment = HorizontalAlignment.Stretch;
		txt.VerticalAlignment = VerticalAlignment.Stretch;
		txt.Margin = new Thickness(5, 5, 5, 30);
		txt.AcceptsReturn = true;
		g.Children.Add(txt);
		Button bt = new Button();
		bt.Content = "Preset";
		bt.Width = 90;
		bt.Height = 20;
		bt.Margin = new Thickness(3);
		bt.VerticalAlignment = VerticalAlignment.Bottom;
		bt.Click += (a, b) => {
			string tt = txt.Text;
			if(string.IsNullOrEmpty(tt))
				return;

			// maybe we were handed a URI
			string q = tt.Trim();
			try{
				// If the text parses as a URI, only its query part is used; a parse failure keeps
				// the trimmed text as the query.
				UriBuilder ub = new UriBuilder(q);
				q = ub.Query;
				}
			catch{ }
			if(q == null)
				return;
			
			q = q.TrimStart('?');
			NameValueCollection nv = new NameValueCollection();
			char[] equal = {'='};
			string[] whole = q.Split(new char[]{'&'}, StringSplitOptions.RemoveEmptyEntries);
			// Each piece is split at its first '=', and pieces without one or with an empty name
			// are dropped. Set lets a later duplicate key replace an earlier one.
			var useful = whole.Select(r => r.Split(equal, 2)).Where(bx => bx.Length == 2 && !string.IsNullOrEmpty(bx[0]));
			foreach(string[] aa in useful){
				var assign = CommonExtensions.StringExtensions.UrlDecode(aa[0]);
				var val = CommonExtensions.StringExtensions.UrlDecode(aa[1]);
				nv.Set(assign, val);
				}
			
			foreach(string k in nv.AllKeys.Where(ax => ax.StartsWith("set_"))){
				string thepath = k.Substring(4);
				if(string.IsNullOrEmpty(thepath)){
					continue;
					}
				thepath = thepath.Replace('_', '/');
				string apply = nv[k];
				// Empty values are skipped, so a parameter cannot clear a field.
				if(string.IsNullOrEmpty(apply)){
					continue;
					}
				DBForAll.SetValueOf(thepath, apply, SetFlags.OldMethod);
				}
				
			// Clearing the box leaves the window open for another string.
			txt.Clear();
			};
		g.Children.Add(bt);
		w.SafeShowDialog();
		}
	#endregion
	}
}
