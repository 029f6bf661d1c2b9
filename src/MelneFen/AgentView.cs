/*
 * Backs an agent's WPF view: properties for binding, event handlers for forms and folders, and
 * housekeeping on the audit journal. Most bound values follow one pattern: a compute_ method
 * derives the value from an IMarkDirty argument, the matching pull_ field's Get() returns it, and
 * a Check method raises the change notification through _Raise. Shared services such as the
 * bankbox connection, Target, DataCore containers and the attachment source are looked up by key
 * in Repository.InProcess. Some lookups are scoped by MarkDirty.GetHandle(m) and others are not.
 * The handlers prepare, skip or unskip forms, load folders, and respond to Ctrl shortcuts.
 */
using BankBoxPortal;
using CT;
using CT.Net;
using BriveRex;
using CTPlatform;
using CommonExtensions;
using ExtendedDataSpace;
using DralaLio;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Norbelor;
using Policy;
using static DralaLio.CTPrintManager;
using DictManager;
using MelneFen;

namespace MelneFen
{
	public partial class AgentView : UserControl, INotifyPropertyChanged
	{
		#region Fluff

		/// <summary>
		/// Trims redundant "preset" and "system" audit entries. It groups them by Q and keeps only
		/// groups with at least two entries. A group is spared if any record of another kind with
		/// the same Q has a T inside the group's time span. Every remaining group is removed from
		/// its XML, except that the last entry survives when its N is non-empty. Finally the data
		/// list is marked dirty.
		/// </summary>
		void CompressJournal(object sender, RoutedEventArgs e)
		{
			var list = pull_auditrecords.rawcollection;
			// A null or empty journal is left untouched.
			if ((list == null) || (!list.Any()))
				return;
			// LimitAlphas runs on every record before any grouping or comparison.
			foreach (var q in list)
				q.LimitAlphas();
			var runs =
				(from r in list where (r.B == "preset" || r.B == "system") group r by r.Q).ToList();
			// A single preset or system entry is never a run, so it is never removed.
			runs.RemoveAll(t => t.Count() < 2);
			// Copies the groups so that runs can lose members while this copy is being iterated.
			var forkingrun = runs.ToList();
			var rest = (from r in list where r.B != "preset" && r.B != "system" select r).ToList();
			// Example: a "preset" run for Q "x" at 10:00 and 10:30 is kept whole if an "other"
			// record for "x" has T 10:15. If that record's only T is 11:00, the run stays eligible
			// for removal.
			foreach (var t in forkingrun)
			{
				var q = from o in rest where o.Q == t.Key select o.T;
				if (!q.Any())
					continue;
				// The span runs from the T of the group's first entry to the T of its last, in
				// list order. An unparsable T makes Convert.ToDateTime throw, and nothing here
				// catches it.
				var dlow = Convert.ToDateTime(t.First().T);
				var dhi = Convert.ToDateTime(t.Last().T);
				if (q.Any(tw =>
				{
					var twd = Convert.ToDateTime(tw);
					return twd >= dlow && twd <= dhi;
				}))
					runs.Remove(t);
			}
			var killme = new List<XElement>();
			foreach (var q in runs)
			{
				var taken = q.ToList();
				// Example: in a run of three whose last entry has an N, only the first two are
				// removed.
				if (String.IsNullOrEmpty(taken.Last().N))
					killme.AddRange(taken.Select(j => j.Key as XElement));
				else
					killme.AddRange(taken.Take(taken.Count - 1).Select(j => j.Key as XElement));
			}
			// Keys that are not XElement become null under the cast and are dropped before
			// removal.
			killme.RemoveAll(xm => xm == null);
			// The XNode Remove extension detaches each element from its parent.
			killme.Remove();
			// Flags the underlying data list as changed so the removal is picked up.
			pull_auditrecords.pull_datalist.SetDirty();
		}
		#endregion

		#region AuditRecords

		public IList<TNBO> AuditRecords
		{
			get { return this.pull_auditrecords.collection; }
		}


		void CheckAuditRecords()
		{
			_Raise("AuditRecords");
		}

		#endregion

