namespace BriveRex
{
    using CT;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using CTDev;

    /// <summary>
    /// A sandbox is like a data-filter which can pull values from a master and
    /// also has the opportunity to override data calculations within its subtree. Within its
    /// subtree, a sandbox is the data context itself. But it can also be inserted into a
    /// data context, so a data scope may contain both sandboxes and ordinary CHIs.
    /// </summary>
    public class Sandbox : 
        StackPanel, 
        IInterrogateReady
    {
        /// <summary>
        /// A change of SandboxId re-derives the context that the children see. This happens through
        /// IdChanged.
        /// </summary>
        public static readonly DependencyProperty SandboxIdProperty = DependencyProperty.Register(
            "SandboxId", typeof(string), typeof(Sandbox),
            new PropertyMetadata(Sandbox.OnIdChanged));

        /// <summary>
        /// The data context presented to the children of this sandbox.
        /// </summary>
        private CTDataProviderBase _chi = null;
        protected CTDataProviderBase chi
        {
            get
            {
                return _chi;
            }
            set
            {
                // Re-assigning the same provider returns early. The children are not re-pushed and
                // the enforcers are not re-copied.
                if (_chi == value)
                    return;

                _chi = value;
                OnChildContextChanged();
            }
        }

        /// <summary>
        /// The dependency property for CopyMaster.
        /// </summary>
        public static readonly DependencyProperty CopyMasterProperty = DependencyProperty.Register(
            "CopyMaster", typeof(string), typeof(Sandbox),
            new PropertyMetadata(Sandbox.CopiesChanged));

        /// <summary>
        /// The id used to derive the sandbox data context from the actual DataContext.
        /// </summary>
        [DevProperty]
        public string SandboxId
        {
            get
            {
                var str = GetValue(SandboxIdProperty) as string;

                // An unset id reads as empty, so IdChanged treats unset and blank ids alike.
                if (str == null)
                    return string.Empty;

                return str;
            }
            set
            {
                SetValue(SandboxIdProperty, value);
            }
        }

        /// <summary>
        /// Whether a value carries distinct (non-blank, non-zero, true) data.
        /// </summary>
        protected bool DistinctData(object j)
        {
            if (j == null || j is Exception)
                return false;

            // A zero decimal counts as no data.
            if (j is decimal)
                return (decimal)j != decimal.Zero;

            // Dates in year 1800 or earlier count as blank. For example, DateTime.MinValue (year
            // 1) is not distinct.
            if (j is DateTime)
                return ((DateTime)j).Year > 1800;

            // Strings are tested before IConvertible because string.ToBoolean parses only
            // "True"/"False" and throws on other text.
            if (j is string)
                return !string.IsNullOrEmpty(j as string);

            if (j is ExplicitBlank)
                return false;

            var conv = j as IConvertible;
            if (conv == null)
                return false;

            // Any other convertible is distinct when ToBoolean is true, such as a non-zero number
            // or true.
            return conv.ToBoolean(null);
        }

        /// <summary>
        /// Whether a value is empty data.
        /// </summary>
        protected bool EmptyData(object j)
        {
            if (j == null)
                return true;

            // An Exception is neither empty nor distinct.
            if (j is Exception)
                return false;

            if (j is ExplicitBlank)
                return true;

            if (DistinctData(j))
                return false;

            // Convertibles that failed DistinctData (0, false, "", old dates) are empty. Other
            // non-null objects are not.
            return j is IConvertible;
        }

        /// <summary>
        /// Copies the value of one symbol from src into dest. inprogress stays true until a copy
        /// completes or is skipped.
        /// </summary>
        public class CopyEnforcer
        {
            private string symb;

            public void C()
            {
                // With nothing to copy between, the enforcer counts as finished without writing.
                if (src == null || dest == null || src == dest)
                {
                    Finished();
                    return;
                }

                SyncEvalHandle h = new SyncEvalHandle(WeakC.Call);

                // Serialises concurrent runs of C on the same enforcer, so each read and write
                // pair stays together.
                lock (this)
                {
                    object val = src.GetValueOf(h, symb);
                    if (h.Indeterminate)
                    {
                        // The value is not computed yet. The enforcer stays pending and Finished
                        // is not called, so WhenReady is not scheduled. C must run again to
                        // finish.
                        inprogress = true;
                        return;
                    }

                    try
                    {
                        // Error values are not copied, but the finally block still marks the
                        // enforcer finished.
                        if (val != null && val is Exception)
                            return;

                        dest.SetValueOf(symb, val);
                    }
                    finally
                    {
                        Finished();
                    }
                }
            }

            private void Finished()
            {
                // WhenReady is scheduled only on the change from in progress to finished, not on
                // every call.
                if (!inprogress) return;

                inprogress = false;

                if(WhenReady != null)
                    TrackedJob.SchedBackground(WhenReady);
            }

            public CTDataProviderBase src = null;
            public CTDataProviderBase dest = null;
            /// <summary>
            /// Starts true, so a new enforcer counts as pending until its first completed attempt.
            /// </summary>
            public bool inprogress = true;
            public Action WhenReady = null;
            public WeakAction WeakC;

            public CopyEnforcer(string b)
            {
                WeakC = new WeakAction(C);
                symb = b;
            }

            public void ChangeDest(CTDataProviderBase todest)
            {
                // A new destination triggers an immediate copy into it.
                if (dest == todest) return;
                dest = todest;
                C();
            }
        }

        private CopyEnforcer[] myenforcers = null;

        /// <summary>
        /// CopyMaster is a comma or space separated list of symbols whose values are
        /// copied from the source data context into this sandbox.
        /// </summary>
        [DevProperty]
        public string CopyMaster
        {
            get
            {
                return GetValue(CopyMasterProperty) as string;
            }
            set
            {
                if (string.Equals(CopyMaster, value)) return;
                SetValue(CopyMasterProperty, value);
            }
        }

        private static void Sandbox_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var me = sender as Sandbox;
            if (me == null) return;
            me.SourceContextChanged();
        }

