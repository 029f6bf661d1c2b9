using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using CT;
using Barcoding;

namespace BriveRex
{
    /// <summary>
    /// Draw barcodes!
    /// </summary>
    /// <remarks><para>Use Barcoding.BarEncoder to do the encodings.</para></remarks>
    public class BarcodeCtrl : StackPanel, IOutputExpressor, IDependencyShadow, System.ComponentModel.INotifyPropertyChanged, IRaisePropertyChanged, IInterrogateReady, ICTDesignable, IPullContext, ICaptureText
    {
        /// <summary>
        /// Implement internally is too much work now that I want to do more 'standard with Adorner' TextBlock;
        /// it would both be less code and so cleaner to do that after all!
        /// </summary>
        OutputBase implement;

        #region dependency shadow
        /// <summary>
        /// The one true connection to dependencies
        /// </summary>
        public DependencyShadow general_dependencies { get; private set; }
        #endregion

        /// <summary>
        /// Captured once at construction; all refresh and late-ready scheduling goes through this
        /// context.
        /// </summary>
        public EnhancedSyncContext mysynch { get; private set; }


        /// <summary>
        /// Fires when need stuff is finally available.
        /// </summary>
        OneShotEvent lateready = new OneShotEvent();

        #region pull
        /// <summary>
        /// Raw committed value pull source.
        /// </summary>
        PullProperty<string> pull_data = new PullProperty<string>();
        #endregion
        #region constructor
        /// <summary>
        /// Data capture starts on.
        /// </summary>
        bool datacap = true;

        /// <summary>
        /// The encoder that turns the data into bars.
        /// </summary>
        public BarEncoder Encoder = new BarEncoder();

        /// <summary>
        /// Horizontal orientation lays each bar Rectangle beside the previous one, left to right.
        /// </summary>
        public BarcodeCtrl()
        {
            mysynch = EnhancedSyncContext.Cur();
            general_dependencies = new DependencyShadow(this);
            implement = new OutputBase(this);
            // The background follows OutputBase's NormalBrush one way.
            SetBinding(Panel.BackgroundProperty, new Binding("NormalBrush") { Source = implement, Mode = BindingMode.OneWay });
            Pulls();
            Orientation = Orientation.Horizontal;
            Loaded += BarcodeControl_Loaded;
            ContextMenuSetup.InitContextMenu(this);
            CTDev.CTDevSupport.PrepareDevelopment(this);
            CTDev.CTDevSupport.PrepareMouseDevelopment(this);
            // LayoutUpdated fires often, and each time it queues another LateFire.
            LayoutUpdated += BarcodeCtrl_LayoutUpdated;
        }

        void BarcodeCtrl_LayoutUpdated(object sender, EventArgs e)
        {
            // Layout was updated, which means we probably know about paint/clip issues
            // Schedule a late ready fire.
            mysynch.RunAsync(LateFire);
        }

        private void LateFire()
        {
            lateready.Fire();
        }
        #endregion
        #region Pull
        /// <summary>
        /// Raw committed value computed.
        /// </summary>
        [CTDev.DevProperty(ReadOnly = true)]
        public String Data { get { return pull_data.Get(); } }

        /// <summary>
        /// Raise committedvalue property changed.
        /// </summary>
        void CheckData()
        {
            _Raise("Data");
        }
        #endregion

        #region Pulls
        /// <summary>
        /// Raw committed value trace.
        /// </summary>
        string compute_data(IMarkDirty m)
        {
            // The barcode text is OutputBase's capture text, with dependencies recorded through m.
            return implement.pull_capturetext.Get(m);
        }

        /// <summary>
        /// Raw committed value pull source code.
        /// </summary>
        private void Pulls()
        {
            pull_data.generate = compute_data;
            pull_data.MainThreadNotify = CheckData;
        }
        #endregion

        #region binding stuff for outputshow forwarding
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Every property change goes to the shadow so registered dependencies see it.
            general_dependencies.RegisteredDepChange(e);
        }
        #endregion
        #region IShowOutputExpressor
        public bool Affected { get { return implement.Affected; } set { implement.Affected = value; } }
        public string Script { get { return implement.Script; } set { implement.Script = value; } }
        [CTDev.DevProperty(MultiLine = true)]
        public string ScriptUsed { get { return implement.ScriptUsed; } set { implement.ScriptUsed = value; } }
        [CTDev.DevProperty(ReadOnly = true, MultiLine = true)]
        public System.Xml.Linq.XElement MyOpinion { get { return implement.MyOpinion; } }
        public bool ConcealMe { get { return implement.ConcealMe; } }
        [CTDev.DevProperty(MultiLine = true)]
        public string Concealer { get { return implement.Concealer; } set { implement.Concealer = value; } }