		#region IsBetaDeployment

		/// <summary>
		/// True only when the startup parameter "beta" is exactly "True", compared
		/// case-sensitively. A missing key yields null, which gives false. The parameters are read
		/// again on every get.
		/// </summary>
		public bool IsBetaDeployment
		{
			get
			{
				var names = GetStartupParams();
				return (string.Equals(names["beta"], bool.TrueString));
			}
		}

		#endregion

		#region SkipState

		/// <summary>
		/// Gives "Form" when the showing form's State is "Skipped". Gives "Page" when the context's
		/// $skip value for the current form and page is true, or "?" when that handle is
		/// indeterminate. In every other case it gives null, including attachments, forms in
		/// "Finishing" or "Correcting", a missing context, and a form number or page below 1.
		/// </summary>
		string compute_skipstate(IMarkDirty m)
		{
			var cf = pullf_currentformshowing.Get(m);
			if (cf == null) return null;
			if (cf.IsAttachment) return null;
			var fs = cf.Pull(m, "State") as string;
			if (string.Equals(fs, "Skipped")) return "Form";
			if (string.Equals(fs, "Finishing") || string.Equals(fs, "Correcting")) return null;
			var mcontext = cf.Context;
			if (mcontext == null) return null;
			var formnumber = cf.NumberAsForm;
			if (formnumber < 1) return null;
			var pageno = MyFormPage.Pull(m, "PageNumber") as int? ?? 0;
			if (pageno < 1) return null;
			// Example: form 3 on page 2 reads "output:3/2/$skip".
			var xpnam = "output:" + formnumber + "/" + pageno + "/$skip";
			var h = MarkDirty.GetHandle(m);
			var doskip = (Cast.GetBoolean(mcontext.GetValueOf(h, xpnam)));
			if (!doskip) return null;
			// Indeterminacy is checked only after the skip flag is true, so an indeterminate
			// unskipped page still gives null.
			if (h != null && h.Indeterminate) return "?";
			return "Page";
		}

		public string SkipState
		{
			get { return pull_skipstate.Get(); }
		}


		void CheckSkipState()
		{
			_Raise("SkipState");
		}

		#endregion


		#region CurrentForm

		void CheckCurrentForm()
		{
			_Raise("CurrentForm");
		}

		public FormClass.IFormInContext CurrentForm
		{
			get { return pullf_currentformshowing.Get(); }
			set
			{
				// Setting the same form again does nothing, so the list is not reselected or
				// scrolled.
				if (pullf_currentformshowing.Look == value)
					return;
				pullf_currentformshowing.Set(value);
				// Not awaited, so the setter returns before ShowNoForms finishes.
				EmphasizeCurrentForm(value);
			}
		}

		public FormClass.IFormInContext CurrentFormSync
		{
			get
			{
				return pullf_currentformshowing.Look;
			}
		}

		/// <summary>
		/// If the given form is still the one showing, selects it in FormsListSV and scrolls it
		/// into view. For null or a form that has since been replaced, awaits ShowNoForms and
		/// clears the selection.
		/// </summary>
		private async Task EmphasizeCurrentForm(FormClass.IFormInContext cflv)
		{
			if (cflv != null)
			{
				var cf = pullf_currentformshowing.Look;
				if (cflv == cf)
				{
					FormsListSV.SelectedItem = cf;
					FormsListSV.ScrollIntoView(cf);
					return;
				}
			}
			await ShowNoForms();
			FormsListSV.SelectedItem = null;
		}

		/// <summary>
		/// Null when the showing form is not a FormManager.FormInContext.
		/// </summary>
		internal FormManager.FormInContext MainFormShowingSync
		{
			get
			{
				return pullf_currentformshowing.Look as FormManager.FormInContext;

			}
		}
		#endregion

		#region Target

		void CheckTarget()
		{
			_Raise("Target");
		}

		string compute_target(IMarkDirty m)
		{
			return Repository.InProcess.Get<string>(MarkDirty.GetHandle(m), "Target");
		}

		public string Target
		{
			get
			{
				return pull_target.Get();
			}
		}



