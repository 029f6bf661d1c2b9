/*
 * Builds, for one data context, the list of form instances a user sees, from a form source, a
 * search string, step progress and rights, and exposes each result as a property with change
 * notification. Derived values are pull properties: each generate function reads other pulls
 * through the marker it receives, and each notify callback raises the matching property name. An
 * instance may have a Primary, and then its step, print, user-list, pool and lookup computations
 * defer to that primary. Setting Injector makes the injector's Primary this instance, and its form
 * instances are merged into this instance's user list. The search string alone drives the
 * injected, completed-only and ignore-micro flags, whose setters edit its prefixes and suffix.
 * Form instances are reused through a dictionary pool stored on the data container, so the same
 * form and provider give the same instance object.
 */
using AttachmentManager;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FormManager
{
	using Math = System.Math;
    public class FocusForms : CT.PropertyNotifier
    {
		#region Primary support

		/// <summary>
		/// Holds the session repository; the setter below keeps only its first non-null value.
		/// </summary>
		private CT.PullField<CT.Repository> pullf_sess = new CT.PullField<CT.Repository>();
		public CT.Repository Session 
		{ 
			get { return this.pullf_sess.Get(); } 
			// Null, the same value, or any value once one is stored returns early, so the session
			// is set at most once. After storing, named generators and functions are registered on
			// the session so other code can pull the primary's forms, their pull-property sources,
			// printable images, the form lookup, the Primary field's value and the F6 action.
			set 
			{ 
				var p = this.pullf_sess.Look;
				if (p == value) return; 
				if (value == null) return;
				if (p != null) return; // legacy code: shouldn't change after becoming non-null
				this.pullf_sess.Set(value);
				value.SetGenerator<IEnumerable<FormInContext>>("PrimaryFormsInContext", inspectprimaryforms); // for PSViews
				value.SetGenerator<List<CT.IPullPropertySource>>("PrimaryPPSInContext", inspectpps); // for MediaNumerics fsid
				value.SetGenerator<IEnumerable<FormClass.IFormInContext>>("PrintableImages", pull_printableimages.Get); // for PSViews
				value.SetFunc<CT.IHandle, int, BriveRex.CTDataProviderBase, FormClass.IFormInContext>("FindFormInContext", FindFormInContext); // for signature manager and redone forms
				value.SetGenerator<FocusForms>("FocusForms", pullf_primary.Get); // for PSViews fsr
				value.SetFunc<string,string>("F6", DoF6); // used by the DateUpdater view in PSViews
			} 
		}
		/// <summary>
		/// Ignores its argument and starts revalidation of the final-forms list as a tracked
		/// background job.
		/// </summary>
		private string DoF6(string ign) { CT.TrackedJob.RunAsync(pull_finalforms.Validate); return null; } // don't return synchronous answer

		/// <summary>
		/// When set, many computations in this instance defer to this other instance instead of
		/// using their own data; the Injector setter is what sets it.
		/// </summary>
		private CT.PullField<FocusForms> pullf_primary = new CT.PullField<FocusForms>();
		public FocusForms Primary 
		{ 
			get { return this.pullf_primary.Get(); } 
			set 
			{ 
				pullf_primary.Set(value);
			} 
		}
		/// <summary>
		/// Raises both names because Secondary is derived from Primary.
		/// </summary>
		private void CheckPrimary() { _Raise("Primary"); _Raise("Secondary"); }

		public bool Secondary { get { return Primary != null; } }

		/// <summary>
		/// Uses the primary's form instances when a primary exists, otherwise this instance's own.
		/// </summary>
		private IEnumerable<FormInContext> inspectprimaryforms(CT.IMarkDirty m)
		{
			var p = pullf_primary.Get(m);
			if (p != null) return p.pull_forminstances.Get(m);
			return pull_forminstances.Get(m);
		}

		/// <summary>
		/// Gives an empty list rather than null when there are no forms, and keeps only the
		/// instances that are pull-property sources.
		/// </summary>
		private List<CT.IPullPropertySource> inspectpps(CT.IMarkDirty m)
		{
			var p = inspectprimaryforms(m);
			if (p == null) return new List<CT.IPullPropertySource>();
			return p.OfType<CT.IPullPropertySource>().ToList();
		}

		#endregion

		/// <summary>
		/// Highest step among finished instances and lowest step among live ones; see
		/// compute_byfinish and compute_byunfinish.
		/// </summary>
		private CT.PullProperty<int> pull_stepbyfinish = new CT.PullProperty<int>();
		private CT.PullProperty<int> pull_stepbyunfinish = new CT.PullProperty<int>();
		internal CT.PullProperty<int> pull_stepnumber = new CT.PullProperty<int>();
		internal CT.PullProperty<bool> pull_haseditauth = new CT.PullProperty<bool>();
		private CT.PullProperty<int> pull_maxstep = new CT.PullProperty<int>();
		private CT.PullCollection<FormClass.IFormInContext> pull_printableimages = new CT.PullCollection<FormClass.IFormInContext>();

		/// <summary>
		/// The flags below are derived by parsing pullf_searchstring.
		/// </summary>
		private CT.PullProperty<bool> pull_injected = new CT.PullProperty<bool>();
		public CT.PullProperty<string> pull_injectedform = new CT.PullProperty<string>();
		private CT.PullProperty<bool> pull_completedonly = new CT.PullProperty<bool>();

		private CT.PullProperty<bool> pull_ignoremicro = new CT.PullProperty<bool>();
		private CT.PullProperty<int> pull_ignoremicroform = new CT.PullProperty<int>();

		private CT.PullField<string> pullf_searchstring = new CT.PullField<string>();
		private CT.PullField<FocusForms> pullf_injector = new CT.PullField<FocusForms>();
		/// <summary>
		/// Form instances of the Injector, merged into this instance's user list.
		/// </summary>
		private CT.PullListProperty<FormInContext> pull_injectlist = new CT.PullListProperty<FormInContext>();
		private CT.PullProperty<BriveRex.CTDataProviderBase> pull_db = new CT.PullProperty<BriveRex.CTDataProviderBase>();

		private CT.PullField<object> pullf_fsource = new CT.PullField<object>();

		private CT.PullProperty<bool> pull_webview = new CT.PullProperty<bool>();

		private CT.PullListProperty<FormClass.Form> pull_formsinuse = new CT.PullListProperty<FormClass.Form>();

		public CT.PullCollection<FormInContext> pull_forminstances = new CT.PullCollection<FormInContext>();

		/// <summary>
		/// Sample list for design-time display, built lazily by DesignForms and never recomputed.
		/// </summary>
		private List<object> design_forms = null;
		/// <summary>
		/// Ordered display list mixing FormHeader entries and form instances; see
		/// compute_finalforms.
		/// </summary>
		private CT.PullCollection<object> pull_finalforms = new CT.PullCollection<object>();

		private CT.PullProperty<bool> pull_isemployee = new CT.PullProperty<bool>();

		/// <summary>
		/// Form instances the user may see after rights, step and state filtering.
		/// </summary>
		internal CT.PullListProperty<FormInContext> pull_fortheuser = new CT.PullListProperty<FormInContext>();

		/// Make sure we have the same instance of forminstance for the same form instance. Use the key 
		/// for the forminstance, in the form instance collection, for the dd datacontainerbase.

		private CT.PullProperty<Dictionary<string, FormInContext>> pull_pool = new CT.PullProperty<Dictionary<string, FormInContext>>();

		public FocusForms() // the constructor
		{
			Pulls();
		}

		/// <summary>
		/// Gives every pull its generate function and main-thread callback. Callbacks that call
		/// _Raise publish a property name, and DoNothing is used where no property is exposed.
		/// Several pulls are also published by name on the process-wide repository, and because
		/// this runs in each constructor, every new instance registers again under the same names.
		/// </summary>
		private void Pulls()
		{
			pullf_fsource.MainThreadNotify = CheckFormsInUse;
			pullf_injector.MainThreadNotify = CheckInjector;
			pullf_primary.MainThreadNotify = CheckPrimary;
			pullf_searchstring.MainThreadNotify = CheckSearchString;
			pullf_sess.MainThreadNotify = CT.MarkDirty.DoNothing;

			pull_completedonly.generate = compute_completedonly;
			pull_completedonly.MainThreadNotify = CheckCompletedOnly;
			pull_db.generate = compute_db;
			pull_db.MainThreadNotify = CT.MarkDirty.DoNothing;
			pull_finalforms.generate = compute_finalforms;
			pull_finalforms.MainThreadNotify = CheckFinalForms;
			pull_forminstances.generate = compute_forminstances;
			pull_forminstances.MainThreadNotify = CheckFormInstances;
			pull_formsinuse.generate = compute_formsinuse;
			pull_formsinuse.MainThreadNotify = CT.MarkDirty.DoNothing;
			pull_fortheuser.generate = compute_fortheuser;
			pull_fortheuser.MainThreadNotify = CT.MarkDirty.DoNothing;
			CT.Repository.InProcess.SetGenerator<IEnumerable<FormInContext>>("ForTheUser", pull_fortheuser.Get);
			pull_haseditauth.generate = compute_haseditauth;
			pull_haseditauth.MainThreadNotify = CheckHasEditAuth;
			pull_ignoremicro.generate = compute_ignoremicro;
			pull_ignoremicro.MainThreadNotify = CheckIgnoreMicro;
			pull_ignoremicroform.generate = compute_ignoremicroform;
			pull_ignoremicroform.MainThreadNotify = CT.MarkDirty.DoNothing;
			CT.Repository.InProcess.SetGenerator<int>("IgnoreMicroForm", pull_ignoremicroform.Get); // for getIgnoreMicroForm
			pull_injected.generate = compute_injected;
			pull_injected.MainThreadNotify = CheckInjected;
			pull_injectedform.generate = compute_injectedform;
			pull_injectedform.MainThreadNotify = CT.MarkDirty.DoNothing;
			pull_injectlist.generate = compute_injectlist;
			pull_injectlist.MainThreadNotify = CT.MarkDirty.DoNothing;
			pull_isemployee.generate = compute_isemployee;
			pull_isemployee.MainThreadNotify = CT.MarkDirty.DoNothing;
			pull_maxstep.generate = compute_maxstep;
			pull_maxstep.MainThreadNotify = CT.MarkDirty.DoNothing;
			CT.Repository.InProcess.SetGenerator<int>("MaxStep", pull_maxstep.Get); // used by pkie
			pull_pool.generate = compute_pool;
			pull_pool.MainThreadNotify = CT.MarkDirty.DoNothing;
			pull_printableimages.generate = computePrintableImages;
			pull_printableimages.MainThreadNotify = CheckPrintableImages;
			pull_stepbyfinish.generate = compute_byfinish;
			pull_stepbyfinish.MainThreadNotify = CT.MarkDirty.DoNothing;
			pull_stepbyunfinish.generate = compute_byunfinish;
			pull_stepbyunfinish.MainThreadNotify = CT.MarkDirty.DoNothing;
			pull_stepnumber.generate = compute_stepnumber;
			pull_stepnumber.MainThreadNotify = CT.MarkDirty.DoNothing;
			CT.Repository.InProcess.SetGenerator<int>("StepNumber", pull_stepnumber.Get); // for pkie
			pull_webview.generate = compute_webview;
			pull_webview.MainThreadNotify = CT.MarkDirty.DoNothing;
		}

		/// <summary>
		/// Returns the highest form step among instances in Completed or Confirmed state. It
		/// returns 0 when there are no instances or none is finished. Example: steps 1 Completed, 3
		/// Confirmed and 4 Live give 3.
		/// </summary>
		private int compute_byfinish(CT.IMarkDirty m)
		{
			var fil = pull_forminstances.Get(m).ToList();
			if (!fil.Any()) return 0;
			var cl = fil.Where(a =>
			{
				var z = a.pull_state.Get(m);
				return z == FormClass.WorkFlowState.Completed || z == FormClass.WorkFlowState.Confirmed;
			}).ToList();
			if (!cl.Any()) return 0;
			return cl.Max(c => c.Form.pull_stepnumber.Get(m));
		}

		/// <summary>
		/// Returns the lowest form step among Live instances. 0 means there are no instances at
		/// all, and -1 means instances exist but none is live. Example: steps 1 Completed, 3 Live
		/// and 4 Live give 3.
		/// </summary>
		private int compute_byunfinish(CT.IMarkDirty m)
		{
			var fil = pull_forminstances.Get(m).ToList();
			if (!fil.Any()) return 0;
			var cl = fil.Where(a => a.pull_state.Get(m) == FormClass.WorkFlowState.Live).ToList();
			if (!cl.Any()) return -1; // 1+ = "steptomark", -1 = complete
			return cl.Min(c => c.Form.pull_stepnumber.Get(m));
		}

		/// <summary>
		/// Sources are tried in order: the primary's own computation, then an integer stored on the
		/// data provider under the $$156 key, then the highest finished step. A missing, empty or
		/// non-numeric stored value falls through to the last source.
		/// </summary>
		private int compute_stepnumber(CT.IMarkDirty m)
		{
			var spri = pullf_primary.Get(m);
			if (spri != null) return spri.compute_stepnumber(m);

			var sds = pull_db.Get(m);
			if (sds != null) 
			{
				var stepstr = Policy.Cast.ToString(sds.GetValueOf(CT.MarkDirty.GetHandle(m), "$$156"));
				if (!string.IsNullOrEmpty(stepstr))
				{
					int ixs = 0;
					if (int.TryParse(stepstr, out ixs)) return ixs;
				}
			}

			// Default. No $$156.
			return compute_byfinish(m);
		}

		/// <summary>
		/// Edit authority comes from the HasEditAuthority entry of the process-wide repository, not
		/// from this instance's forms.
		/// </summary>
		private bool compute_haseditauth(CT.IMarkDirty m)
		{
		    return (CT.Repository.InProcess.Pull<bool>(m, "HasEditAuthority"));
		}

		/// <summary>
		/// Alternative rule that first defers to the primary. Otherwise it is true when a chosen
		/// item with non-negative minstep covers the current step, or when any instance at or above
		/// that step has W in its permissions. Example: step 2 and a chosen item spanning 1 to 3
		/// give true.
		/// </summary>
		private bool old_compute_haseditauth(CT.IMarkDirty m)
		{
			// Are we the FocusForms whose PrepareItems define the step at which we're allowed to edit?
			var spri = pullf_primary.Get(m);
			if (spri != null) return spri.compute_haseditauth(m);

			var stnum = pull_stepnumber.Get(m);

			// Is there a chosen role at the appropriate step?
			var chosu = PrepareItem.GetChosen(m);
			// Entries with a negative minstep are dropped before the range test, so they never
			// grant authority.
			chosu.RemoveAll(rch => rch.minstep < 0);
			if (chosu.Any(rch => rch.minstep <= stnum && rch.maxstep >= stnum))
				return true;

			// Is there any at-least-in-progress form already permitting writing?
			var fil = pull_forminstances.Get(m).ToList();
			fil.RemoveAll(f => f.Form.pull_stepnumber.Get(m) < stnum);
			// Null permissions count as an empty string.
			var writable = fil.Any(k => (k.pull_permissions.Get(m) ?? string.Empty).Contains('W')); // no exceptions please
			return writable;
		}

		private void CheckHasEditAuth() { _Raise("HasEditAuthority"); }
		public bool HasEditAuthority { get { return pull_haseditauth.Get(); } }

		/// <summary>
		/// Calls the primary's compute_byfinish directly, so the result reflects the primary's
		/// instances rather than this one's.
		/// </summary>
		private int compute_maxstep(CT.IMarkDirty m) // highest step completed
		{
			var spri = pullf_primary.Get(m);
			if (spri != null) return spri.compute_byfinish(m);
			return compute_byfinish(m);
		}

		#region PrintableImages
		/// <summary>
		/// Keeps user-list instances whose state is anything but Confirmed, NotStarted or Unknown;
		/// when a primary is set, the primary supplies the list instead.
		/// </summary>
		private List<FormClass.IFormInContext> computePrintableImages(CT.IMarkDirty m)
		{
			var spri = pullf_primary.Get(m);
			if (spri != null) return spri.computePrintableImages(m);

			var flist = pull_fortheuser.Get(m);
			return flist.Where(fti => ShouldGroupPrint(m, fti)).OfType<FormClass.IFormInContext>().ToList();
		}

		private static bool ShouldGroupPrint(CT.IMarkDirty m, FormInContext fi)
		{
			var st = fi.pull_state.Get(m);
			return !(st == FormClass.WorkFlowState.Confirmed || st == FormClass.WorkFlowState.NotStarted || st == FormClass.WorkFlowState.Unknown);
		}

		public System.Collections.Generic.IList<FormClass.IFormInContext> PrintableImages { get { return pull_printableimages.collection; } }
		private void CheckPrintableImages() { _Raise("PrintableImages"); }

		public void SwitchToNextButton()
		{
		}

		private void CheckPrompter() { _Raise("Prompter"); }

		public string Prompter { get { return "Choose a form or image to display."; } }
		#endregion

		#region Search String
		public class SearchParams
		{
			public bool showall = false;
			public bool web = false;
			public int? injectedonly = null;
			public bool none = false;
			public bool filterforcompleted = false;
			public List<List<string>> ord = new List<List<string>>();

			public SearchParams(string s)
			{
				if (string.IsNullOrWhiteSpace(s))
				{
					showall = true;
					return;
				}
				s = s.Trim();
				// Only the exact text @web after trimming selects web view; any other text is
				// parsed as a search.
				if (s == "@web")
				{
					web = true;
					return;
				}
				// Only the part before the first comma is the number, so inject:42,i gives 42.
				// Zero, negative or non-numeric values set none, which matches nothing.
				if (s.StartsWith("inject:"))
				{
					var fnumstr = s.Substring(7).Split(',').First();
					int fnum = 0;
					if (int.TryParse(fnumstr, out fnum) && fnum > 0) injectedonly = fnum;
					else none = true;
					return;
				}
				// This prefix can combine with a normal search, and the text after it is parsed as
				// clauses below.
				if (s.StartsWith("completed:"))
				{
					filterforcompleted = true;
					s = s.Substring(10).TrimStart();
				}
				// | separates alternatives and + separates clauses within one. Example: 'tax + 12
				// | invoice' gives [[tax, 12], [invoice]].
				ord = s.Split('|')
					.Where(k => !string.IsNullOrWhiteSpace(k))
					.Select(j => j.Trim().Split('+').Where(t => !string.IsNullOrWhiteSpace(t)).Select(c => c.Trim()).ToList())
					.ToList();
				// A segment such as ' + ' passes the outer filter but yields no clauses, so empty
				// groups are removed here.
				ord.RemoveAll(ander => CommonExtensions.IEnumerableExtensions.Empty(ander));
			}
		}

		/// <summary>
		/// A clause matches if the description contains it or the form number starts with it, and
		/// neither test ignores case. Example: clause 12 matches form number 123 but not 312.
		/// </summary>
		private static bool ClauseMatch(string clause, string desc, string Num)
		{
			if (desc != null && desc.Contains(clause)) return true;
			if (Num != null && Num.StartsWith(clause)) return true;
			return false;
		}

		/// <summary>
		/// Checks run in priority order, so a null or show-all parameter accepts every form, and an
		/// inject parameter tests only the form number. With completed: set, forms whose
		/// pull_haveatta is false are rejected before any clause is tested.
		/// </summary>
		private static bool StringMatch(FormInContext f, CT.IMarkDirty m, SearchParams sp)
		{
			if (sp == null) return true;
			if (sp.showall || sp.web) return true;
			if (sp.none) return false;
			if (sp.injectedonly != null) return f.NumberAsForm == sp.injectedonly;
			if (sp.filterforcompleted && !f.pull_haveatta.Get(m)) return false;
			if (!sp.ord.Any()) return true; // degenerate case, who knows where it came from

			// Since the clauses are already broken out, there's nothing to .Trim() or anything.
			var lookin = f.pull_description.Get(m);
			var numstr = f.NumberAsForm.ToString();
			// A form matches when any alternative has all of its clauses matching.
			return sp.ord.Any(c => c.All(cls => ClauseMatch(cls, lookin, numstr)));
		}

		private bool compute_injected(CT.IMarkDirty m)
		{
			var srstr = pullf_searchstring.Get(m);
			if (string.IsNullOrEmpty(srstr)) { return false; }

			return srstr.StartsWith("inject:");
		}

		public bool Injected
		{
			get { return pull_injected.Get(); }
			// Turning the flag on adds the inject: prefix once. Turning it off removes the prefix
			// and a trailing ,i, and an empty remainder becomes null. Example: clearing
			// inject:42,i gives 42, which also turns ignore-micro off.
			set
			{
				var ssdn = pullf_searchstring.Look ?? string.Empty;
				if (value)
				{
					if (!ssdn.StartsWith("inject:")) pullf_searchstring.Set("inject:" + ssdn);
				}
				else if (ssdn.StartsWith("inject:"))
				{
					ssdn = ssdn.Substring(7);
					if (ssdn.EndsWith(",i")) ssdn = ssdn.Substring(0, ssdn.Length - 2);
					if (ssdn.Length == 0) ssdn = null;
					pullf_searchstring.Set(ssdn); // and unfortunately there's no primary/slave controller infrastructure in FormSearcher2 to cause  a new search to be automatically done
				}
			}
		}
		public void CheckInjected() { _Raise("Injected"); }

		/// <summary>
		/// Returns the text between inject: and the first comma, or null when not injected.
		/// Example: inject:42,i gives 42.
		/// </summary>
		private string compute_injectedform(CT.IMarkDirty m)
		{
			var srstr = pullf_searchstring.Get(m);
			if (string.IsNullOrEmpty(srstr) || !srstr.StartsWith("inject:")) return null;
			return srstr.Substring(7).Split(',').First();
		}

		private bool compute_completedonly(CT.IMarkDirty m)
		{
			var srstr = pullf_searchstring.Get(m);
			if (string.IsNullOrEmpty(srstr)) return false;

			return srstr.StartsWith("completed:");
		}

		public bool CompletedOnly
		{
			get { return pull_completedonly.Get(); }
			// Adds or strips the completed: prefix; unlike Injected, clearing leaves an empty
			// string rather than null.
			set
			{
				var ssdn = pullf_searchstring.Look ?? string.Empty;
				if (value)
				{
					if (!ssdn.StartsWith("completed:")) pullf_searchstring.Set("completed:" + ssdn);
				}
				else if (ssdn.StartsWith("completed:"))
				{
					ssdn = ssdn.Substring(10);
					pullf_searchstring.Set(ssdn);
				}
			}
		}
		private void CheckCompletedOnly() { _Raise("CompletedOnly"); } // passive

		/// <summary>
		/// This for what you could call the ignoremicro (=="dismicro"=="Exclude micro forms","Exclude Attachment-Like Forms")
		/// checkbox in FormSearcher. Don't confuse it with the collection of micro forms
		/// in FormRedo, which is quite different.
		/// </summary>

		private bool compute_ignoremicro(CT.IMarkDirty m)
		{
			var spri = pullf_primary.Get(m);
			if (spri != null) return spri.pull_ignoremicro.Get(m);

			var srstr = pullf_searchstring.Get(m);
			if (string.IsNullOrEmpty(srstr)) return false;
			if (!srstr.StartsWith("inject:")) return false;
			return srstr.EndsWith(",i");
		}

		private void CheckIgnoreMicro() { _Raise("IgnoreMicro"); }
		public bool IgnoreMicro
		{
			get { return pull_ignoremicro.Get(); } 
			// Only appends or strips the ,i suffix, so the getter stays false until the string
			// also starts with inject:. Example: an empty string becomes ,i, which still reads as
			// false.
			set 
			{ 
				var ssdn = pullf_searchstring.Look ?? string.Empty;
				if (value)
				{
					if (!ssdn.EndsWith(",i")) pullf_searchstring.Set(ssdn + ",i");
				}
				else if (ssdn.EndsWith(",i")) pullf_searchstring.Set(ssdn.Substring(0, ssdn.Length - 2));
			}
		}

		/// <summary>
		/// Returns the injected form number when ignore-micro is on, else 0. Unparseable or
		/// negative numbers also give 0. Example: inject:42,i gives 42, and inject:42 gives 0.
		/// </summary>
		private int compute_ignoremicroform(CT.IMarkDirty m)
		{
			var spri = pullf_primary.Get(m);
			if (spri != null) return spri.pull_ignoremicroform.Get(m);
			if (!pull_ignoremicro.Get(m)) return 0;
			var injf = pull_injectedform.Get(m);
			int IMF = 0;
			if (!int.TryParse(injf, System.Globalization.NumberStyles.Integer, null, out IMF) || IMF < 0) IMF = 0;
			return IMF;
		}

		public string SearchString 
		{ 
			get { return pullf_searchstring.Get(); } 
			set 
			{
				pullf_searchstring.Set(value);
			}
		}
		private void CheckSearchString() { _Raise("SearchString"); }
		#endregion

		#region Injection-In-Progress
		public FocusForms Injector 
		{ 
			get { return pullf_injector.Get(); } 
			// Links the two instances both ways. The previous injector's Primary is cleared, then
			// the new injector gets this instance as its Primary, so its deferring computations
			// read this instance's data.
			set 
			{ 
				var oldvalue = pullf_injector.Look; 
				if (oldvalue == value) return;
				if (oldvalue != null) { oldvalue.Primary = null; }
				pullf_injector.Set(value);
				if (value != null) { value.Primary = this; } // subtle and possibly not well-justified
			} 
		}
		private void CheckInjector() { _Raise("Injector"); }

		/// <summary>
		/// Returns an empty list when no injector is set; otherwise the injector's own form
		/// instances.
		/// </summary>
		private List<FormInContext> compute_injectlist(CT.IMarkDirty m)
		{
			var sdw = pullf_injector.Get(m);
			if (sdw == null) return new List<FormInContext>();
			return sdw.pull_forminstances.Get(m).ToList();
		}
		#endregion

		#region Context-dependent formsinuse

		/// <summary>
		/// Reads the session and its DB entry through a clearing handle made from the marker; null
		/// when no session is set.
		/// </summary>
		private BriveRex.CTDataProviderBase compute_db(CT.IMarkDirty m)
		{
			var h = CT.MarkDirty.GetClearingHandle(m);
			var ses = pullf_sess.Get(h);
			if (ses == null) return null;
			return ses.Get<BriveRex.CTDataProviderBase>(h, "DB");
		}

		// Type is one of FormSource, FormSearchSource, Form
		public object FormsInUse
		{
			get { return pullf_fsource.Get(); }
			set 
			{ 
				pullf_fsource.Set(value); 
			}
		}
		private void CheckFormsInUse() { _Raise("FormsInUse"); }

		private bool compute_webview(CT.IMarkDirty m)
		{
			var srch = pullf_searchstring.Get(m);
			if (srch == null) return false;
			return srch == "@web";
		}

		/// <summary>
		/// Picks the form list by the source's type. A FormSource gives its final order, a
		/// FormSearchSource gives its search result, and any other value gives null.
		/// </summary>
		private IEnumerable<FormClass.Form> compute_formsinuse(CT.IMarkDirty m)
		{
			var fs = pullf_fsource.Get(m);
			if (fs == null) return null;
			var fsf = fs as FormClass.FormSource;
			if (fsf != null) return fsf.pull_finalorder.Get(m).ToList();
			var fss = fs as FormClass.FormSearchSource;
			if (fss != null) return fss.pull_searchresult.Get(m).ToList();
			return null; // fs is probably of type CTProgram2.Form
		}

		#endregion

		#region Form Instance

		private void CheckFormInstances() { _Raise("FormInstances"); }

		/// <summary>
		/// Empty sequence returned when no data provider is available or no form is in use.
		/// </summary>
		private IEnumerable<FormInContext> NoFormInContext()
		{
			// This doesn't mean that there are no form instances but that there's a problem
			// which makes it impossible to create one: the context's session is not set, or
			// it does not have a FormSource object or connection to a valid container.
			yield break; // In future there may be a way to return errors.
		}
		public System.Collections.Generic.IList<FormInContext> FormInstances { get { return pull_forminstances.collection; } }
		/// <summary>
		/// Without a data provider nothing is built. In web view only WebOnly or Allow forms stay;
		/// otherwise WebOnly forms are dropped. Each remaining form yields instances through
		/// NewReuse, so repeated computations return the same pooled objects.
		/// </summary>
		private IEnumerable<FormInContext> compute_forminstances(CT.IMarkDirty m)
		{
			var h = CT.MarkDirty.GetClearingHandle(m);
			var src = pull_db.Get(h);
			if (src == null) return NoFormInContext(); // let's not import dependency on data containers / dbms right here!
			var fu = pull_formsinuse.Get(m).ToList();
			var wv = pull_webview.Get(m);
			if (wv) fu = fu.Where(fii => { var tmpw = fii.pull_webusage.Get(m); return tmpw == "WebOnly" || tmpw == "Allow"; }).ToList();
			else fu.RemoveAll(fii => fii.pull_webusage.Get(m) == "WebOnly");
			if (fu.Count < 1) return NoFormInContext();
			var r = new List<FormInContext>();
			foreach (var f in fu)
			{
				if (!f.pull_ismicro.Get(m)) // normal Form
				{
					var ff = NewReuse(m, f, src);
					if (ff == null) continue;
					r.Add(ff);
				}
				else // Microproject Form
				{
					// A micro form runs its script against the data provider, and the type of the
					// result decides what is built.
					var mh = CT.MarkDirty.GetHandle(m);
					var micro = f.pull_microscript.Get(m);
					var fx = src.ExecuteScriptAsync("Microproject of Form " + f.Number, mh, micro);
					if (fx == null) continue;
					// A script exception still yields an instance on the main provider, carrying
					// the message in Error.
					if (fx is System.Exception)
					{
						var ff = NewReuse(m, f, src);
						if (ff == null) continue;
						ff.Error = "Microproject/HideDoc error: " + (fx as System.Exception).Message;
						r.Add(ff);
					}
					else if (fx is BriveRex.CTDataProviderBase)
					{
						var ff = NewReuse(m, f, fx as BriveRex.CTDataProviderBase);
						if (ff == null) continue;
						r.Add(ff);
					}
					else
					{
						// Any other result is converted to a list of providers, and each non-null
						// one gets its own instance. In web view only the first instance built is
						// kept.
						var lx = src.ConvertToList(fx);
						if (lx == null) continue;
						foreach (var a in lx)
						{
							if (a == null) continue;
							var ff = NewReuse(m, f, a);
							if (ff == null) continue;
							r.Add(ff);
							if (wv) break;
						}
					}
				}
			}
			// Every returned instance is reset, including ones taken from the pool.
			foreach (var c in r) c.Reset();
			return r;
		}
		#endregion

		#region DesignForms

		/// <summary>
		/// Built on first read and kept: static sample data with one header and six test entries,
		/// independent of the pulls.
		/// </summary>
		public List<object> DesignForms 
		{
			get
			{
				if (design_forms == null)
				{
					design_forms = new List<object>();
					design_forms.Add(FormHeader.Get("Test Header"));
					design_forms.Add(new TestFormInContext { Description = "Test Form Description", State = "Live", CanPrepare = true});
					design_forms.Add(new TestFormInContext { Description = "Worksheet Description", State = "EditForever", Trouble = 4});
					design_forms.Add(new TestFormInContext { Description = "Form Being Prepared", State = "Finishing" });
					design_forms.Add(new TestFormInContext { Description = "Form That is Finished", State = "Finished" });
					design_forms.Add(new TestFormInContext { Description = "Form That needs signing", AsAttachment = new StatusHolder("NeedSig") });
					design_forms.Add(new TestFormInContext { Description = "Form All Signed", AsAttachment = new StatusHolder("Signed") });
				}
				return design_forms;
			}
		}
		public class StatusHolder { public string Status { get; set; } public StatusHolder(string s) { Status = s; } }
		/// <summary>
		/// Plain data holder for the design list. IsLive follows State and its setter discards the
		/// value; QuickPreparePermission and _State mirror other properties.
		/// </summary>
		public class TestFormInContext
		{
			public string Description { get; set; }
			public bool HasHistory { get; set; }
			public bool IsLive { get { return State == "Live"; } set { } }
			public string State { get; set; }
			public bool CanPrepare { get; set; }
			public bool QuickPreparePermission { get { return CanPrepare; } }
			public bool CanSkip { get; set; }
			public bool CanUnSkip { get; set; }
			public object Context { get; set; }
			public bool IsCompleted { get; set; }
			public string _State { get { return State; } }
			public object CurrentAttachment { get; set; }
			public object MyHistory { get; set; }
			public object AsAttachment { get; set; }
			public int Trouble { get; set; }
		}
		#endregion

		#region FinalForms
		public System.Collections.Generic.IList<object> FinalForms { get { return pull_finalforms.collection; } }
		private void CheckFinalForms() { _Raise("FinalForms"); }

		// Context is the most derived PSP or TestPSP
		private List<object> compute_finalforms(CT.IMarkDirty m)
		{
			var fl = pull_fortheuser.Get(m).ToList();
			var srstr = pullf_searchstring.Get(m);
			// A non-blank search string filters the user list; when injected, the injector's list
			// replaces the user list before filtering.
			if (!string.IsNullOrWhiteSpace(srstr))
			{
				if (pull_injected.Get(m)) fl = pull_injectlist.Get(m).ToList();
				var srchp = new SearchParams(srstr);
				fl.RemoveAll(t => !StringMatch(t, m, srchp));
			}

			var r = new List<object>();
			string curstep = null;
			// An instance is skipped, with a log line, when its context is null, has no container,
			// or is not valid in that container.
			foreach (var t in fl)
			{
				var ctp = t.Context;
				if (ctp == null)
				{
					CT.ErrorManagement.WriteToLog("Form " + t.NumberAsForm + " omitted: null context\r\n");
					continue;
				}
				var cnr = ctp.MyContainer;
				if (cnr == null)
				{
					CT.ErrorManagement.WriteToLog("Form " + t.NumberAsForm + " omitted: null container\r\n");
					continue;
				}
				if (!cnr.IsValidObject(ctp))
				{
					CT.ErrorManagement.WriteToLog("Form " + t.NumberAsForm + " omitted: context not part of its container\r\n");
					continue;
				}
				// A header is inserted whenever the step differs from the previous kept form's
				// step, so output is grouped by step only if input is ordered by step. Example:
				// steps A, A, B give header A, form, form, header B, form, while A, B, A give
				// three headers. A first form with a null step gets no header because curstep
				// starts null.
				var theStep = t.Form.Step;
				if (theStep != curstep) r.Add(FormHeader.Get(curstep = theStep));
				r.Add(t);
			}
			return r;
		}

		#endregion

		#region ForTheUser

		/// <summary>
		/// True when any chosen item is flagged employee.
		/// </summary>
		private bool compute_isemployee(CT.IMarkDirty m)
		{
			var chosu = PrepareItem.GetChosen(m);
			return chosu.Any(rch => rch.employee);
		}

		/// <summary>
		/// Defers to the primary if set. Outside web view, only this instance's forms that pass
		/// ByRights are kept. Non-employees also lose forms above the larger of the step number and
		/// the lowest live step. Without edit authority only Completed, Finished or Signed forms
		/// remain. The injector's forms are then merged in unfiltered, with Union dropping
		/// duplicates.
		/// </summary>
		private List<FormInContext> compute_fortheuser(CT.IMarkDirty m)
		{
			var spri = pullf_primary.Get(m);
			if (spri != null) return spri.compute_fortheuser(m);

			var fil = pull_forminstances.Get(m).ToList();
			var fic = pull_injectlist.Get(m).ToList();
			if (!fil.Any() && !fic.Any()) { return new List<FormInContext>(); }
			if (!pull_webview.Get(m))
			{
				fil = fil.Where(fii => ByRights(fii, m)).ToList();
				if (!pull_isemployee.Get(m))
				{
					// Example: step number 2 and lowest live step 4 keep forms up to step 4; when
					// nothing is live, the -1 leaves the step number in charge.
					var stnum = Math.Max(pull_stepnumber.Get(m), pull_stepbyunfinish.Get(m));
					fil.RemoveAll(fii => fii.Form.pull_stepnumber.Get(m) > stnum);
				}
				if (!pull_haseditauth.Get(m))
				{
					fil.RemoveAll(fii => !IsFinalForm(fii.pull_state.Get(m)));
				}
			}
			if (fic.Any()) { fil = fil.Union(fic).ToList(); }
			return fil;
		}

		/// <summary>
		/// Confirmed is not counted as final here.
		/// </summary>
		private static bool IsFinalForm(FormClass.WorkFlowState st)
		{
			return (st == FormClass.WorkFlowState.Completed || st == FormClass.WorkFlowState.Finished || st == FormClass.WorkFlowState.Signed);
		}

		/// <summary>
		/// Rejects null instances and those with no rights. It also rejects instances with no
		/// current attachment, no history and no W right, so without write rights a form needs an
		/// attachment or history to be listed.
		/// </summary>
		private bool ByRights(FormInContext t, CT.IMarkDirty m)
		{
			if (t == null) return false;
			var perms = FormClass.FormInContextHelper.ComputeRights(t, m);
			if (string.IsNullOrEmpty(perms)) return false;
			if (t.pull_currentattachment.Get(m) == null && !t.pull_hashistory.Get(m) && !perms.Contains('W')) return false;
			return true;
		}

		#endregion

		#region Attachment Source

		/// <summary>
		/// Static, so one manager built on the process-wide repository is shared by all instances.
		/// </summary>
		static AttachmentManager.AttachmentManager attaman = new AttachmentManager.AttachmentManager(CT.Repository.InProcess);
		public AttachmentManager.AttachmentManager AttachmentSource { get { return attaman; } } // used by AMUIPage and AMUISheet

		#endregion

		#region FindFormInContext

		/// <summary>
		/// Defers to the primary if set. Otherwise it needs a provider with a target and a session,
		/// a form number of at least 1, a FormSource in the session and a form for that number, and
		/// any missing piece gives null. When the form is not yet Loaded or no instance could be
		/// made, the result is passed through Indet with the handle.
		/// </summary>
		private FormClass.IFormInContext FindFormInContext(CT.IHandle h, int fnum, BriveRex.CTDataProviderBase b)
		{
			var fi = pullf_primary.Get(h);
			if (fi != null) return fi.FindFormInContext(h, fnum, b);

			if (b == null || fnum < 1) return null;
			if (string.IsNullOrEmpty(b.Target) || b.Session == null) return null;
			var src = b.Session.Get<FormClass.FormSource>(h, "FormSource");
			if (src == null) return null;
			var form = src.RequestSessionForm(h, fnum);
			if (form == null) return null;
			var r = NewReuse(h, form, b);
			if (form.compute_mystate(h) != FormClass.Form.LoadState.Loaded || r == null) return CT.IMarkDirtyExtensions.Indet(h, r);
			return r;
		}

		/// <summary>
		/// Returns null unless both arguments exist and the provider's container accepts the
		/// provider as valid. Instances are keyed by buildkey of form and provider. An existing
		/// entry takes the new form through AcquireOpinion and is returned; otherwise a new
		/// instance owned by the primary, or by this instance, is stored. If the pool pull yields
		/// null, a throwaway dictionary is used, so nothing is reused on that call.
		/// </summary>
		private FormInContext NewReuse(CT.IMarkDirty m, FormClass.Form fi, BriveRex.CTDataProviderBase b)
		{
			// this twisted formula guarantees that the same form in context will be used every time for a particular data provider
			if (b == null || fi == null) return null;
			var dc = b.MyContainer;
			if (dc == null) return null;
			if (!dc.IsValidObject(b)) return null;
			var pool = pull_pool.Get(m) ?? new Dictionary<string, FormInContext>();
			var key = FormInContext.buildkey(fi, b);
			// Locking the dictionary keeps lookup and insert together for every caller sharing
			// this pool.
			lock (pool)
			{
				FormInContext test = null;
				if (pool.TryGetValue(key, out test))
				{
					test.Form.AcquireOpinion(fi);
					return test;
				}
				test = new FormInContext(fi, b, pullf_primary.Look ?? this);
				pool[key] = test;
				return test;
			}
		}

		/// <summary>
		/// Uses the primary's pool when set. Otherwise it uses a dictionary kept on the data
		/// container under FormInstancePool, created on first use, so instances sharing a container
		/// share one pool.
		/// </summary>
		private Dictionary<string, FormInContext> compute_pool(CT.IMarkDirty m)
		{
			m = CT.MarkDirty.GetClearingHandle(m);
			if (Primary != null) return Primary.pull_pool.Get(m);
			var p = pull_db.Get(m);
			if (p == null) return null;
			var c = p.MyContainer;
			if (c == null) return null;
			return BriveRex.IDataContainerHelper.GetOrCreate<Dictionary<string, FormInContext>>(c, "FormInstancePool", () => new Dictionary<string, FormInContext>());
		}

		#endregion
	}
}
