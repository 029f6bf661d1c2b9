/*
 * Keeps a cache of which forms are used under each profile in each state, and holds local edits
 * until they are saved. UsageCache maps a two-letter state or a form number to the status of its
 * server lookup, and a "profile.state" key to a ProfileHash. The status is a OneShotEvent while
 * pending, an Exception on failure, and true when done. Each ProfileMember in a hash holds the
 * local and server presence of one form. GetProfileHash uses these statuses to return a hash, to
 * wait, or to start a per-form lookup, and ProcessFormUsage folds replies in and fires whoever
 * waits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Threading;
using CT;
using FormClass;
using FormSetup;
using System.Windows.Controls;
using System.Diagnostics;
using System.Windows;
using MeldeTro;
using BriveRex;
using System.Collections.ObjectModel;
using System.Windows.Input;
using CT.Net;
using FocusCollection;
using Geo;

namespace FormSetup
{
    /// <summary>
    /// Interaction logic for FormSetupView.xaml
    /// </summary>
    public partial class FormSetupView : UserControl
    {

        #region FormUsage

        /// <summary>
        /// Shared cache for all profile, state and form lookups; its own instance is the lock for
        /// changes to its entries.
        /// </summary>
        UsageCache usagecache = new UsageCache();

        /// <summary>
        /// Exposes usagecache after tying it to the current target and company.
        /// </summary>
        PullProperty<UsageCache> pull_usagecache = new PullProperty<UsageCache>();

        /// <summary>
        /// Whether any cached ProfileHash has local edits that the server does not have yet.
        /// </summary>
        internal PullProperty<bool> pull_modified = new PullProperty<bool>();

        /// <summary>
        /// Created on first use by GetDHClient.
        /// </summary>
        DataHClient _dhcli = null;

        // replies keyed by state: every profile's forms within that state
        void ProcessFormUsage(object oused, string onstate)
        {
            XElement used = oused as XElement;
            Exception failure = oused as Exception;
            // The state comes from onstate, or, when that is not two characters, from the reply's
            // state attribute. A failure with no usable state cannot be placed and is dropped.
            if (string.IsNullOrEmpty(onstate) || onstate.Length != 2)
            {
                if (used == null)
                    return;
                onstate = used.Attributes("state")
                    .Select(st => st.Value)
                    .FirstOrDefault();
                if (string.IsNullOrEmpty(onstate) || onstate.Length != 2)
                    return;
            }
            // Waiting events are gathered under the lock and fired after it is released, so their
            // callbacks do not run while usagecache is locked.
            OneShotEvent tofire = new OneShotEvent();
            lock (usagecache)
            {
                object prior = null;
                // Only a state whose lookup is on record is updated. A reply for a state no longer
                // cached, for instance after Apply cleared the cache, is ignored.
                if (!usagecache.TryGetValue(onstate, out prior) || prior == null)
                    return;
                OneShotEvent waiting = prior as OneShotEvent;
                if (waiting != null)
                    tofire.Add(waiting);
                if (failure != null)
                {
                    // Storing the exception makes later GetProfileHash and SetFormUsage calls see
                    // this state's lookup as failed.
                    usagecache[onstate] = failure;
                }
                else
                {
                    usagecache[onstate] = true;
                    var profs = used.Elements("pr").Attributes("v")
                        .Where(v => !string.IsNullOrEmpty(v.Value));
                    foreach (XAttribute pv in profs)
                    {
                        // Form numbers listed as f elements with a non-empty n attribute under
                        // this profile.
                        List<int> fns = pv.Parent.Elements("f").Attributes("n")
                            .Where(n => !string.IsNullOrEmpty(n.Value))
                            .Select(n => Convert.ToInt32(n.Value))
                            .ToList();
                        // A profile missing from the cache gets a fresh ProfileHash, with its
                        // forms marked present both locally and at the server. An existing
                        // ProfileHash keeps its local edits and only learns the server state.
                        string pkey = pv.Value + "." + onstate;
                        object existing = null;
                        if (!usagecache.TryGetValue(pkey, out existing))
                            usagecache[pkey] = new ProfileHash(fns);
                        else
                        {
                            ProfileHash eph = existing as ProfileHash;
                            if (eph != null)
                            {
                                foreach (int n in fns)
                                {
                                    // Forms already held are confirmed at the server without
                                    // changing their local presence. New ones are added as present
                                    // both locally and at the server.
                                    if (eph.ContainsKey(n))
                                        eph.SetServer(new int[] { n }, true);
                                    else
                                        eph.Add(n);
                                }
                                // Held forms missing from the reply become absent at the server,
                                // but only if their server state was still unknown.
                                eph.Keys.ToList().Except(fns).ToList().ForEach(eph.EndPending);
                            }
                        }
                    }
                }
            }
            tofire.Fire();
        }

        // replies keyed by form: every profile and state the form is used in
        void ProcessFormUsage(object oused, int fn, string target, string company)
        {
            XElement used = oused as XElement;
            Exception failure = oused as Exception;
            if (used != null)
            {
                // A reply for a different form number, or with none, is ignored. A failure has no
                // element and skips this check.
                int replied = used.Attributes("formnumber")
                    .Select(a => Convert.ToInt32(a.Value))
                    .FirstOrDefault();
                if (replied <= 0 || replied != fn)
                    return;
            }
            OneShotEvent tofire = new OneShotEvent();
            lock (usagecache)
            {
                // A reply that arrives after the target or company changed is dropped.
                if (!usagecache.Applies(target, company))
                    return;
                object prior = null;
                if (!usagecache.TryGetValue(fn, out prior))
                    return;
                OneShotEvent waiting = prior as OneShotEvent;
                if (waiting != null)
                    tofire.Add(waiting);
                if (failure != null)
                    usagecache[fn] = failure;
                else
                {
                    usagecache[fn] = true;
                    // Each pr element's text is a profile, and its states attribute lists, comma
                    // separated, the states where the form is used. A pr with text p and states
                    // "TX,NY" adds the form to p.TX and p.NY, creating either hash if needed.
                    var profs = used.Elements("pr")
                        .Where(v => !string.IsNullOrEmpty(v.Value));
                    foreach (XElement pr in profs)
                    {
                        List<string> states = pr.Attributes("states")
                            .SelectMany(c => c.Value.Split(','))
                            .Where(n => n != null && n.Length == 2)
                            .ToList();
                        foreach (string st in states)
                        {
                            string key = pr.Value + "." + st;
                            if (!usagecache.TryGetValue(key, out prior))
                                usagecache[key] = new ProfileHash(new int[] { fn });
                            else
                                (prior as ProfileHash)?.Add(fn);
                        }
                    }
                }
                // Every ProfileHash that holds this form with an unknown server state, or does not
                // hold it yet, is settled as absent at the server.
                usagecache.EndPending(fn);
            }
            tofire.Fire();
        }

        /// <summary>
        /// Ties the cache to the current target and company. While the responsive handle is
        /// indeterminate, the cache is returned unchanged, so a target or company still being
        /// worked out does not clear it. Once both are settled, Apply clears the cache if either
        /// has changed.
        /// </summary>
        UsageCache compute_usagecache(IMarkDirty m)
        {
            Handle h = MarkDirty.GetResponsiveHandle(m);
            string target = pull_mytarget.Get(h);
            string company = pull_mycompany.Get(h);
            if (h.Indeterminate)
                return usagecache;
            usagecache.Apply(target, company);
            return usagecache;
        }

        void CheckModified() { _Raise("Modified"); }

        /// <summary>
        /// False while there is no cache; otherwise the cache's own anymods flag.
        /// </summary>
        bool compute_modified(IMarkDirty m)
        {
            UsageCache uc = pull_usagecache.Get(m);
            if (uc == null)
                return false;
            return uc.pull_anymods.Get(m);
        }

        public bool Modified
        {
            get
            {
                return pull_modified.Get();
            }
        }

        /// <summary>
        /// Gathers into one OneShotEvent every pending lookup event in from, plus the FakeSet of
        /// both fields of each member of each ProfileHash. A null dictionary gives an empty event.
        /// </summary>
        OneShotEvent CollectAffected(Dictionary<object, object> from)
        {
            var res = new OneShotEvent();
            if (from == null)
                return res;
            var fxs = from.Values
                .OfType<ProfileHash>()
                .ToList();
            var oses = from.Values
                .OfType<OneShotEvent>()
                .ToList();

            foreach (var j in oses)
            {
                if (j != null)
                    res.Add(j);
            }

            foreach (var pxm in fxs)
            {
                if (pxm == null)
                    continue;
                foreach (var pm in pxm.Values.ToList())
                {
                    res.Add(pm.pullf_atserver.FakeSet);
                    res.Add(pm.pullf_present.FakeSet);
                }
            }
            return res;
        }

        /// <summary>
        /// Starts the per-form usage lookup for form fnkey; form numbers of zero or below are
        /// ignored.
        /// </summary>
        void StartCaching(IMarkDirty whenready, string MyTarget, string MyCompany, int fnkey)
        {
            if (!(fnkey > 0))
                return;
            // Without both a target and a company nothing can be asked, so the form's entry is set
            // to true, as if its lookup had finished, and whenready is marked dirty at once.
            bool usable = !string.IsNullOrWhiteSpace(MyTarget) && !string.IsNullOrWhiteSpace(MyCompany);
            if (!usable)
            {
                // nothing can be looked up, so treat the form as settled
                usagecache[fnkey] = true;
                if (whenready != null)
                    whenready.SetDirty();
                return;
            }
            // The entry holds a OneShotEvent carrying whenready's action until ProcessFormUsage
            // replaces and fires it.
            OneShotEvent waiting = new OneShotEvent();
            waiting.Add(MarkDirty.GetAction(whenready));
            usagecache[fnkey] = waiting;
            DataHClient dh = new DataHClient();
            AsyncScope<XElement> scope = new AsyncScope<XElement>(x => ProcessFormUsage(x, fnkey, MyTarget, MyCompany));
            // The lookup is retried once. If it still fails, the exception goes through
            // ProcessFormUsage, which stores it as the form's failure, and a message names the
            // form.
            scope.RetryCount = 1;
            scope.OnException = ex =>
            {
                ProcessFormUsage(ex, fnkey, MyTarget, MyCompany);
                ErrorManager.DoMessageNotification("Unable to retrieve form usage information for form " + fnkey);
            };
            dh.BeginGetOneFormUsage(scope, MyTarget, MyCompany, fnkey);
        }

        /// <summary>
        /// Returns the ProfileHash for profile in state st once it is known to cover form fn;
        /// otherwise returns null and puts the reason in whynot. Checks run in this order: a cached
        /// hash holding fn; pending lookups, which re-run m when they finish; a completed lookup
        /// that did not list the profile, which records fn as absent; a failed lookup; and last, a
        /// new per-form lookup.
        /// </summary>
        internal ProfileHash GetProfileHash(IMarkDirty m, string profile, string st, int fn, ref string whynot)
        {
            if (string.IsNullOrWhiteSpace(profile) || string.IsNullOrWhiteSpace(st))
            {
                whynot = "GetProfileHash: profile and st must be non-blank.";
                return null;
            }
            if (st.Length != 2)
            {
                whynot = "GetProfileHash: state must be two characters long.";
                return null;
            }
            if (!(fn > 0))
            {
                whynot = "GetProfileHash: form number must be positive.";
                return null;
            }
            // Profile "p" with state "TX" gives the key "p.TX".
            string key = profile + "." + st;
            // cache is the usagecache field itself, since compute_usagecache always returns it, so
            // locking cache also guards the usagecache reads below.
            UsageCache cache = pull_usagecache.Get(m);
            if (cache == null)
            {
                whynot = "GetProfileHash: usagecache is null.";
                return null;
            }
            lock (cache)
            {
                object found = null;
                ProfileHash ph = null;
                if (usagecache.TryGetValue(key, out found))
                {
                    ph = found as ProfileHash;
                    if (ph == null)
                        whynot = "GetProfileHash: dictionary entry for profile/state not a ProfileHash.";
                    // An entry cached by another form's lookup that does not hold this form goes on
                    // as a miss for this form.
                    if (ph == null || ph.ContainsKey(fn))
                        return ph;
                }
                bool statedone = false;
                bool formdone = false;
                bool failed = false;
                if (cache.TryGetValue(st, out found))
                {
                    OneShotEvent waiting = found as OneShotEvent;
                    if (waiting != null)
                    {
                        // m's action is queued on the pending state lookup, so m is marked dirty
                        // when the reply arrives.
                        waiting.Add(MarkDirty.GetAction(m));
                        whynot = "GetProfileHash: state lookup for " + st + " pending.";
                        return null;
                    }
                    if (found is Exception)
                        failed = true;
                    else
                        statedone = true;
                }
                if (cache.TryGetValue(fn, out found))
                {
                    OneShotEvent waiting = found as OneShotEvent;
                    if (waiting != null)
                    {
                        waiting.Add(MarkDirty.GetAction(m));
                        whynot = "GetProfileHash: form lookup for " + fn + " pending.";
                        return null;
                    }
                    if (found is Exception)
                        failed = true;
                    else
                        formdone = true;
                }
                // When a finished state or form lookup did not mention this profile, the form is
                // recorded as absent at the server, in the profile's entry if it has one. This
                // stops the same lookup from being repeated.
                if (formdone || statedone)
                {
                    whynot = "GetProfileHash: form or state lookup completed without my profile in it.";
                    // ProfileHash(fn) creates fn's member with its server state settled as absent;
                    // an existing hash gets the same through EndPending.
                    ProfileHash missing = ph ?? new ProfileHash(fn);
                    missing.EndPending(fn);
                    usagecache[key] = missing;
                    return missing;
                }
                if (failed)
                {
                    whynot = "GetProfileHash: form or state lookup failed.";
                    return null;
                }
                whynot = "GetProfileHash: cache miss.";
                // Starts a per-form lookup for this cache's target and company; m is notified when
                // it finishes.
                StartCaching(m, cache.targetcached, cache.ccached, fn);
                return null;
            }
        }

        /// <summary>
        /// True when the cached hash holds fn with a known server state that differs from the local
        /// one. False when nothing is cached yet.
        /// </summary>
        internal bool FormUsageAltered(IMarkDirty m, string profile, string st, int fn)
        {
            string whynot = null;
            ProfileHash ph = GetProfileHash(m, profile, st, fn, ref whynot);
            if (ph == null)
                return false;
            return ph.Altered(m, fn);
        }

        /// <summary>
        /// Null while usage is unknown, otherwise whether fn is present; whyfalse explains a null
        /// or false result.
        /// </summary>
        internal bool? LookupFormUsage(IMarkDirty m, string profile, string st, int fn, ref string whyfalse)
        {
            ProfileHash ph = GetProfileHash(m, profile, st, fn, ref whyfalse);
            if (ph == null)
                return null;
            bool? active = ph.Active(m, fn);
            if (!active.GetValueOrDefault())
                whyfalse = "LookupFormUsage: ProfileHash indicates " + fn + " is not active.";
            return active;
        }

        /// <summary>
        /// Returns the positive form numbers held in profile's hash for st, whether currently
        /// present or not. There is an empty set when no cache exists, and null when the state
        /// lookup has no entry or the profile has no ProfileHash.
        /// </summary>
        internal HashSet<int> LookupProfileUsage(IMarkDirty m, string profile, string st)
        {
            var res = new HashSet<int>();
            string key = profile + "." + st;
            UsageCache cache = pull_usagecache.Get(m);
            if (cache == null)
                return res;
            lock (cache)
            {
                object found = null;
                if (!cache.TryGetValue(st, out found))
                    return null;
                if (!usagecache.TryGetValue(key, out found))
                    return null;
                ProfileHash ph = found as ProfileHash;
                if (ph == null)
                    return null;
                foreach (int n in ph.Keys)
                {
                    if (n > 0)
                        res.Add(n);
                }
                return res;
            }
        }

        /// <summary>
        /// Creates the client once, starting its UTC sync, and reuses it on later calls.
        /// </summary>
        DataHClient GetDHClient()
        {
            if (_dhcli == null)
            {
                _dhcli = new DataHClient();
                _dhcli.BeginSyncUTC();
            }
            return _dhcli;
        }

        /// <summary>
        /// Records what the server now holds for profile in state st after a save. Numbers are
        /// reduced to distinct positive values, and a number in both lists counts as dropped: added
        /// {3, 5} with dropped {5} leaves added {3}. Only an existing ProfileHash is changed, and
        /// SetServer skips numbers the hash does not hold.
        /// </summary>
        internal void UpdateServerFormUsage(string profile, string st, IEnumerable<int> added, IEnumerable<int> dropped)
        {
            if (string.IsNullOrWhiteSpace(profile) || string.IsNullOrWhiteSpace(st) || st.Length != 2
                || (added == null && dropped == null))
                return;
            string key = profile + "." + st;
            dropped = (dropped ?? Enumerable.Empty<int>()).Where(i => i > 0).Distinct().ToList();
            added = (added ?? Enumerable.Empty<int>()).Where(i => i > 0).Distinct().Except(dropped).ToList();
            if (!added.Any() && !dropped.Any())
                return;
            ProfileHash ph = null;
            lock (usagecache)
            {
                // Nothing is recorded while the cache has no target or company.
                if (!usagecache.Usable)
                    return;
                object found = null;
                if (!usagecache.TryGetValue(key, out found))
                    return;
                ph = found as ProfileHash;
            }
            if (ph == null)
                return;
            ph.SetServer(dropped, false);
            ph.SetServer(added, true);
        }

        /// <summary>
        /// Classifies one lookup entry: true means retrieved, a OneShotEvent means pending, and an
        /// Exception is collected as a failure. Anything else changes nothing.
        /// </summary>
        static void NoteLookup(object found, ref bool retrieved, ref bool pending, List<Exception> failures)
        {
            if ((found as bool?).GetValueOrDefault())
                retrieved = true;
            else if (found is OneShotEvent)
                pending = true;
            else
            {
                Exception ex = found as Exception;
                if (ex != null)
                    failures.Add(ex);
            }
        }

        /// <summary>
        /// Switches forms on or off locally for profile in state st. Returns false for bad
        /// arguments or when usage has not been retrieved; a pending or failed lookup also shows a
        /// message. Returns true once the edit is made, or when switching off a profile that has no
        /// hash, since there is nothing to switch off.
        /// </summary>
        internal bool SetFormUsage(string profile, string st, IEnumerable<int> fns, bool tovalue)
        {
            if (string.IsNullOrWhiteSpace(profile) || string.IsNullOrWhiteSpace(st) || st.Length != 2
                || fns == null)
                return false;
            // Duplicates and numbers of zero or below are dropped first; an empty result returns
            // false.
            List<int> nums = fns.Where(i => i > 0).Distinct().ToList();
            if (!nums.Any())
                return false;
            ProfileHash ph = null;
            lock (usagecache)
            {
                if (!usagecache.Usable)
                    return false;
                object found = null;
                bool retrieved = false;
                bool pending = false;
                List<Exception> failures = new List<Exception>();
                // The state lookup is checked first. A lone form can instead rely on its own
                // per-form lookup.
                if (usagecache.TryGetValue(st, out found))
                    NoteLookup(found, ref retrieved, ref pending, failures);
                // a single form can also be edited off of its own lookup
                if (!retrieved && nums.Count == 1 && usagecache.TryGetValue(nums.First(), out found))
                    NoteLookup(found, ref retrieved, ref pending, failures);
                if (!retrieved)
                {
                    if (pending)
                        Message.Show("Lookup pending: editing form usage temporarily unavailable.");
                    else if (failures.Any())
                        Message.Show("Editing Form usage disabled:  lookups failed:\r\n"
                            + string.Join("\r\n", failures.Select(kx => kx.Message)));
                    return false;
                }
                string key = profile + "." + st;
                if (usagecache.TryGetValue(key, out found))
                {
                    ph = found as ProfileHash;
                    // An existing entry that is not a ProfileHash throws rather than being
                    // overwritten.
                    if (ph == null)
                        throw new Exception("You cannot change form usage for a profile that hasn't been retrieved.");
                }
                if (ph == null)
                {
                    if (!tovalue)
                        return true;
                    // Switching on a profile with no hash creates an empty one to hold the new
                    // forms.
                    usagecache[key] = ph = new ProfileHash();
                }
            }
            // Set and Reset run outside the lock. They change only local presence, so the change
            // shows as Altered until a save updates the server side.
            if (tovalue)
                nums.ForEach(ph.Set);
            else
                nums.ForEach(ph.Reset);
            return true;
        }

        /// <summary>
        /// Single-form call of SetFormUsage.
        /// </summary>
        internal bool Set1FormUsage(string profile, string state, int fn, bool tovalue)
        {
            return SetFormUsage(profile, state, new int[] { fn }, tovalue);
        }

        #endregion

        #region AvailableProfiles

        ObservableCollection<ProfileForForm> availprof = new ObservableCollection<ProfileForForm>();

        PullCollection<ProfileForForm> pull_availprof = new PullCollection<ProfileForForm>();

        void CheckAvailProf() { _Raise("ProfilesForForm"); }

        /// <summary>
        /// Profiles the searched form can be used under, state included. For a form whose Type is a
        /// main form type, every generated profile is offered. Otherwise only the profiles that are
        /// also among the profile set's master profiles are offered. Returns the current list while
        /// there is no profile set, and null when there is no form, no profile or no master list.
        /// </summary>
        IEnumerable<ProfileForForm> compute_availprof(IMarkDirty m)
        {
            Form f = pullf_formtopdown.Get(m);
            if (f == null)
                return null;
            List<Profile> profs = GetProfiles(m, f, true);
            if (profs == null || !profs.Any())
                return null;
            string[] mft = pull_mft.Get(m);
            if (mft != null && mft.Contains(f.Type))
                return profs.Select(pr => new ProfileForForm(pr.ToString(), this));
            ProfileSet ps = pull_profileset.Get(m);
            if (ps == null)
                return pull_availprof.Current;
            List<string> masters = ps.pullf_masterprofiles.Get(m);
            if (masters == null)
                return null;
            return profs
                .Select(pr => pr.ToString())
                .Intersect(masters)
                .Select(j => new ProfileForForm(j, this));
        }

        public IList<ProfileForForm> ProfilesForForm
        {
            get
            {
                return pull_availprof.collection;
            }
        }

        #endregion

        #region FormSearch

        /// <summary>
        /// Backs MatchingForms, the form search results. Progress and error messages are shown as
        /// Form entries built from an Exception.
        /// </summary>
        ObservableCollection<Form> matchingForms = new ObservableCollection<Form>();

        public ObservableCollection<Form> MatchingForms
        {
            get
            {
                return matchingForms;
            }
        }

        /// <summary>
        /// Replaces the results with a single Form carrying message s, and writes s to the debug
        /// output.
        /// </summary>
        void SetErrorMatch(string s)
        {
            Debug.WriteLine(s);
            MatchingForms.Clear();
            MatchingForms.Add(new Form(new Exception(s)));
        }

        /// <summary>
        /// Searches for one form by number in the current target, rejecting blank or nonpositive
        /// input before any lookup.
        /// </summary>
        async void SearchRequested(object sender, RoutedEventArgs e)
        {
            string tx = formsearchInput.Text;
            if (tx != null)
                tx = tx.Trim();
            MatchingForms.Clear();
            if (string.IsNullOrWhiteSpace(tx))
            {
                SetErrorMatch("ERROR: The text from the form number control was blank. Action aborted");
                return;
            }
            int iform = 0;
            if (!int.TryParse(tx, out iform) || !(iform > 0))
            {
                SetErrorMatch("ERROR: The form number input does not parse to a positive number.");
                return;
            }
            string targ = TargetSync;
            if (string.IsNullOrWhiteSpace(targ))
            {
                SetErrorMatch("ERROR: No target for form lookup.");
                return;
            }
            // A progress message fills the list while the lookup runs.
            SetErrorMatch("Looking up form " + iform + "...");
            FullyResolvedForm frf = new FullyResolvedForm(iform, targ);
            // Waits up to five seconds for Resolve to return a loaded form. ThrowOnTimeout is off,
            // and a null result is reported as a timeout below.
            var lookup = new SyncEval<Form>(frf.Resolve);
            lookup.AllowDefault = true;
            lookup.ThrowOnTimeout = false;
            Form resolved = await lookup.Get(TimeSpan.FromSeconds(5));
            if (resolved == null)
                SetErrorMatch("ERROR: Timeout looking up form number");
            else
                SetMatches(new Form[] { resolved });
        }

        /// <summary>
        /// Updates the result list in place, and selects the match when there is exactly one.
        /// </summary>
        void SetMatches(IEnumerable<Form> ienum)
        {
            CTUtil.UpdateCollection(MatchingForms, ienum);
            if (MatchingForms.Count == 1)
                formMatchLB.SelectedIndex = 0;
        }

        #endregion

        #region FormUsageClass
        /// <summary>
        /// One form's usage under one profile and state. pullf_present is the local choice and
        /// pullf_atserver what the server holds, with null meaning not yet known.
        /// </summary>
        public class ProfileMember
        {
            public PullField<bool> pullf_present;
            public PullField<bool?> pullf_atserver;
            public ProfileMember()
            {
                pullf_present = new PullField<bool>();
                pullf_present.MainThreadNotify = MarkDirty.DoNothing;
                pullf_atserver = new PullField<bool?>();
                pullf_atserver.MainThreadNotify = MarkDirty.DoNothing;
            }

            /// <summary>
            /// Altered only when the server state is known and differs from the local one; an
            /// unknown server state never counts as an edit.
            /// </summary>
            public bool Altered(IMarkDirty m)
            {
                bool? a = pullf_atserver.Get(m);
                if (!a.HasValue)
                    return false;
                return !(pullf_present.Get(m) == a.Value);
            }

            /// <summary>
            /// Locally present gives true. Otherwise the result is false once the server state is
            /// known, and null while it is still unknown.
            /// </summary>
            public bool? Present(IMarkDirty m)
            {
                bool lp = pullf_present.Get(m);
                bool? ds;
                if (!lp)
                {
                    ds = pullf_atserver.Get(m);
                    if (!ds.HasValue)
                        return null;
                }
                return lp;
            }

            /// <summary>
            /// Settles an unknown server state as absent; a known value is kept.
            /// </summary>
            public void ServerCertain()
            {
                if (!pullf_atserver.Look.HasValue)
                    pullf_atserver.Set(false);
            }
        }

        #region ProfileHash

        /// <summary>
        /// Map from form number to ProfileMember for one profile in one state, with a pull flag
        /// saying whether any member is Altered. Finding and creating members takes a lock on the
        /// hash, while field sets happen outside it.
        /// </summary>
        public class ProfileHash : Dictionary<int, ProfileMember>
        {
            public ProfileHash()
            {
                Pulls();
            }

            void Pulls()
            {
                pull_anymods.generate = compute_anymods;
                pull_anymods.MainThreadNotify = MarkDirty.DoNothing;
            }

            /// <summary>
            /// Creates a hash for a profile that a lookup did not list. Form missingform is
            /// recorded as absent at the server and not present locally.
            /// </summary>
            public ProfileHash(int missingform)
            {
                Pulls();
                if (!(missingform > 0))
                    return;
                lock (this)
                {
                    ProfileMember miss = _FindOrCreate(missingform);
                    miss.ServerCertain();
                }
            }

            /// <summary>
            /// Creates a hash from a server list. Every form is present both locally and at the
            /// server, so nothing starts out Altered.
            /// </summary>
            public ProfileHash(IEnumerable<int> ii)
            {
                Pulls();
                if (ii == null)
                    return;
                var pd = new List<ProfileMember>();
                lock (this)
                {
                    foreach (int n in ii)
                        pd.Add(_FindOrCreate(n));
                }
                pd.ForEach(i =>
                {
                    i.pullf_atserver.Set(true);
                    i.pullf_present.Set(true);
                });
            }

            /// <summary>
            /// Adds n, or updates it, as present both at the server and locally, replacing any
            /// local choice.
            /// </summary>
            public void Add(int n)
            {
                var forf = FindOrCreate(n);
                forf.pullf_atserver.Set(true);
                forf.pullf_present.Set(true);
            }

            ProfileMember FindOrCreate(int n)
            {
                lock (this)
                {
                    return _FindOrCreate(n);
                }
            }

            /// <summary>
            /// Shared member returned for form numbers of zero or below, so callers never get null;
            /// it is never stored in a hash.
            /// </summary>
            static ProfileMember dummy = new ProfileMember();

            /// <summary>
            /// Each caller holds the lock. A new member marks pull_anymods dirty unless that flag
            /// already reads true.
            /// </summary>
            ProfileMember _FindOrCreate(int n)
            {
                if (!(n > 0))
                    return dummy;
                ProfileMember nx = null;
                if (!TryGetValue(n, out nx) || nx == null)
                {
                    this[n] = nx = new ProfileMember();
                    if (!pull_anymods.Current)
                        pull_anymods.SetDirty();
                }
                return nx;
            }
            /// <summary>
            /// Looks up n, creating it when missing, and returns its Present value; null for form
            /// numbers of zero or below.
            /// </summary>
            public bool? Active(IMarkDirty m, int n)
            {
                if (!(n > 0))
                    return null;
                return FindOrCreate(n).Present(m);
            }

            /// <summary>
            /// Does not create a member; an unknown n counts as not altered.
            /// </summary>
            public bool Altered(IMarkDirty m, int n)
            {
                ProfileMember po = null;
                lock (this)
                {
                    if (!TryGetValue(n, out po))
                        return false;
                }
                if (po == null)
                    return false;
                return po.Altered(m);
            }

            /// <summary>
            /// Settles n's server state as absent if it is still unknown, creating the member if
            /// needed.
            /// </summary>
            internal void EndPending(int n)
            {
                lock (this)
                {
                    ProfileMember ppol = _FindOrCreate(n);
                    ppol.ServerCertain();
                }
            }

            public void Set(int n)
            {
                if (!(n > 0))
                    return;
                FindOrCreate(n).pullf_present.Set(true);
            }

            public void Reset(int n)
            {
                if (!(n > 0))
                    return;
                FindOrCreate(n).pullf_present.Set(false);
            }

            public PullProperty<bool> pull_anymods = new PullProperty<bool>();

            /// <summary>
            /// Members are copied under the lock and tested outside it, so Altered reads do not run
            /// while the hash is locked.
            /// </summary>
            internal bool compute_anymods(IMarkDirty m)
            {
                var clist = default(List<ProfileMember>);
                lock (this)
                    clist = Values
                        .ToList();
                var res = clist
                        .Any(j => j.Altered(m));

                return res;
            }

            /// <summary>
            /// Sets the server state of members already held; numbers not in the hash are skipped
            /// rather than added.
            /// </summary>
            public void SetServer(IEnumerable<int> toset, bool val)
            {
                if (toset == null)
                    return;
                var forz = new List<ProfileMember>();
                lock (this)
                {
                    foreach (var fx in toset)
                    {
                        ProfileMember lf;
                        if (!TryGetValue(fx, out lf)
                            || lf == null)
                            continue;
                        forz.Add(lf);
                    }
                }
                forz.ForEach(k => k.pullf_atserver.Set(val));
            }
        }
        #endregion

        #region UsageCache

        /// <summary>
        /// Cache keyed by object. A two-letter state string or an int form number maps to its
        /// lookup status, and a "profile.state" string maps to a ProfileHash. All entries belong to
        /// targetcached and ccached.
        /// </summary>
        public class UsageCache : Dictionary<object,object>
        {
            // we arbitrarily cache for a particular target and company
            public string targetcached { get; private set; }
            public string ccached { get; private set; }

            /// <summary>
            /// Edits and server updates need both a target and a company.
            /// </summary>
            public bool Usable
            {
                get
                {
                    return !string.IsNullOrWhiteSpace(targetcached)
                        && !string.IsNullOrWhiteSpace(ccached);
                }
            }

            /// <summary>
            /// Gathers every pending lookup event and the FakeSet of both fields of each
            /// ProfileHash member, so whatever waits on them is notified when Apply clears the
            /// cache.
            /// </summary>
            OneShotEvent CollectAffected()
            {
                var res = new OneShotEvent();
                var fxs = this.Values
                    .OfType<ProfileHash>()
                    .ToList();
                var oses = this.Values
                    .OfType<OneShotEvent>()
                    .ToList();

                foreach (var j in oses)
                {
                    if (j != null)
                        res.Add(j);
                }

                foreach (var pxm in fxs)
                {
                    if (pxm == null)
                        continue;
                    var wd = pxm.Values
                        .ToList();
                    foreach (var pm in wd)
                    {
                        res.Add(pm.pullf_atserver.FakeSet);
                        res.Add(pm.pullf_present.FakeSet);
                    }
                }
                return res;
            }

            public bool Applies(string targ, string comp)
            {
                lock (this)
                {
                    return string.Equals(targ, targetcached)
                        && string.Equals(comp, ccached);
                }
            }

            /// <summary>
            /// Moving to a different target or company clears every entry, then fires the gathered
            /// events after the lock is released. The same pair does nothing.
            /// </summary>
            public void Apply(string targ, string comp)
            {
                if (Applies(targ, comp))
                    return;
                var affected = default(OneShotEvent);
                lock (this)
                {
                    targetcached = targ;
                    ccached = comp;
                    affected = CollectAffected();
                    Clear();
                }
                if (affected != null)
                    affected.Fire();
            }


            /// <summary>
            /// Adding a ProfileHash marks pull_anymods dirty.
            /// </summary>
            public new void Add(object key, object value)
            {
                base.Add(key, value);
                if (value != null && value is ProfileHash)
                    pull_anymods.SetDirty();
            }

            /// <summary>
            /// Assigning an equal value is skipped. Storing a ProfileHash, or replacing one, marks
            /// pull_anymods dirty; other status changes do not.
            /// </summary>
            public new object this[object key]
            {
                set
                {
                    object previous;
                    bool dirty = false;
                    if (TryGetValue(key, out previous))
                    {
                        if (object.Equals(previous, value))
                            return;
                        if (previous != null && previous is ProfileHash)
                            dirty = true;
                    }
                    base[key] = value;
                    if (!dirty)
                    {
                        if (value != null && value is ProfileHash)
                            dirty = true;
                    }
                    if (dirty)
                        pull_anymods.SetDirty();

                }

                get
                {
                    return base[key];
                }
            }

            /// <summary>
            /// Clearing always marks pull_anymods dirty, since hashes may have been removed.
            /// </summary>
            public new void Clear()
            {
                base.Clear();
                pull_anymods.SetDirty();
            }

            internal PullProperty<bool> pull_anymods = new PullProperty<bool>();

            public UsageCache()
            {
                pull_anymods.generate = compute_anymods;
                pull_anymods.MainThreadNotify = MarkDirty.DoNothing;
            }

            /// <summary>
            /// True when any ProfileHash reports modifications. Otherwise m's action is queued on
            /// every pending lookup, so the flag is recomputed once those lookups finish and may
            /// have added hashes.
            /// </summary>
            bool compute_anymods(IMarkDirty m)
            {
                var vals = new List<ProfileHash>();
                var pending = new List<OneShotEvent>();
                lock (this)
                {
                    vals = Values
                    .OfType<ProfileHash>()
                    .ToList();
                    pending = Values
                        .OfType<OneShotEvent>()
                        .ToList(); ;
                }

                if (vals
                    .Any(j => j.pull_anymods.Get(m)))
                    return true;
                var ma = MarkDirty.GetAction(m);
                pending.ForEach(me => me.Add(ma));
                return false;
            }

            /// <summary>
            /// Settles fn as absent at the server in every ProfileHash whose entry for fn is still
            /// unknown, creating that entry where a hash lacks it.
            /// </summary>
            internal void EndPending(int fn)
            {
                if (!(fn > 0))
                    return;
                foreach (var px in Values.OfType<ProfileHash>())
                    px.EndPending(fn);
            }
        }
        #endregion

        #region ProfileForForm

        /// <summary>
        /// One profile-and-state row offered for the searched form. InUse shows whether the form is
        /// used there, and Toggled shows whether that differs from the server.
        /// </summary>
        public class ProfileForForm : PropertyNotifier, IKeyedForCollection
        {
            string fullprofile;
            string state;
            string typical;

            FormSetupView within;

            /// <summary>
            /// f ends in a two-letter state: "p.q.TX" gives state "TX" and, after the trailing dot
            /// is trimmed, profile "p.q".
            /// </summary>
            public ProfileForForm(string f, FormSetupView iwith)
            {
                fullprofile = f;
                within = iwith;
                state = fullprofile.Substring(fullprofile.Length - 2);
                typical = fullprofile.Substring(0, fullprofile.Length - 2).TrimEnd('.');

                pull_inuse.generate = compute_inuse;
                pull_inuse.MainThreadNotify = CheckInUse;

                pull_toggled.generate = compute_toggled;
                pull_toggled.MainThreadNotify = CheckToggled;
            }

            public override string ToString()
            {
                return fullprofile;
            }

            PullProperty<bool> pull_toggled = new PullProperty<bool>();
            void CheckToggled()
            {
                _Raise("Toggled");
            }
            
            /// <summary>
            /// Asks the view whether the searched form's usage under this row has an unsaved
            /// change; false when no form is searched.
            /// </summary>
            bool compute_toggled(IMarkDirty m)
            {
                if (within == null)
                    return false;
                Form fftp = within.pullf_formtopdown.Get(m);
                if (fftp == null)
                    return false;
                int nq = fftp.Number;
                if (!(nq > 0))
                    return false;
                return within.FormUsageAltered(m, typical, state, nq);
            }

            public bool Toggled
            {
                get
                {
                    return pull_toggled.Get();
                }
            }

            string reason4false = null;
            PullProperty<bool?> pull_inuse = new PullProperty<bool?>();
            /// <summary>
            /// Looks up whether the searched form is used under this row's profile and state, and
            /// returns null while unknown. reason4false keeps the reason for a null or false
            /// result.
            /// </summary>
            bool? compute_inuse(IMarkDirty m)
            {
                if (within == null)
                {
                    reason4false = "within was null.";
                    return null;
                }
                Form fftp = within.pullf_formtopdown.Get(m);
                if (fftp == null)
                {
                    reason4false = "pullf_formtopdown.Get() returned null.";
                    return null;
                }
                int nq = fftp.Number;
                if (!(nq > 0))
                {
                    reason4false = "fftp.Number was "+nq;
                    return null;
                }
                bool? tof = within.LookupFormUsage(m, typical, state, nq, ref reason4false);
                return (tof);
            }

            void CheckInUse() { _Raise("InUse"); }

            public bool? InUse
            {
                get
                {
                    return pull_inuse.Get();
                }
                // Writing the current value does nothing. When usage is unknown or no form is
                // searched, every property is raised again on a background job, so the bound
                // control falls back to the real value. A null write toggles the current value
                // before it goes to Set1FormUsage.
                set
                {
                    bool? cx = pull_inuse.Current;
                    if (value == cx)
                        return;
                    if (!cx.HasValue
                        || within == null
                        || within.FeaturedFormTopDown == null
                        || !(within.FeaturedFormTopDown.Number > 0))
                    {
                        RaiseBack();
                        // this doesn't set anything. shouldn't.
                        return;
                    }
                    if (!value.HasValue)
                        value = !cx.Value;
                    // null is not acceptable if the value or number are bad. supposed to guess, instead.
                    within.Set1FormUsage(typical, state, within.FeaturedFormTopDown.Number, value.Value);
                }
            }

            void Raise()
            {
                _Raise(null);
            }

            void RaiseBack()
            {
                TrackedJob.SchedBackground(Raise);
            }
            /// <summary>
            /// Rows are keyed by the full profile string.
            /// </summary>
            public object Key
            {
                get
                {
                    return fullprofile;
                }
            }
        }
        #endregion

        #region SearchFormResolve

        /// <summary>
        /// Loads form n of target t for the form search.
        /// </summary>
        public class FullyResolvedForm
        {
            int n;
            string t;
            Form stilloading = null;

            public FullyResolvedForm(int ni, string ti)
            {
                n = ni;
                t = ti;
            }

            /// <summary>
            /// Requests the form once and keeps it across calls. Returns it when its IsLoaded value
            /// is true, and null otherwise.
            /// </summary>
            public Form Resolve(IHandle h)
            {
                stilloading = stilloading ?? FormSource.RequestForm(h, n, t);
                if ((stilloading.Pull(h, "IsLoaded") as bool?).GetValueOrDefault())
                    return (stilloading);
                return (null);
            }
        }
        #endregion
    }
        #endregion
}
