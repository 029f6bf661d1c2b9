/*
 * Keeps a per-target cache of form definitions as XML elements, each carrying its Form object as
 * an annotation, and fetches missing ones from a web service in batches. RequestForm looks a
 * number up and, when it is absent, creates a Form, marks it Loading and queues the number.
 * BatchRequests gathers numbers into a pending set, and a job delayed by NagleMilli sends them
 * together; Force then writes each reply into the cache and marks the form Loaded. The default
 * form list is fetched once and cached in a string that uses "?" as an in-flight marker. Extension
 * methods work out a user's rights letters on a form and whether they may sign it, and
 * FormSearchSource turns a typed number into a one-form search result.
 */
namespace FormClass {
    using System;
    using System.Linq;
    using System.Xml.Linq;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;

    using CT;
    using BriveRex;
    using CommonExtensions;

    /// <summary>
    /// Extension methods that read the session repository of a form's context, falling back to the
    /// in-process repository when there is none.
    /// </summary>
    public static class FormInContextHelper {
        /// <summary>
        /// Returns the login name stored as "LoginName" in the context's session, or in the
        /// in-process repository when the context or its session is null; a null form-in-context
        /// gives null.
        /// </summary>
        public static string WhosUsing(this IFormInContext ifm, IMarkDirty m) {
            if (ifm == null) return null;
            CTDataProviderBase ccontext = ifm.Context;
            string who = null;
            Repository r = null;
            if (ccontext != null) r = ccontext.Session;
            if (r == null) r = Repository.InProcess;
            who = r.Pull<string>(m, "LoginName");
            return who;
        }

        /// <summary>
        /// Builds the rights string as a set of letters: those from the user's chosen roles plus
        /// those computed by each guest entry, then trimmed for worksheets. A missing context or
        /// form gives an empty string. Letter order follows HashSet enumeration, so callers test
        /// letters with Contains rather than comparing whole strings.
        /// </summary>
        public static string ComputeRights(this IFormInContext ifm, IMarkDirty m) {
            CTDataProviderBase cx = ifm.Context;
            if (cx == null) return String.Empty;
            Form f = ifm.Form;
            if (f == null) return String.Empty;

            Repository r = cx.Session ?? Repository.InProcess;
            List<RoleCh> roles = null;
            // Chosen roles come from a RolesPresentation stored under the RoleCh type name; when
            // it is absent, roles stays null and only guest rights can contribute.
            RolesPresentation rp = r.Get<RolesPresentation>(MarkDirty.GetHandle(m), typeof(RoleCh).Name);
            if (rp != null) roles = rp.GetChosen(m);
            // Rights from "this user's" roles...
            HashSet<char> rr = new HashSet<char>();
            if (roles != null && roles.Any()) {
                foreach (RoleCh role in roles) {
                    // A null rights string for a role adds nothing.
                    string rightsForThisUser = f.RightsTo(m, role);
                    if (rightsForThisUser != null)
                        rr.UnionWith(rightsForThisUser);
                }
            }
            // Rights from the roles of others...
            List<Form.GuestInfo> guests = f.pull_guests.Get(m).ToList();
            // Same lookup as WhosUsing, done on the repository already chosen above.
            string who = r.Pull<string>(m, "LoginName");
            // Now, if this is the Anonymous user, but has an outstanding secret contact...
            bool referred = false;
            if (who == "anonymous") {
                // For the anonymous user, a step number above zero counts as a referral.
                if (ifm.Form.pull_stepnumber.Get(m) > 0) referred = true;
            }
            // An anonymous user gets the guests' rights only when referred; other users always
            // get them.
            if (who != "anonymous" || referred) {
                // Otherwise anonymous users don't get any rights from the access of others...
                List<string> otherRights = guests.
                    Select(g => g.ComputeRights(MarkDirty.GetHandle(m), who, cx) ?? String.Empty).
                    ToList();
                // Each guest result is merged letter by letter; null results were turned into
                // empty strings above.
                foreach (string roleset in otherRights) rr.UnionWith(roleset);
            }
            // For example, rights "RWSA" on a worksheet become "RW".
            if (f.IsWorksheet) {
                // can't have S or A as worksheet rights
                rr.IntersectWith("RW");
            }
            // Any nonempty set gains 'R', so a lone "W" comes back holding both W and R; an empty
            // set stays empty and gives "".
            if (rr.Any()) rr.Add('R');
            return new String(rr.ToArray());
        }

