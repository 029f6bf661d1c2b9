using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace CT
{
    



    /// <summary>
    /// C# delegates (multicast) make it too easy to leak memory by attaching to the event
    /// so actions are held as WeakAction which keeps them garbage collectible
    /// </summary> 
    public class OneShotEvent : WeakHash, IOneShot
    {
        /// <summary>
        /// these guys are added *now* and will be called right away if 'firefast' is called
        /// </summary>
        WeakHash faster = null;

        /// <summary>
        /// Empties both the regular list and the fast list under one lock.
        /// </summary>
        public void Clear() { lock (this) { base.Clear(); faster?.Clear(); } }

        /// <summary>
        /// adds an item to be fired before 'regular' events this is essentially the same
        /// idea as a *breadth* first search for executing events. by separating 'add'
        /// and 'remove' operations from iterating we can throw away test-and-branch code
        /// requiring the removal of any element *while* iterating thus requiring no timeconsuming
        /// snapshotting operations or other trickery. in return we only allow the requesting
        /// of events which are meant to be fired immediately
        /// </summary>
        public bool AddFast(Action a)
        {
            if (a == null) return false;
            // One action can expand to several effective actions, and each is wrapped weakly. If
            // none remain, nothing is added and the result is false.
            var wa = DependableField.EffectiveActions(a).Select(t=>new WeakAction(t)).ToList();
            if (!wa.Any()) 
                return false;
            lock (this)
            {
                return _AddFast(wa);
            }
        }

        protected bool _AddFast(IEnumerable<WeakAction> eff)
        {
            if (eff == null) return false;
            if (faster == null) faster = new WeakHash();
            // True if at least one action was new to the fast list. Duplicates are ignored by the
            // set.
            return eff.Count(faster.Add) > 0;
        }

        public bool Add(Action n)
        {
            if (n == null) return false;
            var wa = DependableField.EffectiveActions(n).Select(t => new WeakAction(t)).ToList();
            if (!wa.Any()) 
                return false;
            lock (this)
            {
                //true if any of them was added
                return wa.Count(base.Add) > 0;
            }
        }

        public bool AddRange(IEnumerable<Action> nlist)
        {
            if (nlist == null)
                return false;
            var wa = nlist.SelectMany(j => DependableField.EffectiveActions(j)).Select(t => new WeakAction(t)).ToList();
            if (!wa.Any()) 
                return false;
            lock (this)
            {
                //true if any of them was added
                return wa.Count(base.Add) > 0;
            }
        }

        public void GC()
        {
            lock (this)
            {
                // Collects dead entries first, because the set cannot be changed while it is being
                // enumerated.
                WeakAction[] dead = this.Where(i => !i.IsAlive).ToArray();
                foreach (var z in dead) base.Remove(z);
            }
        }

        public bool Remove(Action n)
        {
            if (n == null) return false;
            var wa = DependableField.EffectiveActions(n).Select(t => new WeakAction(t)).ToList();
            if (!wa.Any()) 
                return false;
            lock (this)
            {
                //returns true if anything removed
                return wa.Count(Remove2) > 0;
            }
        }

        /// <summary>
        /// abstracted so its obvious we remove from faster as well as this
        /// </summary>
        protected bool Remove2(WeakAction wa)
        {
            // Removes from both lists. The result is true if either list held the action.
            bool b = base.Remove(wa);
            if (faster != null && faster.Remove(wa)) return true; //faster is separate
            return b;
        }

        /// <summary>
        /// Moves the other event's fast list into this one's, then clears the source. The source's
        /// regular list is left untouched.
        /// </summary>
        public bool AddFast(OneShotEvent onesh)
        {
            if (onesh == null)
                return false;
            lock (this)
            {
                lock (onesh)
                {
                    if (onesh.faster == null) return false;
                    var b = _AddFast(onesh.faster);
                    onesh.faster.Clear();
                    return b;
                }
            }
        }

        /// <summary>
        /// Copies both lists of the other event into this one without clearing the source, so the
        /// same listeners stay registered there as well.
        /// </summary>
        public bool Add(OneShotEvent onesh)
        {
            if (onesh == null)
                return false;
            lock (this)
            {
                lock (onesh)
                {
                    var b = onesh.Count(base.Add) > 0;
                    if (onesh.faster != null && _AddFast(onesh.faster)) b = true;
                    return b;
                }
            }
        }

        public void Remove(Action[] act)
        {
            if (act == null || !act.Any()) return;
            var wa = act.SelectMany(DependableField.EffectiveActions).Select(j => new WeakAction(j)).ToList();
            if (!wa.Any()) return;
            lock (this)
            {
                int i = wa.Count(Remove2);
            }
        }


        public void Add(IHandle h)
        {
            if (h == null) return;

            // Ready and Changed go to the regular list, and FastChanged goes to the fast list that
            // fires first.
            var was1 = DependableField.EffectiveActions(h.Ready).Concat(DependableField.EffectiveActions(h.Changed)).Select(t => new WeakAction(t)).ToList();
            var was2 = DependableField.EffectiveActions(h.FastChanged).Select(t => new WeakAction(t)).ToList();
            if (!was1.Any() && !was2.Any()) return;
            lock (this)
            {
                bool b = was1.Count(base.Add) > 0;
                bool b1 = _AddFast(was2);
            }
        }



        /// <summary>
        /// false if nobody added themselves
        /// 
        /// this exists because if an application does an action which is almost certainly going to spark
        /// say a background-thread job, if the latter happens first nobody knows; however if FireFast is added right after
        /// the action's top-level function and the job is expensive then the front-end might hang until the background thread
        /// grabs focus.  with this we can make it get focus in an orderly manner without real concurrency or having to wait.
        /// </summary>
        public bool FireFast()
        {
            WeakAction[] acts = null;
            lock (this)
            {
                if (faster == null) return false;
                //full snapshot
                acts = faster.ToArray();
                faster.Clear();
            }
            foreach (var b in acts)
                b.Call();
            return acts.Any();
        }

        /// <summary>
        /// called at the end of an action to let everyone know its done
        /// </summary>
        public bool Fire()
        {
            // Fast listeners always run before the regular ones.
            bool b1 = FireFast();

            //snapshot so its reentrant
            WeakAction[] acts;
            lock (this)
            {
                //full snapshot
                acts = this.ToArray();

                //clear!
                base.Clear();
            }

            foreach (var b in acts)
                WhenFired((Action)b);

            return b1 || acts.Any();
        }

        /// <summary>
        /// invoked for each regular action when fired; can be replaced to hijack the fire process
        /// </summary>
        public System.Action<System.Action> WhenFired = (a) => a.Invoke();

        /// <summary>
        /// True while anything is waiting in either list.
        /// </summary>
        public bool AnySignals { get { lock (this) { if (this.Any()) return true;  if (faster == null) return false; return faster.Any(); } } }
    }

    public class OneShotEvent<T> : HashSet<WeakAction<T>>
    {
        /// <summary>
        /// The comparer decides equality, which lets Remove find an entry using a freshly built
        /// wrapper.
        /// </summary>
        public OneShotEvent() : base(WeakActionCompare<T>.Compare) { }

        public bool Add(Action<T> n)
        {
            if (n == null)
                return false;

            lock (this)
            {
                return base.Add(new WeakAction<T>(n));
            }
        }

        public int GC()
        {
            lock (this)
            {
                WeakAction<T>[] dead = this.Where(i => !i.IsAlive).ToArray();
                foreach (var z in dead) base.Remove(z);
                // Returns the number of listeners still registered after the dead ones are
                // removed.
                return this.Count;
            }
        }

        public bool Remove(Action<T> n)
        {
            if (n == null)
                return false;
            WeakAction<T> p = new WeakAction<T>(n);
            lock (this)
            {
                return base.Remove(p);
            }
        }

        public bool Fire(T arg1)
        {
            WeakAction<T>[] d;
            lock (this)
            {
                // One-shot behaviour: every listener is removed before any is called. A listener
                // runs at most once per Add, and one that re-adds itself waits for the next Fire.
                d = this.ToArray();
                this.Clear();
            }
            foreach (var q in d)
                q.Call(arg1);
            return d.Any();
        }
    }
}
