/*
 * A collapsed control that exposes, as ObjectList, the data providers a ListSource produces from
 * the control's DataContext, DataPath, Displacement and Local values. The constructor builds a
 * DependencyShadow and a ListSource, which registers those properties on the shadow, then wires
 * two pull properties. pull_objectlist reads the source's pull_list, and pull_physms reruns the
 * source's evaluation under a tracing handle. HowReady, NowReady and Ask report at once when
 * outcome is clean; otherwise they queue callbacks on one-shot events and schedule a background
 * PoolUpdate, which pulls outcome and fires them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CT;
using CTDev;

namespace BriveRex
{
    public class ListBinding : UserControl, IDataBound, INotifyPropertyChanged, IPullPropertySource, IInterrogateReady, IDependencyShadow, IRaisePropertyChanged, IVariableOutputSource
    {
        protected ListSource mysource;

        public object Pull(IMarkDirty m, string key)
        {
            return IDataBoundExtender.PullImpl(this, m, key);
        }
        public void Sensitize(IMarkDirty m)
        {
            // A null mark is ignored; any other mark is handed to outcome, the same collection the
            // readiness checks use.
            if (m == null) return;
            outcome.Access(m);
        }
        [DevProperty(ReadOnly = true)]
        public string Displacement
        {
            get { return Input.GetDisplacement(this); }
        }
        /// <summary>
        /// Virtual so a derived class can change the collection used by the readiness checks,
        /// Sensitize and PoolUpdate; by default it is pull_objectlist.
        /// </summary>
        public virtual PullCollection<CTDataProviderBase> outcome
        {
            get { return pull_objectlist; }
        }
        /// <summary>
        /// Returns 1 with notready 0 when outcome is not dirty, otherwise 0 with notready 1. A
        /// callback is queued on WhenReady and a PoolUpdate scheduled only when one is given, so a
        /// null callback just reports the state.
        /// </summary>
        public uint HowReady(Action onstatuschanged, out uint notready)
        {
            if (!outcome.Dirty)
            {
                notready = 0;
                return 1;
            }
            if (onstatuschanged == null)
            {
                notready = 1;
                return 0;
            }
            WhenReady.Add(onstatuschanged);
            notready = 1; dopool();
            return 0;
        }
        void dopool()
        {
            TrackedJob.RunAsync(PoolUpdate, 20);
        }
        public void Ask(IInterrogationResult r)
        {
            string line = GetMyName();
            // Failures come from the ListSource, so errors from its last evaluation are reported
            // instead of a ready state.
            List<Exception> lx = Failures;
            if (lx != null && lx.Any())
            {
                r.RecordErrors(line, lx);
                return;
            }
            // The result's callback is subscribed and FireId queued even when already ready. Both
            // wait on WhenReady, which only PoolUpdate fires here.
            WhenReadyId += r.OnStatusChanged;
            WhenReady.Add(FireId);
            if (!outcome.Dirty)
            {
                r.RecordReady(line, null);
                return;
            }
            r.RecordNotReady(line, null);
            dopool();
            return;
        }
        string GetMyName()
        {
            // The name is read from the shadow first, then from the control on its dispatcher
            // thread so this also works from a background job, and last from the hash code. A
            // control named orders gives 'orders - ListBinding'.
            string mine = general_dependencies.GetValue<string>(null, FrameworkElement.NameProperty);
            if (string.IsNullOrWhiteSpace(mine))
            {
                mine = Dispatcher.Invoke(() => Name);
                if (string.IsNullOrWhiteSpace(mine))
                    mine = this.GetHashCode().ToString();
            }
            return mine + " - ListBinding";
        }
        OneShotEvent<string> whenreadyid = new OneShotEvent<string>();
        event Action<string> WhenReadyId
        {
            add { whenreadyid.Add(value); }
            remove { whenreadyid.Remove(value); }
        }
        void FireId()
        {   // this may not fire if the event is unregistered, but this event has no required onregister 
            //   behavior other than to indicate its interest in being fired id)or
            if (whenreadyid.GC() == 0) return;
            string mine = GetMyName();
            whenreadyid.Fire(mine);
        }
        public uint NowReady(Action<string> onstatuschanged, out uint notready)
        {
            // With no callback this only reports the state. Otherwise the callback joins
            // WhenReadyId and FireId is passed to HowReady, so the callback later receives this
            // control's name.
            if (onstatuschanged == null)
                return HowReady(null, out notready);
            WhenReadyId += onstatuschanged;
            return HowReady(FireId, out notready);
        }
        OneShotEvent WhenReady = new OneShotEvent();
        void PoolUpdate()
        {
            // Pulling outcome with a null mark brings the list up to date before the queued
            // callbacks are fired.
            outcome.Get(null);
            WhenReady.Fire();
        }
        public List<Exception> Failures
        {
            get
            {
                return mysource.Failures;
            }
        }
        public void SetFailures(List<Exception> tolist)
        {
        }
        public void ClearFailures()
        {
        }
        PullListProperty<string> pull_physms = new PullListProperty<string>();
        IEnumerable<string> compute_physms(IMarkDirty m)
        {
            // Reruns the source's evaluation under a MultiTraceHandle that wraps the mark's
            // handle, and returns what it traced, or null. The rerun also resets the source's
            // BackTag, DataPath, BaseContext and failure list.
            Handle h = m.GetHandle();
            MultiTraceHandle mth = new MultiTraceHandle(h);
            // i hate this. what if the error, for instance recursive pull, does not occur under its tracker. It will still output
            //  an error. In some cases we can just make sure this doesn't happen, by our dependency graph
            mysource.compute_list(mth);
            if (mth.traced == null) return null;
            return mth.traced.ToList();
        }
        void CheckPhysms()
        {
            _Raise("Physms");
        }
        public List<string> Physms
        {
            get { return pull_physms.Get(null).ToList(); }
        }
        public event PropertyChangedEventHandler PropertyChanged
        {
            // Listeners are kept by PropertyChanges.EventManager rather than in a delegate field,
            // and _Raise fires through the same manager.
            add { PropertyChanges.EventManager.AddListener(this, value); }
            remove { PropertyChanges.EventManager.RemoveListener(this, value); }
        }
        protected void _Raise(string s)
        {
            PropertyChanges.EventManager.Fire(this, new PropertyChangedEventArgs(s));
        }
        public void RaisePropertyChanged(string s)
        {
            _Raise(s);
        }

        public DependencyShadow general_dependencies { get; private set; }
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Every dependency property change is forwarded, so the shadow sees changes to the
            // properties ListSource registered on it.
            DependencyShadowExtension.RegisteredDepChange(this.general_dependencies, e);
        }

        protected PullCollection<CTDataProviderBase> pull_objectlist = new PullCollection<CTDataProviderBase>();
        public ListBinding()
        {
            general_dependencies = new DependencyShadow(this);
            mysource = new ListSource(this);
            Pulls();
            Visibility = Visibility.Collapsed;
        }
        void Pulls()
        {
            // The MainThreadNotify callbacks raise PropertyChanged for ObjectList and Physms when
            // their pulls change.
            pull_objectlist.generate = compute_objectlist;
            pull_objectlist.MainThreadNotify = CheckObjectList;
            pull_physms.generate = compute_physms;
            pull_physms.MainThreadNotify = CheckPhysms;
        }
        [DevProperty]
        public string DataPath
        {
            get { return Input.GetDataPath(this); }
            set
            {
                // Assigning the current value returns early, leaving the attached property
                // untouched.
                if (string.Equals(DataPath, value))
                    return;
                Input.SetDataPath(this, value);
            }
        }
        IEnumerable<CTDataProviderBase> compute_objectlist(IMarkDirty m)
        {
            return mysource.pull_list.Get(m);
        }
        public IList<CTDataProviderBase> ObjectList
        {
            get { return pull_objectlist.collection; }
        }
        void CheckObjectList()
        {
            _Raise("ObjectList");
        }
        public bool BackTag { get { return mysource.BackTag; } }
        public void SeeSymbol(ISymbol ign)
        {
        }
        // not using these
        // lisbinding cannot be an input series, because (intentional because we find needed)
        //   the input series have interfaces different from a finalized listbinding, it doesn't
        //   have a path, but a displacement.
        public int MaxLength { set { } }
        public string InputScript { get { return null; } set { } }
        public bool IsReadOnly { get { return false; } set { } }
        public DataH DataH { get { return null; } }

        object IDataBound.DataContext => this.DataContext;

        Dispatcher IDataBound.Dispatcher => this.Dispatcher;
    }
}