        /// <summary>
        /// Grants signing when the computed rights hold 'S'. Otherwise, for a non-worksheet form
        /// shown as an attachment with an XML snapshot, it checks every "sign" element in the
        /// snapshot and grants signing when Signing.AllowESignBy names the current login. Any
        /// missing piece along the way gives false.
        /// </summary>
        public static bool SignPermission(this IFormInContext ifm, IMarkDirty m) {
            string rr = ifm.ComputeRights(m) ?? String.Empty;
            if (rr.Contains('S')) return true;
            Form f = ifm.Form;
            if (f == null) return false;
            // Worksheets can't sign at all: ComputeRights strips 'S' from them, and this line
            // closes the snapshot path.
            if (f.IsWorksheet) return false;
            IFormInContext afm = ifm.Pull(m, "AsAttachment") as IFormInContext;
            if (afm == null) return false;
            var snapshot = afm.Pull(m, "Snapshot") as XElement;
            if (snapshot == null) return false;
            string who = ifm.WhosUsing(m);
            // An empty login name can't match any signer.
            if (String.IsNullOrEmpty(who)) return false;
            // if the signing restriction matches, we have the rights
            var ss = snapshot.Descendants(XName.Get("sign")).ToList();
            return ss.Any(i => Signing.AllowESignBy(m, i, ifm.Context) == who);
        }
    }

    /// <summary>
    /// Holds every loaded form of one target, keyed by form number, and batches web lookups for the
    /// forms not yet present. The forms dictionary is locked on itself; the requested and outgoing
    /// sets and nagleOff share the lock on requested.
    /// </summary>
    public class FormsDictionaryT : PropertyNotifier, IRestartableResource {

        // This is the source of all the forms, and we asssume it to be a Target-scope Repository,
        // with a property "Target" that names the particular target.  And, hence, a specific URL
        // to look things up.

        internal Repository TargetScope;

        /// <summary>
        /// Returns the target name and caches it in targetused the first time a nonempty one is
        /// read, so later calls, including those with a null handle, skip the repository. Before
        /// that, an empty name comes back marked indeterminate through Indet.
        /// </summary>
        public string compute_target(IMarkDirty m) {
            if (!String.IsNullOrEmpty(targetused)) return targetused;
            if (TargetScope == null) return null;
            var name = TargetScope.Get<string>(MarkDirty.GetHandle(m), "Target");
            if (String.IsNullOrEmpty(name)) return m.Indet(name);
            targetused = name;
            return name;
        }

        /// <summary>
        /// Nothing in this class clears it, so the dictionary stays bound to the first target it
        /// read.
        /// </summary>
        private string targetused = null;

        /// <summary>
        /// Maps a form number to its XML. The Form object rides on the element as an annotation,
        /// and elements are updated in place so the annotation survives reloads.
        /// </summary>
        public Dictionary<int, XElement> forms = new Dictionary<int, XElement>();
        internal PullProperty<Dictionary<string, int>> pull_definedsteps = new PullProperty<Dictionary<string, int>>();
        PullField<string> pullf_source = new PullField<string>();
        internal PullProperty<XElement> pull_alphadefs = new PullProperty<XElement>();
        /// <summary>
        /// Numbers waiting for the next batch. outgoing holds numbers already sent but not yet
        /// answered, so BatchRequests won't send them twice.
        /// </summary>
        private readonly HashSet<int> requested = new HashSet<int>();
        private readonly HashSet<int> outgoing = new HashSet<int>();
        /// <summary>
        /// Delay in milliseconds that lets several requests collect into one web call.
        /// </summary>
        private const int NagleMilli = 250;
        private bool nagleOff = false;

