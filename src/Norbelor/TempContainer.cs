/*
 * Implements a data container over a DataCore whose objects are all allocated up front; CreateOne
 * always throws. The container also acts as its own namespace resolver. Named associations are
 * served from the core for a fixed set of names and from a locked dictionary for all others.
 * Writing a name listed in AssocSense ("TestOnly") fires assocchange, which causes the TestOnly
 * pull to recompute. Viable is derived from the core's folderviable value. Both pulls raise
 * property notifications on the main thread. There is no main folder, and sandboxes, cloning and
 * list activation are not supported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Norbelor;
using CT;
using BriveRex;

namespace Norbelor
{
    public class TempContainer : PropertyNotifier, IDataContainer, ICTNamespaceResolver
    {
        DataCore thiscore;
        public IDataContainer master { get; set; }
        public DataCore core { get { return thiscore; }}
        /// <summary>
        /// Fired by SetAssoc for names in AssocSense; readers that asked for those names are
        /// registered here.
        /// </summary>
        OneShotEvent assocchange = new OneShotEvent();
        Dictionary<string,object> associations = new Dictionary<string,object>();
        PullProperty<bool> pull_testonly = new PullProperty<bool>();
        PullProperty<bool> pull_viable = new PullProperty<bool>();
        /// <summary>
        /// Only these association names notify readers when set.
        /// </summary>
        static string[] AssocSense = new string[] { "TestOnly" };

        public TempContainer(CT.Resolver ires)
        {
            // The container resolves namespaces itself through FindNamespace.
            NS = this;
            Pulls();
            thiscore = new DataCore(true);
            // The core is pointed back at this container and given the resolver before any use.
            thiscore.effectiveContainer = this;
            thiscore.resolver = ires;
        }
        /// <summary>
        /// With no core the container reports itself discarded, and setting the flag is ignored.
        /// </summary>
        public bool Discarded { get { if (thiscore == null) return true; return thiscore.Discarded; } set { if(thiscore!=null) thiscore.Discarded = value; } }
        /// <summary>
        /// Creates n ObjNodes owned by the core and appends them to the core's _inorder array by
        /// building a new array under rwlock; e.g. 3 existing objects plus Allocate(2) leave 5,
        /// with the new ones last.
        /// </summary>
        public ObjNode[] Allocate(int n)
        {
            var r = new ObjNode[n];
            for (int x = 0; x < n; x++)
            {
                var newob = new ObjNode();
                newob.within = thiscore;
                r[x] = newob;
            };
            using (new rwlock(thiscore, false))
            {
                var lst = thiscore._inorder.ToList();
                lst.AddRange(r);
                thiscore._inorder = lst.ToArray();
            };
            return r;
        }

        public CTDataProviderBase Root { get { return thiscore.Root; } }
        public CTDataProviderBase MainFolder { get { return null; } }
        public IDataContainer FindSandbox(string nm) { return null; }
        public IDataContainer CreateSandbox(string nm) { return null; }
        public string GetSandboxId(IDataContainer ofc) { return null; }

        /// <summary>
        /// "folderviable" and "longid" come from the core's pulls so the caller is registered for
        /// changes there. Other names register the caller only when listed in AssocSense, which
        /// holds "TestOnly".
        /// </summary>
        public object GetAssoc(IMarkDirty m, string n)
        {
            // These two names come from the core's pulls, so the caller is registered on those
            // pulls rather than on assocchange.
            if (n == "folderviable") return thiscore.pull_folderviable.Get(m);
            if (n == "longid") return thiscore.pullf_longid.Get(m);
            if (m != null && AssocSense.Contains(n)) assocchange.Add(m.SetDirty);
            return GetAssoc(n);
        }
        public object GetAssoc(IHandle h, string n) 
        {
            // Unlike the IMarkDirty overload, the handle is added without a null check.
            if (n == "folderviable") return thiscore.pull_folderviable.Get(h);
            if (n == "longid") return thiscore.pullf_longid.Get(h);
            if (AssocSense.Contains(n)) assocchange.Add(h);
            return GetAssoc(n);
        }
        /// <summary>
        /// A fixed set of names is answered from the core: "journal", "issues", "uuid",
        /// "createdon", "norbelor" (CurrentXml(true)), "full_norbelor" (CurrentXml(false)) and
        /// "HasFatalErrors". "nextaction" is always null. All other names come from the dictionary,
        /// and an absent name gives null.
        /// </summary>
        object GetAssoc(string n)
        {
            if (n == null) return null;
            if (n == "nextaction")
            {
                return null;
            };
            if (n == "journal") return thiscore.journal;
            if (n == "issues")
            {
                var x = thiscore.pullf_issues.Look;
                if (x == null) return x;
                if (x.Annotation<CTDataProviderBase>() == null && MainFolder != null)
                {
                    x.AddAnnotation(MainFolder);
                };
                return x;
            }
            if (n == "uuid") return thiscore.uuid;
            if (n == "createdon") return thiscore.creationdate;
            if (n == "norbelor") return thiscore.CurrentXml(true);
            if (n == "full_norbelor") return thiscore.CurrentXml(false);
            if (n == "HasFatalErrors") return thiscore.HasFatalErrors;
            object o;
            lock (associations)
            {
                if (!associations.TryGetValue(n, out o))
                    o = null;
            };
            return o;
        }
        /// <summary>
        /// Returns the previous value. "folderviable" is cleared by null or an empty string, kept
        /// as-is for a DateTime from year 1800 on, and also cleared by an earlier DateTime. Any
        /// other value, such as "True" from Viable, stamps DateTime.UtcNow.
        /// </summary>
        public object SetAssoc(string n, object setat) 
        {
            if (n == null) return null;
            if (n == "nextaction") return GetAssoc(n);
            if (n == "folderviable")
            {
                var r = thiscore.pull_folderviable.Current;
                DateTime? ed = null;
                if (setat == null || string.IsNullOrEmpty(setat.ToString()))
                { }
                else if (setat is DateTime)
                {
                    var ct = (DateTime)setat;
                    if (ct.Year >= 1800) ed = ct;
                }
                else ed = DateTime.UtcNow;
                thiscore.setfolderviable(ed);
                return r;
            };
            // Assigning "norbelor" is refused by returning an Exception object rather than
            // throwing.
            if (n == "norbelor") return new Exception("You are not permitted to assign to the 'norbelor' value of the container.");
            object o;
            lock (associations)
            {
                if (!associations.TryGetValue(n, out o))
                    o = null;
                // Stored even when setat is null; the previous value is read under the same lock.
                associations[n] = setat;
            };
            // Fired after the lock is released, so woken readers can read the dictionary without
            // waiting on it.
            if (AssocSense.Contains(n))
                assocchange.Fire();
            return o;
        }

        public string SandboxId { get { return null; } }


        public ICTNamespaceResolver NS { get; set; }
        public Repository Session { get; set; }

        public CT.Repository TargetRepository
        {
            get
            {
                if (Session == null) return null;
                // The target repository is looked up in the session under "TargetInfo"; there is
                // none without a session.
                return Session.Get<CT.Repository>("TargetInfo");
            }
        }

        public object GetPlatform(IHandle h)
        {
            var tr = TargetRepository;
            if (tr == null) return null;
            return tr.Get<Platform>("Platform");
        }
        /// <summary>
        /// The argument is accepted directly as an ObjNode, unwrapped from a MismoWrapper, or
        /// unwrapped from a CTDataProviderBase. It is valid only if the result belongs to the
        /// core's inorder list.
        /// </summary>
        public bool IsValidObject(object j)
        {
            ObjNode ob = j as ObjNode;
            Mismo.MismoWrapper mw = j as Mismo.MismoWrapper;
            if (mw != null) ob = mw.UnWrap<ObjNode>();
            if (ob == null)
            {
                var cb = j as CTDataProviderBase;
                if (cb == null) return false;
                ob = cb.UnWrap<ObjNode>();
                if (ob == null) return false;
            };
            var mo = thiscore.inorder;
            if (mo == null) return false;
            return mo.Contains(ob);
        }
        public CTDataProviderBase[] Deserialize(string label)
        {
            // An empty label gives an empty array, but a null from ParseRefs is passed on, so
            // callers must handle both.
            if (string.IsNullOrEmpty(label)) return (new CTDataProviderBase[0]);
            var r = thiscore.ParseRefs(label);
            if (r == null) return null;
            return r.Cast<CTDataProviderBase>().ToArray();
        }
        public CTDataProviderBase CreateOne(ITran type)
        {
            throw new Exception("TempContainers may not create new objects dynamically after initialization");
        }

        public IDataContainer CloneContainer(CloneType type, string modifs) { return null; }
        public IDataContainer VariationOf { get { return thiscore._variationsource; } }
        public CloneType KindOfClone { get { return thiscore.asclone; } }


        public void PutToBackground(Action a) { thiscore.poolpump.Add(a); }
        public void TakeFromBackground(Action a) { thiscore.poolpump.Remove(a); }
        public void AddError(Exception ex) { thiscore.AddError(ex); }
        /// <summary>
        /// Guid returns the core's uuid, long reads the longid pull without registering anyone, and
        /// DateTime returns the creation date; every other type, including int, gives null.
        /// </summary>
        public object GetKey(Type t)
        {
            if (t == typeof(Guid)) { return thiscore.uuid; }
            else if (t == typeof(long)) { return thiscore.pullf_longid.Get(null); }
            else if (t == typeof(DateTime)) { return thiscore.creationdate; };
            return null;
        }
        /// <summary>
        /// Only a non-negative long or a DateTime after the year 2000 is stored; e.g. -1 or a 1999
        /// date returns false and changes nothing.
        /// </summary>
        public bool SetKey(object o)
        {
            if (o == null) return false;
            if (o is long)
            {
                var ln = (long)o;
                if (ln >= 0)
                {
                    thiscore.pullf_longid.Set(ln); return true;
                }
            }
            else if (o is DateTime)
            {
                var dt = (DateTime)o;
                if (dt.Year > 2000)
                {
                    thiscore.creationdate = dt; return true;
                }
            };
            return false;
        }
        public bool IsReadOnly { get { return thiscore.IsReadOnly; } }
        public bool Writeable { get { return !(IsReadOnly); } }

        /// <summary>
        /// Reading through the IMarkDirty overload registers the pull on assocchange, so it
        /// recomputes when SetAssoc("TestOnly") fires.
        /// </summary>
        bool compute_testonly(IMarkDirty m) { return Policy.Cast.GetBoolean(GetAssoc(m, "TestOnly")); }

        private void CheckTestOnly()
        {
            _Raise("TestOnly");
        }
        public bool TestOnly
        {
            get
            {
                return pull_testonly.Get();
            }
            // The setter only stores the association; the getter picks up the new value after
            // assocchange fires the pull.
            set
            {
                SetAssoc("TestOnly", value);
            }
        }

        bool compute_viable(IMarkDirty m)
        {
            // Viable whenever the core's folderviable value is non-null; the read registers on the
            // core's pull.
            return (GetAssoc(m, "folderviable") != null);
        }
        private void CheckViable()
        {
            _Raise("Viable");
        }
        public bool Viable
        {
            get
            {
                return pull_viable.Get();
            }
            set
            {
                // True stores "True", which SetAssoc turns into the current UTC time, while false
                // clears the value.
                if (value) ErrorManagement.DoMessageNotification("This folder will remain viable until reset by the administrator.");
                else ErrorManagement.DoMessageNotification("This folder will stay non-viable so long as there is at least one unsatisfied issue that controls folder viability. Otherwise the effect will be temporary.");
                SetAssoc("folderviable", value ? "True" : null);
            }
        }
        void Pulls()
        {
            pull_testonly.generate = x => compute_testonly(x);
            pull_testonly.MainThreadNotify = CheckTestOnly;
            pull_viable.generate = x => compute_viable(x);
            pull_viable.MainThreadNotify = CheckViable;
        }

        public void SetListActivation(Dictionary<string, bool> current) { throw new NotSupportedException(); }
        /// <summary>
        /// Reports no answer (null) for any key, while SetListActivation throws.
        /// </summary>
        public bool? GetListActivation(IHandle h, string key) { return null; }
        public CTDataProviderBase[] AllocatePseudoObjects(int n) { return thiscore.AllocatePseudoObjects(n); }

        public void LogAuditRecord(string entity, string ctxt, string symbol, string oldvalue, string newvalue) { }

        public ModifyStatus Modifications { get { return ModifyStatus.NoModification; } set { } }

        public event EventHandler OnAltered { add { } remove { } }


        public CTDataProviderBase FindNamespace(string namesp, CTDataProviderBase thi)
        {
            if (thi == null) return null;
            // A null context gives null; otherwise thi is passed as both the source and the
            // context.
            return ExtendedDataSpace.InitAttribute.MapNamespace(namesp, thi, thi);
        }

        public void WhyCreated(CTDataProviderBase src, CTDataProviderBase target, IStep step)
        {
        }
    }
}
