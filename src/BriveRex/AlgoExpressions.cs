/*
 * Builds, once per session, a chain of lazily computed values that turns a data provider into a
 * dictionary of list definitions, each wrapped with that provider, and adds a wrapper that
 * redirects paths to a positional child. ScopedListResolver attaches each PullProperty's generator
 * in Pulls. Each compute method reads its upstream pulls through the same IMarkDirty, so db feeds
 * target and company, target feeds the repository lookup, and all of them feed the scoped
 * definitions. Phantom prefixes every get and set path with a positional step and runs a stored
 * script after the first set that yields a data provider.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using CT;
namespace BriveRex
{
    public class ScopedListResolver: PropertyNotifier
    {
        public PullProperty<CTDataProviderBase> pull_db= new PullProperty<CTDataProviderBase>();
        public PullProperty<string> pull_target=new PullProperty<string>();
        public PullProperty<string> pull_company=new PullProperty<string>();
        PullProperty<Repository> pull_trepos=new PullProperty<Repository>();
        /// <summary>
        /// Taken from the provider at construction and read by compute_db and compute_trepos; when
        /// it is null, both return null and every downstream pull yields null.
        /// </summary>
        Repository session=null;
        public PullProperty<Dictionary<string, ScopedListDef>> pull_scopedefs =new PullProperty<Dictionary<string, ScopedListDef>>();
        protected ScopedListResolver(CTDataProviderBase b)
        {
            if (b != null)
                session=b.Session;
            // The generators must be attached here, before any Get on the pulls.
            Pulls();
        }
        private CTDataProviderBase compute_db(IMarkDirty m)
        {
            // The provider comes from the session's "DB" entry rather than from the constructor
            // argument, so the pull follows whatever the session holds.
            return session?.Get<CTDataProviderBase>(MarkDirty.GetHandle(m),"DB");
        }
        private string compute_target(IMarkDirty m)
        {
            return pull_db.Get(m)?.Target;
        }

        private string compute_company(IMarkDirty m)
        {
            var d = pull_db.Get(m);
            if (d == null)
                return null;
            var i = d.getcompany(MarkDirty.GetAction(m));
            // A missing company is passed through m.Indet instead of being returned directly.
            if (i == null)
                return m.Indet(i);
            return i;
        }
        /// <summary>
        /// populate the dependant fields
        /// </summary>
        private void Pulls()
        {
            pull_company.generate=compute_company;
            pull_company.MainThreadNotify = MarkDirty.DoNothing;
            pull_db.generate = compute_db;
            pull_db.MainThreadNotify = MarkDirty.DoNothing;
            pull_scopedefs.generate = compute_scopedefs;
            pull_scopedefs.MainThreadNotify = MarkDirty.DoNothing;
            pull_target.generate=compute_target;
            pull_target.MainThreadNotify = MarkDirty.DoNothing;
            pull_trepos.generate=compute_trepos;
            pull_trepos.MainThreadNotify = MarkDirty.DoNothing;
        }
        private Repository compute_trepos(IMarkDirty m)
        {
            if (session == null)
                return null;
            var targ = pull_target.Get(m);
            if (string.IsNullOrEmpty(targ))
                return null;
            var k = MarkDirty.GetHandle(m);
            var tr = session.Get<Repository>(k,"TargetInfo");
            // Falls back to the in-process repository keyed by the target name; for example,
            // target "Alpha" looks up "Alpha.TargetInfo".
            if (tr==null)
                tr=Repository.InProcess.Get<Repository>(k, targ+".TargetInfo");
            return tr;
        }
        public static ScopedListResolver FromContext(CTDataProviderBase b)
        {
            if (b == null)
                return null;
            var sess = b.Session;
            if (sess == null)
                return null;
            // A provider that is not a main folder is replaced by its container's main folder, and
            // null is returned if either is missing.
            if (!b.IsMainFolder)
            {
                if (b.MyContainer == null)
                    return null;
                b = b.MyContainer.MainFolder;
                if (b == null)
                    return null;
            }
            // The resolver is stored under a fixed key with a null handle, so the session keeps
            // one instance built from whichever main folder arrived first.
            var owner=sess.GetOrCreate<ScopedListResolver>(null,"ScopedListResolver",()=>new ScopedListResolver(b));
            return owner;
        }
        /// <summary>
        /// Return a dictionary of the list definitions scoped to the current data provider
        /// </summary>
        private Dictionary<string, ScopedListDef> compute_scopedefs(IMarkDirty m)
        {
            var b = pull_db.Get(m);
            if (b == null)
                return null;
            var company = pull_company.Get(m);
            // Company, target and repository are all required, and any missing one makes the whole
            // result null.
            if (string.IsNullOrEmpty(company))
                return null; 
            var tt = pull_target.Get(m);
            if (string.IsNullOrEmpty(tt))
                return null;
            var trepos = pull_trepos.Get(m);
            if (trepos == null)
                return null;
            // ListDefs is created at most once per target repository and then reused from it.
            var ld = trepos.GetOrCreate<ListDefs>(MarkDirty.GetHandle(m), "ListDefs", ()=>new ListDefs(tt, trepos));
            if (ld == null)
                return null;
            var defs=ld.pullf_alldefs.Get(m);
            if (defs == null)
                return null;
            // A new dictionary is built on each computation, keeping the source keys and wrapping
            // each definition with the provider b.
            var n = new Dictionary<string, ScopedListDef>();
            foreach(var dd in defs) {
                n[dd.Key]=new ScopedListDef(dd.Value, b);
            }
            return n;
        }
    }
    public class ScopedListD
    {
        public ScopedListD()
        {

        }
    }
    /// <summary>
    /// A wrapper class for running a script after data is filled in to the autonewbean
    /// </summary>
    public class Phantom : CTDataProviderWrapper
    {
        /// <summary>
        /// A way to refer to the autonew, if it were there
        /// </summary>
        public String bump { get; private set; }
        /// <summary>
        /// if not null, a script we need to run after path setting takes place
        /// </summary>
        public String onexpanding { get; private set; }
        /// <summary>
        /// wrap a positional item, optionally with a script to run once the item has been created by a set
        /// </summary>
        /// <param name="bas">original or source</param>
        /// <param name="pway">e.g. Component</param>
        /// <param name="pos">position of the item</param>
        /// <param name="onexpand">script to run after the item is created</param>
        public Phantom(CTDataProviderBase bas, String pway, int pos, string onexpand=null): base(bas)
        {
            onexpanding = onexpand;
            // For example, pway "Component" and pos 3 give "Component[position()='3']/", which is
            // prepended to every path.
            bump=pway+string.Format("[position()='{0}']/", pos);
        }
        public override object GetValueOf(IHandle cb, string path)
        {
            return wrapped.GetValueOf(cb, bump+path);
        }
        public override object SetValueOf(string path, object val, SetFlags flgsin)
        {
            if (onexpanding != null)
            {
                // Enforce is added only while a script is still pending.
                flgsin |= SetFlags.Enforce;
                // set the value of the item
                var t = wrapped.SetValueOf(bump+path, val, flgsin);
                var z = t as CTDataProviderBase;
                if (z != null)
                {
                    // The script runs only when the set returns a CTDataProviderBase; otherwise
                    // onexpanding is kept, and the next set tries again.
                    z.ExecuteScript("oninsert Script", onexpanding);
                    onexpanding = null; // we've done it now
                }
                return t;

            }
            return wrapped.SetValueOf(bump+path, val, flgsin);
        }
        public override Object Context
        {
            get
            {
                // Combines the container's Guid key, the wrapped provider's serial and the
                // positional prefix, so two wrappers over one provider with different positions
                // get different contexts.
                return IDataContainerHelper.GetKey<Guid>(wrapped.MyContainer).ToString() + "/" + wrapped.SafeSerial + "/" + bump;
            }
        }
        /// <summary>
        /// Two Phantoms are equal when their prefixes match and their wrapped providers compare
        /// equal with ==; GetHashCode uses the same two parts.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == this)
                return true;
            var n = obj as Phantom;
            if (n == null)
                return false;
            if (n.bump != bump)
                return false;
            return n.wrapped == wrapped;
        }
        public override int GetHashCode()
        {
            return wrapped.GetHashCode() + bump.GetHashCode();
        }
    }
}