        internal PullProperty<string> pull_defaults = new PullProperty<string>();
        /// <summary>
        /// Cached default list: null means not fetched, "?" means a fetch is running, and any other
        /// value is the space-separated form numbers.
        /// </summary>
        private string mydefaults = null;

        /// <summary>
        /// Registers itself in the target scope under "FormsDict" and wires the pull generators; a
        /// null scope throws.
        /// </summary>
        public FormsDictionaryT(Repository targetscope) {
            if (targetscope == null) throw new Exception("FormsDictionaryT must bind to a target-level scope");
            this.TargetScope = targetscope;
            this.TargetScope.SetValue("FormsDict", this);
            this.Pulls();
        }

        private void Pulls() {
            // Changing Source runs CheckSource on the main thread, which raises the Source
            // property change.
            pullf_source.MainThreadNotify = CheckSource;
            this.pull_alphadefs.generate = compute_alphadefs;
            this.pull_defaults.generate = compute_defaults;
            this.pull_definedsteps.generate = compute_definedsteps;
        }

        /// <summary>
        /// Returns the step table held by the target's FocusSettingSource; the result is
        /// indeterminate until its focus settings have been pulled.
        /// </summary>
        private Dictionary<string, int> compute_definedsteps(IMarkDirty m) {
            if (TargetScope == null) return null;
            FocusSettingSource fsrc = FocusSettingSource.FromRepository(TargetScope);
            if (fsrc == null || fsrc.pullf_focussettings.Get(m) == null) return m.Indet<Dictionary<string, int>>(null);
            return fsrc.definedsteps;
        }

        void CheckSource() {
            _Raise("Source");
        }

        public string Source {
            get { return pullf_source.Get(null); }
            set {
                pullf_source.Set(value);
            }
        }

        /// <summary>
        /// In alpha test mode, reads a forms.xml file for the target from a fixed test folder and
        /// records its path in Source. Outside alpha mode, or when the file is missing, it returns
        /// an empty "None" element. A read or parse failure notifies the user and gives an "Error"
        /// element holding the message.
        /// </summary>
        private XElement compute_alphadefs(IMarkDirty m) {
            string target = compute_target(m);
            if (String.IsNullOrEmpty(target)) return m.Indet<XElement>(null);
            if (!TestSupport.InAlpha) return new XElement("None");
            string tested = @"C:/TEST/" + target + "/forms.xml";
            if (!File.Exists(tested)) {
                this.Source = null;
                return new XElement("None");
            }
            this.Source = tested;
            try {
                using (FileStream fs = new FileStream(tested, FileMode.Open, FileAccess.Read)) {
                    using (StreamReader sr = new StreamReader(fs)) {
                        return XElement.Load(sr); ;
                    }
                }
            }
            catch (Exception x) {
                ErrorManagement.DoMessageNotification("Problem processing " + tested + ": " + x.Message);
                return new XElement("Error", x.Message);
            }
        }

        /// <summary>
        /// Returns a loaded Form at once; a known but unloaded one comes back marked indeterminate
        /// so the caller waits. For an unknown number it builds a Form, calls EstablishContent and
        /// looks again. Number 0 or no target gives null.
        /// </summary>
        public Form RequestForm(IHandle h, int n) {
            if (n == 0) return null;
            string target = compute_target(h);
            if (String.IsNullOrEmpty(target)) return null;

            Form asexists = TryLookup(target, n);
            if (asexists != null) {
                if (asexists.compute_mystate(h) == Form.LoadState.Loaded) return asexists;
                return (Form)((IMarkDirty)h).Indet(asexists);
            }

            Form created = new Form(n, this);
            created.EstablishContent();

            // The second lookup picks up whatever Form is stored for n after EstablishContent;
            // only when that is the new Form is it set Loading and its number queued.
            Form asfilled = TryLookup(target, n);
            if (asfilled != created) {
                if (asfilled.compute_mystate(h) == Form.LoadState.Loaded) return asfilled;
                return (Form)((IMarkDirty)h).Indet(asfilled);
            }

            created.SetState(Form.LoadState.Loading);
            BatchRequests(new int[1] {n}, target);
            return (Form)((IMarkDirty)h).Indet(created);
        }