		/// <summary>
		/// Reads Target without the handle scope that compute_target uses.
		/// </summary>
		public string TargetAbs
		{
			get { return Repository.InProcess.Get<string>("Target"); }
		}

		/// <summary>
		/// Gives 0 with no form. For an attachment it gives the pager's page number plus one, so
		/// page index 0 shows as 1. Otherwise it gives the form page's PageNumber, or 0 when that
		/// is not an int.
		/// </summary>
		int compute_currentpage(IMarkDirty m)
		{
			var cf = pullf_currentformshowing.Get(m);
			if (cf == null)
				return 0;
			else if (cf.AsAttachment != null)
			{
				return ImagePager.general_dependencies.GetValue<int>(m, BriveRex.XpsPage.PageNumberProperty) + 1;
			}
			return MyFormPage.Pull(m, "PageNumber") as int? ?? 0;
		}
		void CheckCurrentPage()
		{
			_Raise("CurrentPage");
		}

		public int CurrentPage
		{
			get
			{
				return pull_currentpage.Get();
			}
		}
		#endregion

		#region Sponsor stuff

		/// <summary>
		/// Each sponsor computation returns null or 0L when no bankbox connection is registered for
		/// this handle.
		/// </summary>
		string compute_sponsorname(IMarkDirty m)
		{
			var bb = GetConnection(m);
			if (bb == null)
				return null;
			return bb.pull_sponsorname.Get(m);
		}
		void CheckSponsorName()
		{
			_Raise("SponsorName");
		}

		public string SponsorName
		{
			get
			{
				return pull_sponsorname.Get();
			}
		}


		long compute_sponsorlong(IMarkDirty m)
		{
			var bb = GetConnection(m);
			if (bb == null)
				return 0L;
			return bb.pull_sponsorrow.Get(m);
		}
		void CheckSponsorLong()
		{
			_Raise("SponsorLong");
		}

		public long SponsorLong
		{
			get
			{
				return pull_sponsorlong.Get();
			}
		}

		string compute_sponsorid(IMarkDirty m)
		{
			var bb = GetConnection(m);
			if (bb == null)
				return null;
			return bb.pull_sponsorid.Get(m);
		}
		void CheckSponsorId()
		{
			_Raise("SponsorId");
		}

		public string SponsorId
		{
			get
			{
				return pull_sponsorid.Get();
			}
			// Writes through to the connection and does not change pull_sponsorid directly. With
			// no connection the value is dropped.
			set
			{
				var bb = Web2Connector;
				if (bb == null)
					return;
				bb.SponsorId = value;
				return;
			}
		}

		/// <summary>
		/// Callback for the sponsor's pub-sub topic; its arguments are ignored. Clearing
		/// lastsmartsponsor forces the next compute_smartmode to fetch the preset again.
		/// </summary>
		void DoubtSmart(string a, string b, long c)
		{
			lastsmartsponsor = null;
			pullf_smartactivation.FakeSet();
		}

