/*
 * Lists the issues attached to whatever the control's DataContext is, and lets the user add new
 * ones. A DataContext change feeds two pull fields, one for the doc spot and one for the
 * data-bound element. The pull collection rebuilds the issue list from them through the
 * IssuesManager found on the context, and raises "collection", which the list's ItemsSource
 * binding reads. Adding takes two steps: the add button reveals a chooser whose options depend on
 * the form page and context, then picking a radio button builds a location string and creates the
 * issue. Every exit from picking goes through forgetit, which hides the chooser and re-enables the
 * button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using CT;
using BriveRex;
using System.ComponentModel;
using FormClass;
using System.Threading.Tasks;
using MelneFenView;

namespace MelneFen
{
	public partial class issuesofcontrol : UserControl, INotifyPropertyChanged
	{
		
		/// <summary>
		/// Read by mylist's binding; yields the pull collection's current value, which is null when
		/// no manager is found or no issues exist.
		/// </summary>
		public IList<Issue> collection {
			get { return pull_collect.collection; }
		}
		/// <summary>
		/// Its generator and main-thread notify are wired in the constructor.
		/// </summary>
		PullCollection<Issue> pull_collect = new PullCollection<Issue>();
		PullField<IDocSpot> pullf_mydocspot = new PullField<IDocSpot>();
		PullField<IDataBound> pullf_mydbound = new PullField<IDataBound>();
		
		private void CheckCollect()
		{
			_Raise("collection");
		}
		
		/// <summary>
		/// Prefers the doc spot's pulled "Context"; otherwise reads the data-bound element's
		/// DataContext through its Dispatcher, because a WPF element's properties must be read on
		/// its owning thread. The manager is then looked up as the "IssuesManager" association
		/// keyed by m's responsive handle; any missing link yields null.
		/// </summary>
		private IssuesManager GetMyManager(IMarkDirty m)
		{
			CTDataProviderBase cx = (pullf_mydocspot.Get(m) as IPullPropertySource)?.Pull(m, "Context") as CTDataProviderBase;
			if (cx == null)
			{
				IDataBound idb = pullf_mydbound.Get(m);
				cx = idb?.Dispatcher?.Invoke(() => idb?.DataContext as CTDataProviderBase);
			}
			return cx?.MyContainer?.GetAssoc(MarkDirty.GetResponsiveHandle(m), "IssuesManager") as IssuesManager;
		}
		
		/// <summary>
		/// A doc spot takes precedence over the data-bound element when both are set.
		/// </summary>
		private IList<Issue> compute_collect(IMarkDirty m)
		{
			IssuesManager iss_man = GetMyManager(m);
			if (iss_man == null) return null;
			
			IDocSpot ids = pullf_mydocspot.Get(m);
			IDataBound idb = pullf_mydbound.Get(m);
			List<Issue> iss;
			if (ids != null) iss = iss_man.FromDocSpot(m, ids);
			else iss = iss_man.FromDocSpot(m, idb);
			// An empty result becomes null, so the list binds to nothing instead of an empty
			// collection.
			if (!iss.Any()) return null;
			// Sorting is skipped for a single issue; the comparer takes m so it can pull values
			// during comparison.
			if (iss.Count > 1) iss.Sort((i1, i2) => Issue.CompareIssue(m, i1, i2));
			return iss;
		}
		
		public issuesofcontrol()
		{
			// The two input fields raise nothing on the main thread; only the derived collection
			// raises a change, through CheckCollect.
			pullf_mydocspot.MainThreadNotify = MarkDirty.DoNothing;
			pullf_mydbound.MainThreadNotify = MarkDirty.DoNothing;
			pull_collect.generate = compute_collect;
			pull_collect.MainThreadNotify = CheckCollect;
			InitializeComponent();
			// Bound in code with Source = this so the list reads this control's property; the
			// control's DataContext holds the doc spot, not itself.
			mylist.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("collection") { Source = this });
		}
		
		private IDocSpot mydocspot { get { return pullf_mydocspot.Look; } }
		private IDataBound mydbound { get { return pullf_mydbound.Look; } }
		
		/// <summary>
		/// DataContext may implement either interface, both or neither; each field receives null
		/// when its cast fails.
		/// </summary>
		private void oncontextchanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			pullf_mydocspot.Set(DataContext as IDocSpot);
			pullf_mydbound.Set(DataContext as IDataBound);
		}
		
		/// <summary>
		/// Left click only. A sub-issue opens its group parent instead, and nothing opens if the
		/// parent cannot be resolved; each pull waits up to three seconds.
		/// </summary>
		private async void showmore(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton != MouseButton.Left) return;
			if (!(sender is FrameworkElement fe)) return;
			if (!(fe.DataContext is Issue i)) return;
			if (await new SyncEvalPull<bool>(i.pull_issub.Get).Get(TimeSpan.FromSeconds(3)))
			{
				i = await new SyncEvalPull<Issue>(i.pull_groupparent.Get).Get(TimeSpan.FromSeconds(3));
				if (i == null) return;
			}
			DoPopupIssueProperties(i, DataContext as IDocSpot);
			e.Handled = true;
		}
		
		/// <summary>
		/// Opens an IssueEd floater for the issue and doc spot; a null issue is ignored.
		/// </summary>
		public static void DoPopupIssueProperties(Issue i, IDocSpot ds)
		{
			if (i == null) return;
			var n = new IssueEd { MyIssue = i, MyDocSpot = ds };
			ErrorManager.ShowFloater(n);
		}
		/// <summary>
		/// Toggles the issue's MissingAttachment flag and marks the click handled.
		/// </summary>
		private void doclip(object sender, RoutedEventArgs e)
		{
			if (!(sender is FrameworkElement fe)) return;
			Issue i = fe.DataContext as Issue;
			if (i == null) return;
			i.MissingAttachment = !i.MissingAttachment;
			e.Handled = true;
		}
		/// <summary>
		/// Guid.Empty stands for no attachment, so an issue without one is left untouched.
		/// </summary>
		private void removeattachment(object sender, RoutedEventArgs e)
		{
			FrameworkElement fe = sender as FrameworkElement;
			if (fe == null) return;
			Issue i = fe.DataContext as Issue;
			if (i == null) return;
			if (i.Attachment == Guid.Empty) return;
			i.Attachment = Guid.Empty;
		}
		
		/// <summary>
		/// Listeners live in PropertyChanges.EventManager instead of a delegate field, so the event
		/// accessors and _Raise must both go through it.
		/// </summary>
		protected void _Raise(string s) { PropertyChanges.EventManager.Fire(this, new PropertyChangedEventArgs(s)); }
		public event PropertyChangedEventHandler PropertyChanged { add { PropertyChanges.EventManager.AddListener(this, value); } remove { PropertyChanges.EventManager.RemoveListener(this, value); } }
		
		/// <summary>
		/// Used when there is no doc spot. It returns with the add button still enabled unless the
		/// data-bound element has a data path and a CTDataProviderBase context. Then only the input
		/// choice is shown.
		/// </summary>
		private void DataEntryAdd()
		{
			IDataBound dtb = mydbound;
			if (dtb == null) return;
			string dpath = dtb.DataPath;
			if (string.IsNullOrEmpty(dpath)) return;
			string displpath = dtb.Displacement;
			if (!string.IsNullOrEmpty(displpath))
			{
				dpath = displpath.TrimEnd('/')+"/"+dpath;
			}
			CTDataProviderBase mdstarter = dtb.DataContext as CTDataProviderBase;
			if (mdstarter == null) return;
			addbutton.IsEnabled = false;
			SetVis(insertinput);
			ClearVis(insertesign, insertimage, insertoutput, insertdisclose, insertprepare);
			SetVis(chooseinsert);
		}
		
		/// <summary>
		/// Both helpers tolerate a null array or null elements and always return null.
		/// </summary>
		private static UIElement ClearVis(params UIElement[] on) { if (on == null) return null; foreach (var e in on) if (e != null) e.Visibility = Visibility.Collapsed; return null; }
		private static UIElement SetVis(params UIElement[] on) { if (on == null) return null; foreach (var e in on) if (e != null) e.Visibility = Visibility.Visible; return null; }
		
		/// <summary>
		/// Without a doc spot, the data-entry chooser is used instead.
		/// </summary>
		private async void Add_Issues_Button(object sender, RoutedEventArgs e)
		{
			if (mydocspot == null)
			{
				DataEntryAdd();
				return;
			}
			
			FormPageOrd mfpo = await (new SyncEval<FormPageOrd>((h) => mydocspot.Pull(h, "MainFPO") as FormPageOrd).Get(TimeSpan.FromSeconds(2)));
			// The add button is disabled only once a non-empty main FPO is found; forgetit
			// re-enables it.
			if (mfpo == null || mfpo.Empty) return;
			
			addbutton.IsEnabled = false;
			
			bool aswild = mfpo.IsMetaDataWild;
			
			// The input choice is shown only when the doc spot's "IsBlue" pulls true; a timeout or
			// non-bool counts as false.
			bool active = await new SyncEval<bool>((h) => mydocspot?.Pull(h, "IsBlue") as bool? ?? false).Get(TimeSpan.FromSeconds(2));
			
			if (active) SetVis(insertinput); else ClearVis(insertinput);
			
			bool finished = false;
			int formnum = mfpo.f;
			CTDataProviderBase mds_cx = (await new SyncEval<CTDataProviderBase>((h) => mydocspot?.Pull(h, "Context") as CTDataProviderBase).Get(TimeSpan.FromSeconds(2)));
			
			// "finished" is true only for a positive form number with a context, when the
			// requested form reports itself as a worksheet.
			if (formnum > 0 && mds_cx != null)
			{
				Form fff = await (new SyncEval<Form>((h) => FormSource.RequestForm(h, formnum, mds_cx.Target)).Get(TimeSpan.FromSeconds(2)));
				finished = fff != null && await (new SyncEvalPull<bool>(fff.pull_isworksheet.Get).Get(TimeSpan.FromSeconds(2)));
			}
			
			// Branches are tried in order: wild metadata, block-based page, signer spot, then the
			// plain case. Example: wild metadata on an unfinished form shows prepare, disclose and
			// reflect, and hides output, esign and image.
			if (aswild)
			{
				if (finished) ClearVis(insertprepare, insertdisclose); else SetVis(insertprepare, insertdisclose);
				ClearVis(insertoutput, insertesign, insertimage);
				SetVis(insertreflect);
			}
			else if (mfpo.BlockBased)
			{
				ClearVis(insertesign, insertdisclose, insertimage, insertprepare); // don't hide insertinput or insertoutput
				SetVis(insertoutput);
			}
			else if (mydocspot is ISignerSpot) {
				ClearVis(insertimage, insertoutput, insertprepare, insertdisclose);
				SetVis(insertesign);
			}
			else
			{
				SetVis(insertoutput);
				if (finished) ClearVis(insertimage); else SetVis(insertimage);
				ClearVis(insertesign, insertprepare, insertdisclose);
			}
			
			SetVis(chooseinsert);
		}
		
		private static string AsVirtualEmail(CTDataProviderBase iden)
		{
			if (iden == null) return null;
			string retv = "{"+iden.SafeSerial+"}/";
			if (Signing.t61.Is(iden.MyType)) {
				return retv + CTDatRef.Join("CT2263", "FA5982", "CT9485");
			} else return retv + CTDatRef.Join("FA5982", "CT9485");
		}

		/// <summary>
		/// With a path, the path's value is converted to a provider list and the first non-null
		/// entry replaces iden. Without one, iden itself is read. The read path depends on whether
		/// the type matches Signing.t61, and an Exception value counts as no email.
		/// </summary>
		private static async Task<string> AsEmail(CTDataProviderBase iden, string pth)
		{
			if (iden == null) return null;
			if (!string.IsNullOrEmpty(pth))
			{
				object pthob = await new SyncEval<object>((h) => iden.GetValueOf(h, pth)).Get(TimeSpan.FromSeconds(2));
				CTDataProviderBase[] lis = iden.ConvertToList(pthob);
				if (lis == null) return null;
				iden = lis.FirstOrDefault(j => j != null);
				if (iden == null) return null;
			}
			object asemail;
			if (Signing.t61.Is(iden.MyType)) {
				asemail = await new SyncEval<object>((h) => iden.GetValueOf(h, CTDatRef.Join("CT2263", "FA5982", "CT9485"))).Get(TimeSpan.FromSeconds(2));
			} else {
				asemail = await new SyncEval<object>((h) => iden.GetValueOf(h, CTDatRef.Join("FA5982", "CT9485"))).Get(TimeSpan.FromSeconds(2));
			}
			if (asemail == null) return null;
			if (asemail is Exception) return null;
			return asemail.ToString();
		}

		/// <summary>
		/// Common exit for typepicked: hides the chooser and re-enables the add button.
		/// </summary>
		private void forgetit(object sender, RoutedEventArgs e)
		{
			ClearVis(chooseinsert);
			addbutton.IsEnabled = true;
		}
		private async void typepicked(object sender, RoutedEventArgs e) {
			if (!(sender is RadioButton rb)) return;
			// Unchecking lets the same option be picked again the next time the chooser opens.
			rb.IsChecked = false;
			if (mydocspot == null && mydbound == null) { forgetit(sender, e); return; }
			IssuesManager iss_man = await new SyncEvalPull<IssuesManager>(GetMyManager).Get(TimeSpan.FromSeconds(1));
			if (iss_man == null) {
				forgetit(sender, e);
				return;
			}
			// The label comes from a TextBlock's Text when the content is one, otherwise from the
			// content's ToString.
			TextBlock tb = rb.Content as TextBlock;
			string typ = rb.Content.ToString();
			if (tb != null) typ = tb.Text;
			if (string.IsNullOrWhiteSpace(typ)) {
				forgetit(sender, e);
				return;
			}
			bool reqd = true;
			bool isattach = false;
			bool allowprint = false;
			bool maxzero = false;
			string match = null;
			string name = "New Issue";
			bool imgrequired = false;
			string loc = null;
			string prp = null;
			string ids = null;
			string reflect = null;
			int formnum = 0;
			CTDataProviderBase mds_cx = null;
			FormPageOrd mfpo = null;
			
			// Data-bound path: loc is the data path, prefixed by the displacement when one is set.
			// The FPO reference comes from the element's attached current doc spot.
			if (mydocspot == null) {
				if (!(mydbound.DataContext is CTDataProviderBase mds_cx1 && !string.IsNullOrEmpty(loc = mydbound.DataPath))) {
					forgetit(sender, e);
					return;
				}
				if (!mds_cx1.IsMainFolder) reflect = mds_cx1.SafeSerial;
				string displpath = mydbound.Displacement;
				if (!string.IsNullOrEmpty(displpath)) loc = displpath.TrimEnd('/') + "/" + loc;
				if (mydbound is DependencyObject source)
				{
					IDocSpot ids1 = source.GetValue(Input.CurrentDocSpotProperty) as IDocSpot;
					if (ids1 != null) {
						FormPageOrd mfpo1 = await (new SyncEval<FormPageOrd>((h) => ids1.Pull(h, "MainFPO") as FormPageOrd).Get(TimeSpan.FromSeconds(3)));
						if (mfpo1 != null && !mfpo1.Empty) ids = mfpo1.ToString();
					}
				}
			}
			else
			{
				// Doc spot path: loc is the main FPO's string form, and formnum its form number.
				mfpo = await (new SyncEval<FormPageOrd>((h) => mydocspot.Pull(h, "MainFPO") as FormPageOrd).Get(TimeSpan.FromSeconds(3)));
				if (mfpo == null || mfpo.Empty) { forgetit(sender, e); return; }
				mds_cx = await (new SyncEval<CTDataProviderBase>((h) => mydocspot.Pull(h, "Context") as CTDataProviderBase).Get(TimeSpan.FromSeconds(3)));
				// reflect is set only for a context that is not the main folder.
				if (mds_cx != null && !mds_cx.IsMainFolder) reflect = mds_cx.SafeSerial;
				loc = mfpo.ToString();
				formnum = mfpo.f;
			}
			
			// Maps the picked label to a location prefix (typ) and an issue name. An empty typ
			// means no prefix, and null means an unknown label, which aborts. Example: "prepare"
			// with an FPO printing as P gives loc "prepare:Pexists".
			switch(typ) {
				case "output":
					name = "Output must not be blank";
					break;
				case "input":
					if (mydbound != null) typ = string.Empty;
					else typ = "forms";
					name = "Data entry required";
					break;
				case "image":
					name = "Required in image";
					break;
				case "prepare":
					name = "Document must be prepared for signing/disclosure";
					loc += "exists";
					break;
				case "diff":
					name = "Must not change";
					imgrequired = true;
					break;
				case "disclose":
					name = "Document must be disclosed";
					allowprint = true;
					// The first guest whose path resolves to an email becomes match; later guests
					// are not read.
					if (mds_cx != null && formnum > 0) {
						Form fff = await (new SyncEval<Form>((h) => FormSource.RequestForm(h, formnum, mds_cx.Target)).Get(TimeSpan.FromSeconds(3)));
						if (fff != null) {
							IEnumerable<Form.GuestInfo> guests = await (new SyncEvalPull<IEnumerable<Form.GuestInfo>>(fff.pull_guests.Get).Get(TimeSpan.FromSeconds(3)));
							if (guests != null && guests.Any()) {
								foreach (Form.GuestInfo guest in guests) {
									string email = await AsEmail(mds_cx, guest.Path);
									if (email != null) {
										match = email;
										break;
									}
								}
							}
						}
					}
					loc += "discloselist";
					break;
				case "esign":
					name = "Must be E-Signed";
					imgrequired = true;
					if (mydocspot is ISignerSpot)
					{
						allowprint = true;
					}
					break;
				case "sticky note":
					typ = "stick";
					reqd = false;
					name = "Attention required";
					break;
				case "issue counter":
					typ = "issues";
					name = "Attention required";
					maxzero = true;
					break;
				case "attachment":
					if (mydbound != null) typ = string.Empty;
					else typ = "output";
					isattach = true;
					name = "Need attachment";
					break;
				default:
					typ = null;
					break;
			}
			if (typ == null) {
				forgetit(sender, e);
				return;
			}
			// Wild metadata turns every type except stick and issues into an image prefix,
			// including the empty one.
			if (mfpo != null && mfpo.IsMetaDataWild) {
				if (typ != "stick" && typ != "issues") typ = "image";
			}
			if (typ.Length > 0) loc = typ + ":" + loc;
			
			// NeedsAttach, MaxVal "0" and Required are mutually exclusive, chosen in that
			// priority.
			Issue newby = await iss_man.CreateNewIssue(loc, name, reflect);
			if (isattach) newby.NeedsAttach = true;
			else if (maxzero) newby.MaxVal = "0";
			else if (reqd) newby.Required = true;
			if (allowprint) {
				newby.AllowPrep = true;
				newby.AllowPrint = true;
			}
			// A match containing '/' is treated as a path and wrapped in a GetV expression,
			// otherwise it is used literally. Either way it clears Required and becomes the notify
			// target.
			if (!string.IsNullOrEmpty(match)) {
				newby.Required = false;
				if (match.Contains('/')) newby.Match = "=GetV('"+match+"')";
				else newby.Match = match;
				newby.Notify = match;
			}
			if (prp != null) newby.Condition = prp;
			if (ids != null) newby.FPOReference = ids;
			if (imgrequired) newby.NeedImage = true;
			forgetit(sender, e);
		}
		
		/// <summary>
		/// Hover highlighting. Color applies to a TextBlock sender, or to a button whose content is
		/// a TextBlock; other senders are ignored.
		/// </summary>
		private void pinkme(object sender, MouseEventArgs e) { Color(sender, Brushes.Pink); }
		private void Color(object sender, System.Windows.Media.Brush color) {
			TextBlock tb = sender as TextBlock;
			if (tb != null) {
				tb.Background = color;
				return;
			}
			ButtonBase bb = sender as ButtonBase;
			if (bb == null) return;
			tb = bb.Content as TextBlock;
			if (tb != null) tb.Background = color;
		}
		private void clearme(object sender, MouseEventArgs e) { Color(sender, Brushes.Transparent); }

		/// <summary>
		/// Each call replaces PossibleContacts.OnAddOther, so the most recently bound combo box
		/// receives add-other requests.
		/// </summary>
		private void BindOther(object sender, EventArgs e) {
			ComboBox cb = sender as ComboBox;
			if (cb == null) return;
			PossibleContacts.OnAddOther = new ComboEditFocus(cb).Act;
		}
	}
}