        /// <summary>
        /// Gives the Form annotated on the cached element. Returns null when the target differs
        /// from this dictionary's target, the number is absent or the stored element is null.
        /// </summary>
        public Form TryLookup(string target, int id) {
            if (target == null || !target.Equals(compute_target(null))) return null;
            XElement fe;
            lock (forms) {
                if (!forms.TryGetValue(id, out fe)) return null;
                if (fe == null) return null;
            }
            return fe.Annotation<Form>();
        }

        /// <summary>
        /// Stores a "Form" element with a positive number and returns its Form set to Loaded. When
        /// an element for that number already exists, its attributes and children are replaced in
        /// place, so references to that element and its annotation stay valid; otherwise the new
        /// element is stored. A Form is created and annotated when none is attached, and the number
        /// is removed from the outgoing set.
        /// </summary>
        internal Form Force(string target, XElement f) {
            if (target == null || !target.Equals(compute_target(null))) return null;
            if (f == null || f.Name != XName.Get("Form")) return null;
            int n = Form.GetNumberInXmlContent(f);
            if (n <= 0) return null;

            Form asexists;
            lock (forms) {
                XElement inside = null;
                    
                if (forms.TryGetValue(n, out inside) && inside != null) {
                    asexists = inside.Annotation<Form>();
                    inside.ReplaceAll(f.Attributes(), f.Elements());
                    // Puts back the Form read before the replace if the element no longer carries
                    // one.
                    if (inside.Annotation<Form>() == null && asexists != null) inside.AddSingleAnnotation(asexists);
                    f = inside;
                }
                else {
                    forms[n] = f;
                }
                asexists = f.Annotation<Form>();
                if (asexists == null) {
                    asexists = new Form(n, this);
                    f.AddSingleAnnotation(asexists);
                }
            }
            this.DoneProcessingForm(n);
            asexists.SetState(Form.LoadState.Loaded);
            return asexists;
        }

        /// <summary>
        /// Unlike Force, this leaves an existing form's content untouched and returns it; only a
        /// new number is stored.
        /// </summary>
        public Form FindOrAdd(string target, XElement f) {
            if (target == null || !target.Equals(compute_target(null))) return null;
            if (f == null || f.Name != XName.Get("Form")) return null;
            int n = Form.GetNumberInXmlContent(f);
            if (n <= 0) return null;

            Form existing = TryLookup(target, n);
            if (existing != null) return existing;

            return Force(target, f);
        }

        /// <summary>
        /// Asks the web service for the space-separated numbers in formslist, feeds the reply to
        /// ProcessMissing and then runs a, if given. Errors in handling the reply or in the call
        /// itself are shown as notifications. The call is retried once, and critical failures go to
        /// the abort/retry/ignore handler.
        /// </summary>
        private void LookupMissing(Action a, String targ, string formslist) {
            var fws = new FocusSupportClient.ClientWS(Values.PublicWebCall("f").TrimEnd('f'));
            var rcv = new MeldeTro.AsyncScope<XElement>(
                (XElement x) => {
                    try {
                        ProcessMissing(x, targ);
                        if (a != null) a();
                    }
                    catch (Exception x2) {
                        ErrorManagement.DoMessageNotification("Unable to process forms list: " + x2.Message);
                    }
                }) {
                    RetryCount = 1,
                    Critical = new CT.Net.WebManager.ARIProvider(ErrorManagement.AbortRetryIgnore),
                    OnException = (Exception ex) =>
                    {
                        ErrorManagement.DoMessageNotification("Unable to retrieve forms list: " + ex.Message);
                    }
                };
            fws.BeginGetFormSetForTarget(rcv, targ, false, formslist);
        }