        public Sandbox()
        {
            DataContextChanged += Sandbox_DataContextChanged;
        }

        /// <summary>
        /// The source data context has changed. So effectively all values should be re-queried
        /// on the next set cycle.
        /// </summary>
        private void SourceContextChanged()
        {
            // All the values can be different.
            var dc = DataContext as CTDataProviderBase;
            if (myenforcers != null)
            {
                // Only src is replaced here. A copy runs only if IdChanged then yields a different
                // chi, through ChangeDest. If chi stays the same, nothing is re-copied.
                foreach (var k in myenforcers) k.src = dc;
            }
            IdChanged();
        }

        /// <summary>
        /// The SandboxId has been changed, which might have effected how we derive our data
        /// context from our actual DataContext.
        /// </summary>
        protected void IdChanged()
        {
            var b = DataContext as CTDataProviderBase;
            var sbid = this.SandboxId;
            // Without a provider, an id or a container, the children see this sandbox's own
            // DataContext.
            if (b == null || string.IsNullOrEmpty(sbid) || b.MyContainer == null)
            {
                chi = b;
                return;
            }

            var ds = b.MyContainer.CreateSandbox(sbid);
            if (ds == null || ds.MainFolder == null)
            {
                // A sandbox that can't be created, or has no MainFolder, falls back the same way.
                chi = b;
                return;
            }

            chi = ds.MainFolder;
        }

