/*
 * Keeps a map from string keys to Value cells, shared between threads, where each cell holds one
 * object and a OneShotEvent of subscribers. A reader that passes an IHandle to GetValue, directly
 * or through Get, GetOrCreate or Pull, joins that cell's subscribers. SetValue stores a new object
 * and, if anything subscribed, swaps in a fresh event and fires the old one, so a subscriber must
 * read again to hear of a later change. Delegates stored by key act as typed global functions
 * reached through the Call and Pull overloads. Every dictionary access takes lock(dict);
 * RegisteredValue cells also persist through CTRegistry, and Restart, Refresh and Inspect walk the
 * values that are IRestartableResource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Runtime.CompilerServices;

namespace CT
{
    public class Repository: IRestartableResource
    {
        /// <summary>
        /// Reading creates the cell for a non-empty key if it is absent, through GetPromise, and
        /// wraps the cell rather than its current object in a vProp; null comes back only for a
        /// null or empty key. Writing goes through SetValue, so storing an equal value notifies no
        /// one.
        /// </summary>
        public object this[string key]
        {
            get
            {
                Value promise = GetPromise(key);
                if (promise == null) return promise;
                return new vProp(promise);
            }
            set
            {
                SetValue(key, value);
            }
        }

        public string Source {
            get;
        }

        private Dictionary<string,Value> dict=new Dictionary<string,Value>();

        /// <summary>
        /// Reads the arguments as key/value pairs: ("a", 1, "b") stores only a=1, because the i + 2
        /// &lt;= Length test drops a trailing unpaired item; a pair whose key is not a non-empty
        /// string is skipped.
        /// </summary>
        public Repository(params object[] inits)
        {
            if (inits == null) return;
            for (int i = 0; i + 2 <= inits.Length; i += 2) {
                string s = inits[i] as string;
                if (string.IsNullOrEmpty(s))
                    continue;
                object ob = inits[i + 1];
                SetValue(s, ob);
            }
        }

        /// <summary>
        ///  These are for read-only access by working code sections - which don't interact with other notifier stuff
        ///  so they don't have handles
        /// </summary>
        public T Get<T>(string key) // no notifications
        {
            // A null handle means nothing is subscribed, yet a missing key still gets an empty
            // cell inserted and yields default. A stored object of another type also yields
            // default instead of throwing: a boxed int read with Get<long> gives 0.
            object ret=GetValue(null,key);
            if (ret==null) return default(T);
            if (!(ret is T)) return default(T);
            return (T)ret;
        }
        /// <summary>
        /// Filters by type like the handle-less Get, but h joins the key's cell whether or not a
        /// value exists yet, so a later SetValue on k notifies it.
        /// </summary>
        public T Get<T>(IHandle h, string k) // establish notification
        {
            object ret = GetValue(h, k);
            if (ret == null) return default(T);
            if (!(ret is T)) return default(T);
            return (T)ret;
        }

        /// <summary>
        /// Under the lock, a missing, null or wrongly typed entry is replaced by an Intend&lt;T&gt;
        /// marker, and this caller then runs creator outside the lock and stores the result through
        /// SetValue; this caller gets the object directly and h is not subscribed. A second caller
        /// that finds the marker does not run creator again; unless T is object, its Get&lt;T&gt;
        /// finds no T and returns null but subscribes h, which is notified when the first caller
        /// stores the result.
        /// </summary>
        public T GetOrCreate<T>(IHandle h, string k, Func<T> creator) where T:class
        {
            if(k==null) return null;

            bool missing=false;
            lock (dict)
            {
                Value rvalue;
                if(!dict.TryGetValue(k, out rvalue) ||
                    rvalue==null)
                {
                    Value qv = new Value();
                    qv.setvalue(new Intend<T>());
                    dict[k] = qv;
                    missing = true;
                }
                else if (rvalue.v==null || (!(rvalue.v is T) && ! (rvalue.v is Intend<T>)))
                { rvalue.setvalue(new Intend<T>());
                    missing = true; }
            }
            if (missing)
            {
                T ma=creator();
                if (ma == null) return null;
                SetValue(k,ma);  
                return ma;
            }

            return Get<T>(h,k);
        }

        /// <summary>
        /// Removes an Action earlier added to a key's subscribers; it does nothing for an empty
        /// key, a null action or an unknown key, and never creates a cell.
        /// </summary>
        public void UnGet(string k, Action unsubscribe)
        {
            if (string.IsNullOrEmpty(k)) return;
            if (unsubscribe == null) return;
            lock (dict)
            {
                Value vref;
                if (!dict.TryGetValue(k, out vref)) return;
                if (vref.notifs == null) return;
                vref.notifs.Remove(unsubscribe);
            }
        }

        /// <summary>
        ///  These are used by templates and master documents, whose intended use is for templates and master docs to populate repositories.
        /// </summary>
        public void SetGenerator<T>(string key, Func<IMarkDirty, T> gen)
        {
            // Stored as Func<IMarkDirty,T>, the exact delegate type that Pull<T> looks up for the
            // same key.
            SetFunc(key,gen);
        }

        /// <summary>
        /// Actions and Funcs are stored as plain objects; a Call or Pull overload finds one only
        /// when it asks with a matching delegate type.
        /// </summary>
        public void SetAction(string key, Action gen) {
            SetValue(key, gen);
        }
        public void SetFunc<Ret>(string key, Func<Ret> gen) {
            SetValue(key, gen);
        }
        public void SetFunc<T1,Ret>(string key, Func<T1,Ret> gen) {
            SetValue(key, gen);
        }
        public void SetFunc<T1, T2, Ret>(string key, Func<T1, T2, Ret> gen) {
            SetValue(key, gen);
        }
        public void SetFunc<T1, T2, T3, Ret>(string key, Func<T1, T2, T3, Ret> gen) {
            SetValue(key, gen);
        }

        /// <summary>
        /// With a null m the function runs through Call, so a missing one is logged by
        /// HandleMissingFunction. Otherwise the handle from MarkDirty.GetHandle(m) joins the key's
        /// cell, so replacing the generator notifies it, and a missing generator silently yields
        /// default(T).
        /// </summary>
        public T Pull<T>(IMarkDirty m, string k)  // to store/read something assumed to be initialized somewhere above
        {
            if (m == null) return Call<IMarkDirty, T>(k, m);  // i know m here is null

            Func<IMarkDirty,T> g=Get<Func<IMarkDirty,T>>(MarkDirty.GetHandle(m),k);
            if (g == null) return default(T);
            return g(m);
        }

        /// <summary>
        ///  and these are for the binary/executable application usage mode - call a well known function with a well known type
        /// </summary>
        
        // support for strongly typed global functions & singletons, in the enitre-program context
        public void Call(string key)
        {
            // A missing Action, or a value of another type, makes this a silent no-op; unlike the
            // overloads that take arguments, it logs nothing.
            Action fn = Get<Action>(key);
            if (fn == null) return;
            fn();
        }
        /// <summary>
        /// Returns dflt without logging when no Func&lt;Ret&gt; is stored.
        /// </summary>
        public Ret Call<Ret>(string k, Ret dflt)
        {
            Func<Ret> fnsa = Get<Func<Ret>>(k);
            if (fnsa == null)
            {
                return dflt;
            }
            return fnsa();
        }

        /// <summary>
        /// Virtual, so a subclass may react differently. Example: a missing ChangeRoleSelected that
        /// takes a string and a bool logs "Repository: missing function
        /// 'ChangeRoleSelected(System.String, System.Boolean)' returning System.Boolean".
        /// </summary>
        public virtual void HandleMissingFunction(string funcname, Type returntype, params Type[] argtypes) {
            string sig = "(" + string.Join(", ", from j in argtypes select j.ToString()) + ")";
            ErrorManagement.WriteToLog("Repository: missing function '" + funcname + sig + "' returning " + returntype + "\r\n");
        }

        /// <summary>
        /// Each overload that takes arguments looks up the Func with exactly these type parameters;
        /// when none is stored it logs the signature and returns default(Ret), so a missing bool
        /// function reads as false.
        /// </summary>
        public Ret Call<T1, Ret>(string k, T1 arg1)
        {
            Func<T1, Ret> fnsa = Get<Func<T1, Ret>>(k);
            if (fnsa == null) {
                HandleMissingFunction(k,typeof(Ret),typeof(T1));
                return default(Ret);
            }
            return fnsa(arg1);
        }
        public Ret Call<T1, T2, Ret>(string k, T1 arg1, T2 arg2)
        {
            Func<T1, T2, Ret> fnsa = Get<Func<T1, T2, Ret>>(k);
            if (fnsa == null) {
                HandleMissingFunction(k,typeof(Ret),typeof(T1),typeof(T2));
                return default(Ret);
            }
            return fnsa(arg1,arg2);
        }
        public Ret Call<T1, T2, T3, Ret>(string k, T1 arg1, T2 arg2, T3 arg3)
        {
            Func<T1, T2, T3, Ret> fnsa = Get<Func<T1, T2, T3, Ret>>(k);
            if (fnsa == null) {
                HandleMissingFunction(k,typeof(Ret),typeof(T1),typeof(T2),typeof(T3));
                return default(Ret);
            }
            return fnsa(arg1,arg2,arg3);
        }

        /// <summary>
        /// A null prefix becomes empty and so matches every key. OfType drops values that are not
        /// T, and each matched cell is read through obtainvalue with a null handle, not the
        /// caller's.
        /// </summary>
        public List<T> GetAllWithPrefix<T>(string prefix) {
            prefix = prefix ?? string.Empty;
            List<T> ret = new List<T>();
            lock (dict) { 
                return (from kv in dict where kv.Key.StartsWith(prefix) select kv)
                    .Select(kv => kv.Value.obtainvalue(null)).OfType<T>().ToList();
            }
        }

        //
        //   Internals

        /// <summary>
        ///  GetPromise accessor decouples a lock() over the repository and any subsequent setting for that key
        /// </summary>
        protected Value GetPromise(string k) // promise then set - it takes heap lock
        {
            // Never reads or subscribes; it only makes sure a cell exists, so the caller can keep
            // the Value and assign through it later.
            if(string.IsNullOrEmpty(k)) return null;
            lock (dict)
            {
                Value ret;
                if (!dict.TryGetValue(k, out ret))
                        dict[k]=ret=new Value();
                return ret;
            }
        }


        /// <summary>
        /// For a missing key the new cell starts empty, h is subscribed and marked Indeterminate
        /// because no value is known yet, and null is returned. For an existing cell h is
        /// subscribed and the current object, possibly null, is returned, and Indeterminate is left
        /// alone.
        /// </summary>
        public object GetValue(IHandle h, string k)
        {
            if(string.IsNullOrEmpty(k)) return null;
            object ret=null;
            lock (dict)
            {
                Value v;
                if (!dict.TryGetValue(k, out v))
                {
                    v = new Value();
                    if (h != null)
                    {
                        v.notifs.Add(h);
                        h.Indeterminate = true;
                    }

                    dict[k]=v;
                }
                else
                {
                    ret = v.obtainvalue(h);
                }
            }
            return ret;
        }

        public void SetValue(string k, object v)
        {
            if (string.IsNullOrEmpty(k)) return;
            OneShotEvent or = null;
            lock (dict)
            {
                Value old;
                
                if (!dict.TryGetValue(k, out old)) {
                    old = new Value();
                    dict[k] = old;
                }
                               
                // Nothing happens when nothing changes, meaning null over null or a value whose
                // Equals matches the stored one, so storing the string "x" twice fires subscribers
                // only once.
                if (v == null) {
                    if (old.v == null) return; // dunno, it's debatable whether to refire events on the same value
                } else if (v.Equals(old.v)) return;


                // Virtual: a RegisteredValue also writes the value to CTRegistry here.
                old.setvalue(v); // for registered values it sets disk contents
                // The event is detached while the lock is held and fired after it is released, so
                // handler code does not run inside the dictionary lock.
                if (old.notifs.AnySignals)
                {
                    or = old.notifs;
                    old.notifs = new OneShotEvent();
                }
            }
            if(or!=null) or.Fire();
        }

        /// <summary>
        /// Has to come before any other use of the key, since even a plain Get inserts an ordinary
        /// Value, after which this throws. If the key already holds a RegisteredValue, that one is
        /// kept and val is ignored, though a new RegisteredValue and its CTRegistry read are built
        /// first.
        /// </summary>
        public void EstablishSetting(string nam, object val) {
            if (string.IsNullOrEmpty(nam)) return;
            RegisteredValue rv = new RegisteredValue(nam, val);
            lock (dict) {
                Value v;
                if (dict.TryGetValue(nam, out v)) {
                    rv = v as RegisteredValue;
                    if (rv == null)
                        throw new Exception("Unable to establish setting in repository: value already read/written as ordinary type");
                    return;
                }
                dict[nam] = rv;
            }
        }

        /// <summary>
        /// Resources are gathered under the lock and restarted outside it. Count makes every
        /// resource's Restart run instead of stopping at the first success; the result is true if
        /// at least one reported true, and false when there are none.
        /// </summary>
        public bool Restart()
        {
            // 1.  find all the iprestartable's and pushes

            List<IRestartableResource> irr = new List<IRestartableResource>();
            lock (dict) {
                foreach (KeyValuePair<String, Value> kv in dict) {
                    Value v = kv.Value;
                    if (v == null) continue;
                    // lacking a good dyna cast...
                    IRestartableResource v3 = v.v as IRestartableResource;
                    if (v3 != null) irr.Add(v3);
                }
            }
            // 2. call restart on all of 'em
            return (from j in irr where j.Restart() select j).Count() > 0;
        }

        /// <summary>
        /// Lists keys, not objects, whose values are IRestartableResource, one per line after a
        /// header line; HashSet order is not guaranteed.
        /// </summary>
        public string Inspect()
        {
            HashSet<string> irr = new HashSet<string>();
            lock (dict)
            {
                foreach (KeyValuePair<String, Value> kv in dict)
                {
                    Value v = kv.Value;
                    if (v == null) continue;
                    // lacking a good dyna cast...
                    IRestartableResource v3 = v.v as IRestartableResource;
                    if (v3 != null)
                        irr.Add(kv.Key);
                }
            }
            return "Inspectable resources contained:\r\n" + string.Join("\r\n",irr.ToArray());
        }

        /// <summary>
        /// This really means Restart, for much functionality of page map repository being reinstalled.
        /// </summary>
        public bool Refresh(string subcomponent)
        {
            if (subcomponent == null) return false;
            // An exact key restarts that resource. Otherwise the name is split at its first colon,
            // so "a:b:c" asks resource "a" to Refresh "b:c". A name with no colon that ends in '*'
            // restarts every resource whose key starts with the rest, so "pages*" covers "pages"
            // and "pages1". The Get lookup also inserts an empty cell for a name that is not yet a
            // key.
            IRestartableResource r = Get<IRestartableResource>(subcomponent);
            if (r == null)
            {
                string[] v = subcomponent.Split(new char[] { ':' }, 2);
                if (v.Length < 2) {
                    bool ret = false;
                    if (subcomponent.EndsWith("*")) {
                        // TrimEnd removes every trailing '*', and a bare "*" leaves an empty
                        // prefix that matches all keys; the result is true if any child's Restart
                        // returned true.
                        subcomponent = subcomponent.TrimEnd('*');
                        List<IRestartableResource> children=GetAllWithPrefix<IRestartableResource>(subcomponent);
                        if (children.Any()) {
                            foreach (IRestartableResource child in children) {
                                if (child.Restart())
                                    ret = true;
                            }
                        }
                    }
                    return ret;
                }
                r = Get<IRestartableResource>(v[0]);
                if (r == null) return false;
                return r.Refresh(v[1]);
            }
            else return r.Restart();
        }

        /// <summary>
        /// Uses the same colon routing as Refresh without the '*' form: an exact key gives that
        /// resource's Inspect text, "a:b" gives resource a's InspectItem("b"), and anything else
        /// gives null.
        /// </summary>
        public string InspectItem(string subcomponent)
        {
            if (subcomponent == null) return null;
            IRestartableResource r = Get<IRestartableResource>(subcomponent);
            if (r == null)
            {
                string[] v = subcomponent.Split(new char[]{':'},2);
                if(v.Length<2) return null;
                r = Get<IRestartableResource>(v[0]);
                if (r == null) return null;
                return r.InspectItem(v[1]);
            }
            else return r.Inspect();
        }

        /// <summary>
        /// One static instance, created empty when the class is first used.
        /// </summary>
        public static Repository InProcess = new Repository();

        #region inner classes

        /// <summary>
        /// One cell, holding the stored object and the subscribers to notify when SetValue replaces
        /// it. Any code can read v, but only Value and its subclasses assign it, which is how
        /// RegisteredValue loads its starting value.
        /// </summary>
        public class Value {
            
            public object v
            {
                get;
                protected set;
            }

            /// <summary>
            /// this object will be notified if v changes later..
            /// </summary>
            public object obtainvalue(IHandle h)
            {
                // Each read through here adds h to notifs before returning v.
                notifs.Add(h);
                return v;
            }

            /// <summary>
            /// Virtual so that RegisteredValue can persist each assignment.
            /// </summary>
            public virtual void setvalue(object vnew)
            {
                v = vnew;
            }

            /// <summary>
            /// SetValue replaces this with a fresh event each time it fires, so the object here
            /// changes over the cell's life.
            /// </summary>
            public OneShotEvent notifs = new OneShotEvent();// works alright if threads add/remove themselves serially

            public Value()
            {
            }
        }

        // overrides setvalue to also write to disk
        public class RegisteredValue : Repository.Value {
            /// <summary>
            /// Takes the stored value from CTRegistry at rp and falls back to vdef. When both exist
            /// and their types differ, the stored value is converted to vdef's type, enums by
            /// parsing its string form and others with Convert.ChangeType; for example a stored "7"
            /// with default int 5 becomes int 7. A failed conversion is swallowed and the raw
            /// stored value kept.
            /// </summary>
            public RegisteredValue(string rp, object vdef) {
                registrypath = rp;
                v = CTRegistry.Read(registrypath) ?? vdef;
                if (vdef == null || v == null) return;
                Type carryRaw = vdef.GetType();
                if (carryRaw != v.GetType()) {
                    try {
                        if (carryRaw.IsEnum)
                            v = Enum.Parse(carryRaw, v.ToString());
                        else v = Convert.ChangeType(v, carryRaw);
                    } catch {
                    }
                }
            }

            public string registrypath;

            /// <summary>
            /// Writes every assigned value, null included, to CTRegistry after updating the cell.
            /// </summary>
            public override void setvalue(object vnew) {
                base.setvalue(vnew);
                CTRegistry.Write(registrypath, vnew);
            }
        }

        /// <summary>
        ///  simply a way to store a value that is a standard helper function defined in user code. Used for typed repositories in statically compiled code 
        /// </summary>
        public class Intend<T>
        {
        }
        #endregion
    }
}
