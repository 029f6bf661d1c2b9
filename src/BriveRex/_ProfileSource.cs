/*
 * Exposes a linked set of profile choices (State, Verb, Object, SubjectMod, ObjectMod, Adverb,
 * FS6) plus ZIP, City and County as lazily recomputed pull properties. The inputs are the
 * session's data provider, the focus-setting XML of a FocusSettingSource and a list of master
 * profiles fetched asynchronously for each target and company. Values the user pins live in
 * pinnedvalues and are gathered into CurrentFocusSettings. ComputeSetting then narrows each choice
 * list to the master-profile rows that agree with the other pinned values, and
 * Permutations/Permutes count or enumerate the combinations still open. Debounced jobs started by
 * Init do several things: clear pins when the database changes, derive the state from a ZIP, pin
 * single-choice settings, raise ProfileDetermined and optionally write the pinned values back to
 * the provider. An instance must be built on a thread with an EnhancedSyncContext, and the
 * constructor wires every generator before any property is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CT;
using System.Xml.Linq;
using MeldeTro;
using System.Collections.Specialized;
using System.Threading;
using Geo;

namespace BriveRex {
	using Math = System.Math;
		public partial class _ProfileSource : CT.PropertyNotifier, CT.IPullPropertySource {
				/// <summary>
				/// Fetches the master profile list for one company/target pair once, in its
				/// constructor, and publishes the reply (or an "error" element on failure) through
				/// pullf_xml, so pullers see an unset field until the call finishes.
				/// </summary>
				public class ProfStates {
						string target;
						string company;
						public PullField<XElement> pullf_xml = new PullField<XElement>();
						public ProfStates(string ci, string ti) {
								target = ti;
								company = ci;
								var dzc = new DataHClient();
								// The call is made with RetryCount 1, and the "**" argument is
								// passed through exactly as written.
								dzc.BeginGetProfilesByState(new AsyncScope<XElement>(GotProfStates) {
										OnException = HandleException,
										RetryCount = 1
								}, target, company, "**");
						}
						void GotProfStates(XElement x) {
								pullf_xml.Set(x);
						}
						void HandleException(Exception ex) {
								// Storing an element rather than leaving the field unset lets
								// waiting pullers settle; an "error" element has no "pr" children,
								// so compute_prof_states yields an empty list from it.
								pullf_xml.Set(new XElement("error", ex.Message));
								ErrorManagement.DoMessageNotification("Unable to retrieve master profiles for target " + target + " and company " + company + ": " + ex.Message);
						}
				}
				/// <summary>
				/// A NameValueCollection that can key itself by its contents, for use in keyed CT
				/// collections such as Permutes.
				/// </summary>
				public class NameValueCollection2 : NameValueCollection, CT.IKeyedForCollection, CT.IKeyed {
						string _key = null;
						public NameValueCollection2() : base() {
						}
						public NameValueCollection2(System.Collections.Specialized.NameValueCollection nc) : base(nc) { }
						public override string ToString() {
								return AsJSON;
						}
						public string AsJSON {
								get {
										// Keys are sorted ordinally-by-default OrderBy and values
										// are inserted unescaped, e.g. {Verb=Run, Object=Car}
										// gives "{'Object': 'Car', 'Verb': 'Run'}".
										return "{" + String.Join(", ", this.Keys.OfType<string>().OrderBy(c => c).Select(c => "'" + c + "': '" + base[c] + "'").ToArray()) + "}";
								}
						}
						public object Key {
								get {
										// Key is computed on first read and cached, so it reflects
										// the contents at that moment and does not follow later
										// Add or Remove calls.
										_key = _key ?? AsJSON;
										return _key;
								}
						}
				}
				protected PullField<CT.Repository> pullf_sess = new PullField<CT.Repository>();
				/// <summary>
				/// Called before pullf_sess is updated, so an override still sees the old session
				/// in the field and receives both old and new.
				/// </summary>
				protected virtual void OnSessionInit(Repository oldr, Repository newr) {
				}
				public CT.Repository Session {
						get {
								return pullf_sess.Get(null);
						}
						set {
								CT.Repository curr = pullf_sess.Look;
								// Reference equality short-circuits, so assigning the same
								// repository again neither calls OnSessionInit nor marks
								// dependents dirty.
								if (curr == value) return;
								OnSessionInit(curr, value);
								pullf_sess.Set(value);
						}
				}
				//data fetching
				public object Pull(IMarkDirty m, string name) {
						// Resolves a binding name to a value, registering a dependency on m;
						// plural names give choice lists, bare names give the pinned value,
						// "-label" and "-path" suffixes read the focus XML.
						if (name == null) return null;
						PullCollection<string> pc = null;
						List<string> val = null;
						switch (name) {
								case "Verbs":
								case "Objects":
								case "ObjectMods":
								case "SubjectMods":
								case "Adverbs":
								case "FS6s":
										// Example: "ObjectMods" is trimmed to "ObjectMod" and
										// mapped by LongForm to "Object Modifier", the key under
										// which GetSet caches that choice list.
										pc = GetSet(LongForm(Singular(name)));
										val = pc.Get(m);
										return val.ToList();
								case "States":
										return pull_twopartstate.Get(m).ToList();
								case VerbF:
								case ObjectF:
								case ObjectModFSh:
								case SubjectModFSh:
								case AdverbF:
								case FS6F:
								case StateF:
										return GetAValue(m, LongForm(name));
								case "Verb-label":
								case "Object-label":
								case "ObjectMod-label":
								case "SubjectMod-label":
								case "Adverb-label":
								case "FS6-label":
								case "State-label":
										// Only the part before the first '-' is kept, so
										// "SubjectMod-path" looks up "Subject Modifier".
										return GetLabel(m, LongForm(name.Split(new char[] { '-' }).First()));
								case "Verb-path":
								case "Object-path":
								case "ObjectMod-path":
								case "SubjectMod-path":
								case "Adverb-path":
								case "FS6-path":
								case "State-path":
										return GetPath(m, LongForm(name.Split(new char[] { '-' }).First()));
								case "Zip":
										return pullf_zip.Get(m);
								case "WriteZipTo":
										return pullf_writezipto.Get(m);
								case "Source":
										return pull_foset.Get(m);
								case "Current":
										return pull_currentfocussettings.Get(m);
								case "Profile_States":
										return pull_prof_states.Get(m);
						}
						// Any other name is matched against the Value side of allowedsettings; a
						// hit is re-pulled as the plural short form of its Key, so a setting's
						// display name yields its choice list.
						var fs = pull_foset.Get(m);
						if (fs != null) {
								var x = fs.pullf_focussettings.Get(m);
								if (x != null) {
										var a = fs.allowedsettings.Where(sk => sk.Value == name).Select(sk => sk.Key).FirstOrDefault();
										if (a != null) {
												return Pull(m, ShortForm(a) + "s");
										}
								}
						}
						// The exception object is returned as the value, not thrown.
						return new NoSuchPullPropertyException(name);
				}
				//ignore company from data source
				PullField<bool> pullf_ignorecompany = new PullField<bool>();
				public bool IgnoreCompany {
						get {
								return pullf_ignorecompany.Get(null);
						}
						set {
								pullf_ignorecompany.Set(value);
						}
				}
				void CheckIgnoreCompany() {
						_Raise("IgnoreCompany");
				}
				protected EnhancedSyncContext mysync = EnhancedSyncContext.Cur();
				/// <summary>
				/// Connects each computed property to its generator and owner and each field to the
				/// notification raised on the main thread; it must run before any of these
				/// properties is read, which is why the constructor calls it.
				/// </summary>
				void Pulls() {
						pullf_addnullentries.MainThreadNotify = CheckAddNullEntries;
						pullf_autoselectsingle.MainThreadNotify = CheckAutoSelectSingle;
						pullf_city.MainThreadNotify = CheckCity;
						pullf_county.MainThreadNotify = CheckCounty;
						pullf_ignorecompany.MainThreadNotify = CheckIgnoreCompany;
						pullf_proposedlabel.MainThreadNotify = CheckProposedLabel;
						// Session changes notify synchronously, unlike the derived properties
						// whose notifications do nothing and rely on their dependents.
						pullf_sess.MainThreadNotify = MarkDirty.DoSynchronous;
						pullf_scca.MainThreadNotify = MarkDirty.DoNothing;
						pullf_writetocontext.MainThreadNotify = CheckWriteToContext;
						pullf_writezipto.MainThreadNotify = CheckWriteZipTo;
						pullf_zip.MainThreadNotify = CheckZIP;
						pull_allowed.generate = compute_allowed;
						pull_allowed.MainThreadNotify = MarkDirty.DoNothing;
						pull_allowed.owner = this;
						pull_allpinned.generate = compute_allpinned;
						pull_allpinned.MainThreadNotify = CheckAllPinned;
						pull_allpinned.owner = this;
						pull_company.generate = compute_company;
						pull_company.MainThreadNotify = MarkDirty.DoNothing;
						pull_company.owner = this;
						pull_currentfocussettings.generate = compute_currentfocussettings;
						pull_currentfocussettings.MainThreadNotify = CheckCurrentFocusSettings;
						pull_currentfocussettings.owner = this;
						pull_db.generate = compute_db;
						pull_db.MainThreadNotify = MarkDirty.DoNothing;
						pull_db.owner = this;
						pull_foset.generate = compute_foset;
						pull_foset.MainThreadNotify = MarkDirty.DoNothing;
						pull_foset.owner = this;
						pull_permutations.generate = compute_permutations;
						pull_permutations.MainThreadNotify = CheckPermutations;
						pull_permutations.owner = this;
						pull_permutes.generate = compute_permutes;
						pull_permutes.MainThreadNotify = CheckPermutes;
						pull_permutes.owner = this;
						pull_prof_states.generate = compute_prof_states;
						pull_prof_states.MainThreadNotify = MarkDirty.DoNothing;
						pull_prof_states.owner = this;
						pull_profstate.generate = compute_profstate;
						pull_profstate.MainThreadNotify = MarkDirty.DoNothing;
						pull_profstate.owner = this;
						pull_stateselectable.generate = compute_stateselectable;
						pull_stateselectable.MainThreadNotify = CheckStateSelectable;
						pull_stateselectable.owner = this;
						pull_statestream.generate = compute_statestream;
						pull_statestream.MainThreadNotify = CheckStateStream;
						pull_statestream.owner = this;
						pull_target.generate = compute_target;
						pull_target.MainThreadNotify = MarkDirty.DoNothing;
						pull_target.owner = this;
						pull_twopartstate.generate = compute_twopartstate;
						pull_twopartstate.MainThreadNotify = CheckTwoPartState;
						pull_twopartstate.owner = this;
						pull_unpinned.generate = compute_unpinned;
						pull_unpinned.MainThreadNotify = MarkDirty.DoNothing;
						pull_unpinned.owner = this;
						pull_zips.generate = compute_zips;
						pull_zips.MainThreadNotify = CheckZips;
						pull_zips.owner = this;
				}
				PullField<bool> pullf_autoselectsingle = new PullField<bool>();
				/// <summary>
				/// Starts the self-rescheduling background behaviours; each of them reads its
				/// inputs with its own QuickMarkDirty so that later changes reschedule it.
				/// </summary>
				public virtual void Init() {
						// Reading States forces the two-part state list to be generated before the
						// jobs start.
						var s = States;
						AutoApplyPinned();
						AutoCopyWhenPinned();
						AutoZipLookups();
						AutoResetWhenDBChange();
						AutoSelections();
				}

				public _ProfileSource() {
						// mysync is captured at field initialisation from the constructing thread,
						// so construction on a thread without an enhanced context fails here.
						if (mysync == null) throw new Exception("A _ProfileSource must be created in an enhanced sync context");
						Pulls();
				}
				PullField<string> pullf_proposedlabel = new PullField<string>();
				void CheckProposedLabel() {
						_Raise("ProposedLabel");
				}
				public string ProposedLabel {
						get {
								return pullf_proposedlabel.Get(null);
						}
						set {
								pullf_proposedlabel.Set(value);
						}
				}

				protected PullProperty<CTDataProviderBase> pull_db = new PullProperty<CTDataProviderBase>();
				/// <summary>
				/// The provider is the "DB" entry of the session repository; with no session every
				/// database-derived property is null.
				/// </summary>
				CTDataProviderBase compute_db(IMarkDirty m) {
						var s = pullf_sess.Get(m);
						if (s == null) return null;
						return s.Get<CTDataProviderBase>(MarkDirty.GetHandle(m), "DB");
				}

				PullProperty<string> pull_company = new PullProperty<string>();
				string compute_company(IMarkDirty m) {
						var d = pull_db.Get(m);
						if (d == null) return null;
						return d.getcompany(MarkDirty.GetAction(m));
				}

				PullProperty<string> pull_target = new PullProperty<string>();
				string compute_target(IMarkDirty m) {
						var d = pull_db.Get(m);
						if (d == null) return null;
						return d.Target;
				}
				void CheckAutoSelectSingle() {
						_Raise("AutoSelectSingle");
				}
				public bool AutoSelectSingle {
						get {
								return pullf_autoselectsingle.Get(null);
						}
						set {
								if (AutoSelectSingle == value) return;
								pullf_autoselectsingle.Set(value);
						}
				}

				QuickMarkDirty qmd1 = null;
				/// <summary>
				/// Finds the per-company repository under the target's "TargetInfo" repository,
				/// taken from the session first and otherwise from the in-process repository under
				/// "&lt;target&gt;.TargetInfo"; a null or empty input returns null.
				/// </summary>
				public static Repository company_target_repository(Repository Session, IMarkDirty m, string target, string company) {
						if (Session == null) return null;
						if (string.IsNullOrEmpty(target)) return null;
						if (string.IsNullOrEmpty(company)) return null;
						var h = MarkDirty.GetHandle(m);
						var troot = Session.Get<CT.Repository>(h, "TargetInfo");
						if (troot == null) {
								troot = CT.Repository.InProcess.Get<CT.Repository>(h, target + ".TargetInfo");
						}
						if (troot == null) return null;
						return company_target_repository(troot, m, company);
				}
				public static Repository company_target_repository(Repository TargetSession, IMarkDirty m, string company) {
						if (TargetSession == null || string.IsNullOrEmpty(company)) return null;
						// GetOrCreate keeps one "company.<name>" child per target repository, so
						// objects cached there are shared by every caller using that pair.
						return TargetSession.GetOrCreate<Repository>(MarkDirty.GetHandle(m), "company." + company, () => new Repository("Parent", TargetSession, "Company", company));
				}
				PullProperty<ProfStates> pull_profstate = new PullProperty<ProfStates>();
				/// <summary>
				/// Caching ProfStates in the company repository means the profile fetch happens
				/// once per target and company, not once per source or recompute.
				/// </summary>
				ProfStates compute_profstate(IMarkDirty m) {
						string t = pull_target.Get(m);
						string c = pull_company.Get(m);
						var s = pullf_sess.Get(m);
						var troot = _ProfileSource.company_target_repository(s, m, t, c);
						if (troot == null) return null;
						return troot.GetOrCreate<ProfStates>(MarkDirty.GetHandle(m), "ProfStates", () => new ProfStates(c, t));
				}
				public PullProperty<FocusSettingSource> pull_foset = new PullProperty<FocusSettingSource>();
				/// <summary>
				/// Focus settings come from the session's "TargetInfo" repository when present, the
				/// session itself otherwise, and the in-process repository when there is no
				/// session.
				/// </summary>
				FocusSettingSource compute_foset(IMarkDirty m) {
						var s = pullf_sess.Get(m);
						if (s == null) s = Repository.InProcess;
						else {
								var r = s.Get<Repository>(MarkDirty.GetHandle(m), "TargetInfo");
								if (r != null) s = r;
						}
						return FocusSettingSource.FromRepository(s);
				}

				/// <summary>
				/// Debounces resets: at most one InReset is pending, run 150 ms after the first
				/// request.
				/// </summary>
				protected void AutoResetWhenDBChange() {
						if (TrackedJob.IsPending(InReset)) return;
						mysync.RunDelayed(InReset, 150);
				}
				private void InReset() {
						// qmd1 is created once with AutoResetWhenDBChange as its callback, and the
						// database is read with it, so a later change to the provider schedules
						// another reset.
						qmd1 = qmd1 ?? new QuickMarkDirty(AutoResetWhenDBChange);
						CTDataProviderBase b = pull_db.Get(qmd1);
						Rebind(qmd1, b);
				}
				/// <summary>
				/// Clears every pinned choice and the ZIP, City, County, label and state-from-ZIP
				/// result when the provider is rebound; overrides can extend it.
				/// </summary>
				protected virtual void Rebind(IMarkDirty m, CTDataProviderBase b) {
						using (new betterlock(pinnedvalues)) {
								// Setting each field to null keeps the PullField objects and their
								// notifiers, so existing bindings keep working.
								foreach (var l in pinnedvalues) l.Value.Set(null);
						}
						ProposedLabel = null;
						ZIP = null;
						County = null;
						City = null;
						pullf_scca.Set(new string[4]);
				}

				PullField<string> pullf_writezipto = new PullField<string>();

				/// <summary>
				/// Returns the standard setting order in short form, or an empty list while the
				/// focus settings are not available.
				/// </summary>
				public List<string> profileOrder(IMarkDirty m) {
					var q = pull_foset.Get( m )?.pullf_stdorder.Get( m );
					if ( q == null )
						return new List<string>();
					return q.Select( j => ShortForm( j ) ).ToList();
				}
				void CheckWriteZipTo() {
						_Raise("WriteZipTo");
				}

				public string WriteZipTo {
						get {
								return pullf_writezipto.Get(null);
						}
						set {
								if (string.Equals(value, WriteZipTo)) return;
								pullf_writezipto.Set(value);
						}
				}
				/// <summary>
				/// One lazily created PullField per long-form setting name holds the user's pinned
				/// value; access is guarded by locking the dictionary.
				/// </summary>
				Dictionary<string, PullField<string>> pinnedvalues = new Dictionary<string, PullField<string>>();
				string GetAValue(IMarkDirty m, string key) {
						if (key == null) return null;
						PullField<string> apin = null;
						using (new betterlock(pinnedvalues)) {
								if (!pinnedvalues.TryGetValue(key, out apin)) {
										pinnedvalues[key] = apin = new PullField<string>();
										string kf = ShortForm(key);
										// Notification uses the short form, e.g. a change to
										// "Object Modifier" raises "ObjectMod".
										apin.MainThreadNotify = () => _Raise(kf);
								}
						}
						return apin.Get(m);
				}
				public string GetLabel(IMarkDirty m, string key) {
						if (string.IsNullOrEmpty(key)) return null;
						var fs = pull_foset.Get(m);
						if (fs == null) return key;
						var x = fs.pullf_focussettings.Get(m);
						if (x == null) return key;
						// Finds the first focus element whose setting attribute equals the key and
						// returns its alias attribute, falling back to the key itself when no
						// element or alias exists.
						return x.Elements("focus")
								.Attributes("setting")
								.Where(v => v.Value == key)
								.FirstOrDefault()
								?.Parent?.Attribute("alias")?.Value ?? key;
				}
				public string GetPath(IMarkDirty m, string key, bool write=false) {
						if (string.IsNullOrEmpty(key)) return null;
						var fs = pull_foset.Get(m);
						if (fs == null) return key;
						var x = fs.pullf_focussettings.Get(m);
						if (x == null) return key;
						var q = x.Elements("focus")
								.Attributes("setting")
								.Where(v => v.Value == key)
								.FirstOrDefault()
								?.Parent;
						// Unlike GetLabel, a key with no matching focus element yields null rather
						// than the key.
						if (q == null) return null;
					if ( write ) {
						// Write paths prefer the pathwr attribute and fall back to path when it is
						// absent.
						var wrr = q.Attribute("pathwr")?.Value;
						if ( wrr == null ) {
								wrr = q.Attribute( "path" )?.Value;
						}
						return wrr;
					}
						return q.Attribute("path")?.Value;
				}
				
				/// <summary>
				/// Reading first with ForceWait.Handle both creates the key's field if needed, so
				/// the indexer below cannot miss, and skips a Set when the value is unchanged.
				/// </summary>
				void SetAValue(string key, string value) {
						if (key == null) return;
				string cv = GetAValue( ForceWait.Handle, key );
						if (string.Equals(cv, value)) return;
						using (new betterlock(pinnedvalues)) {
								pinnedvalues[key].Set(value);
						}
				}

				public string GetPropPath(string key) {
						if ( string.IsNullOrWhiteSpace( key ) )
							return null;
						// Current is read without a dependency handle, so callers are not
						// re-notified when the focus settings change.
						var src = pull_foset.Current;
						if ( src == null )
							return null;
						return src.GetPathForSetting( LongForm( key ) );
				}

				PullField<bool> pullf_addnullentries = new PullField<bool>();
				void CheckAddNullEntries() {
						_Raise("AddNullEntries");
				}
				public bool AddNullEntries {
						get {
								return pullf_addnullentries.Get(null);
						}
						set {
								pullf_addnullentries.Set(value);
						}
				}
				PullProperty<List<KeyValuePair<string, string>>> pull_allowed = new PullProperty<List<KeyValuePair<string, string>>>();
				/// <summary>
				/// Settings whose key ends in "Wr" are excluded from every count and permutation;
				/// null is returned until the focus XML has loaded.
				/// </summary>
				List<KeyValuePair<string, string>> compute_allowed(IMarkDirty m) {
						var f = pull_foset.Get(m);
						if (f == null) return null;
						if (f.pullf_focussettings.Get(m) == null) return null;
						return f.allowedsettings.Where(stng => !stng.Key.EndsWith("Wr")).ToList();
				}
				PullProperty<int> pull_permutations = new PullProperty<int>();
				/// <summary>
				/// Multiplies the choice counts of every unpinned allowed setting: with Verb
				/// pinned, three Objects and two Adverbs the result is 6. It returns 1 when as many
				/// values are pinned as there are allowed settings and 0 when there are none.
				/// </summary>
				int compute_permutations(IMarkDirty m) {
						var a = pull_allowed.Get(m);
						if (a == null || a.Count < 1) return 0;
						var prim = pull_currentfocussettings.Get(m);
						if (prim.Count >= a.Count) return 1;
						int priv = 1;
						foreach (var setting in a) {
								var ev = prim[setting.Key];
								if (!string.IsNullOrEmpty(ev)) {
										continue;
								}
								var acb_to_vary = GetSet(setting.Key);
								if (acb_to_vary == null) {
										// A missing list forces the product to 0, but the loop
										// continues so the remaining choice lists are still pulled
										// as dependencies.
										priv = 0;
										continue;
								}
								var acb = acb_to_vary.Get(m);
								if (acb == null) {
										priv = 0;
										continue;
								}
								priv *= acb.Count;
						}
						return priv;
				}
				PullCollection<NameValueCollection2> pull_permutes = new PullCollection<NameValueCollection2>();
				/// <summary>
				/// Returns one copy of n per variance, each with key added.
				/// </summary>
				List<NameValueCollection2> Vary(NameValueCollection2 n, string key, List<string> variances) {
						return variances.Select(v => {
								var vv = new NameValueCollection2(n);
								vv.Add(key, v);
								return vv;
						}).ToList();
				}
				void CheckPermutes() {
						_Raise("Permutes");
				}
				/// <summary>
				/// Enumerates the combinations counted by Permutations as key/value collections,
				/// returning null when that count is 0 or above 1000 or the handle is
				/// indeterminate.
				/// </summary>
				IEnumerable<NameValueCollection2> compute_permutes(IMarkDirty m) {
					int i=pull_permutations.Get(m);
						if (m != null && m.Indeterminate) return null;
						if (i == 0) return null;
						if (i > 1000) return null;
						var a = pull_allowed.Get(m);
						if (a == null || a.Count < 1) return null;
						var prim = pull_currentfocussettings.Get(m);
						// Starts from one empty collection: a pinned key is written into every
						// row, and an unpinned key multiplies the rows, e.g. [{}] → [{Verb:Run}] →
						// [{Verb:Run,Object:A},{Verb:Run,Object:B}].
						List<NameValueCollection2> j = new List<NameValueCollection2>(EnumerationHelp.OneOf(new NameValueCollection2()));
						foreach (var settins in a) {
								var ev = prim[settins.Key];
								if (!string.IsNullOrEmpty(ev)) {
										j.ForEach(nn => nn[settins.Key] = ev);
										continue;
								}
								var acb_to_vary = GetSet(settins.Key);
								if (acb_to_vary == null) {
										// Once the rows are cleared they stay empty for the
										// remaining keys, so a missing or empty choice list gives
										// an empty result, not null.
										j.Clear();
										continue;
								}
								var acb = acb_to_vary.Get(m);
								if (acb == null || !acb.Any()) {
										j.Clear();
										continue;
								}
								// The 1000-row cap is checked again before each expansion, since
								// choice lists can change after Permutations was read.
								if (acb.Count * j.Count > 1000) {
										j.Clear();
										continue;
								}
								var vary = acb;
								j = j.SelectMany(nvcsi => Vary(nvcsi, settins.Key, vary)).ToList();
						}
						return j;
				}

				public IList<NameValueCollection2> Permutes {
						get {
								return pull_permutes.collection;
						}
				}

				public int Permutations {
						get {
								return pull_permutations.Get(null);
						}
				}
				void CheckPermutations() {
						_Raise("Permutations");
				}
				public PullListProperty<string> pull_unpinned = new PullListProperty<string>();
				/// <summary>
				/// Lists the allowed (non-"Wr") setting keys with no pinned value, or null when
				/// there are none.
				/// </summary>
				IEnumerable<string> compute_unpinned(IMarkDirty m) {
						var a = pull_allowed.Get(m);
						if (a == null || !a.Any()) return null;
						var prim = pull_currentfocussettings.Get(m);
						List<string> l = new List<string>();
						foreach (var setting in a) {
								string f = prim[setting.Key];
								if (string.IsNullOrEmpty(f)) l.Add(setting.Key);
						}
						return l;
				}
				public event EventHandler ProfileDetermined;
				public PullProperty<bool> pull_allpinned = new PullProperty<bool>();
				/// <summary>
				/// True when every non-"Wr" allowed setting has a value and, if WriteZipTo names a
				/// target, a ZIP is also set; it reports an indeterminate false while the focus XML
				/// is loading.
				/// </summary>
				bool compute_allpinned(IMarkDirty m) {
						var a = pull_foset.Get(m);
						if (a == null) return false;
						if (a.pullf_focussettings.Get(m) == null) return m.Indet(false);
						var prim = pull_currentfocussettings.Get(m);
						var a1 = a.allowedsettings.Where(stng => !stng.Key.EndsWith("Wr")).ToList();
						if (a1.Count < 1) return false;
						// prim is built from all allowedsettings keys, so the counts are compared
						// rather than each key checked.
						if (prim.Count != a1.Count) return false;
						//zip is only required in some cases- once permutes = 1...
						if (string.IsNullOrEmpty(pullf_writezipto.Get(m))) return true;
						return !string.IsNullOrEmpty(pullf_zip.Get(m));
				}
				void CheckAllPinned() {
						_Raise("IsProfileDetermined");
				}
				public bool IsProfileDetermined {
						get {
								return pull_allpinned.Get(null);
						}
				}
				/// <summary>
				/// Same debounce pattern as AutoResetWhenDBChange, with a 200 ms delay.
				/// </summary>
				void SchedAutoCopyCheck() {
						if (TrackedJob.IsPending(AutoCopyWhenPinned)) return;
						mysync.RunDelayed(AutoCopyWhenPinned, 200);
				}
				QuickMarkDirty copypin = null;
				/// <summary>
				/// When the profile is fully determined, WriteToContext is on and a provider
				/// exists, pushes the pinned values into that provider.
				/// </summary>
				void AutoCopyWhenPinned() {
						copypin = copypin ?? new QuickMarkDirty(SchedAutoCopyCheck);
						if (!pull_allpinned.Get(copypin)) return;
						if (!pullf_writetocontext.Get(copypin)) return;
						var db = pull_db.Get(copypin);
						if (db == null) return;
						WriteTo(db);
				}
				QuickMarkDirty apply = null;
				void AAPCheck() {
						if (TrackedJob.IsPending(AutoApplyPinned)) return;
						mysync.RunDelayed(AutoApplyPinned, 300);
				}
				/// <summary>
				/// Once every setting is pinned, raises ProfileDetermined through SchedBackground;
				/// each later change to the pinned state schedules a fresh check after 300 ms.
				/// </summary>
				void AutoApplyPinned() {
						apply = apply ?? new QuickMarkDirty(AAPCheck);
						if (!pull_allpinned.Get(apply)) return;
						mysync.SchedBackground(() => {
								var e = ProfileDetermined;
								if (e != null) e(this, new EventArgs());
						});
				}
				PullField<bool> pullf_writetocontext = new PullField<bool>();
				void CheckWriteToContext() {
						_Raise("WriteToContext");
				}
				public bool WriteToContext {
						get {
								return pullf_writetocontext.Get(null);
						}
						set {
								if (value == WriteToContext) return;
								pullf_writetocontext.Set(value);
						}
				}
				/// <summary>
				/// Writes each allowed setting's pinned value to the provider under the setting's
				/// Value name, plus the ZIP under WriteZipTo, while a timed notice is shown; the
				/// calling thread is blocked until the writes settle.
				/// </summary>
				public void WriteTo(CTDataProviderBase b) {
						if (b == null) return;
						var fs = pull_foset.Get(null);
						if (fs == null) return;
						var fx = fs.pullf_focussettings.Get(null);
						if (fx == null) return;
						var q = fs.allowedsettings;
						try {
								mysync.SchedBackground(() => ErrorManagement.DoTimedNotification("Please wait as new folder data is initialized...", 60));
								if (q != null) {
										foreach (var x in q) {
												b.SetValueOf(x.Value, GetAValue(null, x.Key));
										}
								}

								if (!string.IsNullOrEmpty(ZIP) && !string.IsNullOrEmpty(WriteZipTo)) {
										b.SetValueOf(WriteZipTo, ZIP);
								}
								//wait until all writes complete before clearing the timed notification
								for (int i = 120; i > 0; i--) {
										if (TrackedJob.PendingJobs() <= 1) break;
										Thread.Sleep(500);
								}
						}
						finally {
								// The finally block ends the notice even if a write throws.
								mysync.SchedBackground(() => ErrorManagement.EndTimedNotification());
						}
				}

				//This is the difficult bit!
				static public Action<string> NotifyProblem = ign => { };
				/// <summary>
				/// Builds the choice list for one setting. Master-profile rows are kept when they
				/// agree with every other pinned value; their distinct values for the key are
				/// collected, and the current value is always kept. Example: with Verb=Run pinned,
				/// the rows {Run,Car,TX} and {Walk,Bus,CA} give Object choices [Car].
				/// </summary>
				List<string> ComputeSetting(IMarkDirty m, string key) {
						if (string.IsNullOrEmpty(key)) return null;
						NameValueCollection2 stts = pull_currentfocussettings.Get(m);
						FocusSettingSource fset = pull_foset.Get(m);
						// Profile rows and IgnoreCompany are read with a responsive handle, so an
						// unfinished fetch shows up as Indeterminate instead of blocking.
						Handle rh = MarkDirty.GetResponsiveHandle(m);
						var pull_states = pull_prof_states.Get(rh).ToList();
						bool compco = pullf_ignorecompany.Get(rh);

						// While profiles are loading, or when the company is ignored, the choices
						// come from static data: all states from GeoInfo, or the "choice" values
						// under the setting's element in the focus XML.
						if (rh.Indeterminate || compco) {
								if (key == StateF) {
										return Geo.GeoInfo.GetStates(MarkDirty.GetHandle(m));
								}
								if (fset == null) return null;
								var fe = fset.pullf_focussettings.Get(m);
								if (fe == null) return null;
								var xqs = fset.primarysettings.FirstOrDefault(setn => setn.Value == key);
								if (xqs == null) return null;
								return xqs.Parent.Elements("choice").Attributes("value").Select(a => a.Value).ToList();
						}

						if (!pull_states.Any()) return null;
						List<NameValueCollection2> hints = new List<NameValueCollection2>();
						NameValueCollection2 tstates = new NameValueCollection2(stts);

						string nem = tstates[key];
						// The key's own pinned value is removed before matching, so choosing Verb
						// lists every verb compatible with the other pins, not only the pinned
						// one.
						if (nem != null) tstates.Remove(key);

						// Appending the current settings keeps the pinned value in its own list
						// even when no profile row supports it.
						hints = pull_states.Where(p => Compatible(p, tstates)).Concat(new NameValueCollection2[] { stts }).ToList();
						var l = hints.Select(a => a[key]).Where(v => v != null).Distinct().ToList();
						// States sort alphabetically; other settings sort by master rank under
						// "key:value", e.g. "Verb:Run".
						if (key == StateF) l.Sort();
						else {
								if (fset != null &&
										fset.mastersorter.Any()) {
										var c = fset.mastersorter;
										l.Sort((astr, bstr) => CompareByMaster(c, key + ":" + astr, key + ":" + bstr));
								}
						}
						if (l.Any()) {
								// The leading empty entry is only added to a non-empty list, so an
								// empty list still signals no choices.
								if (pullf_addnullentries.Get(m)) l.Insert(0, string.Empty);
						}
						return l;
				}
				Dictionary<string, PullProperty<string>> istreams = new Dictionary<string, PullProperty<string>>();
				Dictionary<string, PullCollection<string>> isets = new Dictionary<string, PullCollection<string>>();

				/// <summary>
				/// Caches one item-stream property per setting name; both caches are guarded by the
				/// isets lock.
				/// </summary>
				public PullProperty<string> GetStream(string s) {
						using (new betterlock(isets)) {
								if (istreams.ContainsKey(s)) return istreams[s];
								var myset = GetSet(s);
								PullProperty<string> v = new PullProperty<string>();
								v.generate = (imd) => ToItemStream(myset.Get(imd).ToList());
								v.MainThreadNotify = () => RaiseStream(s);
								istreams[s] = v;
								return v;
						}
				}
				Action GetNotifier(string s) {
						if (s == null) return MarkDirty.DoNothing;
						Action n = () => _Raise(s);
						return n;
				}
				/// <summary>
				/// Lazily creates and caches the choice collection for a long-form setting name,
				/// generated by ComputeSetting.
				/// </summary>
				public PullCollection<string> GetSet(string s) {
						if (s == null) return null;
						PullCollection<string> v;
						using (new betterlock(isets)) {
								if (!isets.TryGetValue(s,out v)) {
										v = new PullCollection<string>();
										v.generate = (imd) => ComputeSetting(imd, s);
										// The change notification uses the plural short form, e.g.
										// "Subject Modifier" raises "SubjectMods".
										string xs = ShortForm(s) + "s";
										v.MainThreadNotify = GetNotifier(xs);
										isets[s] = v;
								}
						}
						return v;
				}
				PullCollection<TwoPartState> pull_twopartstate = new PullCollection<TwoPartState>();
				/// <summary>
				/// Wraps the sorted State choices as TwoPartState entries.
				/// </summary>
				IList<TwoPartState> compute_twopartstate(IMarkDirty m) {
						var sp = GetSet(StateF);
						var states = sp.Get(m).ToList();
						states.Sort();
						return states.Select(si => new TwoPartState(si)).ToList();
				}
				PullProperty<string> pull_statestream = new PullProperty<string>();
				string compute_statestream(IMarkDirty m) {
						var sp = pull_twopartstate.Get(m).ToList();
						return ToItemStream(sp);
				}
				void CheckStateStream() {
						_Raise("StateStream");
				}
				void CheckTwoPartState() {
						// A change to the state list raises both the stream and the list, since
						// StateStream is derived from it.
						_Raise("StateStream");
						_Raise("States");
				}
				void RaiseStream(string fullname) {
						string x = ShortForm(fullname);
						_Raise(x + "Stream");
				}
				string ToItemStream(IEnumerable<string> c) {
						var b = c.ToList();
						// Guarantees a leading empty item, e.g. ["A","B"] becomes "||A|B".
						if (!b.Contains(string.Empty)) b.Insert(0, string.Empty);
						return "|" + string.Join("|", b.ToArray());
				}
				string ToItemStream(IEnumerable<TwoPartState> c) {
						var b = c.ToList();
						if (!b.Contains(new TwoPartState(string.Empty))) b.Insert(0, new TwoPartState(string.Empty));
						// The "2|" prefix distinguishes this stream from the plain-string form
						// built above.
						return "2|" + string.Join("|", b.Select(i=>i.InStream).ToArray());
				}

				public const string StateF = "State";
				public const string VerbF = "Verb";
				public const string SubjectModFSh = "SubjectMod";
				public const string SubjectModFLong = "Subject Modifier";
				public const string ObjectF = "Object";
				public const string AdverbF = "Adverb";
				public const string ObjectModFLong = "Object Modifier";
				public const string ObjectModFSh = "ObjectMod";
				public const string FS6F = "FS6";

				public string Verb {
						get {
								return GetAValue(null, VerbF);
						}
						set {
								SetAValue(VerbF, value);
						}
				}
				public IList<string> Verbs {
						get {
								return GetSet(VerbF).collection;
						}
				}
				public string VerbStream {
						get {
								return GetStream(VerbF).Get(null);
						}
				}
				public static string Singular(string s) {
						if (s == null) return s;
						// TrimEnd removes every trailing 's', not just one.
						return s.TrimEnd(new char[] { 's' });
				}
				public static string LongForm(string s) {
						switch (s) {
								case SubjectModFSh: return SubjectModFLong;
								case ObjectModFSh: return ObjectModFLong;
								default: return s;
						}
				}
				/// <summary>
				/// null and empty map to "?", which compute_currentfocussettings skips as a value.
				/// </summary>
				public static string ShortForm(string s) {
						switch (s) {
								case SubjectModFLong: return SubjectModFSh;
								case ObjectModFLong: return ObjectModFSh;
								case "":
								case null: return "?";
								default: return s;
						}
				}
				public string SubjectMod {
						get {
								return GetAValue(null, SubjectModFLong);
						}
						set {
								SetAValue(SubjectModFLong, value);
						}
				}
				public IList<string> SubjectMods {
						get {
								var a= GetSet(SubjectModFLong).collection;
								return a;
						}
				}
				public string SubjectModStream {
						get {
								return GetStream(SubjectModFLong).Get(null);
						}
				}
				public IList<string> Objects {
						get {
								return GetSet(ObjectF).collection;
						}
				}
				public string ObjectStream {
						get {
								return GetStream(ObjectF).Get(null);
						}
				}
				public string Object {
						get {
								return GetAValue(null, ObjectF);
						}
						set {
								SetAValue(ObjectF, value);
						}
				}
				public IList<string> Adverbs {
						get {
								return GetSet(AdverbF).collection;
						}
				}
				public string AdverbStream {
						get {
								return GetStream(AdverbF).Get(null);
						}
				}
				public string Adverb {
						get {
								return GetAValue(null, AdverbF);
						}
						set {
								SetAValue(AdverbF, value);
						}
				}
				public IList<string> ObjectMods {
						get {
								return GetSet(ObjectModFLong).collection;
						}
				}
				public string ObjectModStream {
						get {
								return GetStream(ObjectModFLong).Get(null);
						}
				}
				public string ObjectMod {
						get {
								return GetAValue(null, ObjectModFLong);
						}
						set {
								SetAValue(ObjectModFLong, value);
						}
				}
				public IList<string> FS6s {
						get {
								return GetSet(FS6F).collection;
						}
				}
				public string FS6Stream {
						get {
								return GetStream(FS6F).Get(null);
						}
				}
				public string FS6 {
						get {
								return GetAValue(null, FS6F);
						}
						set {
								SetAValue(FS6F, value);
						}
				}
				public IList<TwoPartState> States {
						get {
								return pull_twopartstate.collection;
						}
				}
				public string StateStream {
						get {
								return pull_statestream.Get(null);
						}
				}
				public string State {
						get {
								return GetAValue(null, StateF);
						}
						set {
								if (string.Equals(State, value)) return;
								// The ZIP is kept only when the new state equals the state derived
								// from it (pullf_scca[0]); it is cleared before the state is
								// stored.
								if (string.IsNullOrEmpty(value)) ZIP = null;
								else if (!string.Equals(pullf_scca.Get(null)[0], value)) ZIP = null;
								SetAValue(StateF, value);
						}
				}
				PullProperty<bool> pull_stateselectable = new PullProperty<bool>();
				/// <summary>
				/// State is locked while a ZIP is set; with AutoSelectSingle on it is selectable
				/// only when more than one state is offered.
				/// </summary>
				bool compute_stateselectable(IMarkDirty m) {
						string q = pullf_zip.Get(m);
						if (!string.IsNullOrEmpty(q)) return false;
						if (!pullf_autoselectsingle.Get(m)) return true;
						return pull_twopartstate.Get(m).Skip(1).Any();
				}
				void CheckStateSelectable() {
						_Raise("StateSelectable");
				}
				public bool StateSelectable {
						get {
								return pull_stateselectable.Get(null);
						}
				}
				PullField<string> pullf_zip = new PullField<string>();
				void CheckZIP() {
						_Raise("ZIP");
				}
				public string ZIP {
						get {
								var z = pull_zips.Get(null);
								return pullf_zip.Get(null);
						}
						set {
								// Clearing the ZIP also clears the derived state, county and city.
								if (string.IsNullOrEmpty(value)) {
										pullf_scca.Set(new string[4]);
										pullf_zip.Set(value);
										return;
								}
								value = value.Trim();
								int val = 0;
								string prob = null;
								// The trimmed entry must be five characters and parse as an int;
								// ZIPs are compared as ints, so "01234" is looked up as 1234.
								if (!int.TryParse(value, out val) || value.Length != 5) prob = "The zip code was not in the correct format";
								else {
										var zs = pull_zips.Get(null);
										// A ZIP not found in the states' ZIP set produces a
										// message listing the offered state names, four per line
										// separated by tabs. The field itself is not changed, and
										// ZIP is re-raised.
										if (zs == null || !zs.Any()) prob = "The zip code could not be verified.";
										else if (zs.Contains(val)) prob = null;
										else {
												mysync.RunAsync(() => {
														string message = "The entry " + val + " is not a valid zip code from any of the following states:\r\n";
														var qstates = pull_twopartstate.Get(null).Select(c => c.Full).ToList();
														int ix = 0;
														foreach (var i in qstates) {
																if (ix == 0) message += i;
																else message += "\t" + i;
																ix++;
																if (4 == ix) {
																		message += "\r\n";
																		ix = 0;
																}
														}
														NotifyProblem(message);
												});
												mysync.SchedAfter(CheckZIP);
												return;
										}
								}
								if (prob != null) {
										NotifyProblem(prob);
										// On a rejected entry the field keeps its old value and
										// ZIP is re-raised so bindings show that value again.
										mysync.SchedBackground(() => CheckZIP());
								}
								else pullf_zip.Set(value);
						}
				}
				QuickMarkDirty dzl;
				/// <summary>
				/// Derives the state from the stored ZIP each time it changes; a value outside
				/// 1–99998 or not five characters long clears the result.
				/// </summary>
				void AutoZipLookups() {
						dzl = dzl ?? new QuickMarkDirty(AutoZipLookups);
						string zip = pullf_zip.Get(dzl);
						if (string.IsNullOrEmpty(zip)) return;
						int z = 0;
						if (int.TryParse(zip, out z) && z > 0 && z < 99999 && zip.Trim().Length == 5) {
								// The callback is passed along with the ZIP; the state goes into
								// slot 0 of the four-slot result.
								string s= ZipStateTable.GetStateFor(z, AutoZipLookups);
								OnZipResult(new string[] { s,null,null,null } );
						}
						else OnZipResult(new string[4]);
				}
				/// <summary>
				/// Four slots filled from a ZIP lookup: AutoSelections reads slot 0 as the state, 1
				/// as the county and 2 as the city.
				/// </summary>
				PullField<string[]> pullf_scca = new PullField<string[]>(new string[4]) { MainThreadNotify = MarkDirty.DoSynchronous };
				/// <summary>
				/// Normalises any result to at least four entries: null gives an empty array, and
				/// shorter arrays are copied into the first slots.
				/// </summary>
				void OnZipResult(string[] scca) {
						if (scca == null) pullf_scca.Set(new string[4]);
						else if (scca.Length >= 4) pullf_scca.Set(scca);
						else {
								string[] x = new string[4];
								scca.CopyTo(x, 0); 
								pullf_scca.Set(x);
						}
				}
				public HashSet<int> Zips {
						get {
								return pull_zips.Get(null);
						}
				}
				void CheckZips() {
						_Raise("Zips");
				}
				PullDefaultProperty<HashSet<int>> pull_zips = new PullDefaultProperty<HashSet<int>>();
				HashSet<int> compute_zips(IMarkDirty m) {
						// The set of valid ZIPs is the union for every offered state abbreviation.
						return ZipStateTable.ZipsIn(pull_twopartstate.Get(m).Select(s => s.Abbrev));
				}
				PullField<string> pullf_city = new PullField<string>();
				void CheckCity() {
						_Raise("City");
				}
				public string City {
						get {
								return pullf_city.Get(null);
						}
						set {
								if (string.Equals(City, value)) return;
								pullf_city.Set(value);
						}
				}
				PullField<string> pullf_county = new PullField<string>();
				void CheckCounty() {
						_Raise("County");
				}
				public string County {
						get {
								return pullf_county.Get(null);
						}
						set {
								if (string.Equals(County, value)) return;
								pullf_county.Set(value);
						}
				}

				/// <summary>
				/// Two collections agree when every key present in both has equal values; keys
				/// present in only one are ignored, and a null side is never compatible.
				/// </summary>
				public static bool Compatible(System.Collections.Specialized.NameValueCollection a, System.Collections.Specialized.NameValueCollection b) {
						if (a == null || b == null) return false;
						foreach (string akey in a.AllKeys.Intersect(b.AllKeys)) {
								if (!string.Equals(a[akey], b[akey])) return false;
						}
						return true;

				}
				public PullDefaultProperty<NameValueCollection2> pull_currentfocussettings = new PullDefaultProperty<NameValueCollection2>();
				/// <summary>
				/// Collects the pinned value of each allowed setting, skipping empty and "?"
				/// entries; it reports an indeterminate empty collection until the focus XML has
				/// loaded.
				/// </summary>
				NameValueCollection2 compute_currentfocussettings(IMarkDirty m) {
						NameValueCollection2 sv = new NameValueCollection2();
						var fs = pull_foset.Get(m);
						if (fs == null) return sv;
						var x = fs.pullf_focussettings.Get(m);
						if (x == null) return m.Indet(sv);
						var stst = fs.allowedsettings;
						foreach (string key in stst.Keys) {							
								var nv = GetAValue(m, key);
								if (string.IsNullOrEmpty(nv)) continue;
								if (nv == "?") continue;
								sv[key] = nv;
						}
						return sv;
				}
				void CheckCurrentFocusSettings() {
						_Raise("CurrentFocusSettings");
				}
				public NameValueCollection2 CurrentFocusSettings {
						get {
								return pull_currentfocussettings.Get(null);
						}
				}
				QuickMarkDirty das = null;
				void RaiseAutoSelections() {
						if (TrackedJob.IsPending(AutoSelections)) return;
						mysync.RunDelayed(AutoSelections, 300);
				}
				/// <summary>
				/// Applies ZIP-derived state, county and city, then with AutoSelectSingle on pins
				/// any unpinned setting whose choice list holds exactly one non-empty value; it
				/// reschedules itself after 300 ms when its inputs change.
				/// </summary>
				void AutoSelections() {
						das = das ?? new QuickMarkDirty(RaiseAutoSelections);
						string[] lo = pullf_scca.Get(das);
						if (!string.IsNullOrEmpty(lo[0])) {
								SetAValue(StateF, lo[0]);
								County = lo[1];
								City = lo[2];
						}
						if (pullf_autoselectsingle.Get(das)) {
								var fs = pull_foset.Get(das);
								if (fs != null) {
										var x = fs.pullf_focussettings.Get(das);
										if (x != null) {
												var stst = fs.allowedsettings;
												foreach (string key in stst.Keys) {
														var nv = GetAValue(das, key);
														if (!string.IsNullOrEmpty(nv)) continue;
														if (nv == "?") continue;
														var l = GetSet(key).Get(das);
														var nvl = l.Where(w => !string.IsNullOrEmpty(w)).ToList();
														if (nvl.Count == 1) {
																SetAValue(key, nvl.First());
														}
												}
										}
								}
						}
				}
				PullListProperty<NameValueCollection2> pull_prof_states = new PullListProperty<NameValueCollection2>();
				/// <summary>
				/// Turns the master profile XML into one row per profile and state, with
				/// dot-separated parts mapped to the standard order by position. Example: order
				/// [Verb, Object], text "Run.Car", states "TX,CA" gives
				/// {Verb:Run,Object:Car,State:TX} and the same with CA.
				/// </summary>
				IEnumerable<NameValueCollection2> compute_prof_states(IMarkDirty m) {
						List<string> shold = null;
						XElement ciolist = null;
						var zh = pull_foset.Get(m);
						if (zh != null) {
								if (zh.pullf_focussettings.Get(m) != null)
										shold = zh.pullf_stdorder.Get(m);
						}
						var iss = pull_profstate.Get(m);
						if (iss != null) ciolist = iss.pullf_xml.Get(m);
						// No standard order gives null; order present but XML still pending gives
						// an indeterminate null.
						if (shold == null || !shold.Any()) return null;
						if (ciolist == null) {
								return m.Indet<IEnumerable<NameValueCollection2>>(null);
						}
						var q = new List<NameValueCollection2>();
						var prs = ciolist.Elements("pr").ToList();
						foreach (var pr in prs) {
								string[] st = pr.Attribute("states").Value.Split(new char[] { ',' });
								string[] dt = pr.Value.Split(new char[] { '.' });
								var nv = new NameValueCollection2();
								// Extra parts beyond the standard order, or extra order names
								// beyond the parts, are ignored.
								for (int i = 0, n = Math.Min(dt.Length, shold.Count); i < n; i++) {
										nv.Add(shold[i], dt[i]);
								}
								foreach (string x in st) {
										var nnv = new NameValueCollection2(nv);
										nnv.Add(StateF, x);
										q.Add(nnv);
								}
						}
						return q;
				}
				/// <summary>
				/// Orders by master rank; entries missing from the table rank -1 and so sort first,
				/// and equal ranks fall back to String.Compare.
				/// </summary>
				int CompareByMaster(Dictionary<string, int> mastersorter, string a, string b) {
						int am = -1;
						int bm = -1;
						if (!mastersorter.TryGetValue(a, out am)) am = -1;
						if (!mastersorter.TryGetValue(b, out bm)) bm = -1;
						if (am == bm) return String.Compare(a, b);
						else return am - bm;
				}

		}
}