        public uint HowReady(Action onstatuschanged, out uint notready) { return implement.HowReady(onstatuschanged, out notready); }
        public void Ask(IInterrogationResult r) { implement.Ask(r); }

        /// <summary>
        /// Correct QO implementation in an Identified world.
        /// </summary>
        /// <param name="onstatuschanged"></param>
        /// <param name="notready"></param>
        /// <returns></returns>
        public uint NowReady(Action<string> onstatuschanged, out uint notready)
        { return implement.NowReady(onstatuschanged, out notready); }
        #endregion
        #region IValidatable
        public List<Exception> Failures
        {
            get { return implement.Failures; }
        }
        #endregion
        #region IUIGlobalable
        [System.ComponentModel.Category("Design")]
        [CTDev.DevProperty(EditorType = typeof(GlobalEditor))]
        public int Global
        { get { return implement.Global; } set { implement.Global = value; } }

        #endregion
        #region IAnim
        public bool IsDying { get; set; }
        #endregion
        #region IQKeyboardControl interface
        public System.Xml.Linq.XElement ZDataResult { get { return null; } }
        #endregion

        [CTDev.DevProperty(IsBoolean = true)]
        public bool DataCapture {
            get { return datacap; }
            // Setting the same value raises nothing.
            set { if (value == datacap) return; datacap = value;
            _Raise("DataCapture");
            CTDev.CTDevSupport.OnDevelopmentAction(this, "DataCapture", datacap);
            }
        }


        /// <summary>
        /// Provide access to the capture text data.
        /// </summary>
        public string CaptureText { get { return implement.CaptureText;  } }
        #region IPullContext
        public int AcquireTabIndex(IMarkDirty m)
        {
            // Always reports tab index 0.
            return 0;
        }
        #endregion
        #region deference to other people

        public bool CanSimulate { get { return true; } }

        public DependencyProperty FontSizeProperty { get { return TextBlock.FontSizeProperty; } }

        public DependencyProperty FontWeightProperty { get { return TextBlock.FontWeightProperty; } }
        #endregion
        #region fireproperty
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
        {
            add { PropertyChanges.EventManager.AddListener(this, value); }
            remove { PropertyChanges.EventManager.RemoveListener(this, value); }
        }
        /// <summary>
        /// Raise the event.
        /// </summary>
        /// <param name="s">Name of the property that changed</param>
        protected void _Raise(string s)
        {
            PropertyChanges.EventManager.Fire(this, new System.ComponentModel.PropertyChangedEventArgs(s));
        }
        #endregion
        #region IRaise
        public void RaisePropertyChanged(string s)
        {
            _Raise(s);
        }
        #endregion
        #region Load
        private void BarcodeControl_Loaded(object sender, RoutedEventArgs e)
        {
            NeedRefresh();
        }
        #endregion
        #region properties
        /// <summary>
        /// I don't think we should allow this to be changed on the fly,
        /// as it will confuse people worse than it helps?  Or at least
        /// the designer should have _Raise on property changed and there
        /// would be an attribute?
        /// </summary>
        [CTDev.DevProperty(IsBoolean=true)]
        public bool UseCode128
        {
            get { return Encoder.BarcodeType == BarEncoder.BarcodeEnum.Code128; }
            set
            {
                // True selects Code128 and false selects Code39. AddCheckDigit is raised too, so
                // listeners re-read it after the switch.
                if (value == UseCode128) return;
                if (value)
                    Encoder.BarcodeType = BarEncoder.BarcodeEnum.Code128;
                else
                    Encoder.BarcodeType = BarEncoder.BarcodeEnum.Code39;
                _Raise("UseCode128");
                CheckAddCheckDigit();
                NeedRefresh();
            }
        }

        /// <summary>
        /// Generic.
        /// </summary>
        private void CheckAddCheckDigit()
        {
            _Raise("AddCheckDigit");
        }