        /// <summary>
        /// The reply may be a single Form, a single notfound element, or a wrapper holding any mix
        /// of both.
        /// </summary>
        private void ProcessMissing(XElement xall, string targ) {
            if (xall.Name.LocalName == "Form") {
                ProcessForms(new XElement[] { xall }, targ);
            }
            else if (xall.Name.LocalName == "notfound") {
                ProcessBad(new XElement[] { xall }, targ);
            }
            else {
                ProcessForms(xall.Elements("Form"), targ);
                ProcessBad(xall.Elements("notfound"), targ);
            }
        }

        private void ProcessForms(IEnumerable<XElement> tolist, String targ) {
            foreach (XElement xl in tolist) Force(targ, xl);
        }

        /// <summary>
        /// Each notfound entry is copied, renamed to Form and flagged deprecated="True" before
        /// Force. As long as its number can be read, a number the service doesn't know still ends
        /// up Loaded and leaves the outgoing set instead of being asked for again.
        /// </summary>
        private void ProcessBad(IEnumerable<XElement> tolist, String targ) {
            foreach (XElement xbad in tolist) {
                XElement xf = new XElement(xbad);
                xf.Name = XName.Get("Form");
                xf.SetAttributeValue("deprecated", "True");
                Force(targ, xf);
            }
        }
        
        /// <summary>
        /// Takes the requested lock because that lock also guards outgoing.
        /// </summary>
        internal void DoneProcessingForm(int n) {
            lock (requested) {
                outgoing.Remove(n);
            }
        }
        /// <summary>
        /// Queues positive, distinct numbers for the next batch and schedules PushNagle after
        /// NagleMilli unless a run is already pending. Numbers already outgoing or already queued
        /// add nothing, and with nothing new no timer is started. A target other than the current
        /// one throws.
        /// </summary>
        public void BatchRequests(int[] numbers, string targ) {
            if (numbers == null) return;
            var nums = numbers.Where(n => n > 0).Distinct().ToList();
            if (!nums.Any()) return;

            string curtarg = compute_target(null);
            if (curtarg != targ) throw new Exception("Target for forms lookup must be " + curtarg);
            lock (requested) {
                bool added = false;
                var newrequests = nums.Where(ri => !outgoing.Contains(ri));
                foreach (int req in newrequests) if (requested.Add(req)) added = true;
                if (!added) return;
                // While batching is stopped, numbers stay in requested until StartNagle schedules
                // them.
                if (nagleOff) return;
            }
            if (TrackedJob.IsPending(PushNagle)) return;
            TrackedJob.RunDelayed(PushNagle, NagleMilli);
        }
        internal void StopNagle() {
            // A timer already pending is left to run: killing it here and starting a new one in
            // StartNagle put the batch off by NagleMilli on every transaction, so a list recomputed
            // more often than that never sent its requests.
            lock (requested) {
                nagleOff = true;
            }
        }
        /// <summary>
        /// Resumes batching after StopNagle and, if numbers piled up meanwhile, schedules a send; a
        /// call while batching is already on does nothing.
        /// </summary>
        internal void StartNagle() {
            lock (requested) {
                if (nagleOff) nagleOff = false; else return;
                if (requested.Any() && !TrackedJob.IsPending(PushNagle)) TrackedJob.RunDelayed(PushNagle, NagleMilli);
            }
        }
        /// <summary>
        /// Moves every queued number into outgoing and sends them all in one lookup; for example,
        /// queued 12 and 7 give the list "12 7", in set order. Because requested is cleared inside
        /// the lock, numbers queued after this point wait for a later batch.
        /// </summary>
        private void PushNagle() {
            int[] targs = null;
            
            lock (requested) {
                if (!requested.Any()) return;
                targs = requested.ToArray();
                requested.Clear();
                foreach (int r in targs) outgoing.Add(r);
            }
            String listout = String.Join(" ", targs.Select(sf => sf.ToString()).ToArray());
            LookupMissing(null, compute_target(null), listout);
        }

