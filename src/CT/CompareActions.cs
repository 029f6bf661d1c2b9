using System;
using System.Collections.Generic;
using System.Linq;

namespace CT
{
	/// <summary>
	/// Helper functions to do various kinds of comparisons, required for cleaning.
	/// Complicated by the presence of 'weakactions', which need more procedure to compare
	/// than normal deletes or methodinfo.
	/// </summary>
	public class CompareActions:IEqualityComparer<Action>   //where Action==System.Action
	{
        /// <summary>
        ///  Compare two delegates (system.actions) -- if they are weak, and refer to the same target, treat them as matching.
		/// (This actually helps Handles -- easiest if the garbagecollected implementation of
		/// MarkDirty becomes unsubscribed by the far end as soon as he's garbage)
        /// </summary>
        public bool Equals(Action x, Action y)
        {
			// Same delegate instance, or both null, matches without looking at targets.
			if (x == y)
				return true;
			if (x == null || y == null)
				return false;
			// Weak actions compare by their wrapper object, so two wrappers for the same
			// subscriber match even though their delegates differ.
			var A = x.Target as ActionWithAttributes;
            
            if (A != null)
            {
                var B = y.Target as ActionWithAttributes;
                if (B != null)
                    return A.Equals(B);
                  else return false; //different types is false
            }
            else//not a weakaction
            {
            // Ordinary delegates match only when both the method and the target are equal; static
            // methods have a null target on both sides.
            if (x.Method != y.Method) return false;
            object tx = x.Target;
            if (tx == y.Target) return true;  //even null==null
            if (tx == null) return false;
            return tx.Equals(y.Target);
            }
        }
        /// <summary>
        /// Must agree with Equals: a weak action hashes through its wrapper, anything else through
        /// method plus target.
        /// </summary>
        public int GetHashCode(Action obj)
        {            
			int ret = 0;
			if (obj == null)
				return ret;
            var W=obj.Target as ActionWithAttributes;
            if (W != null)
                return W.GetHashCode();
			//not weak
            ret+=obj.Method.GetHashCode();
            if (obj.Target!=null)
                ret += obj.Target.GetHashCode();
            return ret;
            
        }

        public static CompareActions Compare = new CompareActions();
    }   //class CompareActions

    public class DependableField : IDirty
    {
        public object owner;
        public virtual bool Dirty
        {
            get { return false ; }
        }
        public virtual void Access(IMarkDirty m)
        {
        }

        protected void DispatchMainThread()
        {
			if (MainThreadNotify == null)
				return;
			if (MainThreadNotify == MarkDirty.DoNothing)
				return;
			// Calls the notifier through a fresh weak wrapper each time, so this field does not
			// keep the notified object alive.
			var m = new WeakAction(MainThreadNotify);
			m.Call();
		}

		/// <summary>
		/// Takes every current dependent and empties the set in one step, so each subscriber is
		/// notified once per change and must subscribe again by reading the field.
		/// </summary>
		public static WeakAction[] suck(WeakHash outof)
		{
            if (outof == null)
				return new WeakAction[0];
			WeakAction[] ret = outof.ToArray();
			outof.Clear();
			return ret;
		}

		protected WeakAction[] accumdep()
		{
			return suck(dependents);
		
		}

		/// <summary>
		/// Returns the delegate that really marks dirty. A pull probe gives null because
		/// subscribing it could recurse; a pass-through replaces SetDirty.
		/// </summary>
		public static Action EffectiveAction(IMarkDirty a)
		{
			if (a == null)
				return null;
			// Probes are never subscribed.
			if (a is PullProbe)
				return null;//might be a great loop
			Action ret = a.SetDirty;
			var asadirtypass = a as IMarkDirtyPassThru;
			if (asadirtypass!=null && asadirtypass.PassThru!=null)
				ret = asadirtypass.PassThru;
			return ret;
		}

        /// <summary>
        /// public because it also helps ErrorManagement
        /// </summary>
		public static List<Action> EffectiveActions(IMarkDirty m)
		{
			var ret=new List<Action>();
            //null gives back an empty list
            if (m == null) return ret;
			var act = EffectiveAction(m);
			return EffectiveActions(act);
		}