        /// <summary>
        /// Whenever a sandbox changes its SandboxId we have to rename or update our sandbox
        /// chi.
        /// </summary>
        protected static void OnIdChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var me = obj as Sandbox;
            if (me != null) me.IdChanged();
        }

        /// <summary>
        /// When a child is added we have to inform that child of our data context.
        /// </summary>
        protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
        {
            base.OnVisualChildrenChanged(visualAdded, visualRemoved);

            var acc = new FrameworkWhatever(visualAdded);
            // Each added child gets chi explicitly, in place of the inherited DataContext.
            acc.DataContext = chi;
        }

        /// <summary>
        /// When the data-context has changed we have to inform all our children.
        /// </summary>
        private void OnChildContextChanged()
        {
            foreach (var k in Children)
            {
                var acc = new FrameworkWhatever(k);
                acc.DataContext = chi;
            }

            if (myenforcers != null)
            {
                foreach (var k in myenforcers)
                {
                    k.ChangeDest(chi);
                }
            }
        }

        /// <summary>
        /// Change the copiers when we get a new copier set.
        /// </summary>
        protected static void CopiesChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var me = obj as Sandbox;
            if (me == null) return;
            me.UpdateCopiers();
        }

        /// <summary>
        /// Build an enforcer list based on CopyMaster.
        /// </summary>
        private void UpdateCopiers()
        {
            // No symbols means no enforcers. CheckEnforcers then counts none pending and fires
            // readiness.
            if(string.IsNullOrEmpty(CopyMaster))
            {
                myenforcers = null;
                SchedCheckMe();
                return;
            }

            // Example: "a, b c" gives a, b and c. Duplicates are kept and give two enforcers for
            // one symbol.
            var split = CopyMaster.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);

            var mine = DataContext as CTDataProviderBase;

            myenforcers = (from a in split
                           select new CopyEnforcer(a) { src = mine, dest = chi, WhenReady = SchedCheckMe }).ToArray();

            // An initial copy is attempted at once. Enforcers whose value is already available
            // finish here.
            foreach(var k in myenforcers) k.C();

            SchedCheckMe();
        }

        private void SchedCheckMe()
        {
            // Only one pending check at a time. Completions inside the delay collapse into a
            // single check after 500.
            if (TrackedJob.IsPending(CheckEnforcers)) return;

            // Schedule another read.
            TrackedJob.DispatchDelayed(CheckEnforcers, 500);
        }

        /// <summary>
        /// Count the enforcers that are finished and in progress, and fire readiness when none are pending.
        /// </summary>
        protected void CheckEnforcers()
        {
            // There's one copy of this so we can pull it off the main queue.
            TrackedJob.UnschedBackground(CheckEnforcers);

            // cernr[0] counts finished enforcers and cernr[1] counts those in progress. Example:
            // three enforcers with one indeterminate give {2, 1}, and readiness does not fire.
            cernr[1] = cernr[0] = 0;

            if(myenforcers != null)
            {
                foreach (var k in myenforcers)
                {
                    if (k.inprogress)  ++cernr[1];
                    else ++cernr[0];
                }
            }

            if (cernr[1] == 0)
            {
                // This is also reached with no enforcers at all.
                WhenReady.Fire();
                FireId();
            }
        }

        /// <summary>
        /// Shared result of the last CheckEnforcers. HowReady and Ask read it straight after
        /// calling it.
        /// </summary>
        private uint[] cernr = new uint[2];

        public bool IsReadOnly
        {
            get { return false; }
            set {}
        }

        public int MaxLength { set { } }
        public string InputScript { get { return string.Empty; } set { } }

        #region ISpecialTab stuff
        public List<Exception> Failures
        {
            // Always a new empty list, so Ask never takes the error branch.
            get { return new List<Exception>(); }
        }

        private OneShotEvent WhenReady = new OneShotEvent();

        public uint HowReady(Action onstatuschanged, out uint notready)
        {
            WhenReady.Add(onstatuschanged);
            CheckEnforcers();
            notready = cernr[1];
            return cernr[0];
        }

        private OneShotEvent<string> whenreadyid = new OneShotEvent<string>();

        private event Action<string> WhenReadyId
        {
            add { whenreadyid.Add(value); }
            remove { whenreadyid.Remove(value); }
        }

        /// <summary>
        /// Fire with our own name.
        /// </summary>
        private void FireId()
        {
            // Skips the dispatcher round-trip in GetMyName when GC() returns 0.
            if (whenreadyid.GC() == 0)
                return;

            var me = GetMyName();
            whenreadyid.Fire(me);
        }

        private string GetMyName()
        {
            // Name is read through the Dispatcher because this can run from TrackedJob work.
            var a = this.Dispatcher.Invoke<string>(() => this.Name);
            // Unnamed sandboxes report as, for example, "12345678 - Sandbox".
            if (string.IsNullOrWhiteSpace(a))
                a = this.GetHashCode().ToString();
            return a + " - Sandbox";
        }

        public uint NowReady(Action<string> onstatuschanged, out uint notready)
        {
            if (onstatuschanged == null)
                return HowReady(null, out notready);

            WhenReadyId += onstatuschanged;
            // FireId is registered as the plain callback, so the named listener receives this
            // sandbox's name.
            return HowReady(FireId, out notready);
        }

        public void Ask(IInterrogationResult r)
        {
            var me = GetMyName();
            WhenReadyId += r.OnStatusChanged;
            WhenReady.Add(FireId);
            CheckEnforcers();
            var err = Failures;
            if (err.Any())
            {
                r.RecordErrors(me, err);
                return;
            }

            var nr = cernr[1];
            // Example report: "Enforcers not ready: 2".
            if (nr != 0)
                r.RecordNotReady(me, "Enforcers not ready: " + nr);
            else
                r.RecordReady(me, "Enforcers ready: " + cernr[0]);
        }
        #endregion

    }
}
