using System;

namespace CT 
{
    /// <summary>
    /// Holds a value and notifies its dependents when it changes.
    /// This class is thread safe.
    /// Value is shared pointer based if it is a reference type.
    /// </summary>
    /// <typeparam name="T"></typeparam>
	public class PullField<T> : DependableField
    {
                   
        public T Look { get { return stored; } }
        public PullField() { }
        public PullField(T init)
        {
            stored = init;
        }
        protected T stored;
        public override void Access(IMarkDirty m)
        {
            Get(m);
        }

        /// <summary>
        /// ForceWait reads without subscribing. Every other caller is subscribed and reads under
        /// the same lock, so no Set can slip between the subscription and the read.
        /// </summary>
        public T Get() { return Get(null); }

        public T Get(IMarkDirty env)
        {
            if (env is ForceWait)
                    return Look;
            var dex = env as DoExamine;
            if (dex != null)
				Examine(dex);
            TestMainThreadAccess(env);
            lock (this)
            {
                AddDependent(env);
                return stored;
            }
        }

		public void Set(T value)
		{
			WeakAction[] replace = null;
			lock (this)
			{
				// An equal value makes no notification. Object.Equals handles a null stored value.
				if (Object.Equals(stored, value))
					return;
				stored = value;
				replace = accumdep();
			}
            //assign and anticipation notification
            foreach (var w in replace)
				w.Call();
			DispatchMainThread();
		}

		/// <summary>
		/// Warning: this does not invalidate anything
		/// </summary>
		public void RawSet(T value)
		{
			stored = value;
		}


		/// <summary>
		/// Notifies as if the value changed, even when it did not.
		/// </summary>
		public void FakeSet()
		{
			WeakAction[] replace = null;
			lock (this)
			{
				replace = accumdep();
			}
			foreach (var w in replace) w.Call();
			DispatchMainThread();
		}

		/// <summary>
		/// Lets the modifier change stored in place under the lock; dependents are
		/// notified only if the modifier returns true.
		/// </summary>
		public bool ModifyStored(Func<PullField<T>,bool> modifier)
		{
			if (modifier == null)
				return false;
			WeakAction[] replace = null;
			lock (this)
			{
				bool ok = modifier(this);
				if (!ok)
					return false;
				replace = accumdep();
			}
			foreach (var w in replace) w.Call();
			DispatchMainThread();
			return true;
		}

        
        void TestMainThreadAccess(IMarkDirty m)
        {
            // Checked only on the main thread and only when no MTWaits scope is open.
            if (!TrackedJob.IsInMainThread.Invoke()) return;
            if (MTWaits.MainThreadWillWait) return;
            NoNotify(m);
        }

		public override string ToString()
		{
			string tmp = string.Empty;
			if (owner != null)
				tmp = ", a field within " + owner.ToString();
			// DoSynchronous is treated as having no notifier.
			if (this.MainThreadNotify != null && MainThreadNotify != MarkDirty.DoSynchronous)
			{
				return "Pull-field with mainthreadnotify " + MainThreadNotify.Method.ToString() + (MainThreadNotify.Target == null ? string.Empty: " in object "+MainThreadNotify.Target.ToString());
				
			}
			
			return "Pull field of type " + typeof(T).ToString()+" with value "+(stored==null?"null":stored.ToString())+tmp;
		}
		public void Examine(DoExamine h)
		{
			int idhere;
			if (h.notice(this, out idhere))
				return;
			var indent = new string(' ', h.depth * 2);

			string s = indent+"("+idhere+") Examination of " + this.ToString() + ":\r\n";
			
			s += indent + "value=" + GeneralDescribe.Describe(this.stored)+"\r\n";
			ErrorManagement.WriteToLog(s);
		}
    }
}