		/// <summary>
		///IHandle matters when you are replacing handle on a plane list, and
		///you want to know how many effective actions you've gained
		///or if you're adding an 'effective' action yourself
		/// </summary>
		public static List<Action> EffectiveActions(Action root)
		{
			var ret = new List<Action>();
			if (root == null) return ret;
			var tgt = root.Target;
			if (tgt == null)
			{
				ret.Add(root);
				return ret;
			}
			var decHandle = tgt as IHandle;
			if (decHandle != null)
			{
				var qrHandle = fromIHandle(decHandle).ToList();
				foreach (var qrac in qrHandle)
					ret.AddRange(EffectiveActions(qrac));
			}
			else
			{
				var passthru = tgt as IMarkDirtyPassThru;
				if (passthru != null && passthru.PassThru != null)
					ret.AddRange(EffectiveActions(passthru.PassThru));
				else ret.Add(root);
			}
			return ret;
		}

		/// <summary>
		/// Empty or null input subscribes nothing. Each leaf action is wrapped weakly before it is
		/// stored.
		/// </summary>
		public static void AddDep(IMarkDirty m, WeakHash addto)
		{

			var eff = EffectiveActions(m);
			if (!eff.Any()) return;
			foreach (var v in eff)
			{
				TestQuality(v);
				addto.Add(new WeakAction(v));
			}
		}
		/// <summary>
		/// Add a dependent to be notified when this field changes.
		/// </summary>
		/// <param name="m"></param>
		protected void AddDependent(IMarkDirty m)
		{
			AddDep(m, dependents);
		}


		/// <summary>
		/// Yields FastChanged, Changed and Ready with duplicates removed, so one handle does not
		/// register the same action twice.
		/// </summary>
		private static IEnumerable<Action> fromIHandle(IHandle h)
		{
			if (h == null) yield break;
			Action q = h.FastChanged;
			if (q != null)
				yield return q;
            Action r = h.Changed;
            if ((r != null && !CompareActions.Compare.Equals(r, q)))//equality ignores weakness
                yield return r;
           var w = h.Ready;
           if (w != null && !CompareActions.Compare.Equals(w, r) && !CompareActions.Compare.Equals(w, q))
               yield return w;
				
			yield break;
		}

		public class Basics
		{
			/// <summary>
			/// Runs once at type load to check that weak actions to static methods stay alive and
			/// can be called; dependents registered through DoNothing rely on that.
			/// </summary>
			public Basics()
			{
				var m = new WeakAction(MarkDirty.DoNothing);
				if (!m.IsAlive)
				{
					System.Diagnostics.Debug.Fail("WeakActions to static methods are never alive!");
					System.Diagnostics.Debugger.Break();
				}
				try
				{
					m.Call();
				}
				catch (Exception e )
				{
					System.Diagnostics.Debug.Fail("WeakAction call on MarkDirty.Dothing: "+e.Message);
					System.Diagnostics.Debugger.Break();
				}
			}
		}

		private static Basics testbasics = new Basics();
		private static HashSet<Type> weaktargets = new HashSet<Type>();
		private static HashSet<Action> held = new HashSet<Action>();
		/// <summary>
		/// Checks each target type only once, under the lock. Types generated for lambdas are
		/// reported, since a closure can be collected and silently drop its weak subscription.
		/// </summary>
		private static void TestQuality(Action a)
		{
			var targ = a.Target;
			if (targ == null) return;
			var ty = targ.GetType();
			lock (weaktargets)
			{
				if (!weaktargets.Add(ty)) return;

			}

			if (ty.FullName.Contains("DisplayClass"))//weird but works
			{
				ErrorManagement.ReportStackTrace("Possible closure as target of subscription");
			}

		}

        /// <summary>
        /// Reports a main-thread read only when the reader can be told of neither a change nor a
        /// completion.
        /// </summary>
        protected void NoNotify(IMarkDirty m)
        {
            if (m != null) return;//owner can respond to notify
            if (MainThreadNotify != null) return;//owner can respond to 'complete' notify
            string mess = "Naive main thread access to pull-value without means given to post change/completion notifications: " + this.ToString();
            ErrorManagement.ReportStackTrace( mess);
        }
        /// <summary>
        /// Holds weak actions only, so subscribers are never kept alive by this field.
        /// </summary>
        protected WeakHash dependents = new WeakHash();
		
	
		public Action MainThreadNotify = null;
	}	//class dependable field

}//close namespace
