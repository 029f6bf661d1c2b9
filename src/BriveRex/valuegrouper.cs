/*
 * Presents one named property across a group of objects as a single value. Out reads as the shared
 * value when every member agrees and as null otherwise. Writing Out sets the property on all
 * members. The value is computed lazily by a PullProperty. It is marked dirty on Add, on writes,
 * and on change notifications from members, and the "Out" notification is raised on the main
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CT;
using System.ComponentModel;
using System.Reflection;

namespace BriveRex
{
    public class ValueGrouper : PropertyNotifier
    {
        public PullProperty<object> pull_out = new PullProperty<object>();

        string myprop;
        List<object> mygroup = new List<object>();

        public ValueGrouper(string prop) { myprop = prop; Pulls(); }

        public void Add(object o)
        {
            if (o == null) return;
            mygroup.Add(o);
            pull_out.SetDirty();
        }

        void Pulls()
        {
            pull_out.generate = compute_out;
            pull_out.MainThreadNotify = CheckOut;
        }
        void CheckOut() { _Raise("Out"); }
        object compute_out(IMarkDirty m)
        {
            // Works on a snapshot of the group. Values 3, 3, 3 give 3, while 3, 4 give null, which
            // cannot be told apart from an all-null group.
            var bits = new List<object>(mygroup);
            if (!bits.Any()) return null;
            string p = myprop;
            if (string.IsNullOrEmpty(p)) return null;
            var fir = GetPropertyVal(m, p,bits.First());
            if(bits.Skip(1).All(i=>object.Equals(GetPropertyVal(m,p,i),fir))) return fir;
            return null;
        }

        public object Out
        {
            get { return pull_out.Get(null); }
            set
            {
                object r = null;
                // The current value is read under MTWaits. An equal value returns early, so
                // members are not rewritten.
                using (new MTWaits()) { r = Out; }
                if (object.Equals(r, value)) return;
                var bits = new List<object>(mygroup);
                if (bits.Any())
                {
                    string p = myprop;
                    if (!string.IsNullOrEmpty(p))
                    {
                        foreach (object o in bits)
                            SetPropertyVal(p, o, value);
                    }
                }
                pull_out.SetDirty();
            }
        }

        object GetPropertyVal(IMarkDirty m, string pn, object o)
        {
            if (o == null) return null;
            var pps = o as IPullPropertySource;
            if (pps != null)
            {
                var r = pps.Pull(m, pn);
                // A pull source is tried first. A null result, or a NoSuchPullPropertyException
                // returned as the value, falls back to reflection.
                if (r != null && !(r is NoSuchPullPropertyException)) return r;
            }
            Type type = o.GetType();
            try
            {
                PropertyInfo tprop = type.GetProperty(pn);
                if (tprop == null || !tprop.CanRead) return null;
                var inpc = o as INotifyPropertyChanged;
                // Removing the handler before adding it keeps this grouper to one subscription per
                // object, however often it is read.
                if(inpc!=null) { inpc.PropertyChanged-=testprop; inpc.PropertyChanged+=testprop; }
                return tprop.GetValue(o, null);
            }
            catch { return null; }
        }
        void testprop(object sender, PropertyChangedEventArgs e)
        {
            // A null property name means all properties changed. The handler unsubscribes because
            // the next computation subscribes again.
            if (e.PropertyName != null && e.PropertyName != myprop) return;
            var inpc = sender as INotifyPropertyChanged;
            if(inpc!=null)
            inpc.PropertyChanged-=testprop;
            pull_out.SetDirty();
        }

        void SetPropertyVal(string pn, object o, object v)
        {
            if (o == null || string.IsNullOrEmpty(pn)) return;
            Type type = o.GetType();
            try
            {
                PropertyInfo tprop = type.GetProperty(pn);
                if (tprop == null || !tprop.CanWrite) return;
                // Null written to a value-type property becomes that type's default, so an int
                // property gets 0. Any failure while writing is swallowed.
                if(v==null && tprop.PropertyType.IsValueType) v=Activator.CreateInstance(tprop.PropertyType);
                tprop.SetValue(o, v, null);
            }
            catch { }
        }
    }
}
