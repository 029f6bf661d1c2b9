/*
 * Keeps one folder as an XML tree rooted at a "cvagent" element. Alongside it sit an ordered array
 * of ObjNode objects bound into that tree, an audit journal, error lists and pulled values such as
 * uuid, creator and viability date, and the class plugs its own callbacks into a Resolver.
 * SetTarget builds a fresh tree with a root object and a product object. LoadXml clears state,
 * parses a stored tree, builds the objects and then resolves their references in two passes.
 * CurrentXml and SaveXml rebind every DatNode, settle placeholder and issue elements, and pack the
 * journal as gzipped Base64. Edits reach owners through Changed, which raises WhenTempModified and
 * WhenModified once each until TempSaved or AcceptChanges resets the flags.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Text;
using System.Reflection;
using System.Linq;
using CT;
using BriveRex;
using System.Numerics;
using Sim;
using System.IO;
using SuperPayment;
using roots = BelroRel.roots;

namespace Norbelor
{
    /// <summary>
    /// A wrapper around an XML that subscribes to some functions used by NORBELOR, and a way to save and load it to/from file.
    /// Maintains all shared state (uuid, productType) that persist with the Xml.
    /// </summary>
    public class DataCore : CT.PropertyNotifier
    {
        static SingleJournOb singlejournob = new SingleJournOb();
        class SingleJournOb
        {

        }

        /// <summary>
        /// IsPrepared reads this counter and treats any value above 1 as prepared.
        /// </summary>
        public int inprepare;
        /// <summary>
        /// Length limit handed to RewriteLimited for audit values. Because it is above 100,
        /// RewriteLimited drops 100 from it, so long values keep 200 characters: 100 at the front
        /// and 100 at the end.
        /// </summary>
        public const int MaxAlpha = 300;

        /// <summary>
        /// Called by OnDebug with the evaluator; while null, debug callbacks from the resolver are
        /// ignored.
        /// </summary>
        public InstructionHandler DebugHandler = null;

        /// <summary>
        /// Resolver specific to this DataCore. 
        /// </summary>
        public Resolver resolver
        {
            // Set to a configured Resolver in Init and replaced by a copy in ChangeResolver; the
            // setter is internal so outside code can only swap it through that copy.
            get;
            internal set;
        }

        /// <summary>
        /// Set by SetTarget or by LoadXml from the "productType" attribute and reset to null by
        /// Clear; SetTarget refuses a different type while this is non-null.
        /// </summary>
        public Tran productType = null;

        /// <summary>
        /// Its main-thread notifier is Checkuuid, so every change raises a "uuid" property
        /// notification.
        /// </summary>
        internal PullField<Guid> pullf_uuid = new PullField<Guid>();
        /// <summary>
        /// A positive value here makes compute_testonly report false whatever pullf_testonly holds.
        /// </summary>
        public PullField<long> pullf_longid = new PullField<long>() { MainThreadNotify = MarkDirty.DoSynchronous };
        internal PullField<bool> pullf_testonly = new PullField<bool>();
        /// <summary>
        /// Computed by compute_testonly from pullf_longid and pullf_testonly.
        /// </summary>
        internal PullProperty<bool> pull_testonly = new PullProperty<bool>();
        /// <summary>
        /// Chain of pulled values: this id feeds compute_creatorob, whose User feeds
        /// compute_creator's display string.
        /// </summary>
        public PullField<long> pullf_creatorid = new PullField<long>();
        public PullProperty<User> pull_creatorob = new PullProperty<User>();
        public PullProperty<string> pull_creator = new PullProperty<string>();
        public DateTime creationdate = DateTime.MinValue;
        /// <summary>
        /// Stored viability date; it is only used by compute_folderviable while
        /// pullf_viabilityfixed is true, otherwise the date is computed from the issues manager.
        /// </summary>
        PullField<DateTime?> pullf_folderviable = new PullField<DateTime?>();
        PullField<bool> pullf_viabilityfixed = new PullField<bool>();
        internal PullProperty<DateTime?> pull_folderviable = new PullProperty<DateTime?>();

        /// <summary>
        /// One-way flag: the Discarded setter accepts only a change to true.
        /// </summary>
        private bool _discarded = false;

        /// <summary>
        /// Both error lists are guarded by a lock on othererrors, including fatalerrors.
        /// </summary>
        private List<string> othererrors = new List<string>();
        private List<string> fatalerrors = new List<string>();

        /// <summary>
        /// Replaced wholesale under rwlock rather than edited in place, so a reader that grabs the
        /// array keeps a consistent snapshot. Index 0 is the root object, index 1 the main folder,
        /// and an object's "OB" reference is its index plus 32 in hex.
        /// </summary>
        internal ObjNode[] _inorder = new ObjNode[0];
        /// <summary>
        /// Fired by NewObject depending on the created type: one event for "$$" extension types,
        /// one for types with no derivation source, one for all others.
        /// </summary>
        internal OneShotEvent OnNewObjects = new OneShotEvent();
        internal OneShotEvent OnNewDDObjects = new OneShotEvent();
        internal OneShotEvent OnUnderivedObjects = new OneShotEvent();

        private bool istemp = false;

        public bool IsPrepared
        {
            // True only once inprepare exceeds 1, so values 0 and 1 both read as not prepared.
            get { return inprepare > 1; }
        }

        public override string ToString()
        {
            // Result is the base text followed by "(temp)" or "/" and then the uuid read with Look
            // rather than through the uuid getter.
            string ans = base.ToString();
            if (istemp)
                ans += "(temp)";
            else
                ans += "/";
            ans += pullf_uuid.Look;
            return ans;
        }

        public static int created = 0;
        public static int destroyed = 0;

        public static string RewriteLimited(string input, int keep)
        {
            // Shortens a string to a head and tail around a marker stating how many characters
            // were dropped; null stays null and a negative keep counts as 0.
            if (input == null)
                return null;

            if (keep < 0)
                keep = 0;

            // The length check uses keep before it is reduced, so a 250-character value with keep
            // 300 comes back unchanged.
            if (input.Length <= keep)
                return input;

            // Above 100, keep is reduced by 100 to leave room for the marker. With keep 300 and a
            // 500-character input: keep 200, begl 100, left 300, giving the first 100 characters,
            // "(==300 characters ommitted==)", then the text from position 400 on.
            if (keep > 100)
                keep -= 100;

            // Head takes half of keep rounded down and the tail gets the rest, because the tail
            // starts at begl + left.
            int begl = keep / 2;
            int endl = keep - begl;
            int left = input.Length - keep;

            string ans = input.Substring(0, begl) + "(==" + left + " character" + ((left > 1) ? "s" : "") + " ommitted==)" + input.Substring(begl + left);
            return ans;
        }

        public void LogAuditRecord(string user, string ctxt, string symbol, string oldval, string newval)
        {
            // Audit entries are skipped when symbol or context is empty, for temporary cores, and
            // while _variationsource is set.
            if (string.IsNullOrEmpty(symbol))
                return;

            if (string.IsNullOrEmpty(ctxt))
                return;

            if (IsTemporary)
                return;

            if (_variationsource != null)
                return;

            // Query's 'd' case finds entries by matching this "ctxt/symbol" form, for example
            // "OB21/$$40", against the "q" attribute.
            symbol = ctxt + "/" + symbol;

            // With no user given, the login name is pulled from the container session, waiting
            // through ForceWait.Handle.
            if (user == null && effectiveContainer != null && effectiveContainer.Session != null)
            {
                user = effectiveContainer.Session.Pull<string>(ForceWait.Handle, "LoginName");
            }

            // Each entry is an "e" element: t is the UTC time in "u" format, n the new value, q
            // the qualified symbol, and optional o and b hold the old value and user.
            var entry = new XElement("e",
                new XAttribute("t", DateTime.UtcNow.ToString("u")),
                new XAttribute("n", RewriteLimited(newval ?? string.Empty, MaxAlpha)),
                new XAttribute("q", symbol)
                );

            if (oldval != null)
                entry.SetAttributeValue("o", RewriteLimited(oldval, MaxAlpha));

            if (!string.IsNullOrEmpty(user))
                entry.SetAttributeValue("b", user);

            // The journal element is also read by CurrentXml and cleared by Clear and LoadXml, all
            // under this same lock.
            lock (journal)
            {
                journal.Add(entry);
            }
        }

        public void OnDebug(Evaluator ev)
        {
            if (DebugHandler != null)
                DebugHandler(ev);
        }

        /// <summary>
        /// Return a list of objects, in order. Do not use within Xml handler because of recursive lock
        /// </summary>
        public List<ObjNode> CopyInOrder()
        {
            // Copies the current snapshot into a new list, so callers may change it freely.
            return inorder.ToList();
        }

        public void RemoveHandlers(Action[] handlers)
        {
            // Detaches the given handlers from all three creation events and from every object in
            // the current snapshot.
            OnNewObjects.Remove(handlers);
            OnNewDDObjects.Remove(handlers);
            OnUnderivedObjects.Remove(handlers);
            var nodes = CopyInOrder();   
            foreach (var node in nodes)
            {
                node._RemoveHandlers(handlers);    
            }
        }

        protected bool TestObjectValidity(object o)
        {
            // Null and non-ObjNode values are invalid; temporary ObjNodes pass without being in
            // the array, and others must be found in inorder.
            if (o == null)
                return false;
            var obj = o as ObjNode;
            if (obj == null)
                return false;
            if (obj.IsTemporary)
                return true;
            return (Array.IndexOf<ObjNode>(inorder, obj) >= 0);
        }

        public Resolver ChangeResolver()
        {
            // Copy-on-write: the current resolver is copied and the copy installed, so the
            // instance held before is not altered here. Returns null when there is no resolver.
            Resolver ans = resolver;
            if (ans == null)
                return null;

            ans = ans.Copy();

            resolver = ans;
            return ans;
        }

        public Guid uuid
        {
            // Reads through the pull field with no dirty handle.
            get { return pullf_uuid.Get(null); }
            set 
            {
                // Setting the same value does nothing, so no XML write or notification happens.
                if (pullf_uuid.Look == value)
                    return;

                if (underlying != null)
                {
                    // Guid.Empty is written as null, which makes SetAttributeValue remove the
                    // "uuid" attribute.
                    string uuids = (value == Guid.Empty) ? null : value.ToString();
                    using (new rwlock(this, false))
                    {
                        underlying.SetAttributeValue("uuid", uuids);
                    }
                }

                // The field is set after the XML is updated; its notifier Checkuuid then raises
                // "uuid".
                pullf_uuid.Set(value); 
            }
        }

        void Checkuuid()
        {
            _Raise("uuid");
        }

        bool compute_testonly(IMarkDirty m)
        {
            // Any positive long id means the folder is real, so test-only is reported false.
            if (pullf_longid.Get(m) > 0)
                return false;
            return pullf_testonly.Get(m);
        }

        User compute_creatorob(IMarkDirty m)
        {
            long id = pullf_creatorid.Get(m);
            // Id 0 means no creator and yields null.
            if (id == 0)
                return null;
            // Ids outside the open int range, including int.MinValue and int.MaxValue themselves,
            // yield a User carrying an error instead of a lookup.
            if ((id <= int.MinValue || id >= int.MaxValue))
                return new User(0, new Exception("User id is out of range."));
            int idx = Convert.ToInt32(id);
            // User manager is looked up in-process under "BankBoxPortal"; when absent, the result
            // is marked indeterminate through m.Indet with an error User.
            var finder = Repository.InProcess.Get<IUserManager>(MarkDirty.GetHandle(m), "BankBoxPortal");
            if (finder == null)
                return m.Indet(new User(Convert.ToInt32(id), new Exception("Unable to resolve IUserManager")));
            User[] usrs = finder.GetUsers(m, idx);
            // For example id 42 becomes idx 42 and the first user the manager returns for it is
            // used; a null array gives null.
            return (usrs == null) ? null : usrs.FirstOrDefault();
        }

        string compute_creator(IMarkDirty m)
        {
            User creat = pull_creatorob.Get(m);
            // With no resolved User the display text is "Creator unknown".
            if (creat == null)
                return "Creator unknown";
            return creat.NonBlankUserName;
        }

        /// <summary>
        /// Callback from Xml to set the folderviable attribute and from within DataCore after it stakes its claim to folderviable. Must only
        /// take it from the asynch folderviable file.
        /// </summary>
        void ReadViable(XAttribute x)
        {
            // A parseable attribute fixes the stored date, read as UTC. A missing or unparseable
            // one clears the date and the fixed flag so the date is computed from issues, and both
            // paths schedule a viability check.
            if (x != null)
            {
                string v = x.Value;
                if (DateTime.TryParse(v, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime dt))
                {
                    pullf_folderviable.Set(dt);
                    pullf_viabilityfixed.Set(true);
                    CheckFolderViable();
                    return;
                }
            }
            pullf_folderviable.Set(null);
            pullf_viabilityfixed.Set(false);
            CheckFolderViable();
        }

        DateTime? compute_folderviable(IMarkDirty m)
        {
            // A fixed date wins; otherwise the date comes from the container's "IssuesManager".
            if (pullf_viabilityfixed.Get(m))
                return pullf_folderviable.Get(m);
            IssuesManager isman = null;
            if (effectiveContainer != null)
                isman = effectiveContainer.GetAssoc(MarkDirty.GetHandle(m), "IssuesManager") as IssuesManager;

            // With no container or issues manager, the current UTC time is used.
            if (isman == null)
                return DateTime.UtcNow;

            return isman.ComputeViabilityDate(m);
        }

        public bool Discarded
        {
            get
            {
                return _discarded;
            }
            set
            {
                // Only a change from false to true takes effect; setting false is ignored, so a
                // discarded core stays discarded.
                if (value == _discarded)
                    return;
                if (!value)
                    return;
                _discarded = value;
                // Cancels any pending background viability job so nothing is recomputed for a
                // discarded core.
                TrackedJob.UnschedBackground(askforfolderviable);
            }
        }

        void CheckFolderViable() // not the same as just scanning the issues because it keeps track of the derivation of the viable date
        {
            // Discarded cores and already queued or running jobs are skipped, so bursts of changes
            // collapse into one job.
            if (Discarded)
                return;
            if (TrackedJob.IsPendingOrRunning(askforfolderviable))
                return;
            // Runs askforfolderviable after a 400 ms delay.
            TrackedJob.RunDelayed(askforfolderviable, 400);
        }

        void askforfolderviable()
        {
            // Reading the property makes pull_folderviable compute its value; the local is not
            // used afterwards.
            DateTime? fv = folderviable; // sets its own pulled value; side-effect only
        }

        /// <summary>
        /// The viable date for Xml that hasn't been saved yet. 
        /// </summary>
        public DateTime? folderviable
        {
            get
            {
                // Reads through the pulled property with no dirty handle; pull_folderviable's
                // notifier is CheckFolderViable.
                return pull_folderviable.Get(null);
            }
        }

        internal bool setfolderviable(DateTime? value)
        {
            // Only a change between having and not having a date is applied. Replacing one date
            // with another returns false and keeps the old one.
            if (folderviable.HasValue == value.HasValue)
                return false;
            pullf_folderviable.Set(value);
            // A stored date is also marked fixed, and clearing it returns the value to the
            // computed path.
            pullf_viabilityfixed.Set(value.HasValue);
            return true;
        }

        /// <summary>
        /// Exposed list of all errors right now.
        /// Intended for exhaustive final presentation while gathering another reply of as complete a list as practical. 
        /// </summary>
        public IEnumerable<string> errors
        {
            get
            {
                lock (othererrors)
                {
                    // Union drops duplicate messages across both lists, and ToList makes a copy
                    // inside the lock.
                    return othererrors.Union(fatalerrors).ToList();
                }
            }
        }

        /// <summary>
        /// shortcut to check if any errors. 
        /// Should only be used incidentally to gathering a list of what's wrong.
        /// If you want that, use errors. 
        /// </summary>
        /// <seealso cref="errors"/>
        public bool HasErrors
        {
            get
            {
                lock (othererrors)
                {
                    // Both lists are checked under the same lock that guards writes.
                    return othererrors.Count > 0 || fatalerrors.Count > 0;
                }
            }
        }

        /// <summary>
        /// Check to see if there are any fatal errors.
        /// Not intended for UI usage since we expect a UI thread to be waiting for a response and 
        /// we couldn't promise that it would be prompt, particularly not while we're busy generating a report which is using the UIthread. 
        /// 
        /// Spread calls to HasFatalErrors around as needed. 
        /// </summary>
        public bool HasFatalErrors
        {
            get
            {
                lock (othererrors)
                {
                    return fatalerrors.Count > 0;
                }
            }
        }

        /// <summary>
        /// Our order, which is the actual iteration order
        /// when writing the set of notes, the expected order
        /// from outside, and the default for whenever the
        /// explicit order isn't available.
        /// </summary>
        internal ObjNode[] inorder
        {
            get
            {
                // Returns the current snapshot itself; callers must not modify it.
                return _inorder;
            }
        }

        public List<ObjNode> InOrder 
        {
            get
            {
                // Copy of the snapshot, safe to change.
                return inorder.ToList();
            }
        }

        public event Action WhenModified;
        public event Action WhenTempModified;

        /// <summary>
        /// Set by Changed, cleared by AcceptChanges and Clear.
        /// </summary>
        public PullField<bool> pullf_modified = new PullField<bool>();
        /// <summary>
        /// Set by Changed, cleared by TempSaved, AcceptChanges and Clear.
        /// </summary>
        public PullField<bool> pullf_tempmodified = new PullField<bool>();
        public void Changed()
        {
            // WhenTempModified fires only on the first change after the temp flag was cleared.
            if (!pullf_tempmodified.Look)
            {
                pullf_tempmodified.Set(true);
                // CompareExchange with null on both sides reads the event delegate atomically
                // without changing it, so a concurrent unsubscribe cannot null it between the
                // check and the call.
                Action a = System.Threading.Interlocked.CompareExchange(ref WhenTempModified, null, null);
                if (a == null)
                {

                }
                else
                    a();
            }
            // WhenModified fires once per modified period, ending at AcceptChanges or Clear.
            if (pullf_modified.Look)
                return;
            pullf_modified.Set(true);
            Action b = System.Threading.Interlocked.CompareExchange(ref WhenModified, null, null);
            if (b == null)
                return;
            b();
        }

        public void TempSaved()
        {
            // Clears only the temp flag, so the next Changed fires WhenTempModified again while
            // WhenModified stays silent until AcceptChanges.
            pullf_tempmodified.Set(false);
        }

        public bool IsTemporary
        {
            get { return istemp; }
        }

        public bool IsReadOnly
        {
            get;
            set;
        }

        /// <summary>
        /// Installed in Init as the resolver's OnDebugString; the message is kept and also reported
        /// with a stack trace.
        /// </summary>
        public void _AddError(string s)
        {
            lock (othererrors)
            {
                othererrors.Add(s);
            }
            ErrorManagement.ReportStackTrace("FOLDER ERROR: " + s + "\r\n");
        }

        public void AddError(Exception s)
        {
            // Null exceptions are ignored; otherwise only the message is kept while the full
            // exception is reported. Installed as the resolver's OnDebugException.
            if (s == null)
                return;
            lock (othererrors)
            {
                othererrors.Add(s.Message);
            }
            ErrorManagement.ReportException(s);
        }

        public void AddFatal(Exception s)
        {
            // Count before adding decides whether this is the first fatal error; only that first
            // one raises WhenModified.
            int before = 0;
            lock (othererrors)
            {
                before = fatalerrors.Count;
                fatalerrors.Add(s.Message);
            }
            ErrorManagement.WriteToLog("FATAL FOLDER ERROR:\r\n");
            ErrorManagement.ReportException(s);
            if (before == 0)
                WhenModified?.Invoke();
        }

        public void ClearErrors()
        {
            // WhenModified is raised only when fatal errors were present, mirroring AddFatal, so
            // clearing plain errors alone is silent.
            bool hadfatal = false;
            lock (othererrors)
            {
                othererrors.Clear();
                hadfatal = fatalerrors.Count > 0;
                if (hadfatal)
                    fatalerrors.Clear();
            }
            if (hadfatal)
            {
                if (WhenModified != null)
                    WhenModified();
            }
        }

        public static bool DoDirect(object obj, MethodInfo meth)
        {
            // IMarkDirty targets match only on "SetDirty", DatNode targets only on "Invalidate";
            // any other target returns false.
            var md = obj as IMarkDirty;
            if (md != null)
                return meth.Name == "SetDirty";
            var dn = obj as DatNode;
            if (dn != null)
                return meth.Name == "Invalidate";
            return false;
        }

        public static void RaisePutToBackground(Action a)
        {
            if (a != null)
            {
                // Actions wrapping a WeakAction whose target is gone are dropped; every other
                // action is passed to TrackedJob.RunAsync.
                var wa = a.Target as WeakAction;
                if (wa != null)
                {
                    if (!wa.IsAlive)
                        return;
                    if (DoDirect(wa.Target, wa.TargetMethod))
                    {
                        TrackedJob.RunAsync(a);
                        return;
                    }
                }
                else if (DoDirect(a.Target, a.Method))
                {
                    TrackedJob.RunAsync(a);
                    return;
                }
            }
            TrackedJob.RunAsync(a);
        }

        /// <summary>
        /// Its owner lambda reads effectiveContainer at call time, so later changes to the
        /// container are seen.
        /// </summary>
        internal PoolPump poolpump = new PoolPump();

        /// <summary>
        /// Supplies the session for audit user names and the "IssuesManager" for viability and
        /// issue objects; null disables both.
        /// </summary>
        public IDataContainer effectiveContainer = null;
        /// <summary>
        /// While non-null, LogAuditRecord writes nothing.
        /// </summary>
        public IDataContainer _variationsource = null;

        /// <summary>
        /// Used in pseudo objects to tell us under what semantic what our proper behavior is. 
        /// </summary>
        public CloneType asclone = CloneType.Ordinary;

        /// <summary>
        /// Root element of the folder, annotated with this DataCore; null until SetTarget or
        /// LoadXml and again after Clear.
        /// </summary>
        XElement underlying = null;

        /// <summary>
        /// Issues are kept in their own "issues" element, apart from underlying. CurrentXml appends
        /// them to the saved tree, and MonitorXmlChange watches this element.
        /// </summary>
        internal PullField<XElement> pullf_issues = new PullField<XElement>(new XElement("issues")) { MainThreadNotify = MarkDirty.DoNothing };

        /// <summary>
        /// Indicates that a blank was explicitly entered by the user. 
        /// Ignored programmatically. 
        /// </summary>
        internal bool explicitblank = true;

        /// <summary>
        /// Uncompressed audit entries; stored in the saved tree as a gzipped Base64 "journal"
        /// element.
        /// </summary>
        internal XElement journal = new XElement("journal");

        /// <summary>
        /// True only while LoadXml is parsing and building objects.
        /// </summary>
        public bool readingdata = false;

        public DataCore(bool itemp)
        {
            // Init runs before istemp is assigned, so istemp is still false while Init runs.
            Init();
            istemp = itemp;
        }

        public DataCore()
        {
            Init();
            istemp = false;
        }

        public CTDataProviderBase Root
        {
            get
            {
                // First object in order, which SetTarget creates from the root type.
                return inorder.FirstOrDefault();
            }
        }

        public class Accumulator
        {
            /// <summary>
            /// Used by Query: concat true joins text for 'c', false sums decimals for '+'.
            /// </summary>
            public bool concat = false;
            public string totstr = string.Empty;
            public decimal totdec = 0m;
            public SymbolInfo symb = null;
            public Handle h = null;

            public Op totop
            {
                // Returns a StringOp of the joined text or a NumericOp of the sum, according to
                // concat.
                get
                {
                    Op ans = null;
                    if (concat)
                        ans = new StringOp(totstr);
                    else
                        ans = new NumericOp(totdec);

                    return ans;
                }
            }

            public void AdjustPercent()
            {
                // Percent symbols, with EntryType '%', are scaled to fractions; a sum of 12.5 and
                // 7.5 becomes 0.20.
                if (symb != null && symb.EntryType == '%')
                    totdec *= 0.01m;
            }

            public void Do(CTDataProviderBase o)
            {
                if ((o == null))
                    return;

                // Values are read through the resolver with the handle h, so the caller's dirty
                // tracking sees each read; null objects and null values add nothing.
                Op content = Resolver.OnGetData(h, o, symb);
                if (content == null)
                    return;

                if (concat)
                {
                    totstr += content.ToString();
                }
                else
                    totdec += Convert.ToDecimal(content);
            }
        }

        public CTDataProviderBase MainFolder
        {
            get
            {
                ObjNode[] ord = inorder;
                // Index 1 holds the product-type object created by SetTarget; fewer than two
                // objects gives null.
                return (ord == null || ord.Length < 2) ? null : ord[1];    
            }
        }

        void Pulls()
        {
            // Most pulled values get a no-op notifier; only uuid and folderviable react on the
            // main thread.
            pullf_creatorid.MainThreadNotify = MarkDirty.DoNothing;
            pullf_folderviable.MainThreadNotify = MarkDirty.DoNothing;
            pullf_longid.MainThreadNotify = MarkDirty.DoNothing;
            pullf_modified.MainThreadNotify = MarkDirty.DoNothing;
            pullf_tempmodified.MainThreadNotify = MarkDirty.DoNothing;
            pullf_testonly.MainThreadNotify = MarkDirty.DoNothing;
            pullf_uuid.MainThreadNotify = Checkuuid;
            pullf_viabilityfixed.MainThreadNotify = MarkDirty.DoNothing;

            // Generate functions link the computed properties to their source fields.
            pull_creator.generate = compute_creator;
            pull_creator.MainThreadNotify = MarkDirty.DoNothing;
            pull_creatorob.generate = compute_creatorob;
            pull_creatorob.MainThreadNotify = MarkDirty.DoNothing;
            pull_folderviable.generate = compute_folderviable;
            pull_folderviable.MainThreadNotify = CheckFolderViable;
            pull_testonly.generate = compute_testonly;
            pull_testonly.MainThreadNotify = MarkDirty.DoNothing;
        }

        protected void Init()
        {
            // Counts instances in the static created counter with an atomic increment.
            System.Threading.Interlocked.Increment(ref created);
            Pulls();

            poolpump.GetOwner = () => effectiveContainer;

            // All three creation events deliver their handlers through RaisePutToBackground.
            OnNewObjects.WhenFired = RaisePutToBackground;
            OnNewDDObjects.WhenFired = RaisePutToBackground;
            OnUnderivedObjects.WhenFired = RaisePutToBackground;

            // Each instance gets its own Resolver whose hooks call back into this core for errors,
            // queries, special functions, object lookup and modify times.
            resolver = new Resolver();
            resolver.SetDefaults();
            resolver.OnDebugString = _AddError;
            resolver.OnDebugException = AddError;
            resolver.GetDebugStrings = () => errors.ToList();
            resolver.OnDivert = Diverted;
            resolver.OnMathFunction = MathLib;
            resolver.OnWantObject = GlobalObj;
            resolver.OnQuery = Query;
            resolver.OnSpecialDataFunction = DataCoreSpecialData;
            resolver.OnSimulate = OnSim;
            resolver.OnDeserializeObjects = ParseStatic;
            resolver.TestObjectValidity = TestObjectValidity;
            resolver.OnGetDefaultObject = MasterObject;
            resolver.OnGetAllObjects = AllObjects;
            resolver.OnGetModifyTime = GetModifyTime;
        }

        private void MonitorXmlChange(object obj, XObjectChangeEventArgs args)
        {
            // Any change inside the issues tree marks the folder modified, then forwards the
            // change to XmlChanges listeners keyed by the issues element.
            Changed();
            var issuesX = pullf_issues.Look;
            if (issuesX != null)
                XmlChanges.EventManager.Fire(issuesX, new XmlChangeArgs(obj as XObject, args.ObjectChange));
        }

        public void Clear()
        {
            // Tree, object array and issues are reset together under the write lock so readers
            // never see one without the other.
            using (new rwlock(this, false))
            {
                if (underlying != null)
                    underlying.RemoveAnnotations<DataCore>();
                underlying = null;
                _inorder = new ObjNode[0];
                var issuesX = pullf_issues.Look;
                if (issuesX != null)
                    issuesX.Changed -= MonitorXmlChange; // indicated to Xlm that we don't need to monitor it
                pullf_issues.Set(new XElement("issues"));
            }

            productType = null;
            // By now underlying is null, so the uuid setter only updates the field and raises its
            // notification.
            uuid = Guid.Empty;
            pullf_longid.Set(0);
            explicitblank = true;

            // May raise WhenModified if fatal errors were present; the modified flags are then
            // reset at the end.
            ClearErrors();

            lock (journal)
            {
                journal.RemoveAll();
            }

            OnNewObjects.Clear();
            OnUnderivedObjects.Clear();
            OnNewDDObjects.Clear();
            pullf_modified.Set(false);
            pullf_tempmodified.Set(false);
        }

        /// <summary>
        /// Access the backtag array for an object and symbol that just changed, and remove it. If appropriate, add to the those now related via the new target.
        /// </summary>
        /// <param name="dn"></param>
        /// <param name="was"></param>
        /// <param name="willbe"></param>
        internal Op[] AdjustBacktags(DatNode dn, ListOp was, ListOp willbe) // idle during prepare
        {
            // A null DatNode, owner or symbol throws before any back-reference changes.
            if (dn == null)
                throw new Exception("Null DatNode in AdjustBacktags.");
            var o = dn.owner;
            if (o == null)
                throw new Exception("Unknown ObjNode in AdjustBacktags.");
            var s = dn.i;
            if (s == null)
                throw new Exception("Unknown symbol in AdjustBacktags.");

            // Targets are converted through the owner; a null result counts as empty for both old
            // and new.
            var antinew = o.ConvertToList(willbe);
            if (antinew == null)
                antinew = new CTDataProviderBase[0];

            var oldprovs = new CTDataProviderBase[0];
            if (was != null)
                oldprovs = dn.owner.ConvertToList(was);
            if (oldprovs == null)
                oldprovs = new CTDataProviderBase[0];

            // Union with a one-element array holding null adds null to the excluded set, so null
            // entries are never added or removed as back-references.
            var newunold = oldprovs.Union(new CTDataProviderBase[1]);
            var newunnew = antinew.Union(new CTDataProviderBase[1]);
            // Objects in both lists are left alone. For was {A,B} and willbe {B,C}, C gains a
            // back-reference, A loses one, and B is untouched.
            var addnew = new List<CTDataProviderBase>(antinew.Except(newunold)); // idempotent: we have only to deal with the excess, so we can ignore an item which was both new and old.
            var removeold = new List<CTDataProviderBase>(oldprovs.Except(newunnew));

            foreach (var elem in addnew)
            {
                elem.AddReferredToBy(o, s, null);
            }
            foreach (var elem in removeold)
            {
                elem.DropReferredToBy(o, s, null);
            }

            // Slot 3 holds the full new list, slot 1 the added objects and slot 2 the removed
            // ones; slot 0 stays null.
            Op[] ans = new Op[4];
            ListOp lop = new ListOp(TriState.initialstate);
            lop.SetList(antinew);
            ans[3] = lop;
            lop = new ListOp(TriState.initialstate);
            lop.SetList(addnew);
            ans[1] = lop;
            lop = new ListOp(TriState.initialstate);
            lop.SetList(removeold);
            ans[2] = lop;
            return ans;
        }

        public void AcceptChanges()
        {
            // Both flags are cleared only when modified is set; a core that is only temp-modified
            // keeps its temp flag.
            if (pullf_modified.Look)
            {
                pullf_modified.Set(false);
                pullf_tempmodified.Set(false);
            }
        }

        /// <summary>
        /// Return success or failure. If settarget has been called and then we call it with a different target, we must call Clear() instead. 
        /// </summary>
        internal PresetResult SetTarget(Tran wantstran)
        {
            // Errors are cleared first, so the error lists afterwards describe only this attempt.
            ClearErrors();
            if (wantstran == null)
            {
                AddError(new Exception("Cannot set the target type to null. Use Clear() instead."));
                return PresetResult.Failed;
            }
            else if (productType != null)
            {
                // Same type returns Unchanged; a different type returns Failed until Clear resets
                // productType.
                if (productType == wantstran)
                    return PresetResult.Unchanged;
                AddError(new Exception("Change in target type requires a call to Clear() first"));
                return PresetResult.Failed;
            }

            try
            {
                // Root type comes from "2.$$". It may have no derived type, in which case it is
                // used directly, or exactly one, which is used instead; more than one fails.
                Tran roottype = resolver.OnLookupTran("2.$$");
                if (roottype == null || (roottype.deriveinto != null && roottype.deriveinto.Count > 1))
                {
                    AddError(new Exception("Unable to determine root transaction type"));
                    return PresetResult.Failed;
                }
                if (roottype.deriveinto == null || roottype.deriveinto.Count == 0)
                {
                    // pass
                }
                else
                    roottype = roottype.deriveinto[0];

                using (new rwlock(this, false))
                {
                    _inorder = new ObjNode[0];
                    if (underlying != null)
                        underlying.RemoveAnnotations<DataCore>();
                    // A fresh "cvagent" element replaces any previous tree and is annotated with
                    // this core.
                    underlying = new XElement("cvagent");
                    underlying.AddAnnotation(this);
                    // Root is created first so it gets index 0 ("OB20"), then the product object
                    // gets index 1 ("OB21"), which MainFolder and MasterObject rely on.
                    if (NewObject(roottype) == null || NewObject(wantstran) == null)
                        return PresetResult.Failed;
                    productType = wantstran;
                    underlying.SetAttributeValue("productType", productType.ToString());
                }
                // Marks the new folder modified and raises the change events.
                Changed();

                CTDataProviderBase.ActivateVisionRules(MainFolder);

                var issuesX = pullf_issues.Look;
                // Removing before adding keeps a single MonitorXmlChange subscription on the
                // issues element.
                issuesX.Changed -= MonitorXmlChange;
                issuesX.Changed += MonitorXmlChange;

                return PresetResult.Success;
            }
            catch (Exception exc)
            {
                AddError(exc);
                return PresetResult.Failed;
            }
        }

        /// <summary>
        /// If minimum we don't want to import everything we do ordinarily. We'll keep going but the journal will be gone and the fast object query will fail.
        /// The idea is to read something in order to overwrite it so we don't need the whole thing. 
        /// </summary>
        public bool LoadXml(object o, bool minimum)
        {
            // Every load starts from a cleared core; a null source leaves it empty and counts as
            // success.
            Clear();
            if (o == null)
                return true;

            try
            {
                readingdata = true;
                var d = o as XElement;
                if (d == null)
                {
                    // DTD processing is ignored and no external resolver is used while parsing.
                    var readersettings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Ignore, XmlResolver = null };
                    if (o is Stream)
                    {
                        // Streams are read as UTF-8 with byte-order-mark detection, and whitespace
                        // is preserved.
                        using (var sr = new StreamReader(o as Stream, Encoding.UTF8, true))
                        {
                            using (var xr = System.Xml.XmlReader.Create(sr, readersettings))
                                d = XElement.Load(xr, LoadOptions.PreserveWhitespace);
                        }
                    }
                    else if (o is string)
                    {
                        using (var xr = System.Xml.XmlReader.Create(new StringReader(o as string), readersettings))
                            d = XElement.Load(xr, LoadOptions.PreserveWhitespace);
                    }
                    else
                        return true;
                }
                // Any previous DataCore annotation is replaced, so the tree points back to this
                // core alone.
                d.RemoveAnnotations<DataCore>();
                d.AddAnnotation(this);
                var issueslist = d.Elements("issue").ToList();
                // Issue elements that already have a parent are copied into the new "issues"
                // element, so underlying still holds its own issue elements until CurrentXml
                // removes them.
                var issues = new XElement("issues", issueslist);
                using (new rwlock(this, false))
                {
                    underlying = d;
                    pullf_issues.Set(issues);
                }
                explicitblank = d.Attributes("blank").Any((XAttribute b) => (b.Value == ("explicit")));
                if (d.Attributes("uuid").Any())
                {
                    Guid mygu;
                    // Sets the pull field directly rather than through the uuid setter, so the
                    // attribute is not rewritten; unparseable text leaves uuid empty.
                    if (Guid.TryParse(d.Attribute("uuid").Value, out mygu))
                        pullf_uuid.Set(mygu);
                }

                ReadViable(d.Attributes("folderviable").FirstOrDefault());
                if (d.Attributes("productType").Any())
                {
                    string pt = d.Attribute("productType").Value;
                    // An unknown product type throws and ends the load through AddFatal.
                    productType = resolver.OnLookupTran(pt);
                    if (productType == null)
                        throw new Exception("No such productType: " + pt);
                }

                // Only "obj" elements with an id and a "DD40" attribute become objects; the id map
                // links each id to its ObjNode.
                var allobs = d.Elements("obj").Attributes("id").Select(id => id.Parent).Where(p => p.Attributes("DD40").Any()).ToList();
                var escsob = allobs.ToDictionary(ob => ob.Attribute("id").Value, ob => ObjNode.GetOrCreate(ob, this));

                foreach (var node in d.Elements("placeholder").Attributes("id").ToList())
                {
                    // A placeholder whose id matches a real object is removed. Other placeholders
                    // map to null so references to them resolve to nothing.
                    if (escsob.ContainsKey(node.Value))
                        node.Parent.Remove();
                    else
                        escsob.Add(node.Value, null);
                }

                // GetOrCreate is called again on the same elements to build the ordered array.
                var ords = allobs.Select((XElement n) => ObjNode.GetOrCreate(n, this)).ToArray<ObjNode>(); // will auto-create and create datnodes

                using (new rwlock(this, false))
                {
                    _inorder = ords;
                }

                // The steps run in order: all ObjNodes and the id map first, then Pass2 on every
                // DatNode to resolve references, then Pass3 on each object. References can point
                // forward, so all objects must exist before any reference is resolved. The credit
                // records' CT7396 lines go first: a "serial.mismo..." liability reference reads them.
                var datlist = inorder.SelectMany(i => i.datnodes.Values).OrderBy(dn => dn.Key != "CT7396").ToList();
                foreach (var dn in datlist)
                    dn.Pass2(escsob);

                foreach (var oo in ords)
                    oo.Pass3();

                if (!minimum)
                {
                    // Skipped for minimum loads. The journal text is Base64 of gzipped XML, the
                    // reverse of the packing in CurrentXml, and its children and attributes
                    // replace the journal's contents.
                    var j = d.Elements("journal").FirstOrDefault();
                    if (j != null)
                    {
                        XElement rehydrated = null;
                        using (var rdr = new MemoryStream(Convert.FromBase64String(j.Value)))
                        {
                            using (var gz = new System.IO.Compression.GZipStream(rdr, System.IO.Compression.CompressionMode.Decompress))
                            {
                                using (var r = System.Xml.XmlReader.Create(gz))
                                {
                                    rehydrated = XElement.Load(r);
                                }
                            }
                        }
                        lock (journal)
                        {
                            journal.ReplaceAll(rehydrated.Elements(), rehydrated.Attributes());
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Failures are recorded as fatal, and whatever was built before the exception
                // stays in place.
                AddFatal(exc);
                return false;
            }
            finally
            {
                // Runs on every exit path, including the early return for unknown source types.
                explicitblank = true;
                readingdata = false;
            }

            // Loading itself changed the tree, so both modified flags are cleared to treat the
            // loaded folder as unchanged.
            AcceptChanges();
            var xml = pullf_issues.Look;
            if (xml != null)
            {
                // Subscribed only after the load completes, so the build steps above do not
                // trigger MonitorXmlChange.
                xml.Changed -= MonitorXmlChange;
                xml.Changed += MonitorXmlChange;
            }

            CTDataProviderBase.ActivateVisionRules(MainFolder);
            return true;
        }

        internal XElement CurrentXml(bool minimum)
        {
            // No tree gives null, checked again under the lock.
            if (underlying == null)
                return null;

            DateTime? fv = null;
            if (!minimum)
            {
                // Read before taking the lock; a missing date becomes MinValue, which is saved as
                // an empty attribute because its year is before 1800.
                fv = folderviable ?? DateTime.MinValue;
            }

            List<XElement> xmlis = null;

            using (new rwlock(this, false))
            {
                if (underlying == null)
                    return null;
                underlying.SetAttributeValue("blank", explicitblank ? "explicit" : null);
                Platform plat = null;
                int mx = 0;
                var dnlist = new List<DatNode>();

                var myascob = inorder;
                foreach (var i in myascob)
                {
                    // DatNodes of each object are gathered under that object's lock, then bound
                    // outside it.
                    using (new betterlock(i.datnodes))
                    {
                        dnlist.AddRange(i.datnodes.Values);
                    }
                }
                foreach (var dn in dnlist)
                {
                    // BindXml writes each value into the tree and returns the highest placeholder
                    // number it needs; mx keeps the largest.
                    int ix = dn.BindXml(ref plat);
                    if (ix > mx)
                        mx = ix;
                }

                var extraobs = underlying.Elements("placeholder").ToList(); // separate before we enumerate
                // Placeholder elements are trimmed or extended so exactly mx exist. With mx 3 and
                // only "X1" present, "X2" and "X3" are added after it; with no placeholder they
                // follow the last object's element.
                if (extraobs.Count > mx)
                {
                    extraobs.Skip(mx).ToList().Remove();
                }
                else if (extraobs.Count < mx)
                {
                    var lastkid = extraobs.LastOrDefault();
                    if (lastkid == null)
                        lastkid = myascob.Select(i => i.boundto).Last();
                    var addlist = new List<XElement>();
                    for (int i = extraobs.Count + 1; i <= mx; i++)
                        addlist.Add(new XElement("placeholder", new XAttribute("id", "X" + i)));

                    lastkid.AddAfterSelf(addlist);
                }
                // Issues and any journal from an earlier save are removed so they are not
                // duplicated when they are appended again below.
                var issueskeep = underlying.Elements("issue").ToList();
                issueskeep.Remove(); // specially bound; do not put a journal in middle, for example. 
                issueskeep = underlying.Elements("journal").ToList();
                issueskeep.Remove();

                if (minimum)
                    return new XElement(underlying);

                var issues = pullf_issues.Look;
                if (issues == null)
                    xmlis = new List<XElement>();
                else
                    xmlis = issues.Elements().Where((el) => !el.Attributes("delete").Any((XAttribute del) => (del.Value == ("True")))).ToList();
            }

            var viable = new List<Issue>(); // must not be in a rwlock
            if (effectiveContainer != null)
            {
                var isman = effectiveContainer.GetAssoc(null, "IssuesManager") as IssuesManager;
                if (isman != null)
                    viable = xmlis.DescendantsAndSelf("issue").Select(t => isman.GetOrCreateIssue(t)).ToList();
            }
            bool hadDeletes = false;
            var loopend = DateTime.Now.AddSeconds(3);
            // Re-reads every issue's pulled values until none is indeterminate, waiting on the
            // event between passes and giving up after about three seconds in total.
            do
            {
                using (var sew = new SafeEventWait())
                {
                    var h = new Handle(sew.TrySet, sew.TrySet) { FastChanged = sew.TrySet };
                    foreach (var v in viable)
                    {
                        // Issues marked for release are not read further; they only note that
                        // nested deletions must be stripped.
                        if (v.pull_markedtorelease.Get(h))
                        {
                            hadDeletes = true;
                            continue;
                        }

                        v.pull_satisfied.Get(h);
                        v.pull_expected.Get(h);
                        v.pull_groupdef.Get(h);
                    }

                    if (!h.Indeterminate)
                        break;
                    else
                    {
                        var delay = loopend - DateTime.Now;
                        if (delay.TotalSeconds <= 0)
                            break;
                        if (!sew.WaitOne(delay))
                            break;
                    }
                }
            }
            while ((true));
            if (hadDeletes)
            {
                var good = new List<XElement>();
                foreach (var x in xmlis)
                {
                    // Only elements whose child issues carry delete="True" are copied; the copies
                    // lose those children and the originals are not touched.
                    if (x.Elements("issue").Attributes("delete").Any((atr) => atr.Value == ("True")))
                    {
                        var trimx = new XElement(x);
                        var trims = trimx.Elements("issue").Where((chi) => chi.Attributes("delete").Any((XAttribute del) => (del.Value == ("True")))).ToList();
                        trims.Remove();
                        good.Add(trimx);
                    }
                    else
                        good.Add(x);
                }
                xmlis = good;
            }

            XElement jour = null;
            lock (journal)
            {
                if (journal.HasElements)
                {
                    using (var sr = new MemoryStream())
                    {
                        var rj = journal;
                        // Journal is written to XML, compressed with gzip and stored as Base64
                        // text, which LoadXml reverses.
                        using (var gz = new System.IO.Compression.GZipStream(sr, System.IO.Compression.CompressionMode.Compress))
                        {
                            using (var w = System.Xml.XmlWriter.Create(gz))
                            {
                                rj.Save(w);
                                w.Flush();
                            }
                            gz.Flush();
                        }

                        jour = new XElement("journal", Convert.ToBase64String(sr.ToArray()));
                    }
                }
            }

            using (new rwlock(this, false))
            {
                // Skipped for minimum saves; dates are written in "u" format, and dates before
                // 1800 are written as an empty string.
                if (fv.HasValue)
                    underlying.SetAttributeValue("folderviable", (fv.Value.Year < 1800) ? string.Empty : fv.Value.ToString("u"));
                underlying.Add(xmlis);
                if (jour != null)
                    underlying.Add(jour);
                // Issues and journal stay appended to underlying; the caller gets a deep copy of
                // the tree.
                return new XElement(underlying);
            }
        }

        public void SaveXml(Stream m, bool minimum)
        {
            // A null stream or a core without a tree writes nothing.
            if (m == null)
                return;
            var x = CurrentXml(minimum);
            if (x == null)
                return;

            // Output is indented UTF-8 with an XML declaration, one attribute per line, and
            // newlines in text entitized so they survive reading.
            using (var writer = System.Xml.XmlWriter.Create(m, new System.Xml.XmlWriterSettings
            {
                Encoding = Encoding.UTF8,
                CheckCharacters = true,
                Indent = true,
                IndentChars = "  ",
                NewLineHandling = System.Xml.NewLineHandling.Entitize,
                NewLineChars = "\r\n",
                OmitXmlDeclaration = false,
                NewLineOnAttributes = true,
                ConformanceLevel = System.Xml.ConformanceLevel.Document
            }))
            {
                x.WriteTo(writer);
            }
        }

        public enum PresetResult
        {
            Failed = -1,
            Unchanged = 0,
            Success = 1,
            SomeFailed = 2
        }

        public class TypeFilter
        {
            public Tran tran;
            public TypeFilter(Tran t)
            {
                tran = t;
            }

            public bool Satisfy(ObjNode o)
            {
                if (o == null)
                    return false;
                // Objects with no type fail the filter; otherwise the test is whether the type
                // derives from tran.
                var i = o.MyType;
                if (i == null)
                    return false;
                return o.MyType.DerivedFrom(tran);
            }
        }

        protected Op Diverted(object obj, string id)
        {
            // Installed as the resolver's OnDivert; it needs an ObjNode context and a non-empty
            // id, or it throws.
            var n = obj as ObjNode;
            if (n == null)
                throw new Exception("No context in Diverted()");
            if (string.IsNullOrEmpty(id))
                throw new Exception("No id in Diverted()");
            // Ids longer than two characters starting with "EV" yield an empty list before the
            // switch is reached.
            if (id.Length > 2 && id[0] == 'E' && id[1] == 'V')
                return new ListOp(TriState.initialstate);
            // Listed "$$" ids get fixed default values: empty strings, an initial-state date or
            // zero; any other id throws below.
            switch (id)
            {
                case "$$111":
                    var efaultOb = "";
                    return new StringOp(efaultOb);
                case "$$128":
                    var defaultOutputTextual = "";
                    return new StringOp(defaultOutputTextual);
                case "$$112":
                    return new StringOp("");
                case "$$113":
                case "$$114":
                    return new DateOp(TriState.initialstate);
                case "$$120":
                    return new NumericOp(0m);
                case "$$129":
                    return new StringOp("");
                case "$$133":
                    var ansdefaultgraph = "";
                    return new StringOp(ansdefaultgraph);
                case "$$135":
                    var ansrand = "";
                    return new StringOp(ansrand);
            }

            throw new Exception("Diverted lookup not implemented");
        }

        internal CTDataProviderBase GetRoot()
        {
            return inorder.FirstOrDefault();
        }

        private Op GlobalObj(char c)
        {
            // For 'r' the result is a list holding the root object, empty when no object exists;
            // every other character yields an empty list.
            if (c == 'r')
            {
                var ans = new ListOp(TriState.initialstate);
                var datnode0 = GetRoot();
                if (datnode0 != null)
                    ans.SetStatic(datnode0);

                return ans;
            }
            return new ListOp(TriState.initialstate);
        }

        private Op Query(object ctxt, ListOp lop, SymbolInfo si, char qtype, Handle notif)
        {
            ListExpr cnc = null;
            if (lop != null)
                cnc = lop.expr;
            var mehos = ctxt as CTDataProviderBase;
            IEnumerable<CTDataProviderBase> relitives;
            // Queries without a provider context, list expression or symbol, or whose expression
            // evaluates to null, go to the resolver's default query.
            if (mehos == null || cnc == null || si == null)
                return resolver.DfltQry(ctxt, lop, si, qtype, notif);
            else relitives = lop.expr.Eval(notif, mehos);

            if (relitives == null)
                return resolver.DfltQry(ctxt, lop, si, qtype, notif);
            switch (qtype)
            {
                case '+':
                    // XML and date-only symbols are not summed; the value of the first non-null
                    // related object is returned, or the symbol default when there is none.
                    if (si.typeofcompare == OperandType.xmltype || si.typeofcompare == OperandType.dateonly)
                    {
                        var safeObSeed = relitives.FirstOrDefault(ctpb => ctpb != null);
                        Op facetMem = ((safeObSeed == null) ? si.DfltDat : ExtendAccess.GetOpValue(safeObSeed, notif, si));
                        return facetMem;
                    }
                    if (si.typeofcompare != OperandType.num)
                        throw new Exception("Unexpected symbol type in summation: " + si.typeofcompare);
                    // Numeric sums of an empty list return the symbol default instead of zero.
                    var rel = new List<CTDataProviderBase>(relitives);
                    if (rel.Count < 1)
                        return si.DfltDat;
                    var acc = new Accumulator() { symb = si, h = notif };
                    Action<CTDataProviderBase> fold = acc.Do;
                    rel.ForEach(fold);
                    acc.AdjustPercent();
                    return acc.totop;
                case 'c':
                    // Concatenation of an empty list gives an empty string.
                    var slk = new List<CTDataProviderBase>(relitives);
                    if (slk.Count < 1)
                        return new StringOp(string.Empty);
                    var accs = new Accumulator() { symb = si, concat = true, h = notif };
                    Action<CTDataProviderBase> foldstr = accs.Do;
                    slk.ForEach(foldstr);
                    return accs.totop;
                case 'd':
                    // Non-editable symbols report the current UTC time; editable ones report when
                    // the last related object's value was last journaled.
                    if (!si.editable)
                        return new DateOp(DateTime.UtcNow);
                    DateOp dopdef = new DateOp(TriState.initialstate);

                    var last = relitives.LastOrDefault();
                    if (last == null)
                        return dopdef;
                    var outercontainer = last.MyContainer;
                    var find = last.SafeSerial;
                    if (string.IsNullOrEmpty(find) || outercontainer == null)
                        return dopdef;
                    // Key matches LogAuditRecord's "ctxt/symbol" form, such as "OB21/$$40".
                    find += "/" + si;
                    var jcurr = last.GetValueOf(notif, si.ToString());
                    var journ = outercontainer.Journal(null);
                    if (journ == null)
                        return dopdef;

                    var olist = journ.Descendants("e").Attributes("q").Where(q => q.Value == find).Select((XAttribute q) => { return q.Parent; }).ToList();
                    if (!olist.Any())
                        return dopdef;
                    var lastx = olist.Last();
                    // Time is taken from the last matching entry, falling back to its parent's
                    // "t"; any missing piece returns the initial-state date.
                    var stime = lastx.Attribute("t") ?? lastx.Parent.Attribute("t");
                    if (stime == null)
                        return dopdef;
                    DateTime parsedUTC;
                    if (!DateTime.TryParse(stime.Value, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out parsedUTC))
                        return dopdef;
                    return new DateOp(parsedUTC);
                default:
                    throw new Exception("Statistic not implemented: " + qtype);
            }
        }

        public List<CTDataProviderBase> ParseRefs(string path)
        {
            if (string.IsNullOrEmpty(path))
                return new List<CTDataProviderBase>(0);
            // Splits on spaces and braces, so "{OB20 OB21}" gives two tokens.
            var parts = path.Split(new char[] { ' ', '{', '}' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return new List<CTDataProviderBase>(0);
            var refs = parts.Select(str => ParseOneRef(str)).ToList();
            // Unresolved tokens at the end are trimmed, but unresolved ones between valid refs
            // stay as null entries. "OB20 XX" gives one entry and "OB20 XX OB21" gives three.
            int trailing = refs.AsEnumerable().Reverse().TakeWhile(n => n == null).Count();
            if (trailing > 0)
                refs.RemoveRange(refs.Count - trailing, trailing);
            return refs;
        }

        public CTDataProviderBase ParseOneRef(string refstr)
        {
            // Tokens must start with "OB", followed by a hex index and optional dotted parts.
            if (refstr == null || !refstr.StartsWith("OB"))
                return null;
            refstr = refstr.Substring(2);
            var parts = refstr.Split('.');
            uint index = 0;
            if (!uint.TryParse(parts[0], System.Globalization.NumberStyles.AllowHexSpecifier, null, out index))
                return null;
            // Index is hex minus 32: "OB21" is 33 - 32 = 1, the main folder. Because index is
            // unsigned, "OB1F" wraps to a huge value, fails the bounds check and gives null.
            index -= 32;
            ObjNode[] ord = inorder;
            ObjNode found = null;
            if (ord != null && ord.Length > index)
                found = ord[(int)index];
            if (parts.Length == 1)
                return found;
            // A ".mismo" suffix hands the found object and the remaining parts to the Mismo
            // mapper; any other suffix gives null.
            if (parts[1] == "mismo")
                return Mismo.Mapper.Deserialize(found, parts.Skip(2).ToArray());
            return null;
        }

        public ListExpr ParseStatic(string s)
        {
            var refs = ParseRefs(s);
            if (refs == null)
                return new ListExpr() { type = ListExpr.NodeType.empty };
            // No references yields null; otherwise the refs become an explicit object list
            // expression. Installed as the resolver's OnDeserializeObjects.
            if (refs.Count == 0)
                return null;
            var ans = new ListExpr();
            ans.type = ListExpr.NodeType.xlist;
            ans.args = new ListExpr.ObjectList(refs);
            return ans;
        }

        #region CreateNewObject

        internal void StoreStep(CTDataProviderBase src, CTDataProviderBase targ, IStep step)
        {
            // Creation info is recorded only when a step is given and both ends are ObjNodes.
            if (step == null)
                return;
            var src2 = src as ObjNode;
            var targ2 = targ as ObjNode;
            if (src2 == null || targ2 == null)
                return;
            targ2.createinfo = ObjCreation.Create(src2, step);
        }


        /// <summary>
        /// Safe lookalike to a '|' factory. For isolated pseudo objects, the normal iteration over regardingme and my associations won't work. 
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public CTDataProviderBase[] AllocatePseudoObjects(int n) // idle during prepare
        {
            // Counts below 1 give null; each call builds a new TempContainer that shares this
            // core's resolver.
            if (n < 1)
                return null;
            var tc = new TempContainer(resolver);
            return tc.Allocate(n);
        }

        internal object MasterObject()
        {
            ObjNode[] ord = inorder;
            // Same object as MainFolder, returned as object for the resolver's OnGetDefaultObject.
            return (ord == null || ord.Length < 2) ? null : ord[1];
        }

        internal object[] AllObjects()
        {
            ObjNode[] ord = inorder;
            return (ord == null) ? new object[0] : ord.OfType<object>().ToArray();
        }

        private DateTime GetModifyTime(object o, bool created)
        {
            // Invalid or temporary objects get the minimum date. Valid ones get today at 09:00
            // local time, and the created flag does not change the result.
            if (!TestObjectValidity(o) || (o as ObjNode).IsTemporary)
                return DateOp.minimumdate;

            DateTime now = DateTime.Now;
            DateTime ans = new DateTime(now.Year, now.Month, now.Day, 9, 0, 0);
            return ans;
        }

        internal CTDataProviderBase NewObject(Tran type) // idle during prepare
        {
            // Only final-derivation types can be instantiated, and the "$$" "40" symbol must be
            // found three levels up from the type.
            if (type == null)
                return null;
            if (!type.FinalDerivation)
                return null;
            SymbolInfo s = type.within.within.within.FindQ("$$", "40");
            if (s == null)
                return null;
            var ans = new ObjNode();
            ans.within = this;
            ans._mytype = type;

            StringOp tag = new StringOp(type.ToString());

            // The type name is stored as the object's "$$40" value and marked human.
            ans.SetVal("$$40", s, tag).human = true;
            int ix = 0;

            using (new rwlock(this, false))
            {
                // A new array is built with the object appended, and the object is bound into the
                // tree inside the same write lock. The first object gets ix 32, written "OB20" in
                // hex, matching ParseOneRef.
                _inorder = inorder.Concat(new ObjNode[] { ans }).ToArray();
                ix = 31 + _inorder.Length;
                ans.BindXml(underlying);
            }

            // Audit user starts as "system" and may be replaced by CheckBizRule.
            string cu = "system";
            ObjNode.CheckBizRule(ref cu);
            if (!IsTemporary)
                LogAuditRecord(cu, "OB" + ix.ToString("X"), "$$40", null, type.ToString());

            Changed();
            // One event is fired per new object: "$$" extension types fire OnNewDDObjects, types
            // with no derivation source fire OnUnderivedObjects, and the rest fire OnNewObjects.
            if (type.Extension == "$$")
                OnNewDDObjects.Fire();
            else if (type.derivedfrom == null || !type.derivedfrom.Any() )
                OnUnderivedObjects.Fire();
            else
                OnNewObjects.Fire();
            return ans;
        }

        #endregion

        #region Special functions

        internal Op DataCoreSpecialData(string funcname, Op[] args, object ctxt, Handle notif)
        {
            switch (funcname)
            {
                case "CreditLiab":
                    // Takes one list argument. Constant lists come back as they are; otherwise the
                    // first evaluated object is mapped to liability objects, and mapping errors in
                    // xerr are not used.
                    if (args != null && args.Length == 1 && args[0] != null && (args[0] is ListOp))
                    {
                        ListOp expr = (ListOp)(args[0]);
                        if (expr.constant)
                            return expr;
                        var ans = new ListOp(TriState.initialstate);
                        var moblobs = expr.expr.Eval(notif, ctxt as CTDataProviderBase);
                        if (moblobs == null)
                            return ans;
                        var first = moblobs.FirstOrDefault();
                        if (first == null)
                            return ans;
                        XElement xerr;
                        var glist = Mismo.Mapper.MapLiabilities(notif, first, out xerr);
                        if (glist != null && glist.Count > 0)
                            ans.SetList(glist);
                        return ans;
                    }
                    throw new Exception("CreditLiab called with wrong number or type of arguments");
                case "Enumerate":
                    // Takes one list argument. The evaluated objects come back as a Constant list,
                    // which MathLib uses to probe whether a list is static.
                    if (args != null && args.Length == 1 && args[0] != null && (args[0] is ListOp))
                    {
                        ListOp expr = (ListOp)(args[0]);
                        if (expr.constant)
                            return expr;
                        var mehos = ctxt as CTDataProviderBase;
                        if (mehos == null || expr.expr == null)
                            return new ListOp(TriState.initialstate);
                        var ans = new ListOp(TriState.Constant);
                        var relitivesrelitives = expr.expr.Eval(notif, mehos);
                        ans.SetList(relitivesrelitives);
                        return ans;
                    }
                    throw new Exception("Enumerate called with wrong number or type of arguments");
                case "RD_Rate":
                    return new NumericOp();
                case "RD_Decision":
                    return new StringOp(string.Empty);
                case "Reference":
                    // Expects a symbol name and a list. Each related ObjNode gets that symbol's
                    // DatNode marked enforced, and one is created with the symbol default where
                    // the type may contain it. The result is always an empty string.
                    if (args != null && args.Length == 2 && args[0] != null && (args[0] is StringOp) && args[1] != null && (args[1] is ListOp))
                    {
                        var s = resolver.OnLookupQ(notif, ((StringOp)args[0]).str);
                        if (s == null)
                            return new StringOp("Invalid Symbol");
                        if (!s.defined)
                            return new StringOp("Not calculated: " + s);
                        Op ans = new StringOp(string.Empty);
                        ListOp relr = (ListOp)(args[1]);
                        if (relr.constant)
                            return ans;
                        var mehos = ctxt as CTDataProviderBase;
                        if (mehos == null)
                            return ans;
                        var relitivesrelitives = relr.expr.Eval(notif, mehos);
                        if (relitivesrelitives == null)
                            return ans;
                        var haystr = "" + s;
                        foreach (var node in relitivesrelitives)
                        {
                            var n = node as ObjNode;
                            if (n == null)
                                continue;
                            DatNode dn = null;
                            if (n.GetDatNode(haystr, out dn, null))
                            {
                                dn.enforced = true;
                            }
                            else
                            {
                                if (!n.MyType.MayContain(s))
                                    continue;
                                (dn = n.SetVal(haystr, s, s.DfltDat)).enforced = true; // automatically adds itself. 
                            }
                        }
                        return ans;
                    }
                    throw new Exception("Reference called with wrong number or type of arguments");
                case "ForceCache":
                    {
                        // Arguments are a list, a value and a symbol name. Only symbols whose
                        // description contains "(scratch)" are affected.
                        var ansx = args[1].Clone();
                        var gs = ((ListOp)(args[0])).expr;
                        if (gs == null)
                            return ansx;
                        string gf = ((StringOp)(args[2])).str;
                        SymbolInfo gg = resolver.OnLookupQ(notif, gf);
                        if ((gg == null) || !gg.desc.Contains("(scratch)"))
                            return ansx;
                        var mehos = ctxt as CTDataProviderBase;
                        if (mehos == null)
                            return ansx;
                        var gq = gs.Eval(notif, mehos);
                        if (gq == null)
                            return ansx;
                        var ggg = "" + gg;
                        ansx = ansx.Clone();
                        // The value is conformed to the symbol once. Each related object's
                        // existing DatNode is then flagged scratch and given its own clone of that
                        // value.
                        gg.Conform(ansx, false);
                        foreach (var node in gq)
                        {
                            Resolver.OnGetData(null, node, gg);
                            var gqg = node as ObjNode;
                            if (gqg == null)
                                continue;
                            DatNode dropfly = null;
                            if (gqg.GetDatNode(ggg, out dropfly, null))
                            {
                                dropfly.scratch = true;
                                dropfly.ChangeVal(ansx.Clone());
                            }
                        }
                        return ansx;
                    }
            }

            throw new Exception("Don't know how to execution function: " + funcname);
        }

        public Op OnSim(Handle notif, Resolver r, object x, string nam, ListOp lop, string varia)
        {
            return Sim.SpecialProjection.PseudoCopy(notif, r, x, nam, lop);
        }

        public decimal MathLib(string funcname, Resolver r, Op[] args, Handle notif)
        {
            switch (funcname)
            {
                // Arguments are read in reverse: args[4] and args[3] are numbers, and args[2],
                // args[1] and args[0] are strings, the last being a table name.
                case "payment":
                    {
                        var Z = Convert.ToDouble(((NumericOp)(args[4])).num);
                        var Y = Convert.ToDouble(((NumericOp)(args[3])).num);
                        var N = ((StringOp)(args[2])).str;
                        var M = ((StringOp)(args[1])).str;
                        var TBL = ((StringOp)(args[0])).str;
                        return Converta.ToDecimal(Generate.Payment(Z, Y, N, M, TBL, 0d, false, 0m));
                    }
                case "avgbal":
                    {
                        // Argument order is reversed here too: args[1] becomes an int and args[0]
                        // a bool.
                        var Z = ((NumericOp)(args[4])).num;
                        var Y = ((NumericOp)(args[3])).num;
                        var X = ((NumericOp)(args[2])).num;
                        var W = Convert.ToInt32(((NumericOp)(args[1])).num);
                        var U = Convert.ToBoolean(((NumericOp)(args[0])).num);
                        return SuperPayment.Related.AvgBalance(Z, Y, X, W, U);
                    }
                case "avgbalfha":
                    {
                        var Z = ((NumericOp)(args[4])).num;
                        var Y = ((NumericOp)(args[3])).num;
                        var X = ((NumericOp)(args[2])).num;
                        var W = Convert.ToInt32(((NumericOp)(args[1])).num);
                        var U = Convert.ToBoolean(((NumericOp)(args[0])).num);
                        return SuperPayment.Related.AvgBalanceFHA(Z, Y, X, W, U);
                    }
                case "Root":
                    // Constant and linear terms come from args[2] and args[1]. Further
                    // coefficients come from reading the symbol named in args[3] on each object of
                    // list args[0], used only when Enumerate turns it into an explicit object
                    // list.
                    var poly = new roots.DecimalPoly();
                    poly.C0 = ((NumericOp)args[2]).num;
                    poly.U = ((NumericOp)(args[1])).num;
                    var L = args[0] as ListOp;
                    if (L != null && !L.constant)
                    {
                        var xok = ((StringOp)(args[3])).str;
                        var X = r.OnLookupQ(notif, xok);
                        if (X != null)
                        {
                            L = r.OnSpecialDataFunction("Enumerate", new Op[] { L }, r.OnGetDefaultObject(), notif) as ListOp; // gets the list and probes to see if it is static or not
                            if (L != null && L.expr != null && L.expr.type == ListExpr.NodeType.xlist)
                            {
                                var S = L.expr.args as List<object>;
                                foreach (object n in S)
                                {
                                    var C = Resolver.OnGetData(notif, n, X) as NumericOp;
                                    poly.coeffs.Add(C.num);
                                }
                            }
                        }
                    }
                    // Root is searched in the unit interval.
                    return roots.Method.FindRootZeroOne(poly.F);
                case "RootCalendar":
                    var cpoly = new roots.CalendarPoly();
                    // Calendar variant: args[5] to args[1] set constant, periods per year, k1,
                    // leap handling and first payment date, and args[6] names the coefficient
                    // symbol.
                    cpoly.C0 = ((NumericOp)args[5]).num;
                    cpoly.ppy = Convert.ToInt32(((NumericOp)(args[4])).num);
                    cpoly.k1 = Convert.ToInt32(((NumericOp)(args[3])).num);
                    cpoly.ignoreleap = Convert.ToBoolean(((NumericOp)(args[2])).num);
                    cpoly.firstpmt = ((DateOp)(args[1])).dt;
                    var V = args[0] as ListOp;
                    if (V != null && !V.constant)
                    {
                        var xok = ((StringOp)(args[6])).str;
                        var X = r.OnLookupQ(notif, xok);
                        if (X != null)
                        {
                            V = r.OnSpecialDataFunction("Enumerate", new Op[] { V }, r.OnGetDefaultObject(), notif) as ListOp; // gets the list and probes to see if it is static or not
                            if (V != null && V.expr != null && V.expr.type == ListExpr.NodeType.xlist)
                            {
                                var S = V.expr.args as List<object>;
                                foreach (object n in S)
                                {
                                    var C = Resolver.OnGetData(notif, n, X) as NumericOp;
                                    cpoly.coeffs.Add(C.num);
                                }
                            }
                        }
                    }
                    // Prepare runs after all coefficients are added and before the root search.
                    cpoly.Prepare();
                    return roots.Method.FindRootZeroOne(cpoly.F);
            }
            // Names not handled here go to a fresh default Resolver's math function.
            Resolver rdone = new Resolver();
            rdone.SetDefaults();
            return rdone.OnMathFunction(funcname, rdone, args, notif);
        }

        #endregion
    }
}