        /// <summary>
        /// If true, will add check digit when encoding.
        /// </summary>
        [CTDev.DevProperty(IsBoolean=true)]
        public bool AddCheckDigit
        {
            get { return Encoder.CheckDigit; }
            set
            {
                if (Encoder.CheckDigit == value) return;
                Encoder.CheckDigit = value;
                // Unlike the other setters, the change notice is scheduled rather than raised
                // inline. The redraw is queued either way.
                mysynch.SchedBackground(CheckAddCheckDigit);
                NeedRefresh();
            }
        }

        /// <summary>
        /// If true, this will add a quiet zone around the encoded data.
        /// </summary>
        [CTDev.DevProperty(IsBoolean=true)]
        public bool AddQuiet
        {
            get { return Encoder.AddQuiet; }
            set
            {
                if (Encoder.AddQuiet == value) return;
                Encoder.AddQuiet = value;
                _Raise("AddQuiet");
                NeedRefresh();
            }
        }
        #endregion
        #region refresh
        /// <summary>
        /// Have forgotten how I wanted this to work for async etc.  Would like to have some kind of
        /// polling queue so if there's a pulse presented to me when I'm somehow busy, I do something
        /// when I get out of my busy state)
        /// </summary>
        private void NeedRefresh()
        {
            // Refresh never runs inline, and each call queues another run.
            mysynch.RunAsync(Refresh);
        }

        /// <summary>
        /// Render the data in the current state of the barcode encoder.
        /// </summary>
        private void Refresh()
        {
            // The handle calls NeedRefresh when the pulled data changes or becomes ready, so an
            // undetermined value is retried later.
            Handle h = new Handle(NeedRefresh);
            h.Ready = NeedRefresh;
            Encoder.Data = pull_data.Get(h);
            // While the data is indeterminate, nothing is encoded and the previous bars stay.
            if (h.Indeterminate) return;
            Encoder.encode();
            // The result is taken into a local before handing off, so rendering uses this
            // encoding.
            BarCodeResult dat = Encoder.EncodedData;
            mysynch.Do(() => RenderBarcode(dat));
            // This is done mostly in case there's better sizing or maybe anything at all this way.
            mysynch.SchedAfter(LateFire);
        }

        private void RenderBarcode(BarCodeResult dat)
        {
            // Each render rebuilds all bars: one Rectangle per width, with its width in
            // device-independent units.
            Children.Clear();
            Brush b = Brushes.Black;
            // Colours alternate from the starting colour. Widths {2,1,3} starting black give black
            // 2, white 1, black 3.
            if (!dat.startsBlack) b = Brushes.White;
            foreach (int n in dat.barwidths)
            {
                Children.Add(new Rectangle()
                {
                    Width = n,
                    Height = DesiredSize.Height,
                    Fill = b
                });
                // This compares references to the shared Brushes.Black instance.
                if (b == Brushes.Black) b = Brushes.White;
                else b = Brushes.Black;
            }
        }
        #endregion
        #region IZWaitControl
        /// <summary>
        /// It's not ready while the data is dirty, a refresh is pending or running, or the arrangement is invalid.
        /// </summary>
        public bool IAmDirty(IHandle a)
        {
            // The Get runs first so the handle is registered with the data. The late-ready
            // subscription is reached only when the data is clean.
            string item = pull_data.Get(a);
            if (pull_data.Dirty) return true;
            lateready.Add(a);
            if (TrackedJob.IsPendingOrRunning(NeedRefresh)) return true;
            if (TrackedJob.IsPendingOrRunning(Refresh)) return true;
            if (!IsArrangeValid) return true;
            return false;
        }
        public string WhyNotReady()
        {
            // Same order as IAmDirty but without registering a handle.
            if (pull_data.Dirty) return "data is dirty";
            if (TrackedJob.IsPendingOrRunning(NeedRefresh)) return "notifying refresh needed";
            if (TrackedJob.IsPendingOrRunning(Refresh)) return "running refresh";
            if (!IsArrangeValid) return "redraw required";
            return "Don't know why this control isn't ready";
        }
        #endregion

        #region explicit
        object ICTDesignable.DataContext
        {
            get { return this.DataContext; }
        }

        bool ICaptureText.IsVisible
        {
            get { return this.IsVisible; }
        }
        #endregion
    }
}