        /// <summary>
        /// Hands out the cached default list and starts the fetch on first use.
        /// </summary>
        private string compute_defaults(IMarkDirty m) {
            string targ = compute_target(m);
            if (String.IsNullOrEmpty(targ)) return m.Indet<string>(null);
            // "?" marks a fetch in progress; the compare-exchange makes sure only the first caller
            // sends the web request, and the others see indeterminate until StoreDefaults sets the
            // result or a failure clears the marker.
            string oldvalue = Interlocked.CompareExchange(ref mydefaults, "?", null);
            if (oldvalue != null) {
                if (oldvalue == "?") return m.Indet<string>(null);
                return oldvalue;
            }
            // Unlike LookupMissing, the service is called with true and an empty string in place
            // of a number list.
            var fws = new FocusSupportClient.ClientWS(Values.PublicWebCall("f").TrimEnd('f'));
            var rcv = new MeldeTro.AsyncScope<XElement>(
                (XElement x) => {
                    try {
                        // Forms in the reply are cached before the list is stored, so a caller
                        // reading the defaults finds each listed form already Loaded.
                        ProcessMissing(x, targ);
                        StoreDefaults(x);
                    }
                    catch (Exception x2) {
                        // Resets only the "?" marker, so a failure doesn't wipe a result stored
                        // meanwhile.
                        Interlocked.CompareExchange(ref mydefaults, null, "?");
                        ErrorManagement.DoMessageNotification("Unable to process results for lookup of default forms in target " + targ + ": " + x2.Message);
                    }
                }) {
                    RetryCount = 1,
                    OnException = (Exception ex) =>
                    {
                        Interlocked.CompareExchange(ref mydefaults, null, "?");
                        ErrorManagement.DoMessageNotification("Unable to retrieve default forms list for target " + targ + ": " + ex.Message);
                    }
                };
            fws.BeginGetFormSetForTarget(rcv, targ, true, String.Empty);
            return m.Indet<string>(null);
        }

        /// <summary>
        /// Joins the Number attributes of every Form in the reply, the root included; for example,
        /// forms 3 and 10 give "3 10". A reply with no forms gives an empty string, which is cached
        /// like any other result rather than fetched again. Marking pull_defaults dirty makes
        /// readers recompute from the stored value.
        /// </summary>
        private void StoreDefaults(XElement x) {
            string result = null;
            if (x != null)
                result = String.Join(" ", x.DescendantsAndSelf("Form").Attributes("Number").Select(n => n.Value).ToArray());
            if (String.IsNullOrEmpty(result)) result = String.Empty;
            Interlocked.Exchange(ref mydefaults, result);
            pull_defaults.SetDirty();
        }

        /// <summary>
        /// Marks every loaded Form UnLoaded and drops the cached defaults, keeping the elements so
        /// the Forms stay findable. The dictionary values are copied under the lock and changed
        /// outside it.
        /// </summary>
        public bool Restart() {
            List<XElement> ff = null;
            lock (forms) {
                ff = forms.Values.ToList();
            }
            foreach (XElement f in ff) {
                Form u = f.AnnotationValue<Form>();
                if (u == null) continue;
                if (u.mystate != Form.LoadState.Loaded) continue;
                u.SetState(Form.LoadState.UnLoaded);
            }
            mydefaults = null;
            pull_defaults.SetDirty();
            return true;
        }
        /// <summary>
        /// Returns the XML of the cached form whose number the text gives, or null for anything
        /// else.
        /// </summary>
        public string InspectItem(string subcomponent) {
            if (String.IsNullOrEmpty(subcomponent)) return null;
            int v = 0;
            if (!int.TryParse(subcomponent, out v)) return null;
            if (v <= 0) return null;
            XElement found = null;
            lock (forms) {
                if (!forms.TryGetValue(v, out found) || found == null) return null;
            }

            return found.ToString();
        }
        public string Inspect() {
            return "Please pick a subcomponent to inspect";
        }
        /// <summary>
        /// "defaults" clears the cached default list unless a fetch is running. A positive form
        /// number marks that Form UnLoaded if it was loaded and returns true.
        /// </summary>
        public bool Refresh(string subcomponent) {
            if (String.IsNullOrEmpty(subcomponent)) return false;
            int v;
            if (subcomponent == "defaults") {
                string oldvalue = mydefaults;
                if (oldvalue == "?") return false;
                // Clears the value only if no other thread changed it since it was read.
                if (Interlocked.CompareExchange(ref mydefaults, null, oldvalue) == oldvalue)
                    pull_defaults.SetDirty();
            }
            if (!int.TryParse(subcomponent, out v)) return false;
            if (v <= 0) return false;
            XElement found = null;
            lock (forms) {
                if (!forms.TryGetValue(v, out found) || found == null) return false;
            }

            Form f = found.AnnotationValue<Form>();
            if (f == null) return false;
            if (f.mystate == Form.LoadState.Loaded) {
                f.SetState(Form.LoadState.UnLoaded);
                return true;
            }
            return false;
        }

    }
    /// <summary>
    /// Search source that turns a typed form number into a one-Form result list and registers
    /// itself in the session under the given key.
    /// </summary>
    public class FormSearchSource : PropertyNotifier {