		/// <summary>
		/// Smart mode is on once the stored activation time is not later than now. The time comes
		/// from the "usesmart" preset of the sponsor's loan data, fetched only when the sponsor
		/// differs from lastsmartsponsor. Otherwise the stored time is reused.
		/// </summary>
		bool compute_smartmode(IMarkDirty m)
		{
			var y = pull_sponsorid.Get(m);
			if (string.IsNullOrWhiteSpace(y))
				return false;

			const string wwot_container = "usesmart";

			var now = DateTime.Now;
			// The default activation, a hundred years ahead, leaves smart mode off unless the
			// server says otherwise.
			var akm = now.AddYears(100);

			// Registers with Clock.OnTheHour on every call that gets past the blank-sponsor check.
			Clock.OnTheHour(pullf_smartactivation.FakeSet);

			if (lastsmartsponsor == y)
				return (now > this.pullf_smartactivation.Get(m));
			else
				lastsmartsponsor = y;

			// One subscription to "dh#loan#" plus the sponsor id is made each time a new sponsor
			// is seen, and only when an IPubSub is registered.
			var ds = Repository.InProcess.Get<IPubSub>("IPubSub");
			if (ds != null)
				ds.Subscribe<string>("dh#loan#" + y, DoubtSmart);


			var myval = new WebManager("Fetching smart mode info for " + y)
			{
				RetryCount = 1
			,
				Url = Values.PublicWebCall("datahws2.aspx")
			};
			myval.SetParam("company", y);
			myval.SetParam("target", "loan");
			myval.SetParam("scope", "<Scope/>");
			myval.SetParam("q", "container:" + wwot_container);
			myval.SetParam("method", "GetPreset");
			try
			{
				Exception ef = null;
				var wvf = myval.FetchXml(ref ef);
				if (ef == null)
				{

					var blopped =
					wvf?
					.Element("Scope")?
					.Element("u")?
					.Value;
					DateTime blopdt;
					// A date in <u> becomes the activation time. Otherwise a true value means a
					// year ago (on) and a false one means a hundred years ahead (off). Example:
					// "true" gives now minus one year, so SmartMode is true. A missing or blank
					// <u> keeps the default.
					if (!String.IsNullOrWhiteSpace(blopped))
					{
						if (!DateTime.TryParse(blopped, out blopdt))
						{
							if (Cast.GetBoolean(blopped))
								blopdt = now.AddYears(-1);
							else blopdt = now.AddYears(100);
						}
						akm = blopdt;
					}
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				// Runs even after a fetch error or exception, so a failed fetch stores the
				// off-by-default time.
				this.pullf_smartactivation.Set(akm);
			}
			return pullf_smartactivation.Get(m) <= now;
		}

		void CheckSmartMode()
		{
			_Raise("SmartMode");
		}

		public bool SmartMode
		{
			get { return pull_smartmode.Get(); }
		}

		#endregion

		#region Sponsor logos



		/// <summary>
		/// Reuses the single sponsorlogo object, setting its companyid before reading Source.
		/// </summary>
		ImageSource compute_sponsorlogosource(IMarkDirty m)
		{
			var s = pull_sponsorid.Get(m);
			var mx = sponsorlogo;
			mx.companyid = s;
			return mx.Source as ImageSource;
		}
		void CheckSponsorLogoSource()
		{
			_Raise("SponsorLogoSource");
		}

		public ImageSource SponsorLogoSource
		{
			get { return pull_sponsorlogosource.Get(); }
		}


		#endregion

		#region sigs

		/// <summary>
		/// Returns null for an empty name. It asks the GetProfile service for the user's signature
		/// as base64 PNG and decodes the first frame of the reply. A fetch error, an empty reply, a
		/// root other than &lt;signature&gt;, an empty value or any exception all give null.
		/// </summary>
		public ImageSource GetUserSignatureImage(string s)
		{
			if (string.IsNullOrEmpty(s))
				return null;

			var wm = new WebManager("Fetching user signature");
			wm.InMainThread = TrackedJob.InMainThread;
			wm.RetryCount = 1;
			wm.Url = Values.AgentTLSServiceAspx;
			wm.SetParam("method", "GetProfile");
			wm.SetParam("user", "SERVICE_USER");
			wm.SetParam("password", "SERVICE_PASSWORD");
			wm.SetParam("name", string.Empty);
			var wmike = new XElement("user",
				new XAttribute("name", s),
				new XElement(XName.Get("signature", "return"), new XAttribute(XName.Get("name", "match"), "image/png;base64")));
			wm.SetParam("element", wmike.ToString());
			try
			{
				Exception q = null;
				var wa = wm.Fetch(ref q);
				if (q != null)
					return null;
				if (wa == null)
					return null;
				var wmikeResult = XElement.Parse(wa);
				if (wmikeResult.Name == "signature")
				{
					var wmg = wmikeResult.Value;
					if (string.IsNullOrEmpty(wmg))
						return null;
					var v = Convert.FromBase64String(wmg);
					using (MemoryStream msp = new MemoryStream(v))
					{
						PngBitmapDecoder pbb = new PngBitmapDecoder(msp,
							BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
						BitmapSource if1 = pbb.Frames[0];
						// Freezing makes the bitmap immutable, so WPF lets it be used from threads
						// other than the one that made it.
						if1.Freeze();
						return if1;
					}
				}
			}
			catch { }
			return null;
		}

		#endregion


		#region RoleSet

		/// <summary>
		/// Example: no chosen roles gives null, one role gives its show name, and three give
		/// "Multiple (3)".
		/// </summary>
		string compute_roleset(IMarkDirty m)
		{
			var roles = RoleCh.GetChosen(m);
			if (!roles.Any())
				return null;
			if (roles.Count == 1)
				return roles.First().pull_showname.Get(m);
			return "Multiple (" + roles.Count + ")";
		}
		void CheckRoleSet()
		{
			_Raise("RoleSet");
		}

		public string RoleSet
		{
			get { return pull_roleset.Get(); }
			// The value is never stored. A different value only schedules CheckRoleSet in the
			// background, so bindings re-read the computed set.
			set
			{
				if (value != RoleSet)
					TrackedJob.SchedBackground(CheckRoleSet);
			}
		}

		#endregion

		#region AgentData

		public AgentData.AgentDataClient MyAgentDataAdapter
		{
			get { return Web2Connector.CTWebClient; }
		}
		#endregion

		#region Attachments

		public AttachmentManager.AttachmentManager AttachmentSource
		{
			get { return Repository.InProcess.Get<AttachmentManager.AttachmentManager>("AttachmentSource"); }
		}
		#endregion

		#region QuickConfig

		/// <summary>
		/// Each read also pushes the saved setting into IDocSpotExtender.ShowPropertiesDirect. The
		/// setter persists the change to user settings.
		/// </summary>
		public bool QuickConfig
		{
			get
			{
				bool value = MelneFenView.Properties.Settings.Default.QuickConfig;
				IDocSpotExtender.ShowPropertiesDirect = value;
				return value;
			}
			set
			{
				if (QuickConfig == value)
					return;
				IDocSpotExtender.ShowPropertiesDirect = value;
				MelneFenView.Properties.Settings.Default.QuickConfig = value;
				MelneFenView.Properties.Settings.Default.Save();


			}
		}
		#endregion



		void RaisePP()
		{
			_Raise("PPJobs");
		}

		public string PPJobs
		{
			// Hands RaisePP to JobCount and shows the count as text.
			get { return CTPrintManager.PrintManager.JobCount(RaisePP).ToString(); }
		}


		#region Log fiddling




		private PageSource PageSource
		{
			get
			{
				return PageListBox.PageSource;
			}
		}

		public string StatesWithProfiles
		{
			get { return stateswithprofiles; }
			set
			{
				// Notifies only when the text actually changes.
				if (String.Equals(this.stateswithprofiles, value))
					return;
				this.stateswithprofiles = value;
				_Raise("StatesWithProfiles");
			}
		}

		/// <summary>
		/// Double-checked locking on mutexbytes creates the factory once. Only the call that
		/// creates it reaches SetValue, which publishes it under "FolderComponent".
		/// </summary>
		public BelroRel.NORBELORFactory FolderComponent
		{
			get
			{
				if (foldercompon != null)
					return foldercompon;
				lock (mutexbytes)
				{
					if (foldercompon != null)
						return foldercompon;
					foldercompon = new BelroRel.NORBELORFactory { Session = Repository.InProcess };
				}

				Repository.InProcess.SetValue("FolderComponent", foldercompon);
				return foldercompon;
			}
		}
		#endregion

		#region privates

		/// <summary>
		/// Handle-scoped lookup; Web2Connector reads the same key without a handle.
		/// </summary>
		BankBoxPortal.bankbox GetConnection(IMarkDirty m)
		{
			return Repository.InProcess.Get<BankBoxPortal.bankbox>(CT.MarkDirty.GetHandle(m), "BankBoxPortal");

		}

		#region foldering

		public BankBoxPortal.bankbox Web2Connector
		{
			get
			{
				return Repository.InProcess.Get<BankBoxPortal.bankbox>("BankBoxPortal");
			}
		}



		#endregion
		#endregion

		#region presenter
		public PresentationDS presenter
		{
			get
			{
				return Repository.InProcess.Get<PresentationDS>("presentationDS");
			}
		}

		#region DictManager
		CTPlatform.DictManager DictManager { get { return Repository.InProcess.Get<CTPlatform.DictManager>("DictManager"); } }

		#endregion

		#endregion

		#region Globals
		public static PolicyDict PolicyDictionary => Repository.InProcess.Get<PolicyDict>("PolicyDictionary");

		/// <summary>
		/// Outside an ICTApp the result is empty, so any parameter lookup returns null.
		/// </summary>
		public NameValueCollection GetStartupParams()
		{
			if (!(Application.Current is ICTApp my))
				return new NameValueCollection();
			return my.GetStartupParams();
		}
		#endregion

		#region ownerobject

		/// <summary>
		/// Prefers the owner of the loaded folder. Without one it falls back to the connection's
		/// sponsoring user, and gives null when neither exists.
		/// </summary>
		User compute_ownerobject(IMarkDirty m)
		{
			var l = pullf_currentlyloaded.Get(m);
			if (l != null)
			{
				var o = l.pull_ownerobject.Get(m);
				if (o != null)
					return o;
			}
			var c = GetConnection(m);
			if (c == null)
				return null;
			return c.pull_sponsoring.Get(m);
		}

		#endregion

		#region utility

		/// <summary>
		/// Example: "loan" becomes "Loan". Empty or null input is returned as is.
		/// </summary>
		static string UpperFirst(string s)
		{
			if (String.IsNullOrEmpty(s))
				return s;
			return s.Substring(0, 1).ToUpper() + s.Substring(1);
		}
		#endregion

		#region currentlyLoaded
		void CheckCurrentlyLoaded()
		{
			_Raise("currentlyLoaded");
		}

		public Folder currentlyLoaded
		{
			get { return pullf_currentlyloaded.Look; }
			set { pullf_currentlyloaded.Set(value); }
		}
		#endregion

		#region folderchanged

		/// <summary>
		/// True only when logged in, with a data container, a loaded folder and a DataCore whose
		/// in-memory modified flag is set.
		/// </summary>
		bool compute_folderchanged(IMarkDirty m)
		{
			var c = Repository.InProcess.Get<BankBoxPortal.bankbox>(CT.MarkDirty.GetHandle(m), "BankBoxPortal");
			if (c == null)
				return false;

			if (!c.pull_isloggedin.Get(m))
				return false;

			var container = DBPull(m)?.MyContainer;
			if (container == null)
				return false;
			if (pullf_currentlyloaded.Get(m) == null)
				return false;
			var dc = container.Get<Norbelor.DataCore>("DataCore");
			if (dc == null)
				return false;

			return dc.pullf_tempmodified.Get(m);
		}

		#endregion

		#region Title

		string compute_title(IMarkDirty m)
		{
			string title = "MelneFen ";
			var m_target = CT.Repository.InProcess.Get<string>(CT.MarkDirty.GetHandle(m), "Target");
			// For example, with target "loan" and beta on, this gives "MelneFen Loan Beta - v "
			// followed by the version, then the folder name or "New Folder".
			title += UpperFirst(m_target ?? String.Empty) + " ";
			if (IsBetaDeployment)
				title += "Beta ";
			title += "- v " + pullf_verstring.Get(m) + "    ";
			var mg = Repository.InProcess.Get<BankBoxPortal.bankbox>(CT.MarkDirty.GetHandle(m), "BankBoxPortal");
			var container = DBPull(m)?.MyContainer;
			// Folder name and status suffixes appear only when logged in with a folder loaded. Id
			// 0 shows as "New Folder".
			if (mg != null && mg.pull_isloggedin.Get(m))
			{
				var l = pullf_currentlyloaded.Get(m);
				if (l != null)
				{

					if (l.pullf_id.Get(m) == 0)
					{
						title += "New Folder";
					}
					else title += l.pullf_name.Get(m);

					if (container != null)
					{
						var d = container.Get<Norbelor.DataCore>("DataCore");
						if (d != null)
						{
							// The in-memory flag wins over the saved-modified flag, and errors win
							// over readonly.
							if (d.pullf_tempmodified.Get(m))
								title += "  (modified in memory)";
							else if (d.pullf_modified.Get(m)) title += "  (modified)";
						}
						if (container.IsUnsaveable())
							title += "  (has errors)";
						else if (container.IsReadOnly)
							title += " (readonly)";
						if (BriveRex.IDataContainerHelper.TestOnly(container, m))
							title += " (test only)";
					}
				}
			}
			return title;
		}

		#endregion


		#region ToolTip

		void EditToolTip_Executed()
		{
			BriveRex.Tip.EditToolTipExecuted(this, null);
		}

		/// <summary>
		/// True when the delegate's method or its target's type carries TabBlockingAttribute,
		/// without looking at inherited attributes. A null delegate is not blocking.
		/// </summary>
		private static bool IsTabBlocking(Action a)
		{
			if (a == null)
				return false;
			if (a.Method != null)
			{
				if (a.Method.GetCustomAttributes(typeof(TabBlockingAttribute), false).Any())
					return true;
			}
			if (a.Target != null)
			{
				var myt = a.Target.GetType();
				if (myt.GetCustomAttributes(typeof(TabBlockingAttribute), false).Any())
					return true;
			}
			return false;
		}

		#endregion

		/// <summary>
		/// When the resource is missing, a fresh selector is built on every read and not kept.
		/// </summary>
		ShowModeSelector MyShowMode
		{
			get
			{
				var q = this.TryFindResource("ShowModeSelector1") as ShowModeSelector;
				if (q != null)
					return q;
				return new BriveRex.ShowModeSelector();
			}
		}

		#region Commands

		/// <summary>
		/// Acts only while Ctrl is held and never sets e.Handled. Ctrl+X reruns the test script
		/// when the host is an ITestScript, and Ctrl+T schedules tooltip editing in the background.
		/// </summary>
		private void MelneFen_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if ((e.KeyboardDevice.Modifiers & ModifierKeys.Control) == 0)
				return;
			if (e.Key == System.Windows.Input.Key.X)
			{
				if (this.Within is ITestScript ct)
				{
					ct.RunScriptAgain();
				}
			}
			else if (e.Key == System.Windows.Input.Key.T)
			{
				TrackedJob.SchedBackground(EditToolTip_Executed);
			}
			else if (e.Key == System.Windows.Input.Key.I && IsDeveloper())
			{
				// Ctrl+I (developers): the input outline of the nearest spot under the mouse that has one, in the FocusInputDesign designer.
				var spot = (Mouse.DirectlyOver as DependencyObject)?.VisualAncestorsOrSelf().OfType<IBindToInput>().FirstOrDefault(b => b.BoundOutline != null);
				if (spot == null || spot.BoundOutline == null) Message.Show("The mouse is not over a spot with an input outline.");
				else EditInputOutline(spot.BoundOutline, spot.Context);
			}
		}


		private void me_ToolTipOpening(object sender, ToolTipEventArgs e)
		{
			BriveRex.Tip.Generic_ToolTipOpening(sender, e);
		}
		#endregion

		/// <summary>
		/// Leaves an existing Tip alone. Otherwise it shows a type diagnostic when the DataContext
		/// is not a Folder, or a fixed checked-out message when it is.
		/// </summary>
		void UseNormalToolTip(object sender, ToolTipEventArgs e)
		{
			var q = sender as TextBlock;
			if (q == null)
				return;
			if (q.ToolTip is Tip)
				return;
			var folder = q.DataContext as Folder;
			if (folder == null)
			{
				q.ToolTip = new Tip("The datacontext is not a Folder, it is of type " + (q.DataContext == null ? "null" : q.DataContext.GetType().Name));
				return;
			}
			q.ToolTip = new Tip("The folder is checked out.");
		}


		/// <summary>
		/// Attachments are corrected and other forms are completed, both with Clone and Execute.
		/// </summary>
		void explainnoprep(object sender, RoutedEventArgs e)
		{
			var keter = sender as FrameworkElement;
			if (keter == null)
				return;
			var fic = keter.DataContext as FormManager.FormInContext;
			if (fic == null)
			{
				BriveRex.Message.Show("There is no form to be imaged.");
				return;
			}
			var flg = FormManager.CompleteCorrectFlags.Clone | FormManager.CompleteCorrectFlags.Execute;
			if (fic.AsAttachment != null)
			{
				fic.CorrectForm(flg);
			}
			else fic.CompleteMeNoReturn(flg);
		}

		void RePrepareForm(object sender, RoutedEventArgs e)
		{
			var keter = sender as FrameworkElement;
			if (keter == null)
				return;
			var fic = keter.DataContext as FormManager.FormInContext;
			if (fic == null)
				return;
			fic.CorrectForm(FormManager.CompleteCorrectFlags.Execute);
		}

		void PrepareForm(object sender, RoutedEventArgs e)
		{
			var keter = sender as FrameworkElement;
			if (keter == null)
				return;
			var fic = keter.DataContext as FormManager.FormInContext;
			if (fic == null)
				return;
			// Stops if completion fails. A Button then completes with BracketMessages; a CheckBox
			// or any other sender uses OmitConfirmation.
			if (!fic.CompleteForm(FormManager.CompleteCorrectFlags.Clone | FormManager.CompleteCorrectFlags.Execute))
				return;
			if (sender is CheckBox)
			{

			}
			else if (sender is Button)
			{
				fic.CompleteMeNoReturn(FormManager.CompleteCorrectFlags.BracketMessages);
				return;
			}
			fic.CompleteMeNoReturn(FormManager.CompleteCorrectFlags.OmitConfirmation);
		}

		/// <summary>
		/// Skips only the form's first Prepare item, and only when the form is not blocked and that
		/// item is neither skipped nor completed.
		/// </summary>
		void SkipFormClicked(object sender, RoutedEventArgs e)
		{
			using (new MTWaits())
			{
				var m = sender as MenuItem;
				if (m == null)
					return;
				var fic = m.DataContext as FormManager.FormInContext;
				if (fic == null)
					return;
				if (fic.BlockedByPre)
					return;
				var pi1 = fic.Prepare.FirstOrDefault();
				if (pi1 == null)
					return;
				if (pi1.SkippedOrCompleted)
					return;
				pi1.Skip();
			}
		}

		void RequireAgain(object sender, RoutedEventArgs e)
		{
			using (new MTWaits())
			{
				var m = sender as MenuItem;
				if (m == null)
					return;
				var fic = m.DataContext as FormManager.FormInContext;
				if (fic == null)
					return;
				var pi1 = fic.Prepare.FirstOrDefault();
				if (pi1 == null)
					return;
				// Only a skipped item is unskipped; anything else is left as it is.
				if (pi1.Skipped)
					pi1.UnSkip();
			}
		}

		void DoClose(object sender, RoutedEventArgs e)
		{
			if (Within == null)
				return;
			Within.Close();
		}

		#region Screen Size usage

		private void ClientArea_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			var dd = ClientArea.ActualWidth;
			// Scales the slider with the client width. Example: 1024 px gives
			// defaultFormSliderValue, and 2048 px gives twice that.
			FolderSlider.Value = defaultFormSliderValue * (dd / 1024.0);
		}

		#endregion

		private async void RibbonItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			var k = sender as Grid;
			if (k == null)
				return;
			var ko = k.DataContext as Folder;
			if (ko == null)
				return;
			// Clicks on a folder that is being renamed are ignored.
			if (ko.Renaming)
				return;
			await GetLoadedTaskAsync(ko, FolderLoadFlags.None);
		}

		private async void LoadReadOnly(object sender, RoutedEventArgs e)
		{
			var k = sender as FrameworkElement;
			if (k == null)
				return;
			var ko = k.DataContext as Folder;
			if (ko == null)
				return;
			if (ko.Renaming)
				return;
			// Peek loads the folder for reading only.
			await GetLoadedTaskAsync(ko, FolderLoadFlags.Peek);
		}
	}
}
