using System;
using System.Linq;

namespace CT
{
	/// <summary>
	/// A simple MarkDirty class. SetDirty marks dirty, Validate tests dirty, and its
	/// dependent Action is notified only when it transitions from Clean to Dirty.
	/// "Dependents" can be added and removed.
	/// </summary>
	public class MarkDirty : DependableField, IMarkDirty
	{
		public static Func<Type, object> CreateCollection = null;

        /// <summary>
        /// At this amount and above dependable fields consider their delegates reliable.
        /// </summary>
        public static byte SufficientEvidenceToVerify = 3;

        public static void DoSynchronous() { }
        public static void DoNothing() { }
        /// <summary>
        /// Returns a strong delegate; the caller must wrap it if it wants it weak.
        /// </summary>
        public static Action GetAction(IMarkDirty m)
        {
            if (m == null) return null;
            return m.SetDirty;
        }

        public static Handle GetHandle(IMarkDirty m)
        {
            if (m == null) return null;
            return m as Handle ?? new WrapHandle(m);
        }

		/// <summary>
		/// In some cases null is okay, and you'll get back null.
		/// </summary>
		public static Handle GetWeakerHandle(IMarkDirty m)
		{
			// A handle with no Ready is returned as it is. Otherwise a new handle keeps only one
			// action, FastChanged first, then Changed, then Ready, and that goes in Changed.
			if (m == null) return null;
			var h = m as Handle;
			if (h != null)
			{
				if (h.Ready == null) return h;
				return new Handle() { Changed = h.FastChanged ?? h.Changed ?? h.Ready };
			}
			else return new Handle() { Changed = m.SetDirty };
		}


		public static Handle GetHandleForAction(Action a)
		{
			if (a == null) return null;
            return new Handle(a) { FastChanged = a };
		}


		/// <summary>
		/// in most cases, same as GetHandle (so invalidation will not set-clear)
		/// but for some cases (eg Memorable owners) when the other guy definitely hasn't
		/// got features that require non-clearing, you can pass in a clearing-kind of
		/// invalidation
		/// </summary>
		public static Handle GetClearingHandle(IMarkDirty m)
		{
			// An existing clearing wrapper is reused. Objects that are not MarkDirty fall back to
			// the non-clearing handle.
			if (m == null) return null;
			var w = m as WrapClearHan;
			if (w != null) return w;
			var md = m as MarkDirty;
			if (md==null) return GetHandle(m);
			return new WrapClearHan(md);
		}

		/// <summary>
		/// Always returns a handle that has Ready. This changes a passed-in Handle in place by
		/// giving it DoNothing.
		/// </summary>
		public static Handle GetResponsiveHandle(IMarkDirty m)
		{
			if (m == null) return new Handle() { Ready = DoNothing };
			var h = m as Handle;
			if (h != null)
			{
				if (h.Ready == null)
					h.Ready = DoNothing;
				return h;
			}
			h = new Handle() { Ready = m.SetDirty };
			return h;
		}
		public static IHandle  BestHandleForThread(Action h)
		{
			if (h == null) return null;
			return new Handle() { Ready = h };
		}

		public virtual bool Async
		{
			get { return false; }
		}
		/// <summary>
		/// If a field is indeterminate for the most recent evaluation or set, the dependent
		/// objects may demand to be recalculated with every single pull.  However, without invalidation,
		/// they won't call PULL in the first place, so really all it does is suppress the
		/// setting of Indeterminate on the dependent object.
		/// If you want MY Indeterminate to demand pulling from me, you want the 'unknowable' feature,
		/// which is the INVERTED meaning of false here.
		/// </summary>
		public virtual bool Indeterminate
		{
			get;
			set;
		}
        /// <summary>
        /// Test for whether the value currently stored is stale -- for eager pull, the queriers
        /// will have been notified whenever it transitions to stale mode, so until the next
        /// recalculation happens, they will consider the value okay enough -- in memory scripting in
        /// a sense that is an enormous difference between dirtying queues and invalidation queues.
        /// </summary>
        public override bool Dirty
        {
            get { return dirty; }
        }

		public event Action WhenClean;

        /// <summary>
        /// Notifies only on the clean-to-dirty transition; while dirty, repeat calls return at
        /// once. Dependents are taken under the lock but called outside it, so callbacks can
        /// re-enter. If the owner is dying, the dependent set is still emptied but no one is told.
        /// </summary>
        public virtual void SetDirty()
        {
            WeakAction[] replace = null;
            using (new betterlock(this))
            {
                if (dirty) return;
                dirty = true;
                replace = accumdep();
            }

			var pc = owner as IPullContext;
			if (pc != null && pc.IsDying)
				return;
			
			foreach (var w in replace)
				w.Call();
			DispatchMainThread();
        }

		//done for priorityguide: eager notification that the thing should not have been called
		public virtual void SetDirtyAndClear() { SetDirty(); }
		protected virtual bool Defective()
		{
			return false;
		}
        /// <summary>
        /// It is hoped that an unfortunate case of calling validate repeatedly
        /// without update can be ignored.  Validate is supposed to check the dirty state.
        /// </summary>
        public void Validate()
        {
            bool issue = false;
            bool hasissue = false;   //provides a way to swallow the issue, but complain if it recurs
            using (new betterlock(this))
            {
                if (dirty)
                {
					ErrorManagement.WriteToLog("Attempt to validate a dirty IMarkDirty item: " + this + "\r\n");
                    hasissue = true;
                    Defective();
                }
                else issue = hasissue = Defective();
            }
            if (issue)
                TrackedJob.RunDelayed(SetDirty, 1000);
			if (hasissue && MainThreadNotify != null)
				TrackedJob.DispatchDelayed(MainThreadNotify, 1000);
		}

		public bool Suppress
		{
			get { return false; }
			set
			{
				throw new Exception(@"MarkDirty.Suppress cannot be modified.");
			}
		}

		protected virtual void OnClean(bool changed)
		{
			if (WhenClean != null)
				WhenClean();
		}

        /// <summary>
        /// Starts dirty, so the first SetDirty before any evaluation does not notify.
        /// </summary>
        protected bool dirty = true;


    }//class MarkDirty



}//close namespace