        public Repository Session { get; set; }

        private void Pulls() {
            pullf_lookfor.MainThreadNotify = CheckLookFor;

            pull_fsource.generate = compute_fsource;

            pull_searchresult.generate = compute_searchresult;
        }

        private string mykey = null;

        public FormSearchSource(string key, Repository sess)
        {
            mykey = key;
            this.Pulls();
            Session = sess;
            // Registration is skipped when there is no session or no key.
            if (sess != null && !String.IsNullOrEmpty(mykey)) sess.SetValue(mykey, this);
        }

        private PullProperty<FormSource> pull_fsource = new PullProperty<FormSource>();

        /// <summary>
        /// Gets the FormSource from the session, or from the in-process repository when there is no
        /// session.
        /// </summary>
        FormSource compute_fsource(IMarkDirty m) {
            return (Session ?? Repository.InProcess).Get<FormSource>(MarkDirty.GetHandle(m), "FormSource");
        }

        PullField<string> pullf_lookfor = new PullField<string>();
        PullField<Func<IMarkDirty, string>> pullf_lookformore = new PullField<Func<IMarkDirty, string>>();

        public Func<IMarkDirty, string> LookForMore {
            get { return pullf_lookformore.Get(null); }
            set { pullf_lookformore.Set(value); }
        }

        public string LookFor {
            get { return pullf_lookfor.Get(null); }
            set {
                pullf_lookfor.Set(value);
            }
        }
        void CheckLookFor() {
            _Raise("LookFor");
        }

        public PullListProperty<Form> pull_searchresult = new PullListProperty<Form>();

        /// <summary>
        /// Uses LookFor, or the text from the LookForMore function when LookFor is empty. The text
        /// must parse as a nonnegative integer: "42" asks for form 42, while "x42" or "-3" give
        /// null. A FormSource with a target scope and a nonempty Target is required. The result
        /// holds the single Form returned by its Request, or is null.
        /// </summary>
        IEnumerable<Form> compute_searchresult(IMarkDirty m) {
            string input = pullf_lookfor.Get(m);
            if (String.IsNullOrEmpty(input)) {
                Func<IMarkDirty, string> f = pullf_lookformore.Get(m);
                if (f == null) return null;
                input = f.Invoke(m);
                if (String.IsNullOrEmpty(input)) return null;
            }
            int formnumber = 0;
            if (!int.TryParse(input, out formnumber)) return null;
            if (formnumber < 0) return null;

            FormSource fs = this.pull_fsource.Get(m);
            if (fs == null || fs.targscope == null) return null;
            string target = fs.targscope.Get<string>(MarkDirty.GetHandle(m), "Target");
            if (String.IsNullOrEmpty(target)) return null;

            Form f1 = fs.Request(MarkDirty.GetHandle(m), formnumber) as Form;
            if (f1 != null) {
                return new Form[] { f1 };
            }

            return null;
        }

    }
}
