/*
 * Models a role either as a template read from an XML element or as an endpoint copied from a
 * template for one company inside a RolesPresentation session. Most displayed values are lazily
 * computed PullProperty values. Pulls wires each generator and its main-thread callback, which
 * raises the matching property-changed name, so both constructors call it before anything is read.
 * Endpoint values draw on the session's effective company, its chosen-role store and an optional
 * repository translator for company names. Setting RoleActive records the choice in the session,
 * then CoSettings switches off conflicting roles or picks a fallback so that some offered role
 * stays chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CT.Net;
using System.Xml.Linq;
using CommonExtensions;

namespace CT
{
    public class RoleCh : PropertyNotifier
    {
        /// <summary>
        /// Shared comparer that treats two roles as the same when simplename and filt match,
        /// ignoring aliases, flags and step range.
        /// </summary>
        static public CompareFinalRole SameFinalRole = new CompareFinalRole();
        public class CompareFinalRole : IEqualityComparer<RoleCh>
        {
            public bool Equals(RoleCh x, RoleCh y) {
                // The reference check covers both the same instance and two nulls before the field
                // comparison.
                if (x == y) return true;
                else if (x == null || y == null)
                    return false;
                else
                    return x.simplename == y.simplename && x.filt == y.filt;
            }

            public int GetHashCode(RoleCh obj) {
                // Sums the name hash and filt, so roles that Equals calls equal hash equally; a
                // null role or a null name contributes 0.
                int hash = 0;
                if (obj == null)
                    return hash;
                string s = obj.simplename;
                if (s != null)
                    hash += s.GetHashCode();
                hash += obj.filt;
                return hash;
            }
        }

        /// <summary>
        /// Effective company mirrored from the session; compute_effective throws for templates, so
        /// only endpoints may read it.
        /// </summary>
        public PullProperty<int> pull_effective = new PullProperty<int>();

        /// <summary>
        /// Filled only from a template's alias child elements; the endpoint constructor does not
        /// copy them, so endpoint aliases stay empty.
        /// </summary>
        public List<string> aliases = new List<string>();

        /// <summary>
        /// Null for templates and set for endpoints; the compute methods that dereference it are
        /// reached only on endpoints or throw first.
        /// </summary>
        RolesPresentation Session = null;

        internal bool inputbyform;
        /* Roles read from the target are templates; endpoint roles are
           created from a template for a specific company */

        internal RoleCh(XElement x) {
            // Generators are wired before any field is set so that no pull is read without a
            // generator.
            Pulls();
            string al = x.AttributeVal("value");
            simplename = al;
            aliases = x.Elements("alias").Select(m => m.Value).ToList();
            // On a template filt is only a marker: 0 when an employee attribute equals "False",
            // otherwise 1, including when the attribute is absent. Endpoints replace it with a
            // company id.
            filt = x.Attributes("employee").Any(c => c.Value == "False") ? 0 : 1;
            inputbyform = x.Attributes("inputbyform").Any(c => c.Value == "True");
            assumed = x.Attributes("assumed").Any(c => c.Value == "True");
            allfolders = x.Attributes("allfolders").Any(c => c.Value == "True");
            fromtarget = true;

            // editsteps is read as "min-max" split on dashes with empties dropped, so "3-7" gives
            // 3 and 7, "5" sets only the minimum, and "8-2" raises the maximum to 8. Unparsable
            // parts keep the defaults.
            var steps = x.Attribute("editsteps");
            if (steps != null) {
                var k = steps.Value.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                int t = 0;
                if (k.Length > 0 && int.TryParse(k[0], out t)) {
                    if (t < 0)
                        t = 0;
                    _minstep = t;
                    if (k.Length > 1 && int.TryParse(k[1], out t)) {
                        if (t < _minstep)
                            t = _minstep;
                        _maxstep = t;
                    }
                }
            }
        }

        public PullProperty<string> pull_showname = new PullProperty<string>();
        PullProperty<string> pull_filtname = new PullProperty<string>();
        internal PullProperty<bool> pull_offer = new PullProperty<bool>();
        internal PullProperty<bool> pull_roleactive = new PullProperty<bool>
            { MainThreadNotify = MarkDirty.DoSynchronous };
        PullProperty<bool> pull_iscurrentadmin = new PullProperty<bool>();

        /// <summary>
        /// Defaults used when a template has no editsteps; endpoints copy whatever the template
        /// holds.
        /// </summary>
        internal int _minstep = -1;
        internal int _maxstep = 1000;

        private void Pulls() {
            pull_effective.generate = compute_effective;
            pull_filtname.generate = compute_filtname;
            pull_filtname.MainThreadNotify = CheckFiltName;
            pull_iscurrentadmin.generate = compute_iscurrentadmin;
            pull_iscurrentadmin.MainThreadNotify = CheckIsCurrentAdmin;
            pull_offer.generate = compute_offer;
            pull_offer.MainThreadNotify = CheckOffer;
            pull_roleactive.generate = compute_roleactive;
            pull_roleactive.MainThreadNotify = CheckRoleActive;
            pull_showname.generate = compute_showname;
            pull_showname.MainThreadNotify = CheckShowName;
        }

        /// <summary>
        /// Fallback company name used when no repository translator is registered or it returns an
        /// empty name; m and aslogin are not used.
        /// </summary>
        public static string TranslateCompanyToName(IMarkDirty m, int id,
            bool aslogin) {
            return "Company " + id;
        }

        /// <summary>
        /// Endpoint constructor: it throws unless master is a template and session is non-null,
        /// copies the template's flags and step range, and replaces filt with the company id comp.
        /// </summary>
        internal RoleCh(RoleCh master, int comp, RolesPresentation session) {
            if (master == null || !master.fromtarget)
                throw new RoleException(
                    "You must use a template RoleCh to construct an endpoint RoleCh.");
            if (session == null)
                throw new RoleException(
                    "An endpoint RoleCh must be part of a RolesPresentation session");
            Session = session;
            Pulls();
            simplename = master.simplename;
            filt = comp;
            inputbyform = master.inputbyform;
            assumed = master.assumed;
            allfolders = master.allfolders;
            _minstep = master._minstep;
            _maxstep = master._maxstep;
        }

        /// <summary>
        /// Reads the session's effective company through the same IMarkDirty passed in.
        /// </summary>
        private int compute_effective(IMarkDirty m) {
            if (fromtarget)
                throw new RoleException(
                    "Template RoleCh objects don't have a meaningful effective company");
            return Session.pull_effective.Get(m);
        }

        /// <summary>
        /// Only an Administrator endpoint with a nonzero company and a non-empty company name gets
        /// the suffix; with filt 5 and no translator the result is "Administrator, Company 5".
        /// </summary>
        private string compute_showname(IMarkDirty m) {
            if (employee && IsAdmin && !String.IsNullOrEmpty(pull_filtname.Get(m)))
                return simplename + ", " + pull_filtname.Get(m);
            else
                return simplename;
        }

        public string ShowName {
            get { return pull_showname.Get(); }
        }

        private void CheckShowName() {
            _Raise("ShowName");
        }

        /// <summary>
        /// Only Administrator keys include the company, so non-admin roles share one key across
        /// companies. KeyName2 adds filt for every role and is the key the session stores chosen
        /// state under: "Clerk" with filt 4 gives KeyName "Clerk" and KeyName2 "Clerk4".
        /// </summary>
        public string KeyName {
            get {
                if (IsAdmin)
                    return simplename + filt;
                else
                    return simplename;
            }
        }

        public string KeyName2 {
            get {
                return simplename + filt;
            }
        }

        // never includes company substitution
        public string simplename { get; private set; }

        public int minstep { get { return _minstep; } }

        public int maxstep { get { return _maxstep; } }

        public int filt { get;
            protected set; }

        /// <summary>
        /// Returns null for filt 0 or below. Otherwise it asks the session repository, when
        /// present, for a delegate registered as TranslateCompanyToName, and falls back to the
        /// static method when the delegate is missing or returns an empty name.
        /// </summary>
        private string compute_filtname(IMarkDirty m) {
            if (fromtarget)
                throw new RoleException(
                    "Template RoleCh does not posses a valid filter name");
            int fv = filt;
            if (fv <= 0)
                return null;
            var del = Session.SessionRepository?.Get<Func<IMarkDirty, int, bool, string>>(
                MarkDirty.GetHandle(m), "TranslateCompanyToName");
            if (del != null) {
                string s = del(m, fv, false);
                if (!String.IsNullOrEmpty(s))
                    return s;
            }
            return TranslateCompanyToName(m, fv, false);
        }

        private void CheckFiltName() {
            _Raise("filtname");
        }

        public string filtname {
            get { return pull_filtname.Get(); }
        }

        /// <summary>
        /// Any nonzero filt, negative included, counts as an employee role.
        /// </summary>
        public bool employee {
            get { return filt != 0; }
        }

        public bool InputByForm { get=>inputbyform; }

        public bool assumed { get; internal set; }

        public bool allfolders { get; internal set; }

        public bool fromtarget { get; internal set; }

        /// <summary>
        /// Organization roles (filt 0) and roles whose simplename ends in " Developer" are offered
        /// regardless of company. Other roles are offered only when filt equals the session's
        /// effective company.
        /// </summary>
        private bool compute_offer(IMarkDirty m) {
            int effective = pull_effective.Get(m);
            int fv = filt;
            if (fv == 0) // organizations 
                return true;
            if (IsDeveloper) // reference to any company, always offered
                return true;
            return fv == effective;
        }

        public bool Offer {
            get { return pull_offer.Get(); }
        }

        private void CheckOffer() {
            _Raise("Offer");
        }
        
        /// <summary>
        /// A role that is not offered is reported inactive even if the session still has it chosen.
        /// </summary>
        private bool compute_roleactive(IMarkDirty m) {
            if (!pull_offer.Get(m))
                return false;
            return Session.GetRoleChosen(m, KeyName2);
        }

        private void CheckRoleActive() {
            _Raise("RoleActive");
        }

        public bool RoleActive {
            get {
                return pull_roleactive.Get(); }
            set {
                // CoSettings runs only when ChangeActive reports a real change, so assigning the
                // current value does not cascade to other roles.
                if (fromtarget)
                    throw new RoleException(
                        "You cannot set a template role active/inactive");
                using (MTWaits w = new MTWaits()) {
                    if (ChangeActive(value)) {
                        CoSettings(this, value);
                    }
                }
            }
        }

        /// <summary>
        /// Same pull as the RoleActive getter; CoSettings uses it to see whether any other offered
        /// role is already chosen.
        /// </summary>
        public bool ReliableRoleActive { get { return pull_roleactive.Get(); } }

        /* Returns true if the new value doesn't match the old value.
         * Usage: 
         * if (pull.ChangeActive(value)) { ... behavior ... } */

        public bool ChangeActive(bool value) {
            return Session.ChangeActive(KeyName2, value);
        }

        /// <summary>
        /// Turning a non-employee role on turns off every other offered role, while turning an
        /// employee role on turns off only the non-employee ones, so several employee roles can be
        /// on together. Turning a role off keeps it on when it is the only offered role. If another
        /// role is already active it does nothing; otherwise it turns on the first non-employee
        /// assumed role, then the first non-employee role, and failing both it turns on every
        /// remaining employee role.
        /// </summary>
        private void CoSettings(RoleCh altered, Boolean tovalue) {
            // turning a role on turns off the roles that conflict with it
            List<RoleCh> sol = Session.pull_offered.Get().ToList();
            sol.Remove(altered);
            if (tovalue) {
                if (!altered.employee) {
                    sol.ForEach(ti => ti.ChangeActive(false));
                } else {
                    foreach (var ti in sol) {
                        if (ti.employee)
                            continue;
                        ti.ChangeActive(false);
                    }
                }
                return;
            }
            // setting value false, don't choose unless nothing else chosen
            // make sure there is a chosen
            if (!sol.Any()) {
                altered.ChangeActive(true);
                return;
            }
            if (sol.Any(ti => ti.ReliableRoleActive)) // already chosen something
                return;
            // turn on the best possibility found
            RoleCh help = sol.FirstOrDefault(ti => !ti.employee && ti.assumed);
            if (help == null)
                help = sol.FirstOrDefault(ti => !ti.employee);
            if (help != null) {
                help.ChangeActive(true);
                return;
            }
            sol.ForEach(ti => ti.ChangeActive(true));
            return;
        }

        public bool IsAdmin {
            // Exact, case-sensitive name match.
            get { return simplename == "Administrator"; }
        }

        /// <summary>
        /// True only for an Administrator endpoint whose nonzero company equals the session's
        /// effective company.
        /// </summary>
        private bool compute_iscurrentadmin(IMarkDirty m) {
            if (!IsAdmin)
                return false;
            var f = filt;
            return f != 0 && f == pull_effective.Get(m);
        }

        public bool IsCurrentAdmin {
            get { return pull_iscurrentadmin.Get(); }
        }

        private void CheckIsCurrentAdmin() {
            _Raise("IsCurrentAdmin");
        }

        /// <summary>
        /// Computed on every read rather than cached in a pull; a null simplename counts as not a
        /// developer.
        /// </summary>
        private bool compute_isdeveloper() {
            return simplename?.EndsWith(" Developer") ?? false;
        }

        public bool IsDeveloper {
            get {
                return compute_isdeveloper();
            }
        }
               
        public override string ToString() {
            using (MTWaits w = new MTWaits()) {
                return KeyName;
            }
        }

        /// <summary>
        /// Sorts nulls first, then non-employee before employee roles, developers before other
        /// roles within each group, then by culture-sensitive comparison of ShowName.
        /// </summary>
        public static int NiceCompare(RoleCh a, RoleCh b) {
            if (a == b)
                return 0;
            if (a == null)
                return -1;
            if (b == null)
                return 1;
            if (a.employee != b.employee)
                return a.employee ? 1 : -1;
            if (a.IsDeveloper != b.IsDeveloper)
                return a.IsDeveloper ? -1 : 1;
            return String.Compare(a.ShowName, b.ShowName);
        }
    }
}
