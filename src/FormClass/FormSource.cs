/*
 * Works out, for one session, the ordered list of forms that apply to it. Each step is a lazily
 * computed pull property: target, company, state and profile choose a MasterFN that fetches form
 * numbers remotely. Those numbers are merged with the dictionary defaults and with manual and
 * data-driven additions and removals, loaded as Form objects and overridden by opinions.
 * Deprecated forms are then dropped, the rest are filtered by profile and sorted. Assigning the
 * session once starts SessionSet in the background, which finds the TargetInfo scope and publishes
 * the results as session generators, while a value that is not ready yet comes back marked
 * indeterminate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using CT;
using CTData;
using BriveRex;
using MeldeTro;
using CommonExtensions;

namespace FormClass
{
	public class FormSource : PropertyNotifier, IFormSource, IWeakTarget
	{
		/// <summary>
		/// Holds the session's TargetInfo repository, assigned by SessionSet; compute_fs,
		/// compute_target, compute_opinions, ComputeMasterFormInfo and RequestSessionForm read it
		/// and give indeterminate results while it is null.
		/// </summary>
		private PullField<Repository> pullf_targscope = new PullField<Repository>();
		internal CT.Repository targscope
		{
			get { return pullf_targscope.Get(); }
			set { pullf_targscope.Set(value); }
		}

		/// <summary>
		/// Write-once backing field for Session; once set it is never replaced.
		/// </summary>
		private CT.Repository sess = null;
		public CT.Repository Session
		{
			get { return sess; }
			internal set
			{
				// A null value or any assignment after the first is logged and ignored, so the
				// first non-null repository stays for the object's lifetime.
				if ((value == null) || (sess != null))
				{
					System.Diagnostics.Debug.WriteLine("Invalid session set attempt on FormSource. Session must be assigned non-null value exactly once.");
					return;
				}

				sess = value;

				// SessionSet runs as a background job, so the session's generators may not be
				// registered yet when this setter or the constructor returns.
				TrackedJob.RunAsync(SessionSet);
			}
		}

		/// <summary>
		/// Pulls must run first so every pull property has its generate delegate before SessionSet
		/// hands their Get methods to the session.
		/// </summary>
		public FormSource(Repository p)
		{
			Pulls();
			Session = p;
			// Registers the static access check in the in-process repository under
			// "HasAccessToForm"; each new FormSource registers it again under the same name.
			Repository.InProcess.SetFunc<IMarkDirty, IPullPropertySource, string, bool>("HasAccessToForm", HasAccessToForm);
		}

		/// <summary>
		/// Collects the rights characters every guest of the form grants to who in the form's
		/// context and grants access when any remain. Null rights count as empty. For worksheets
		/// only 'R' and 'W' survive: guests giving "Rp" and "x" yield {R,p,x}, so true normally and
		/// {R} (true) for a worksheet, while a lone "p" on a worksheet gives false.
		/// </summary>
		public static bool HasAccessToForm(IMarkDirty m, IPullPropertySource fic, string who)
		{
			var fc = fic as IFormInContext;
			if ((fc == null) || string.IsNullOrEmpty(who))
				return false;

			var f = fc.Form;
			if (f == null)
				return false;

			var cx = fc.Context;
			if (cx == null)
				return false;

			var guests = f.pull_guests.Get(m).ToList();
			var rights = (from g in guests
						  select g.ComputeRights(m.GetHandle(), who, cx) ?? string.Empty).ToList();

			var chars = new HashSet<char>();
			foreach (var r in rights)
				chars.UnionWith(r);

			if (f.pull_isworksheet.Get(m))
				chars.IntersectWith("RW");

			return chars.Any();
		}

		/// <summary>
		/// Binds each pull property to its compute method and sets MainThreadNotify to
		/// MarkDirty.DoNothing on the pull fields and properties.
		/// </summary>
		private void Pulls()
		{
			pullf_added.MainThreadNotify = MarkDirty.DoNothing;
			pullf_formsdict.MainThreadNotify = MarkDirty.DoNothing;
			pullf_removed.MainThreadNotify = MarkDirty.DoNothing;
			pullf_targscope.MainThreadNotify = MarkDirty.DoNothing;
			pull_added.generate = compute_added;
			pull_added.MainThreadNotify = MarkDirty.DoNothing;
			pull_addedbydata.generate = compute_addedbydata;
			pull_addedbydata.MainThreadNotify = MarkDirty.DoNothing;
			pull_basehash.generate = compute_basehash;
			pull_basehash.MainThreadNotify = MarkDirty.DoNothing;
			pull_beforedeprecation.generate = compute_beforedeprecation;
			pull_beforedeprecation.MainThreadNotify = MarkDirty.DoNothing;
			pull_company.generate = compute_company;
			pull_company.MainThreadNotify = MarkDirty.DoNothing;
			pull_db.generate = compute_db;
			pull_db.MainThreadNotify = MarkDirty.DoNothing;
			pull_defaultforms.generate = compute_defaultforms;
			pull_defaultforms.MainThreadNotify = MarkDirty.DoNothing;
			pull_filtered.generate = compute_filtered;
			pull_filtered.MainThreadNotify = MarkDirty.DoNothing;
			pull_finalorder.generate = compute_finalorder;
			pull_finalorder.MainThreadNotify = MarkDirty.DoNothing;
			pull_fs.generate = compute_fs;
			pull_fs.MainThreadNotify = MarkDirty.DoNothing;
			pull_guestorder.generate = compute_guestorder;
			pull_guestfirstcontext.MainThreadNotify = MarkDirty.DoNothing;
			pull_guestfirstcontext.generate = compute_guestfirstcontext;
			pull_guestfirstcontext.MainThreadNotify = MarkDirty.DoNothing;
			pull_masterforminfo.generate = compute_masterforminfo;
			pull_masterforminfo.MainThreadNotify = MarkDirty.DoNothing;
			pull_masterformslist.generate = compute_masterformslist;
			pull_masterformslist.MainThreadNotify = MarkDirty.DoNothing;
			pull_masterhash.generate = compute_masterhash;
			pull_masterhash.MainThreadNotify = MarkDirty.DoNothing;
			pull_nvp.generate = compute_nvp;
			pull_nvp.MainThreadNotify = MarkDirty.DoNothing;
			pull_opinions.generate = compute_opinions;
			pull_opinions.MainThreadNotify = MarkDirty.DoNothing;
			pull_profile.generate = compute_profile;
			pull_profile.MainThreadNotify = MarkDirty.DoNothing;
			pull_profileparts.generate = compute_profileparts;
			pull_profileparts.MainThreadNotify = MarkDirty.DoNothing;
			pull_removed.generate = compute_removed;
			pull_removed.MainThreadNotify = MarkDirty.DoNothing;
			pull_state.generate = compute_state;
			pull_state.MainThreadNotify = MarkDirty.DoNothing;
			pull_target.generate = compute_target;
			pull_target.MainThreadNotify = MarkDirty.DoNothing;
		}

		/// <summary>
		/// Runs once per instance from the Session setter. If the session has no "TargetInfo" yet,
		/// targscope stays null and every dependent property stays indeterminate.
		/// </summary>
		private void SessionSet()
		{
			CT.Repository s = Session;
			if (s == null)
				return;

			var tscope = s.Get<Repository>("TargetInfo");
			targscope = tscope;

			if (tscope == null)
			{
				System.Diagnostics.Debug.WriteLine("TargetInfo not defined at the time that scope is assigned to FormSource");
				return;
			}

			// GetOrCreate under "FormsDict" in the target scope means every FormSource sharing
			// that TargetInfo uses one FormsDictionaryT.
			FormsDict = tscope.GetOrCreate<FormsDictionaryT>(null, "FormsDict", () => new FormsDictionaryT(tscope));

			// Publishes this instance in the session so other code can reach it by the name
			// "FormSource".
			s.SetValue("FormSource", this);

			s.SetGenerator("State", pull_state.Get);
			s.SetGenerator("Profile", pull_profile.Get);
			s.SetGenerator("MasterFormNumbersInfo", pull_masterforminfo.Get);

			// These two are registered with the compute methods themselves, not with the cached
			// pull properties used by the other generators.
			s.SetGenerator<IEnumerable<int>>("FormsAdded", compute_added);
			s.SetGenerator<IEnumerable<int>>("FormsRemoved", compute_removed);

			s.SetGenerator("MasterFormsBeforeDeprecation", pull_beforedeprecation.Get);
			s.SetGenerator("DefaultFormNumbers", pull_defaultforms.Get);
			s.SetGenerator("MasterFormsList", pull_masterformslist.Get);
			s.SetGenerator("FilteredFormsList", pull_filtered.Get);

			s.SetGenerator("PullMasterFormHash", pull_masterhash.Get);
			s.SetGenerator("PullBaseFormHash", pull_basehash.Get);

			s.SetGenerator("SortedForms", pull_finalorder.Get);
		}

		private PullField<FormsDictionaryT> pullf_formsdict = new PullField<FormsDictionaryT>();
		/// <summary>
		/// Write-only; readers get the dictionary through pullf_formsdict.Get so the dependency is
		/// recorded.
		/// </summary>
		protected FormsDictionaryT FormsDict
		{ 
			set { pullf_formsdict.Set(value); } 
		}

		private PullProperty<FocusSettingSource> pull_fs = new PullProperty<FocusSettingSource>();
		/// <summary>
		/// Indeterminate null while the target scope is missing or
		/// FocusSettingSource.FromRepository returns null.
		/// </summary>
		private FocusSettingSource compute_fs(IMarkDirty m)
		{
			var s = pullf_targscope.Get(m);
			if (s == null)
				return m.Indet<FocusSettingSource>(null);

			var fs = FocusSettingSource.FromRepository(s);
			if (fs == null)
				return m.Indet(fs);

			return fs;
		}

		private PullProperty<CTDataProviderBase> pull_db = new PullProperty<CTDataProviderBase>();
		/// <summary>
		/// Returns a plain null, not indeterminate, when there is no session; otherwise reads "DB"
		/// from the session with m's handle.
		/// </summary>
		private CTDataProviderBase compute_db(IMarkDirty m)
		{
			if (Session == null)
				return null;

			return Session.Get<CTDataProviderBase>(m.GetHandle(), "DB");
		}

		private PullProperty<string> pull_target = new PullProperty<string>();
		/// <summary>
		/// Indeterminate null when the target scope is missing or its "Target" value is null or
		/// empty.
		/// </summary>
		private string compute_target(IMarkDirty m)
		{
			var s = pullf_targscope.Get(m);
			if (s == null)
				return m.Indet<string>(null);

			var t = s.Get<string>(m.GetHandle(), "Target");
			if (string.IsNullOrEmpty(t))
				return m.Indet<string>(null);

			return t;
		}

		private PullProperty<string> pull_company = new PullProperty<string>();
		/// <summary>
		/// A plain null when no data provider is available; otherwise the provider computes the
		/// company.
		/// </summary>
		private string compute_company(IMarkDirty m)
		{
			var db = pull_db.Get(m);
			if (db == null)
				return null;
			
			return db.getcompany(m.GetAction());
		}

		private PullProperty<string> pull_state = new PullProperty<string>();
		public string State
		{ get { return pull_state.Get(); } }

		/// <summary>
		/// Returns null (indeterminate) while not resolved and an empty string when the State
		/// setting resolves to nothing, so callers can tell "unknown" from "no state"; compute_nvp
		/// relies on that difference.
		/// </summary>
		private string compute_state(IMarkDirty m)
		{
			var fs= pull_fs.Get(m);
			var db = pull_db.Get(m);
			if (fs == null)
				return m.Indet<string>(null);

			if ((fs.pullf_focussettings.Get(m) == null) || (db == null))
				return m.Indet<string>(null);		// not resolved so don't do anything until it does

			string stt = null;

			// The database path for the state comes from the focus settings' "State" entry;
			// without it the state cannot be read.
			if (!fs.allowedsettings.TryGetValue("State", out stt) || string.IsNullOrEmpty(stt))
				return m.Indet<string>(null);

			var h = m.GetResponsiveHandle();
			// indet is true when the handle was determinate before the read; if GetValueOf turns
			// it indeterminate, the value is still loading and the result is withheld.
			var indet = !h.Indeterminate;
			var val = Policy.Cast.ToString(db.GetValueOf(h, stt));

			if (indet && h.Indeterminate)
				return m.Indet<string>(null);

			return val ?? String.Empty;
		}

		private PullListProperty<string> pull_profileparts = new PullListProperty<string>();
		/// <summary>
		/// Builds one "name=path" entry per setting in the standard order; a setting "Region" with
		/// path "a/b" gives "Region=a/b".
		/// </summary>
		private IEnumerable<string> compute_profileparts(IMarkDirty m)
		{
			var fs = pull_fs.Get(m);
			if ((fs == null) || (fs.pullf_focussettings.Get(m) == null))
				return m.Indet<IEnumerable<string>>(null);

			return fs.pullf_stdorder.Get(m).Select(soi => soi + "=" + fs.GetPathForSetting(soi)).ToList();
		}

		private PullProperty<string> pull_profile = new PullProperty<string>();
		/// <summary>
		/// Reads each setting's value from the path after the last '=' and joins the values with
		/// '.'. Parts ["Region=a/b","Type=c"] with values "East" and "X" give "East.X".
		/// </summary>
		private string compute_profile(IMarkDirty m)
		{
			var l = pull_profileparts.Get(m).ToList();
			if (!l.Any())
				return m.Indet<string>(null);

			var db = pull_db.Get(m);
			if (db == null)
				return m.Indet<string>(null);

			var h = m.GetResponsiveHandle();
			// Same check as in compute_state: a handle that turns indeterminate during the reads
			// means a value is still loading.
			var indet = !h.Indeterminate;
			var val = string.Join(".", (from p in l
									 select Policy.Cast.ToString(db.GetValueOf(h, p.Split('=').Last()))).ToArray());

			if (indet && h.Indeterminate)
				return m.Indet<string>(null);

			return val;
		}

		private PullListProperty<string> pull_nvp = new PullListProperty<string>();
		/// <summary>
		/// Pairs each setting name with the profile segment at the same position, then appends the
		/// state. Parts ["Region=a/b","Type=c"], profile "East.X" and state "NY" give
		/// ["Region=East","Type=X","State=NY"].
		/// </summary>
		private List<string> compute_nvp(IMarkDirty m)
		{
			var l = pull_profileparts.Get(m).ToList();
			if (!l.Any())
				return m.Indet<List<string>>(null);

			var prof = pull_profile.Get(m);
			if (string.IsNullOrEmpty(prof))
				return m.Indet<List<string>>(null);

			var pfr = prof.Split('.');
			// Fewer segments than settings means the profile does not match the current settings
			// yet, so the result is withheld.
			if (pfr.Length < l.Count)
				return m.Indet<List<string>>(null);

			var va = l.Select((p, dex) => p.Split('=').First() + "=" + pfr[dex]).ToList();

			var st = pull_state.Get(m);
			// A null state is still unknown; an empty state is known and simply adds no "State"
			// pair.
			if (st == null)
				return m.Indet<List<string>>(null);

			if (!string.IsNullOrEmpty(st))
				va.Add("State" + "=" + st);

			return va;
		}

		private PullProperty<HashSet<int>> pull_masterhash = new PullProperty<HashSet<int>>();
		/// <summary>
		/// Numbers of the filtered forms; an empty filtered list is reported as indeterminate
		/// rather than an empty set.
		/// </summary>
		private HashSet<int> compute_masterhash(IMarkDirty m)
		{
			var mfl = pull_filtered.Get(m).ToList();
			if (!mfl.Any())
				return m.Indet<HashSet<int>>(null);

			return new HashSet<int>(from f in mfl
						select f.Number);
		}

		private PullProperty<HashSet<int>> pull_basehash = new PullProperty<HashSet<int>>();
		/// <summary>
		/// Numbers of the non-deprecated master forms that match the profile, without the forced
		/// additions that compute_filtered keeps regardless of profile.
		/// </summary>
		private HashSet<int> compute_basehash(IMarkDirty m)
		{
			var mfl = pull_masterformslist.Get(m).ToList();
			var nvp = pull_nvp.Get(m).ToList();
			if (!mfl.Any() || !nvp.Any())
				return m.Indet<HashSet<int>>(null);

			var basefl = (from f in mfl
						  where f.IsInProfile(m, nvp)
						  select f).ToList();
			if (!basefl.Any())
				return m.Indet<HashSet<int>>(null);

			return new HashSet<int>(from f in basefl
									select f.Number);
		}

		private PullProperty<string> pull_defaultforms = new PullProperty<string>();
		/// <summary>
		/// Passes through the forms dictionary's default numbers string, indeterminate until both
		/// the dictionary and its defaults exist.
		/// </summary>
		private string compute_defaultforms(IMarkDirty m)
		{
			var fd = pullf_formsdict.Get(m);
			if (fd == null)
				return m.Indet<string>(null);

			var df = fd.pull_defaults.Get(m);
			if (df == null)
				return m.Indet(df);

			return df;
		}

		public PullProperty<MasterFN> pull_masterforminfo = new PullProperty<MasterFN>();
		private MasterFN compute_masterforminfo(IMarkDirty m)
		{
			// The four values are passed in the positional order target, company, profile, state
			// that ComputeMasterFormInfo expects.
			var t = pull_target.Get(m);
			var c = pull_company.Get(m);
			var st = pull_state.Get(m);
			var p = pull_profile.Get(m);

			var h = m.GetResponsiveHandle();
			return ComputeMasterFormInfo(h, t, c, p, st);
		}

		internal PullProperty<Dictionary<int, XElement>> pull_opinions = new PullProperty<Dictionary<int, XElement>>();
		/// <summary>
		/// Merges remotely fetched opinions with the local alpha definitions, keyed by form number,
		/// with local entries replacing remote ones. Returns a plain null while the company scope
		/// or lookup cannot be made, and an indeterminate null while either source is unresolved.
		/// </summary>
		private Dictionary<int, XElement> compute_opinions(IMarkDirty m)
		{
			var fdict = pullf_formsdict.Get(m);
			var company = pull_company.Get(m);
			var target = pull_target.Get(m);
			var s = pullf_targscope.Get(m);
			if ((fdict == null) || string.IsNullOrEmpty(company) || string.IsNullOrEmpty(target) || (s == null))
				return m.Indet<Dictionary<int, XElement>>(null);

			var op = fdict.pull_alphadefs.Get(m);
			if (op == null)
				return m.Indet<Dictionary<int, XElement>>(null);

			var h = m.GetResponsiveHandle();

			var cscope = _ProfileSource.company_target_repository(s, h, company);
			if (cscope == null)
				return null;			// insufficient info to do anything yet

			// One opinionlookup per company scope, created on first use and reused afterwards.
			var fo = cscope.GetOrCreate<opinionlookup>(h, "FormOpinions", () => new opinionlookup(target, company));
			if (fo == null)
				return null;			// insufficient info to do anything yet

			var r = fo.pullf_result.Get(m);
			if (r == null)
				return m.Indet(r);

			var xml = (from f in op.DescendantsAndSelf("Form")
					   where f.Attribute("Number") != null
					   select f).ToList();
			if (!xml.Any())
				return r;			// cool, nothing local, just return the remote value or empty dictionary

			// Copies the remote dictionary so local overrides do not change the dictionary stored
			// in the lookup.
			var combined = new Dictionary<int, XElement>(r);
			foreach (var ffxml in xml)
			{
				var fnnb = Form.GetNumberInXmlContent(ffxml);
				combined[fnnb] = ffxml;
			}

			return combined;
		}

		/// <summary>
		/// Expects exactly four strings in the order target, company, profile, state; any null, or
		/// an empty target or company, gives an indeterminate null, while an empty profile or state
		/// is allowed.
		/// </summary>
		private MasterFN ComputeMasterFormInfo(IHandle h, params string[] tcps)
		{
			if ((tcps == null) || (tcps.Length != 4))
				return h.Indet<MasterFN>(null);

			if (tcps.Any(lf => lf == null))
				return h.Indet<MasterFN>(null);
			
			var s = pullf_targscope.Get(h);
			if (s == null)
				return h.Indet<MasterFN>(null);

			var target = tcps[0];
			if (string.IsNullOrEmpty(target))
				return h.Indet<MasterFN>(null);

			var company = tcps[1];
			if (string.IsNullOrEmpty(company))
				return h.Indet<MasterFN>(null);

			string profile = tcps[2];
			string state = tcps[3];

			var cscope = _ProfileSource.company_target_repository(s, h, company);
			if (cscope == null)
				return null;			// insufficient info to do anything yet

			// With state "NY" and profile "East.X" the child scope is named "st=NY,pr=East.X", so
			// each state and profile pair under a company gets one repository and one MasterFN,
			// reused across recomputations.
			string scopname = "st=" + state + ",pr=" + profile;
			var ps = cscope.GetOrCreate<Repository>(h, scopname, () => new Repository("Parent", cscope,
				"Profile", profile,
				"State", state));

			if (ps == null)
				return null;				// insufficient info

			return ps.GetOrCreate<MasterFN>(h, "MasterFormInfo", () => new MasterFN(target, company, profile, state));
		}

		/// <summary>
		/// Empty or non-numeric text becomes 0, which ComputeBeforeSession then discards along with
		/// negatives.
		/// </summary>
		private static int ToInt(string s)
		{
			if (string.IsNullOrEmpty(s))
				return 0;
			int i = 0;
			if (int.TryParse(s, out i))
				return i;

			return 0;
		}

		private PullListProperty<Form> pull_beforedeprecation = new PullListProperty<Form>();
		/// <summary>
		/// Builds the form list before deprecation. Default and remote numbers are merged, manually
		/// removed ones taken out and added ones appended, then each Form is requested, all must be
		/// loaded, and opinions are applied. Defaults "1 2", remote "2,5", removed {1} and added
		/// {7} give numbers [2,5,7].
		/// </summary>
		private IEnumerable<Form> compute_beforedeprecation(IMarkDirty m)
		{
			var defaultnumbers = pull_defaultforms.Get(m);
			MasterFN masterinfo = pull_masterforminfo.Get(m);
			if (string.IsNullOrEmpty(defaultnumbers) || (masterinfo == null))
				return m.Indet<Form[]>(new Form[0]);		// info to compute numbers not yet set

			// Fullfill stays indeterminate until the remote form number reply arrives, and gives
			// an empty string after a failed or empty reply.
			string actualnumbers = masterinfo.Fullfill(m);
			if (actualnumbers == null)
				return m.Indet<Form[]>(new Form[0]);		// current info not yet set

			var formnumbers = MasterFN.ComputeBeforeSession(defaultnumbers, actualnumbers).ToList();
			if (!formnumbers.Any())
				return m.Indet<IEnumerable<Form>>(null);

			var removed = pull_removed.Get(m);
			if (removed.Any())
				formnumbers.RemoveAll(j => removed.Contains(j));

			var addedbyform = pull_added.Get(m);
			// Only numbers not already present are appended, so no form appears twice.
			if (addedbyform.Any())
				formnumbers.AddRange(addedbyform.Except(formnumbers).ToList());

			var fdict = pullf_formsdict.Get(m);
			string target = pull_target.Get(m);
			if ((fdict == null) || string.IsNullOrEmpty(target) || !formnumbers.Any())
				return m.Indet<IEnumerable<Form>>(null);

			var h = m.GetResponsiveHandle();
			var indet = !h.Indeterminate;

			List<Form> forms = null;
			// StartNagle runs in Dispose, so the dictionary's nagle restarts even if a request
			// throws.
			using (new Transaction(fdict))		    // prevent multiple nagles
				forms = (from ii in formnumbers
						 select fdict.RequestForm(h, ii) into ff
						 where ff != null
						 select ff).ToList();

			if (!forms.Any())
				return m.Indet<IEnumerable<Form>>(null);

			var loadedonly = (from ff in forms
							  where ff.compute_mystate(h) == Form.LoadState.Loaded
							  select ff).ToList();

			// A list with some forms still loading would be incomplete, so an empty indeterminate
			// result is returned until every requested form reports Loaded.
			if ((indet && h.Indeterminate) ||
				(loadedonly.Count < forms.Count))
				return m.Indet<Form[]>(new Form[0]);		// retry momentarilly

			var op = pull_opinions.Get(m);
			if (op == null)
				return m.Indet<IEnumerable<Form>>(null);
			// An empty opinions dictionary leaves the forms unchanged; a null one withholds the
			// result.
			if (op.Any())
				forms = (from r in forms
						select CheckOpinions(r, op)).ToList();

			return forms;
		}

		/// <summary>
		/// Form numbers switched off directly through DirectlyActivate.
		/// </summary>
		private PullField<ConcurrentHashSet<int>> pullf_removed = new PullField<ConcurrentHashSet<int>>(new ConcurrentHashSet<int>());
		private PullDefaultProperty<HashSet<int>> pull_removed = new PullDefaultProperty<HashSet<int>>();
		/// <summary>
		/// Removed numbers minus added ones, so a number in both sets counts as added; removed
		/// {3,4} with added {4} gives {3}.
		/// </summary>
		private HashSet<int> compute_removed(IMarkDirty m)
		{
			var removed = pullf_removed.Get(m).Snapshot();
			var added = pull_added.Get(m);
			if (added != null)
				foreach (var i in added)
					removed.Remove(i);

			return removed;
		}

		/// <summary>
		/// Form numbers switched on directly through DirectlyActivate.
		/// </summary>
		private PullField<ConcurrentHashSet<int>> pullf_added = new PullField<ConcurrentHashSet<int>>(new ConcurrentHashSet<int>());
		private PullDefaultProperty<HashSet<int>> pull_added = new PullDefaultProperty<HashSet<int>>();
		/// <summary>
		/// Direct additions plus the numbers compute_addedbydata reads from the data.
		/// </summary>
		private HashSet<int> compute_added(IMarkDirty m)
		{
			var added = pullf_added.Get(m).Snapshot();
			var fromdata = pull_addedbydata.Get(m);
			foreach (var f in fromdata)
				added.Add(f);

			return added;
		}

		private PullListProperty<int> pull_addedbydata = new PullListProperty<int>();
		/// <summary>
		/// Reads the startup form and the added forms list from the data provider, using the
		/// startup form only when its number is positive; a plain null when no provider exists.
		/// </summary>
		private IEnumerable<int> compute_addedbydata(IMarkDirty m)
		{
			var db = pull_db.Get(m);
			if (db == null)
				return null;

			var h = m.GetResponsiveHandle();
			var addedlist = new List<int>();
			var startupform = db.GetValueOf(h, "MF1/forms:1/1/startupform");
			var qf = QuickFIC.FromObject(startupform);
			if ((qf != null) && (qf.form > 0))
				addedlist.Add(qf.form);
			var addeda = db.GetValueOf(h, "MF1/forms:1/1/AddedForms");
			var qfl = QuickFIC.GetList(addeda);
			var addeddb = (from t in qfl
						   select t.form).ToList();
			addedlist.AddRange(addeddb);

			return addedlist;
		}

		/// <summary>
		/// Reports whether DirectlyActivate(fn, onoff) would change either set. With null it is
		/// true when fn is in either set; with true, when fn is not yet added or is removed; with
		/// false, when fn is added or not yet removed. For fn 5 in neither set, false gives true
		/// because 5 would be added to the removed set.
		/// </summary>
		public bool WouldActivate(int fn, bool? onoff)
		{
			if (fn < 1)
				return false;

			var wouldadd = pullf_added.Look?.Contains(fn) ?? false;

			var wouldremove = pullf_removed.Look?.Contains(fn) ?? false;

			if (!onoff.HasValue)
				return wouldadd || wouldremove;
			else if (onoff.Value)
				return !wouldadd || wouldremove;
			else
				return wouldadd || !wouldremove;
		}

		/// <summary>
		/// true adds fn to the added set and drops it from the removed set, false does the reverse,
		/// and null drops it from both; numbers below 1 are ignored.
		/// </summary>
		public void DirectlyActivate(int fn, bool? onoff)		// true: always on; false: always off; null, add/erase procedural suggestions made elsewhere
		{
			if (fn < 1)
				return;

			bool remove = !onoff.HasValue || !onoff.Value;

			// Each ModifyStored callback returns whether the stored set changed; an add on a null
			// set stores a new set holding only fn.
			pullf_added.ModifyStored(pf =>
			{
				if (remove)
				{
					if (pf.Look == null)
						return false;

					return pf.Look.Remove(fn);
				}
				else
				{
					if (pf.Look == null)
					{
						pf.RawSet(new ConcurrentHashSet<int>((new int[] { fn })));
						return true;
					}
					else
						return pf.Look.Add(fn);
				}
			});

			// For the removed set, fn is dropped when onoff is null or true and added when it is
			// false.
			remove = !onoff.HasValue || onoff.Value;

			pullf_removed.ModifyStored(pf =>
			{
				if (remove)
				{
					if (pf.Look == null)
						return false;

					return pf.Look.Remove(fn);
				}
				else
				{
					if (pf.Look == null)
					{
						pf.RawSet(new ConcurrentHashSet<int>((new int[] { fn })));
						return true;
					}
					else
						return pf.Look.Add(fn);
				}
			});
		}

		public List<Form> MasterFormsList
		{
			get
			{
				return pull_masterformslist.Get().ToList();
			}
		}

		private PullListProperty<Form> pull_masterformslist = new PullListProperty<Form>();
		/// <summary>
		/// Drops forms whose deprecated flag is set; an empty input yields an empty indeterminate
		/// result.
		/// </summary>
		private IEnumerable<Form> compute_masterformslist(IMarkDirty m)
		{
			var formsbefdep = pull_beforedeprecation.Get(m).ToList();
			if (!formsbefdep.Any())
				return m.Indet<Form[]>(new Form[0]);

			return (from f in formsbefdep
					where !f.pull_deprecated.Get(m)
					select f).ToList();
		}

		/// <summary>
		/// Finds the forms dictionary through the in-process "&lt;target&gt;.TargetInfo"
		/// repository. It gives a plain null for a non-positive number, an empty target or a
		/// dictionary whose computed target differs, and an indeterminate null while the repository
		/// or dictionary is missing.
		/// </summary>
		public static Form RequestForm(IHandle h, int n, string target)
		{
			if ((n <= 0) || string.IsNullOrEmpty(target))
				return null;

			var rep = Repository.InProcess.Get<Repository>(h, target + ".TargetInfo");
			if (rep == null)
				return h.Indet<Form>(null);
			var fd = rep.Get<FormsDictionaryT>(h, "FormsDict");
			if (fd == null)
				return h.Indet<Form>(null);

			var ftarg = fd.compute_target(h);
			if (target != ftarg)
				return null;					// Not the same; can't request. No indet needed as the fdict will change as the targ changes

			return fd.RequestForm(h, n);
		}

		/// <summary>
		/// Replaces a form with its opinion version when the dictionary holds an element for its
		/// number. The Form built from that element is cached as its annotation, so later calls
		/// with the same element return the cached instance without looking at forig.
		/// </summary>
		internal Form CheckOpinions(Form forig, Dictionary<int, XElement> opdict)
		{
			if (forig == null)
				return forig;

			XElement ftup = null;
			if (opdict.TryGetValue(forig.Number, out ftup) && (ftup != null))
			{
				var fic = ftup.Annotation<Form>();
				if (fic == null)
				{
					fic = new Form(forig, ftup);
					ftup.AddSingleAnnotation<Form>(fic);
				}

				return fic;
			}

			else
				return forig;
		}

		/// <summary>
		/// Indeterminate until the target scope, dictionary and opinions exist and the requested
		/// form is Loaded; the opinion version is returned when one applies.
		/// </summary>
		public Form RequestSessionForm(IHandle h, int n)
		{
			var s = pullf_targscope.Get(h);
			if (s == null)
				return h.Indet<Form>(null);

			var fd = s.Get<FormsDictionaryT>(h, "FormsDict");
			if (fd == null)
				return h.Indet<Form>(null);

			Form f = fd.RequestForm(h, n);
			var op = pull_opinions.Get(h);
			if ((op == null) || (f == null) || !(f.compute_mystate(h) == Form.LoadState.Loaded))
				return h.Indet<Form>(null);

			return CheckOpinions(f, op);
		}

		private PullListProperty<Form> pull_filtered = new PullListProperty<Form>();
		/// <summary>
		/// Keeps master forms that match the profile, plus any number in the added set whatever the
		/// profile says.
		/// </summary>
		private IEnumerable<Form> compute_filtered(IMarkDirty m)
		{
			var mfl = pull_masterformslist.Get(m).ToList();
			var nvp = pull_nvp.Get(m).ToList();
			if (!mfl.Any() || !nvp.Any())
				return m.Indet<IEnumerable<Form>>(null);

			var keepalways = pull_added.Get(m);
			return (from f in mfl
					where keepalways.Contains(f.Number) || f.IsInProfile(m, nvp)
					select f).ToList();
		}

		public List<Form> FilteredForms
		{
			get
			{
				return pull_filtered.Get().ToList();
			}
		}

		/// <summary>
		/// Reads through m the three values Compare uses, since Compare reads them as plain
		/// properties without m.
		/// </summary>
		private static void SensitizeOrder(Form a, IMarkDirty m)
		{
			a.pull_stepnumber.Get(m);
			a.pull_prio.Get(m);
			a.pull_name.Get(m);
		}

		/// <summary>
		/// Sorts by step number, then priority, then name ignoring case, with null first. Two forms
		/// at step 1 and priority 5 named "b" and "A" sort as "A", "b".
		/// </summary>
		public static int Compare(Form a, Form b)
		{
			if (a == b)
				return 0;
			if (a == null)
				return -1;
			if (b == null)
				return 1;

			int c = a.StepNumber.CompareTo(b.StepNumber);
			if (c != 0)
				return c;

			int d = a.Priority.CompareTo(b.Priority);
			if (d != 0)
				return d;

			return string.Compare(a.Name, b.Name, true);
		}

		/// <summary>
		/// Returns the numbers in test whose form Type equals that of proto. Proto itself is kept
		/// when it appears in test, and non-positive or unavailable numbers are skipped. If proto
		/// or any checked form is not yet Loaded, the whole result is an indeterminate null.
		/// </summary>
		public static List<int> OfSameType(IHandle cb, string target, int proto, IEnumerable<int> test)
		{
			var same = new List<int>();
			bool allloaded = true;
			if (string.IsNullOrEmpty(target) || (proto <= 0) || (test == null))
				return same;

			var pf = RequestForm(cb, proto, target);
			if (pf == null)
				return same;

			if (pf.compute_mystate(cb) != Form.LoadState.Loaded)
				allloaded = false;

			foreach (var i in test)
			{
				if (i <= 0)
					continue;

				if (i == proto)
				{
					same.Add(i);
					continue;
				}

				var tf = RequestForm(cb, i, target);
				if (tf == null)
					continue;

				if (tf.compute_mystate(cb) != Form.LoadState.Loaded)
					allloaded = false;
				else if (allloaded && (pf.Type == tf.Type))
					same.Add(i);
			}

			return allloaded ? same : cb.Indet<List<int>>(null);
		}

		public PullListProperty<Form> pull_finalorder = new PullListProperty<Form>();
		public IEnumerable<IPullPropertySource> FinalOrder(IMarkDirty m)
		{
			return pull_finalorder.Get(m).Cast<IPullPropertySource>().ToList();
		}

		/// <summary>
		/// Sorting only happens for two or more forms, and the order values are read through m
		/// first when m is not null.
		/// </summary>
		private IEnumerable<Form> compute_finalorder(IMarkDirty m)
		{
			var fl = pull_filtered.Get(m).ToList();
			if (fl.Count > 1)
			{
				if (m != null)
					fl.ForEach(s => SensitizeOrder(s, m));
				fl.Sort(Compare);
			}

			return fl;
		}

		public PullListProperty<PseudoFormInContext> pull_guestorder = new PullListProperty<PseudoFormInContext>();
		/// <summary>
		/// Keeps the forms whose "ForGuest" value is not null and wraps each with the session's
		/// data provider; any empty step gives an empty array rather than an indeterminate value.
		/// </summary>
		private IEnumerable<PseudoFormInContext> compute_guestorder(IMarkDirty m)
		{
			var fl = pull_finalorder.Get(m).ToList();
			if (fl.Count == 0)
				return new PseudoFormInContext[0];

			fl.RemoveAll(fm => fm.Pull(m, "ForGuest") == null);
			if (fl.Count == 0)
				return new PseudoFormInContext[0];

			var startfrom = pull_db.Get(m);
			if (startfrom == null)
				return new PseudoFormInContext[0];

			return (from si in fl
					select new PseudoFormInContext(startfrom, si)).ToList();
		}

		public PullListProperty<PseudoFormInContext> pull_guestfirstcontext = new PullListProperty<PseudoFormInContext>();
		/// <summary>
		/// Drops guest entries whose "Context" resolves to null, for example when the form's script
		/// returns no items.
		/// </summary>
		private IEnumerable<PseudoFormInContext> compute_guestfirstcontext(IMarkDirty m)
		{
			var gl = pull_guestorder.Get(m).ToList();
			gl.RemoveAll(ins => ins.Pull(m, "Context") == null);
			return gl;
		}

		public IEnumerable<IPullPropertySource> GuestOrder(IMarkDirty m)
		{
			return pull_guestfirstcontext.Get(m).Cast<IPullPropertySource>().ToList();
		}

		/// <summary>
		/// Looks up session forms through RequestSessionForm, so the same load and opinion rules
		/// apply.
		/// </summary>
		public IPullPropertySource Request(IHandle h, int n)
		{
			return RequestSessionForm(h, n);
		}

		#region opinion lookup

		/// <summary>
		/// Fetches form opinions for one target and company and stores them by form number in
		/// pullf_result. A pub/sub message on "dh#&lt;target&gt;#&lt;company&gt;.form.opinions"
		/// triggers a fresh fetch.
		/// </summary>
		public class opinionlookup : IRestartableResource
		{
			private string company;
			private string target;

			public PullField<Dictionary<int, XElement>> pullf_result = new PullField<Dictionary<int, XElement>>();

			public opinionlookup(string t, string c)
			{
				company = c;
				target = t;

				Restart();

				IPubSub ps = Repository.InProcess.Get<IPubSub>("IPubSub");
				if (ps != null)
					ps.Subscribe<string>("dh#" + target + "#" + company + ".form.opinions", OnPubSub);

			}

			private void OnPubSub(string recvd, string channel, long tmstamp)
			{
				ErrorManagement.WriteToLog("$$$$$ notified of form opinions change, company " + company + ", target " + target + ". Reloading...$$$$$\r\n");
				Restart();
			}

			public string Source
			{
				get
				{
					var dh = new DataHClient();
					var urlb = dh.URL;
					return urlb + "{ target: " + target + ", company: " + company + ".form.opinions" + "}";
				}
			}

			/// <summary>
			/// Starts an asynchronous fetch whose reply goes to OnGotOpinions; a failure is only
			/// logged, so pullf_result keeps its previous value. It always returns true.
			/// </summary>
			public bool Restart()
			{
				var dh = new DataHClient();
				var ws = new AsyncScope<XElement>(x => OnGotOpinions(x));
				ws.Critical = ErrorManagement.AbortRetryIgnore;
				ws.RetryCount = 1;
				ws.OnException = (ex) =>
				{
					ErrorManagement.WriteToLog("Unable to retreive form opinons, target " + target + ", company " + company + ":\r\n");
					ErrorManagement.ReportException(ex);
				};
				dh.BeginGetScopedData(ws, target, company + ".form.opinions");

				return true;
			}

			/// <summary>
			/// Children without an integer "n" attribute are skipped and the last duplicate wins:
			/// children with n="12", n="x" and n="12" give a dictionary holding only 12, mapped to
			/// the last one.
			/// </summary>
			private void OnGotOpinions(XElement x)
			{
				var d = new Dictionary<int, XElement>();
				foreach (var xi in x.Elements())
				{
					var a = xi.Attribute("n");
					if (a == null)
						continue;
					int n = 0;
					if (!int.TryParse(a.Value, out n))
						continue;

					d[n] = xi;
				}

				pullf_result.Set(d);
			}

			/// <summary>
			/// Renders the stored opinions as XML for inspection, or "no content" before the first
			/// reply.
			/// </summary>
			public string Inspect()
			{
				var cfg = pullf_result.Look;
				if (cfg == null)
					return "no content";

				var x = new XElement("opinions");
				foreach (var kvp in cfg)
				{
					var t = new XElement("o");
					t.SetAttributeValue("key", kvp.Key);
					if (kvp.Value != null)
						t.Add(kvp.Value);

					x.Add(t);
				}

				return x.ToString();
			}

			/// <summary>
			/// Returns one opinion's XML for a positive form number given as text; null for
			/// anything else or an unknown number.
			/// </summary>
			public string InspectItem(string subcomponent)
			{
				if (string.IsNullOrEmpty(subcomponent))
					return null;

				int fn = 0;
				if (!int.TryParse(subcomponent, out fn))
					return null;

				if (fn <= 0)
					return null;
				else
				{
					var cfg = pullf_result.Look;
					if (cfg == null)
						return null;

					XElement x = null;
					if (!cfg.TryGetValue(fn, out x) || (x == null))
						return null;

					return x.ToString();
				}
			}

			public bool Refresh(string subcomponent)
			{
				return false;
			}
		}
		#endregion

		#region master forms info
		/// <summary>
		/// Fetches the form numbers for one target, company, state and profile and exposes them
		/// through Fullfill. The pub/sub channel is keyed on target, company and state only, so a
		/// message there refetches every profile under that state.
		/// </summary>
		public class MasterFN : IRestartableResource
		{
			private MasterFNParts parts;

			private OneShotEvent ready = new OneShotEvent();
			private string result = null;
			private bool done = false;

			public string Result
			{ get { return result; } }

			public MasterFN(string t, string c, string p, string st)
			{
				parts = new MasterFNParts { Target = t, Company = c, Profile = p, State2 = st };

				Restart();

				IPubSub ps = Repository.InProcess.Get<IPubSub>("IPubSub");
				if (ps != null)
					ps.Subscribe<string>("dh#" + parts.Target + "#" + parts.Company + ".st." + parts.State2, OnPubSub);
			}

			private void OnPubSub(string recvd, string channel, long tmstamp)
			{
				ErrorManagement.WriteToLog("$$$$$ notified of formset change( " + parts + "). Reloading...$$$$$\r\n");
				Restart();
			}

			public string Source
			{
				get
				{
					var dh = new DataHClient();
					var urlb = dh.URL;
					return urlb + "{ " + ToString() + " }";
				}
			}

			public class MasterFNParts
			{
				public string Target;
				public string Company;
				public string Profile;
				public string State2;
				public override string ToString()
				{ return "target= " + Target + ", company=" + Company + ", profile=" + Profile + ", state=" + State2; }
			}

			/// <summary>
			/// done is not reset here, so Fullfill keeps returning the previous result until the
			/// new reply arrives; on error the result becomes null with done set, so Fullfill then
			/// gives an empty string.
			/// </summary>
			public bool Restart()
			{
				var ax = new AsyncScope<XElement>(ReplyGotFormNumbers);
				ax.RetryCount = 1;
				ax.OnException = (ex) =>
				{
					ErrorManagement.DoMessageNotification("Unable to retrieve form numbers for:  " + parts + ": " + ex.Message);
					SetFormNumbersString(null);
				};
				var dh = new DataHClient();
				dh.BeginGetFormUsage(ax, parts.Target, parts.Company, parts.State2, parts.Profile);
				return true;
			}

			/// <summary>
			/// Joins the "n" attributes of the "f" children with spaces: two children with n="3"
			/// and n="10" give "3 10"; no children give null.
			/// </summary>
			private void ReplyGotFormNumbers(XElement x)
			{
				try
				{
					var fnl = (from i in x.Elements("f").Attributes("n")
							   select i.Value).ToList();

					if (!fnl.Any())
						SetFormNumbersString(null);
					else
					{
						SetFormNumbersString(fnl.Aggregate((a, b) => a + " " + b));
					}
				}
				catch (Exception ex)
				{
					ErrorManagement.DoMessageNotification("Error while processing reply from form number lookup: " + ex.Message);
					SetFormNumbersString(null);
				}
			}

			/// <summary>
			/// result and done change together under the lock, and ready fires after the lock is
			/// released.
			/// </summary>
			private void SetFormNumbersString(string fnlist)
			{
				lock (this)
				{
					result = fnlist;
					done = true;
				}

				ready.Fire();
			}

			/// <summary>
			/// Registers m's action with ready before checking done, under the same lock as
			/// SetFormNumbersString. A caller that sees done false is registered before the
			/// setter's Fire, and one arriving later finds done true.
			/// </summary>
			public string Fullfill(IMarkDirty m)
			{
				lock (this)
				{
					ready.Add(m.GetAction());

					if (!done)
						return m.Indet<string>(null);

					return result ?? string.Empty;
				}
			}

			/// <summary>
			/// Default numbers come first, duplicates and non-positive values are dropped: "1 2"
			/// and "2,5,x" give [1,2,5], since "x" becomes 0.
			/// </summary>
			public static int[] ComputeBeforeSession(string defaultnumbers, string othernumbers)
			{
				var nf = ((defaultnumbers ?? string.Empty) + " " + (othernumbers ?? string.Empty));

				var forms = (from ns in nf.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
							 select ToInt(ns)).Distinct();

				return (from f in forms
						where f > 0
						select f).ToArray();
			}

			public bool Refresh(string subcomponent)
			{
				return false;
			}

			public string InspectItem(string subcomponent)
			{
				return "no subitems available";
			}

			public string Inspect()
			{
				return Result;
			}
		}
		#endregion

		#region pseudoform for workfolder startup

		/// <summary>
		/// creates a form in context from an information item and retrieved form
		/// </summary>
		public class PseudoFormInContext : PropertyNotifier, IPullPropertySource, IFormInContext
		{
			private Form f;
			public Form Form
			{ get { return f; } }

			/// <summary>
			/// Data provider the guest entry starts from; it is returned as the context unless a
			/// main folder form has a script.
			/// </summary>
			private CTDataProviderBase bstart;

			public int IndexInHistory(IFormInContext g)
			{
				return -1;
			}

			public IFormInContext LiveParent
			{ get { return null; } }

			public PseudoFormInContext(CTDataProviderBase b, Form fi)
			{
				bstart = b;
				f = fi;
			}

			public override string ToString()
			{
				return f + " @ " + bstart;
			}

			/// <summary>
			/// "Context" is the start provider, or for a main folder with a non-empty microscript
			/// the first item the script returns (null if none). "SafeContext" is that context's
			/// SafeSerial, and "Description" is the form name, evaluated as a title template
			/// against the context when it contains '{'. Any other name is pulled from the form.
			/// </summary>
			public object Pull(IMarkDirty m, string propertyname)
			{
				if (propertyname == "Context")
				{
					if (!bstart.IsMainFolder)
						return bstart;
					var ms = f.pull_microscript.Get(m);
					if (string.IsNullOrEmpty(ms))
						return bstart;

					var sfor = bstart.ConvertToList(bstart.ExecuteScriptAsync("Microproject script, Form " + f.Number + ", target " + f.Target, m.GetHandle(), ms));
					if (sfor == null || !sfor.Any())
						return null;

					return sfor[0];
				}
				if (propertyname == "SafeContext")
				{
					var bs = Pull(m, "Context") as CTDataProviderBase;
					if (bs == null)
						return null;

					return bs.SafeSerial;
				}
				if (propertyname == "Description")
				{
					var desc = Form.pull_name.Get(m);
					if ((desc == null) || !desc.Contains('{'))
						return desc;

					return FormClass.Form.EvaluateFormTitle(m, desc, Pull(m, "Context") as CTDataProviderBase);
				}
				return f.Pull(m, propertyname);
			}

			#region FormInContext members

			public bool PrepareCorrect()
			{
				throw new NotImplementedException();
			}

			public Exception LastPrepareCorrectError
			{
				get { return new NotImplementedException(); }
				set { }
			}

			/// <summary>
			/// Triggered when the current preapre/correct attempt has finished.
			/// </summary>
			public event Action<IFormInContext, Exception> FinishedPrepareCorrect { add { } remove { } }

			/// <summary>
			/// Context and Description call Pull with a null m, so no dependency is recorded.
			/// </summary>
			public CTDataProviderBase Context
			{
				get { return Pull(null, "Context") as CTDataProviderBase; }
			}

			public CTDataProviderBase Event
			{
				get { return null; }
			}

			public int NumPages
			{
				get { return f.Pages; }
			}

			public int MaxPage
			{
				get { return f.Pages; }
			}

			public int[] PaperSize
			{
				get { throw new NotImplementedException(); }
			}

			public WorkFlowState _State
			{
				get { return WorkFlowState.EditForever; }
			}

			public bool BlockedByPre
			{
				get { return false; }
			}

			public string Description
			{
				get { return Pull(null, "Description") as string; }
			}

			public string UsePages
			{
				get { throw new NotImplementedException(); }
			}

			public Guid UUID
			{
				get { return Guid.Empty; }
			}

			public bool IsAttachment
			{
				get { return false; }
			}

			public bool HaveAttachments
			{
				get { return false; }
			}

			public IFormInContext AsAttachment
			{
				get { return null; }
			}

			public TroubleCode Trouble
			{
				get { return TroubleCode.NoError; }
			}

			public object Xps
			{
				get { return null; }
			}

			public long TimeStamp
			{
				get { return 0; }
			}

			public DateTime? ModifyDate
			{
				get { return null; }
			}

			public bool Revoked
			{
				get { return false; }
			}

			public string Watermark
			{
				get { return null; }
			}

			public string ExplainWatermark
			{
				get { return null; }
			}

			public string GetWatermark(IMarkDirty m)
			{
				return null;
			}

			public void GetXps()
			{ }

			public bool XpsReady
			{ get { return false; } }

			public string Error
			{
				get { return null; }
			}

			public bool HasError
			{
				get { return false; }
			}

			public bool? HasSig
			{
				get { return false; }
			}

			public bool? HasCertInk
			{
				get { return false; }
			}

			public XElement Snapshot
			{
				get { return null; }
			}

			public string Permissions
			{
				get { return "RPp"; }
			}

			public bool PreparePermission
			{
				get { return true; }
			}

			public bool QuickPreparePermission
			{
				get { return true; }
			}

			public bool CanPrepare
			{
				get { return true; }
			}

			public bool CanCorrect
			{
				get { return false; }
			}

			public bool CanHaveCorrections
			{
				get { return false; }
			}

			#endregion

			public T Annotation<T>()
			{
				return default(T);
			}

			public void AddAnnotation<T>(T add)
			{
				throw new NotImplementedException();
			}

			#region FormInContext members

			public void RemoveAnnotation<T>()
			{
			}

			public string AsPrintChoice
			{
				get { return null; }
			}

			public int NumberAsForm
			{
				get { return f.Number; }
			}
			#endregion
		}
		#endregion

		/// <summary>
		/// Pauses the forms dictionary's nagle for the lifetime of a using block and restarts it on
		/// Dispose; a null dictionary makes both steps do nothing.
		/// </summary>
		public class Transaction : IDisposable
		{
			private readonly FormsDictionaryT t;
			public Transaction(FormsDictionaryT ti)
			{
				t = ti;
				if (t != null)
					t.StopNagle();
			}
			public void Dispose()
			{
				if (t != null)
					t.StartNagle();
			}
		}
	}
}
