/*
 * Gathers candidate email addresses for the session from three sources: notifier XML elements of
 * an issues manager, two fixed paths on the database container, and database objects of a type
 * found through a platform symbol. A chain of pull properties, each computed by the generate
 * function Pulls assigns, groups these addresses into one shared KnownEmail per address. From
 * those it derives the contact list with issue sub-items, the linked ids, the send list, a
 * selection flag and a message body, whose main-thread notifications raise property changes. A
 * side table tracks requested account creations until their callbacks arrive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CT;
using BriveRex;
using System.Xml.Linq;
using Newtonsoft.Json;
using System.Collections;
using System.Threading;
using CommonExtensions;

namespace CTData
{
    public class EmailMonitor : PropertyNotifier, IMarkDirty, IWimpyTarget
    {
        // field that keeps track of which email addresses are considered connected to a given
        // entity in the current session.
        internal Dictionary<string, KnownEmail> assigned = new Dictionary<string, KnownEmail>();

        public bool Indeterminate { get; set; }

        public void Validate()
        { }

        /// <summary>
        /// Coalesces bursts of dirty marks: while TrackedJob reports a delayed Execute as pending,
        /// no second one is queued, so many calls within the one-second delay lead to one run.
        /// </summary>
        public void SetDirty()
        {
            if (TrackedJob.IsPending(Execute))
                return;
            TrackedJob.RunDelayed(Execute, 1000);
        }

        /// <summary>
        /// Counts callers inside Execute; a value above 1 means a call arrived while a run was in
        /// progress.
        /// </summary>
        int recursiondepth = 0;
        public bool Async { get { return false; } }
        public void SetDirtyAndClear()
        {
            SetDirty();
        }
        void Execute()
        {
            // A caller that finds a run in progress only bumps the counter and returns; the
            // running call sees the bump when it finishes.
            if (Interlocked.Increment(ref recursiondepth) > 1)
                return;
            try
            {
                _Execute();
            }
            finally
            {
                // Reading the old count and resetting it to 0 in one step means a call that
                // arrived during the run (count above 1) schedules one more run a second later
                // instead of being lost.
                int oldrd = Interlocked.Exchange(ref recursiondepth, 0);
                if (oldrd > 1)
                    TrackedJob.RunDelayed(Execute, 1000);
            }
        }

        void _Execute()
        {
            // Pulling the linked ids with this monitor as the dirty target draws the whole chain
            // (precurrent, all addresses, database, symbol) through their generate functions.
            pull_currentx.Get(this);
        }

        PullProperty<ISymbol> pull_sym = new PullProperty<ISymbol>();
        /// <summary>
        /// Prefers the platform the database container gives for this handle; only when that is
        /// missing does it fall back to the session's TargetInfo repository and its Platform entry.
        /// Without either it returns null, and compute_emailobjects then returns null too.
        /// </summary>
        ISymbol compute_sym(IMarkDirty m)
        {
            ILookupSymbol p = null;
            CTDataProviderBase db = pull_db.Get(m);
            if ((db != null) && (db.MyContainer != null))
                p = db.MyContainer.GetPlatform(m.GetHandle())as ILookupSymbol;
            if (p == null)
            {
                var o = pullf_Session.Get(m);                    
                if (o != null)
                {
                    o = o.Get<Repository>(m.GetHandle(), "TargetInfo");
                    if (o != null)
                        p = o.Get<ILookupSymbol>(m.GetHandle(), "Platform");
                }
            }
            if (p == null)
                return null;
            return p.LookupSymbol("CT9485"); // email object...
        }

        PullListProperty<BriveRex.CTDataProviderBase> pull_emailobjects = new PullListProperty<BriveRex.CTDataProviderBase>();
        /// <summary>
        /// Needs a symbol with an owner and a database, otherwise null, in which case
        /// compute_allemails adds no object paths; with both, loads every object of the symbol
        /// owner's type.
        /// </summary>
        IEnumerable<BriveRex.CTDataProviderBase> compute_emailobjects(IMarkDirty m)
        {
            ISymbol s = pull_sym.Get(m);
            if (s == null || s.Owner == null)
                return null;
            CTDataProviderBase presDB = pull_db.Get(m);
            if (presDB == null)
                return null;
            Handle h = m.GetHandle();
            return presDB.LoadAllOfType(h, s.Owner, 'b');
        }

        internal PullListProperty<EmailPath> pull_allemails = new PullListProperty<EmailPath>();
        /// <summary>
        /// Notifier addresses come first and are returned even without a database; the container
        /// paths and object paths are added only when the database and its container exist.
        /// </summary>
        IEnumerable<EmailPath> compute_allemails(IMarkDirty m)
        {
            List<EmailPath> froms = new List<EmailPath>();

            IssuesManager memail = (pull_db.Get(m)?.MyContainer?.GetAssoc(m.GetHandle(), "IssuesManager"))as IssuesManager;
            List<XElement> notifiers = null;
            if (memail != null)
            {
                notifiers = memail.Pull(m,"Notifiers") as List<XElement>;
            }

            if (notifiers != null)
            { 
                foreach (XElement t in notifiers)
                {
                    // Element text is split on commas, semicolons and line breaks and deduplicated
                    // ignoring case, so "a@x; A@x,\r\nb@x" yields two entries, a@x and b@x.
                    var elos = (t.Value??String.Empty).Split(new char[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.InvariantCultureIgnoreCase).ToList();
                    if (!elos.Any())
                        continue;
                    // Only the first source attribute is used; an element without one is skipped
                    // even if it lists addresses.
                    var source = t.Attributes("source").Select(k => k.Value).FirstOrDefault();
                    if (String.IsNullOrEmpty(source))
                        continue;
                    // These paths carry no provider: the source becomes the path and each split
                    // entry the direct value.
                    froms.AddRange(elos.Select(nami => new EmailPath(null) { directpath = source, directvalue = nami }));
                }
            }

            CTDataProviderBase cpb = pull_db.Get(m);
            if ((cpb == null) || (cpb.MyContainer == null))
                return froms;

            // Two fixed paths on the database, then one path per loaded object.
            froms.Add(new EmailPath(cpb) { directpath = "presentationDS:UserName" });
            froms.Add(new EmailPath(cpb) { directpath = "container:creator" });
            var emailobjects = pull_emailobjects.Get(m);
            if (emailobjects != null)
                froms.AddRange(emailobjects.Select(t => new EmailPath(t)));
            return froms;
        }

        void Pulls()
        {
            // Every pull needs its generate function before it is first read; pulls without a
            // listener get DoNothing, the others raise their matching public property.
            pull_allemails.generate = compute_allemails;
            pull_allemails.MainThreadNotify = MarkDirty.DoNothing;
            pull_body.generate = compute_body;
            pull_body.MainThreadNotify = CheckBody;
            pull_current.generate = compute_current;
            pull_current.MainThreadNotify = CheckCurrent;
            pull_currentx.generate = compute_currentx;
            pull_currentx.MainThreadNotify = CheckCurrentX;
            pull_db.generate = compute_db;
            pull_db.MainThreadNotify = MarkDirty.DoNothing;
            pull_emailobjects.generate = compute_emailobjects;
            pull_emailobjects.MainThreadNotify = MarkDirty.DoNothing;
            pull_precurrent.generate = compute_precurrent;
            pull_precurrent.MainThreadNotify = MarkDirty.DoNothing;
            pull_sendlist.generate = compute_sendlist;
            pull_sendlist.MainThreadNotify = CheckSendList;
            pull_someselected.generate = compute_someselected;
            pull_someselected.MainThreadNotify = CheckSome;
            pull_sym.generate = compute_sym;
            pull_sym.MainThreadNotify = MarkDirty.DoNothing;
        }

        internal PullField<Repository> pullf_Session = new PullField<Repository>();
        /// <summary>
        /// Only the first non-null repository is accepted and later calls are ignored; the monitor
        /// also registers itself in that repository under EmailMonitor.
        /// </summary>
        public void SetSession(Repository rep)
        {
            if ((pullf_Session.Look != null) || (rep == null))
                return;
            pullf_Session.Set(rep);
            rep.SetValue("EmailMonitor", this);

        }


        internal PullProperty<CTDataProviderBase> pull_db = new PullProperty<CTDataProviderBase>();
        /// <summary>
        /// Reads the database stored under DB in the session repository; null when no session is
        /// set.
        /// </summary>
        CTDataProviderBase compute_db(IMarkDirty m)
        {
            Repository s = pullf_Session.Get(m);
            if (s == null)
                return null;
            return s.Get<CTDataProviderBase>(m.GetHandle(), "DB");
        }


        #region Normalize settings for state trackers etc
        public PullListProperty<KnownEmail> pull_precurrent = new PullListProperty<KnownEmail>();
        public PullCollection<IContactPoint> pull_current = new PullCollection<IContactPoint>();
        public PullListProperty<int> pull_currentx = new PullListProperty<int>();

        PullProperty<string> pull_sendlist = new PullProperty<string>();
        PullProperty<bool> pull_someselected = new PullProperty<bool>();
        PullProperty<string> pull_body = new PullProperty<string>();
        
        #endregion

        public EmailMonitor()
        {
            // The pulls are wired first because Execute reads them straight away.
            Pulls();
            Execute();
        }
        /// <summary>
        /// Returns the one KnownEmail for an address, creating it on first use under the lock so
        /// concurrent callers share it. The dictionary uses its default comparer, so keys match
        /// exact spellings only; null gives KnownEmail.Empty without touching the table.
        /// </summary>
        internal KnownEmail Make(string addr)
        {
            if (addr == null)
                return KnownEmail.Empty;
            KnownEmail ret = null;
            lock (assigned)
            {
                if (assigned.TryGetValue(addr, out ret))
                    return ret;
                assigned[addr] = ret = new KnownEmail(this, addr);
            }
            return ret;
        }

        IEnumerable<KnownEmail> compute_precurrent(IMarkDirty m)
        {
            // Paths resolving to the same address in any case collapse into one group; what is no
            // usable address (empty, or a placeholder such as "Creator unknown") is removed, so
            // "Bob@x" and "bob@x" give one KnownEmail keyed by the first spelling seen.
            var v = pull_allemails.Get(m).GroupBy(ai => ai.pull_address.Get(m), StringComparer.InvariantCultureIgnoreCase).ToList();
            v.RemoveAll(i=>!i.Key.TryParseAddress());
            
            return v.Select(g => Make(g.Key)).ToList();
        }

        /// <summary>
        /// Lists every KnownEmail and, right after each selected one, an IssueContact per issue it
        /// has, so a selected a@x with two issues gives a@x followed by its two sub-items. Null
        /// when precurrent is null.
        /// </summary>
        IEnumerable<IContactPoint> compute_current(IMarkDirty m)
        {
            var k = pull_precurrent.Get(m);
            if (k == null)
                return null;
            List<IContactPoint> rev = new List<IContactPoint>();
            foreach (var m2 in k)
            {
                rev.Add(m2);
                if (m2.pullf_selected.Get(m))
                {
                    var o = m2.pull_myissues.Get(m);
                    foreach (var m3 in o)
                        rev.Add(new IssueContact(m2.Address, m3));             
                }
            }
            return rev;
        }

        void CheckCurrent()
        {
            _Raise("Current");
        }
        public IList<IContactPoint> Current { get { return pull_current.collection; } }

        public List<int> FolderLinkedTo { get { return this.pull_currentx.Get(null).ToList(); } }

        void CheckCurrentX()
        {
            _Raise("FolderLinkedTo");
        }
        /// <summary>
        /// Keeps only addresses whose id is above 0, orders them by address and returns their ids
        /// in that order; for b@x→7, a@x→3, c@x→0 the result is [3, 7].
        /// </summary>
        IEnumerable<int> compute_currentx(IMarkDirty m)
        {
            var k = pull_precurrent.Get(m).ToList();
            var ret = k.Where(ip => ip.pull_id.Get(m) > 0).OrderBy(ip => ip.Address).ToList();
            var act = ret.Select(i => i.Address).ToList();
            var db = pull_db.Get(m);
            if ((db != null) && (db.MyContainer != null))
            {
                // Side effect: the matching address list, [a@x, b@x] in that example, is stored on
                // the container as accountsreferenced each time this runs.
                db.MyContainer.SetAssoc("accountsreferenced", act);
            }
            return ret.Select(ip => ip.pull_id.Get(m)).ToList();
        }

        /// <summary>
        /// Selected addresses, sorted and joined with "; ", e.g. "a@x; b@x"; an empty string when
        /// nothing is selected.
        /// </summary>
        string compute_sendlist(IMarkDirty m)
        {
            var ret = pull_precurrent.Get(m).Where(j => j.pullf_selected.Get(m)).Select(j => j.Address).OrderBy(j => j).ToArray();
            return String.Join("; ", ret);
        }

        void CheckSendList()
        {
            _Raise("SendList");
        }
        public string SendList { get { return pull_sendlist.Get(null); } }

        bool compute_someselected(IMarkDirty m)
        {
            return pull_precurrent.Get(m).Any(j => j.pullf_selected.Get(m));
        }

        public bool SomeSelected { get { return pull_someselected.Get(null); } }
        void CheckSome()
        {
            _Raise("SomeSelected");
        }

        /// <summary>
        /// Builds the message text only when a container exists and the send list is not empty;
        /// otherwise null.
        /// </summary>
        string compute_body(IMarkDirty m)
        {
            var db = pull_db.Get(m);
            if ((db == null) || (db.MyContainer == null))
                return null;
            var sendlist = pull_sendlist.Get(m);
            if (String.IsNullOrEmpty(sendlist))
                return null;
            // Each contact's OnModified gets m before its Selected is read, so for an IssueContact
            // the body is tied to its selected flag.
            var tr = pull_current.Get(m).Where(pc => { pc.OnModified(m); return pc.Selected; }).ToList();
            var issuesonly = tr.Where(w => w.ContactStatus != "SubItem").ToList();
            // The general link carries a user query only when exactly one selected contact is not
            // a sub-item, e.g. one selected address with no other.
            bool justoneAddr = issuesonly.Count == 1;
            string addr = null;
            if (justoneAddr)
            {
                addr = issuesonly.First().Address;
            }
            List<IssueContact> others = tr.Where(w => w.ContactStatus == "SubItem").OfType<IssueContact>().ToList();
            bool nosubitems = false;
            if (!others.Any())
                nosubitems = true;
            var ugh = db.MyContainer.GetAssoc(m, "uuid") as Guid? ?? Guid.Empty;
            var dt = db.MyContainer.GetKey<DateTime>();
            var k = db.MyContainer.GetKey<long>();
            var rev = "----To----\r\n";
            rev += pull_sendlist.Get(m) + "\r\n";
            rev += "----Subject----\r\nYour assistance is requested.\r\n\r\n";
            // The general link appears only when no sub-items are selected and the container's
            // long key is above 0; selected sub-items instead get one link each, built from their
            // own address.
            if (nosubitems && (k > 0))
            {
                rev += "Please use the following link to access all task you are being asked to complete:\r\n\r\n    ";
                var whereiam = "https://tasks.example/todo.html";
                if (addr != null)
                    whereiam += "?user=" + addr.UrlEncode();
                rev += whereiam;
                rev += "\r\n\r\n";
            }

            if (others.Any())
            {
                rev += "Click on any one of the following links in order to complete specific tasks:\r\n\r\n";
                foreach (var n in others)
                {
                    rev += n.Description
                    +String.Format("\r\n    https://tasks.example/todo.html?user={0}\r\n\r\n", n.Address.UrlEncode()); 
                }
            }
            
            return rev;
        }

        void CheckBody()
        {
            _Raise("Body");
        }
        public string Body { get { return pull_body.Get(null); } }

        #region Assisting the controller to do auto-create accounts during the latency of adding new to SendList
        /// <summary>
        /// Maps an address to a flag that is true while its account creation is in flight; the
        /// entry is removed when a creation callback arrives.
        /// </summary>
        Dictionary<string, PullField<bool>> createlist = new Dictionary<string, PullField<bool>>();
        /// <summary>
        /// False for null and for addresses never requested or already finished; otherwise reads
        /// the flag with m, so m is tied to it turning false.
        /// </summary>
        internal bool IsCreating(IMarkDirty m, string s)
        {
            if (s == null)
                return false;
            lock (createlist)
            {
                PullField<bool> re = null;
                if (!createlist.TryGetValue(s, out re))
                    return false;
                return re.Get(m);
            }
        }


        /// <summary>
        /// Starts one account creation per new name; names already in the table are skipped, so
        /// repeats during the wait do nothing. Nothing starts without a session or without a user
        /// manager in it.
        /// </summary>
        public void InvokeCreate(List<string> str)
        {
            if (!str.Any())
                return;
            Repository rep = pullf_Session.Look;
            if (rep == null)
                return;
            IUserManager umgr = rep.Get<IUserManager>("BankBoxPortal");
            if (umgr == null)
                return;
            List<string> tostart = new List<string>();
            lock (createlist)
            {
                foreach (string s in str)
                {
                    if (createlist.ContainsKey(s))
                        continue;
                    tostart.Add(s);
                    createlist[s] = new PullField<bool>(true);
                }
            }
            if (!tostart.Any())
                return;
            foreach (string s in tostart)
                umgr.CreateAccount(s, String.Empty, ex => this.BindAccount(0, s), (Int32 i) => this.BindAccount(i, s));
        }

        /// <summary>
        /// Marks the user of an existing KnownEmail dirty so it is read again; empty or unknown
        /// names are ignored, and the lookup matches exact case.
        /// </summary>
        internal void DoubtId(string nm)
        {
            if (String.IsNullOrEmpty(nm))
                return;
            KnownEmail v = null;
            lock (assigned)
            {
                if (!assigned.TryGetValue(nm, out v))
                    return;
            }
            v.pull_user.SetDirty();
        }

        /// <summary>
        /// An id above 0 first refreshes the matching KnownEmail's user. Then the pending entry is
        /// removed and its flag set to false outside the lock, so readers of IsCreating see false.
        /// </summary>
        void BindAccount(int i, string toname)
        {
            if (String.IsNullOrEmpty(toname))
                return;
            if (i > 0)
            {
                DoubtId(toname);
            }
            PullField<bool> ugh = null;
            lock (createlist)
            {
                if (!createlist.TryGetValue(toname, out ugh))
                    return;
                createlist.Remove(toname);
            }
            ugh.Set(false);
        }


        
        #endregion

        public bool weak
        {
            // True only when the in-process repository's ApplicationName is FolderService.
            get { return CT.Repository.InProcess.Get<string>("ApplicationName") == "FolderService"; }
        }

    }

}
