/*
 * Builds the role lists that a session shows and picks from, as a chain of pull properties that
 * each recompute from their inputs. RoleChManager sits in the target-level repository under
 * "RoleChManager" and derives the target's role definitions from the "FocusSettingsXml" element,
 * adding default roles when they are absent. RolesPresentation is attached once to a session
 * repository, which has to hold that target repository as "TargetInfo". From the session's
 * "ProposedRoles" it derives the known roles, from those the offered ones, and from those the
 * chosen ones. Selection is read and changed through the session's "IsRoleSelected" and
 * "ChangeRoleSelected" functions, and changes to the chosen roles are sent out through a separate
 * event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace CT
{
    #region helper classes
    /// <summary>
    /// exception thrown when roles are set up incorrectly
    /// </summary>
    public class RoleException : Exception
    {
        public RoleException(string s) : base(s) { }
    }

    /// <summary>
    /// un-team-specific choices.xml document; shared across all connected web users.
    /// </summary>
    public class RoleChManager
    {
        /// <summary>
        /// Construct an RoleCh static so templates can build their controls UI during their jit
        /// </summary>
        private void Pulls()
        {
            // The constructor calls this before storing the manager in the repository.
            pull_targetdefs.generate=compute_targetdefs; 
        }

        public Repository TargetScope {
            get;
            private set;
        }

        public PullListProperty<RoleCh> pull_targetdefs=new PullListProperty<RoleCh>();

        public RoleChManager(Repository targetscope)
        {
            if(targetscope==null)
                throw new RoleException("A repository for target scoping must be provided to RoleCh initializer.");
            TargetScope=targetscope;

            Pulls();
            // Stored under the key that the SessionRepository setter of RolesPresentation looks up
            // in the target repository.
            targetscope.SetValue("RoleChManager",this);
        }

        IEnumerable<RoleCh> compute_targetdefs(IMarkDirty m)
        {
            // Pulling through m ties this list to the settings element.
            XElement ret = TargetScope.Pull<XElement>(m, "FocusSettingsXml");
            if (ret == null) return null;
            // Takes the choice children of every focus element, this one or any below it, whose
            // setting attribute is "Role".
            List<RoleCh> rv=(from j in ret.DescendantsAndSelf("focus").Attributes("setting")
             where j.Value=="Role"
             select j.Parent).Elements("choice").Select( c=> new RoleCh(c)).ToList();
            // If any non-employee role is assumed, the non-employee roles that are not assumed are
            // removed: given choices A (employee), B (non-employee, assumed) and C (non-employee,
            // not assumed), C is dropped and A and B remain.
            if (rv.Any(j => !j.employee && j.assumed)) rv.RemoveAll(c => !c.employee && !c.assumed);
            // Ensures at least one admin role and one non-employee role by adding built-in
            // Administrator and Guest choices when the settings lack them.
            if (!rv.Any(n => n.IsAdmin))
            {
                rv.Add(new RoleCh(XElement.Parse("<choice value='Administrator'><alias>companyadmin</alias></choice>")));
            }
            if (!rv.Any(n => !n.employee))
            {
                rv.Add(new RoleCh(XElement.Parse("<choice value='Guest' employee='False' inputbyform='True' assumed='True'>\r\n" +
                    "<alias>autodealer</alias>\r\n<alias>dealer</alias>\r\n<alias>boxholder</alias>\r\n<alias>admin</alias>\r\n</choice>")));
            }


            // experimental not-listed roles:
            HashSet<string> exnames = new HashSet<string>(rv.Select(n => n.simplename));
            // Three more roles are added by name unless a choice with that simple name already
            // exists.
            if (!exnames.Contains("Software Developer")) rv.Add(new RoleCh(XElement.Parse("<choice value='Software Developer'/>")));
            if (!exnames.Contains("Forms Developer")) rv.Add(new RoleCh(XElement.Parse("<choice value='Forms Developer'/>")));
            if (!exnames.Contains("Compliance Manager")) rv.Add(new RoleCh(XElement.Parse("<choice value='Compliance Manager'/>")));
            return rv;
        }
    }
    #endregion

    public class RolesPresentation: PropertyNotifier
    {
        void CheckSessionRepository() {
            _Raise("SessionRepository");
        }
        public Repository SessionRepository
        {
            get {
                return pullf_sessionrepository.Get(null);
            }
            set {
                // Every check runs before anything is written, so a failed assignment leaves the
                // session repository untouched, and a second assignment fails through Look. On
                // success this object is stored as "RoleCh", and pull_isemployee.Get becomes the
                // "HasEditAuthority" generator, which Pull<bool> finds because SetGenerator stores
                // it as Func<IMarkDirty,bool>.
                if (value == null)
                    throw new RoleException("You cannot set the SessionRepository to null");
                if (pullf_sessionrepository.Look != null)
                    throw new RoleException("The SessionRepository of RolesPresentation can only be set once.");

                Repository trg = value.Get<Repository>("TargetInfo");
                if (trg == null)
                    throw new RoleException("Unable to locate the Target-level repository from the session");
                // Assigned before the field is set, so whenever compute_knownroles sees a non-null
                // session repository, fortarget is non-null as well.
                fortarget=trg.Get<RoleChManager>("RoleChManager");
                if (fortarget==null) throw new RoleException("Unable to locate the RoleChManager at the target level");
                
                 value.SetValue("RoleCh",this);
                  value.SetGenerator<bool>("HasEditAuthority",pull_isemployee.Get);
                pullf_sessionrepository.Set(value);
            }
        }

        public RoleChManager fortarget {
            get; private set; 
        }

        PullField<Repository> pullf_sessionrepository=new PullField<Repository>();
        
        public PullProperty<int> pull_effective = new PullProperty<int>();

        /// <summary>
        /// Each compute_effective run overwrites this with the reason for its latest result.
        /// </summary>
        public string whyeffective = null;
        /// <summary>
        /// Gives the Id of the session's OwnerObject user, or 0 when the session repository or the
        /// user is missing.
        /// </summary>
        int compute_effective(IMarkDirty m) {
            Repository sr = pullf_sessionrepository.Get(m);
            if (sr == null) {
                whyeffective = "The Session Repository in RolesPresentation class is null";
                return 0;
            }
            User u = sr.Pull<User>(m, "OwnerObject");
            if (u == null) {
                whyeffective = "The OwnerObject from the Session Repository is null";
                return 0;
            }
            whyeffective = "The OwnerObject has this Id";
            return u.Id;
        }

        PullProperty<bool> pull_isemployee=new PullProperty<bool>();
        
        public PullListProperty<RoleCh> pull_knownroles=new PullListProperty<RoleCh>();


        /// <summary>
        /// Chosen roles are a subset of offered roles, and offered roles a subset of known roles;
        /// each list is derived from the one before it.
        /// </summary>
        public PullCollection<RoleCh> pull_offered=new PullCollection<RoleCh>();
        public PullListProperty<RoleCh> pull_chosen=new PullListProperty<RoleCh>();

        /// <summary>
        /// chosenchanged maps to chosen
        /// allroles maps to known
        /// offered is part of known  
        /// </summary>
        OneShotEvent chosenchanged=new OneShotEvent();

        /// <summary>
        /// return the initially empty role lister
        /// </summary>
        public static RolesPresentation Empty=new RolesPresentation();
        /// <summary>
        /// Not attached yet; SessionRepository can be assigned later, once.
        /// </summary>
        public RolesPresentation()
        {
            Pulls();
        }
        public RolesPresentation(Repository sessionrepos)
        {
            if (sessionrepos == null)
                throw new RoleException("RolesPresentation must be initialized with a valid session-level repository");
            SessionRepository=sessionrepos;

            Pulls();
        }

        bool compute_isemployee(IMarkDirty m)
        {
            // Edit authority, published as HasEditAuthority, is true when any chosen role is an
            // employee role.
            return GetChosen(m).Any(ch=>ch.employee);
        }

        /// <summary>
        /// Gives each pull its generator and the callback run on the main thread when it changes:
        /// chosen fires chosenchanged, known and offered raise AllRoles and Offered, and the
        /// session field raises SessionRepository.
        /// </summary>
        void Pulls() {
            pull_chosen.generate=compute_chosen;
            pull_chosen.MainThreadNotify=CheckChosen;
            pull_effective.generate=compute_effective;
            pull_effective.MainThreadNotify=MarkDirty.DoNothing;
            pull_isemployee.generate=compute_isemployee;
            pull_isemployee.MainThreadNotify=MarkDirty.DoNothing;
            pull_knownroles.generate=compute_knownroles;
            pull_knownroles.MainThreadNotify=CheckKnownRoles;
            pull_offered.generate=compute_offered;
            pull_offered.MainThreadNotify=CheckOffered;
            pullf_sessionrepository.MainThreadNotify=CheckSessionRepository;
        }
        IEnumerable<RoleCh> compute_knownroles(IMarkDirty m) {
            Repository sr=pullf_sessionrepository.Get(m);
            if (sr == null) return null;
            // A missing ProposedRoles list counts as empty, so only the non-employee roles added
            // at the end remain.
            List<ProposedRole> vals = sr.Pull<List<ProposedRole>>(m, "ProposedRoles") ?? new List<ProposedRole>();

            // RoleCh objects already known for the same simple name and filter are reused, so a
            // recompute keeps their identity and state.
            List<RoleCh> wereknown = pull_knownroles.Current.ToList(); // copied for cast iteration
            List<RoleCh> requireds = new List<RoleCh>();
            List<RoleCh> tporadd = fortarget.pull_targetdefs.Get(m).ToList();
            foreach (ProposedRole p in vals) {
                // A proposal matches a target role by simple name first and then by alias; a
                // proposal that matches neither is dropped.
                RoleCh tmatch = tporadd.FirstOrDefault(t => t.simplename == p.sname);
                if (tmatch == null) {
                    tmatch = tporadd.FirstOrDefault(t => t.aliases.Contains(p.sname));
                    if (tmatch == null) {
                        continue;
                    }
                }
                // Employee roles are kept per company, and non-employee roles use filter 0:
                // proposals {dealer, 12} and {dealer, 30}, with dealer an alias of a non-employee
                // role, both get filter 0, and the second is skipped when SameFinalRole matches it
                // to the first.
                int usefilt = p.companyid;
                if (!tmatch.employee)
                    usefilt = 0;
                RoleCh k = wereknown.FirstOrDefault(r => r.simplename == tmatch.simplename && r.filt == usefilt);
                if (k == null) {
                    k = new RoleCh(tmatch, usefilt, this);
                }
                if (requireds.Contains(k, RoleCh.SameFinalRole))
                    continue;
                requireds.Add(k);

            }
            // and we want non-listed company roles always to appear.
            foreach (RoleCh R in tporadd.Where(tp=>!tp.employee)) if(!requireds.Contains(R,RoleCh.SameFinalRole))requireds.Add(new RoleCh(R,0,this));
            return requireds;
        }

        void CheckOffered() {
            _Raise("Offered");
        }
        public IList<RoleCh> Offered {
            get { return pull_offered.collection; }
        }
        IList<RoleCh> compute_offered(IMarkDirty m) {
            // Offered roles are the known roles whose own pull_offer is true, ordered by
            // RoleCh.NiceCompare.
            List<RoleCh> rads = pull_knownroles.Get(m).Where(t => t.pull_offer.Get(m)).ToList();
            rads.Sort(RoleCh.NiceCompare);
            return rads;
        }

        public IList<RoleCh> AllRoles {
            get {
                return pull_knownroles.Get(null).ToList();
            }
        }

        void CheckKnownRoles() {
            _Raise("AllRoles");
        }

        public List<RoleCh> GetOffered(IMarkDirty m) {
            return pull_offered.Get(m).ToList();
        }

        IEnumerable<RoleCh> compute_chosen(IMarkDirty m)
        {
            // Chosen roles come only from offered ones and are filtered by each role's
            // pull_roleactive.
            return pull_offered.Get(m).Where(b => b.pull_roleactive.Get(m)).ToList();
        }
        void CheckChosen() {
            chosenchanged.Fire();
        }

        /// <summary>
        /// Adds h to chosenchanged, which CheckChosen fires when the chosen list changes, and
        /// returns a copy read with no IMarkDirty.
        /// </summary>
        public List<RoleCh> GetChosen(IHandle h) {
            chosenchanged.Add(h);

            return pull_chosen.Get(null).ToList();
        }

        public List<RoleCh> GetChosen(Action h) {
            chosenchanged.Add(h);
            return pull_chosen.Get(null).ToList();
        }

        /// <summary>
        /// Unlike the other two overloads, this one tracks the dependency through m and leaves
        /// chosenchanged alone.
        /// </summary>
        public List<RoleCh> GetChosen(IMarkDirty m) {
            return pull_chosen.Get(m).ToList();
        }

        internal bool ChangeActive(string key, bool b) {
            // Look gives the caller no dependency on the session field; the result is false when
            // the object is not attached, or when the session has no ChangeRoleSelected function,
            // which is then logged.
            Repository sr = pullf_sessionrepository.Look;
            if (sr == null) return false;
            return sr.Call<string, bool, bool>("ChangeRoleSelected", key, b);
        }

        internal bool GetRoleChosen(IMarkDirty m, string key) {
            // Reads through m, so m depends on the session field; a missing IsRoleSelected yields
            // false and is logged.
            Repository sr = pullf_sessionrepository.Get(m);
            if (sr == null) return false;
            return sr.Call<IMarkDirty, string, bool>("IsRoleSelected", m, key);
        }
    }

    /// <summary>
    /// A role request by simple name or alias; companyid matters only when the name resolves to an
    /// employee role.
    /// </summary>
    public class ProposedRole {
        public string sname;
        public int companyid = 0;
    }

}
