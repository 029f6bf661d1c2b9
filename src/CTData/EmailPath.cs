/*
 * Gives an email recipient three pulled string properties (Address, Role and Description), each
 * read from a data provider that the object holds only weakly. The constructor stores the provider
 * and then Pulls wires each PullProperty to a compute method and a notify method. Each compute
 * method first recovers the provider and returns a fallback when it is gone. Otherwise it reads
 * through a Handle taken from the IMarkDirty argument and checks Indeterminate on that handle
 * before trusting the result.
 */
using System;
using System.ComponentModel;
using CT;
using Sim;
using BriveRex;

using System.Linq;
namespace CTData
{
    public class EmailPath : PropertyNotifier
    {
        /// <summary>
        /// When set, ToString returns this instead of the provider's serial, and Address reads this
        /// path in place of the fixed field; two exact values give fixed Role text.
        /// </summary>
        public string directpath;
        /// <summary>
        /// Returned as Address once the weak reference no longer yields a provider.
        /// </summary>
        public string directvalue;
        public override string ToString()
        {
            if (!string.IsNullOrWhiteSpace(directpath)) return directpath;
            CTDataProviderBase db = null;
            if (!isin.TryGetTarget(out db) || db == null) return null;
            return db.SafeSerial;
        }
        /// <summary>
        /// A weak reference, so the path does not keep the provider alive; every compute method
        /// must call TryGetTarget before use.
        /// </summary>
        System.WeakReference<CTDataProviderBase> isin = new System.WeakReference<CTDataProviderBase>(null);
        internal PullProperty<string> pull_address = new PullProperty<string>();
        internal PullProperty<string> pull_role = new PullProperty<string>();
        internal PullProperty<string> pull_description = new PullProperty<string>();

        public EmailPath(CTDataProviderBase db)
        {
            isin.SetTarget(db); Pulls();
        }


        /// <summary>
        /// Must run before the first Get on any pull property, because a PullProperty has no
        /// generator until this assigns one.
        /// </summary>
        void Pulls()
        {
            pull_address.generate = compute_address;
            pull_address.MainThreadNotify = CheckAddress;
            pull_description.generate = compute_description;
            pull_description.MainThreadNotify = CheckDescription;
            pull_role.generate = compute_role;
            pull_role.MainThreadNotify = CheckRole;
        }

        string compute_address(IMarkDirty m)
        {
            CTDataProviderBase db = null; if (!isin.TryGetTarget(out db)) return directvalue;
            if (isin == null) return directvalue;
            Handle h = MarkDirty.GetHandle(m);
            string ret;
            if(!string.IsNullOrEmpty(directpath))
                ret = Policy.Cast.ToString(db.GetValueOf(h, directpath));
            else 
                ret = Policy.Cast.ToString(db.GetValueOf(h, "CT9485"));
            // While the read is still indeterminate, Address reports null, whereas Description
            // below reports the text "getting..." instead.
            if (h.Indeterminate) return null;
            return ret;
        }
        void CheckAddress() { _Raise("Address"); }
        public string Address { get { return pull_address.Get(null); } }

        string compute_role(IMarkDirty m)
        {
            // These two paths map to fixed labels without consulting the provider; any other path
            // becomes the role itself, or null once the provider is gone.
            if (directpath == "container:creator") return "Folder creator";
            else if (directpath == "presentationDS:UserName") return "Current login";
            CTDataProviderBase db = null; if (!isin.TryGetTarget(out db) || db == null) return null;
            return directpath;
        }
        void CheckRole() { _Raise("Role"); }
        public string Role { get { return pull_role.Get(null); } }
        string compute_description(IMarkDirty m)
        {
            CTDataProviderBase db = null; if (!isin.TryGetTarget(out db) || db == null) return null;
            Handle h = MarkDirty.GetHandle(m);
            string ret = Policy.Cast.ToString(db.GetValueOf(h, CTDatRef.Join("*CT9488", "CT9841")));
            if (h.Indeterminate) return "getting...";
            return ret;
        }
        void CheckDescription() { _Raise("Description"); }
        public string Description { get { return pull_description.Get(null); } }
    }
}
