namespace BriveRex
{
    using CT;
    using CTDev;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Xml.Linq;
    using System.Xml.XPath;

    /// <summary>
    /// Used per child: Visible only when the bound value's string equals the child's name exactly.
    /// Null gives Collapsed.
    /// </summary>
    [ValueConversion(typeof(string), typeof(Visibility))]
    public class EqualStringVisConverter : IValueConverter
    {
        private string equ;

        public EqualStringVisConverter(string eq)
        {
            equ = eq;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return Visibility.Collapsed;

            if (string.Equals(value.ToString(), equ))
                return Visibility.Visible;

            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // One-way only. Converting back throws.
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// A select panel shows only the child whose name matches the selected name.
    /// </summary>
    public class SelectPanel : 
        StackPanel, 
        IOutputExpressor, 
        IDependencyShadow, 
        INotifyPropertyChanged, 
        IRaisePropertyChanged,
        IInterrogateReady,
        ICTDesignable,
        IPullContext,
        ICaptureText
    {
        #region Implement outputting for IOutputExpressor.

        /// <summary>
        /// This object implements APA for this class.
        /// </summary>
        private OutputBase implement;

        /// <summary>
        /// The general dependency shadow property.
        /// </summary>
        public DependencyShadow general_dependencies { get; private set; }

        /// <summary>
        /// Dynamically determine Visibility of Error element.
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        private Visibility compute_showerror(IMarkDirty m)
        {
            // The error text shows only while the implementation's dev display is true.
            return implement.pull_devdisplay.Get(m) ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Notify changes in Visibility.
        /// </summary>
        private void CheckShowError()
        {
            _Raise("ShowError");
        }

        /// <summary>
        /// Get the visibility of the error text.
        /// </summary>
        public Visibility ShowError
        {
            get { return pull_showerror.Get(null); }
        }

        /// <summary>
        /// Compute the error text.
        /// </summary>
        private String compute_errortext(IMarkDirty m)
        {
            return implement.pull_finaltext.Get(m);
        }
        
        /// <summary>
        /// Calculate the error text.
        /// </summary>
        public String ErrorText
        {
            get { return pull_errortext.Get(null); }
        }

        /// <summary>
        /// Notify that the error text changed.
        /// </summary>
        public void CheckErrorText()
        {
            _Raise("ErrorText");
        }

        /// <summary>
        /// The synchronisation context of this panel.
        /// </summary>
        public EnhancedSyncContext mysynch { get; private set; }

        /// <summary>
        /// The error-block.
        /// </summary>
        private TextBlock errorblock = new TextBlock()
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            Name = "MyErrorText"
        };
        #endregion


        /// <summary>
        /// The pull-property for the visibility of the error text.
        /// </summary>
        CT.PullProperty<Visibility> pull_showerror = new CT.PullProperty<Visibility>(Visibility.Collapsed);

        /// <summary>
        /// The pull-property for the errorText calculation.
        /// </summary>
        CT.PullProperty<string> pull_errortext = new CT.PullProperty<string>();

        /// <summary>
        /// Late readiness.
        /// </summary>
        private OneShotEvent lateready = new OneShotEvent();

        /// <summary>
        /// The pull-property for the name of the element to select.
        /// </summary>
        private CT.PullProperty<string> pull_selectedname = new CT.PullProperty<string>();

        /// <summary>
        /// Constructor for select panel.
        /// </summary>
        public SelectPanel() 
        {
            // Captures the sync context of the constructing thread. Later visibility checks and
            // forced layout run through it.
            mysynch = EnhancedSyncContext.Cur();

            general_dependencies = new DependencyShadow(this);
            implement = new OutputBase(this);

            SetBinding(Panel.BackgroundProperty, new Binding("NormalBrush") { Source = implement, Mode=BindingMode.OneWay });

            Pulls();

            errorblock.SizeChanged += (xx, yy) =>
                {
                    // A negative bottom margin equal to its own height means the error block takes
                    // no net height. Example: 20 high gives bottom -20, so the next child overlaps
                    // it.
                    errorblock.Margin = new Thickness(0, 0, 0, -errorblock.ActualHeight);
                };

            // Added before any XAML children. It is recognised by the name "MyErrorText" and
            // skipped by ProcessChild and the consistency check, and so is any child with that
            // name.
            Children.Add(errorblock);

            errorblock.SetBinding(TextBlock.TextProperty, new Binding("ErrorText") { Source = this });
            errorblock.SetBinding(UIElement.VisibilityProperty, new Binding("ShowError") { Source = this });

            ContextMenuSetup.InitContextMenu(this);
            CTDev.CTDevSupport.PrepareDevelopment(this);
            CTDev.CTDevSupport.PrepareMouseDevelopment(this);

            this.Loaded += SelectPanel_Loaded;
            // LayoutUpdated fires after every layout pass. Each one posts LateFire, which wakes
            // waiters on lateready.
            this.LayoutUpdated += SelectPanel_LayoutUpdated;
        }

        /// <summary>
        /// Late updates instead of Loaded events because the update may be after the loaded event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void SelectPanel_LayoutUpdated(object sender, EventArgs e)
        {
            mysynch.RunAsync(LateFire);
        }

        /// <summary>
        /// Fired when update of layout is complete.
        /// </summary>
        private void LateFire()
        {
            lateready.Fire();
        }

        /// <summary>
        /// Time to bind the children for selective visibility based on name.
        /// </summary>
        void SelectPanel_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs once, so the children are bound once. Children added after the first Loaded get
            // no visibility binding.
            Loaded -= SelectPanel_Loaded;

            foreach (var k in Children.OfType<FrameworkElement>())
            {
                ProcessChild(k);
            }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            general_dependencies.RegisteredDepChange(e);
        }


        #region Implement IOutputExpressor with APA-prams here

        /// <summary>
        /// Get or set whether this expressor should participate in APA.
        /// </summary>
        public bool Affected
        {
            get { return implement.Affected; }
            set { implement.Affected = value; }
        }

        /// <summary>
        /// Get or set the script to be used by APA.
        /// </summary>
        public string Script
        {
            get { return implement.Script; }
            set { implement.Script = value; }
        }

        /// <summary>
        /// What is the script this element is currently using if any.
        /// </summary>
        [DevProperty(MultiLine = true)]
        public string ScriptUsed
        {
            get { return implement.ScriptUsed; }
            set { implement.ScriptUsed = value; }
        }

        /// <summary>
        /// Get the option at this time.
        /// </summary>
        [DevProperty(MultiLine = true, ReadOnly = true)]
        public XElement MyOpinion
        {
            get { return implement.MyOpinion; }
        }

        /// <summary>
        /// Get whether this element should be concealed (not displayed) based on the conceal script.
        /// </summary>
        public bool ConcealMe
        {
            get { return implement.ConcealMe; }
        }

        /// <summary>
        /// Get or set the conceal script (script determining concealment).
        /// </summary>
        [DevProperty(MultiLine=true)]
        public string Concealer
        {
            get { return implement.Concealer; }
            set { implement.Concealer = value; }
        }

        #endregion

        /// <summary>
        /// Reports whether this panel is still dirty: the selected name is still being calculated,
        /// the visibility of the children doesn't match it yet, or layout is still pending.
        /// </summary>
        public bool IAmDirty(IHandle a)
        {
            // Cancels a forced layout left from a previous call. It is rescheduled below only if
            // arrange is still invalid.
            EnhancedSyncContext.Unsched(SelfLayout);

            // We are dirty is we are dirty. This trick with someone 
            // asking whether we are dirty lets us escalate a "consistency"
            // issue.

            var k = pull_selectedname.Get(a);
            // The selected name is still being calculated.
            if (pull_selectedname.Dirty)
                return true;

            // Registers the caller to be woken on the next LateFire or visibility binding update.
            lateready.Add(a);

            // Child Visibility is read on the panel's own context.
            if (!mysynch.Get<bool>(() => CheckVisibilityConsistency(k)))
                return true;

            // Manage the possibility that a layout event has gone missing
            // dispatch a recalculation via the main queue.
            Blend.MainThreadIdle(this);

            // The only path that reports clean.
            if (this.IsArrangeValid)
                return false;

            // Force a layout pass soon.
            mysynch.DispatchDelayed(SelfLayout, 500);

            // Usually still false right after scheduling, so this normally reports dirty until a
            // later call.
            return !this.IsArrangeValid;
        }

        /// <summary>
        /// Check that all the visibilities are set properly.
        /// </summary>
        /// <param name="selector"></param>
        /// <returns></returns>
        private bool CheckVisibilityConsistency(string selector)
        {
            foreach (var child in Children.OfType<FrameworkElement>())
            {
                var name = child.Name;

                if (string.IsNullOrEmpty(name))
                {
                    // Unnamed children must not be Visible. Hidden passes the check as well as
                    // Collapsed.
                    if (child.Visibility == Visibility.Visible)
                        return false;
                    continue;
                }

                if (name == "MyErrorText")
                    continue;

                // Example: with selector "B" and children A, B and C, only B may be Visible. A
                // null selector allows no named child to be Visible.
                if (selector == name)
                {
                    if (child.Visibility != Visibility.Visible)
                        return false;
                    continue;
                }

                if (child.Visibility == Visibility.Visible)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// force layout on the calculation thread. such an action seems to provide a measure
        /// of hurry-up.
        /// </summary>
        private void SelfLayout()
        {
            // Measures without constraint and arranges at the desired size, ignoring the parent's
            // available space.
            Measure(new Size()
            {
                Height = double.PositiveInfinity,
                Width = double.PositiveInfinity,
            });

            Arrange(new Rect(new Point(0, 0), DesiredSize));
            UpdateLayout();
        }

        /// <summary>
        /// Explain why this control isn't ready.
        /// </summary>
        /// <returns></returns>
        public string WhyNotReady()
        {
            var inl = pull_selectedname.Current;

            // Uses the same checks in the same order as IAmDirty, so the reason given matches the
            // first failing check.
            if (pull_selectedname.Dirty)
                return "selectedname calculation is dirty";

            if (!mysynch.Get<bool>(() => CheckVisibilityConsistency(inl)))
                return "visibility of one or more child elements not consistent with selectedname";

            if (!this.IsArrangeValid)
                return "IsArrangeValid returned false";

            // Reached when every check passes, for example once state settled between calls.
            return "Don't know why this control isn't ready";
        }

        /// <summary>
        /// Configure the pull-properties.
        /// </summary>
        private void Pulls()
        {
            pull_errortext.generate = compute_errortext;
            pull_errortext.MainThreadNotify = CheckErrorText;
            pull_errortext.owner = this;

            pull_selectedname.generate = compute_selectedname;
            pull_selectedname.MainThreadNotify = CheckSelectedName;
            pull_selectedname.owner = this;

            pull_showerror.generate = compute_showerror;
            pull_showerror.MainThreadNotify = CheckShowError;
            pull_showerror.owner = this;
        }

        /// <summary>
        /// Process child takes an element of the tree (typically a direct child).
        /// 
        /// If the element has a name we bind its Visibility to SelectedName, so that
        /// it is visible only when the name matches. Unnamed elements are hidden.
        /// </summary>
        /// <param name="k"></param>
        void ProcessChild(FrameworkElement k)
        {
            var name = k.Name;
            if (string.IsNullOrEmpty(name))
            {
                // Unnamed children are collapsed once and never bound, so they stay hidden
                // whatever the selected name.
                k.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            if (name == "MyErrorText")
                return;

            // Together with NotifyOnTargetUpdated, each write of Visibility by the binding fires
            // lateready.
            k.TargetUpdated += k_TargetUpdated;

            var b = new Binding("SelectedName")
            {
                Source = this,
                Mode = BindingMode.OneWay,
                Converter = new EqualStringVisConverter(name),
                NotifyOnTargetUpdated = true
            };

            k.SetBinding(UIElement.VisibilityProperty, b);
        }

        void k_TargetUpdated(object sender, DataTransferEventArgs e)
        {
            if (e.Property != UIElement.VisibilityProperty)
                return;

            lateready.Fire();
        }

        /// <summary>
        /// This is the name of the element to select.
        /// </summary>
        [DevProperty(ReadOnly = true)]
        public String SelectedName
        {
            get { return pull_selectedname.Get(null); }
        }

        /// <summary>
        /// Calculation has gone dirty.
        /// </summary>
        private void CheckSelectedName()
        {
            _Raise("SelectedName");
        }

        /// <summary>
        /// Get the selected name.
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        private string compute_selectedname(IMarkDirty m)
        {
            // The selected name is the implementation's capture text.
            return implement.pull_capturetext.Get(m);
        }



        #region ISpecialTranslate methods etc. execute pass-throughs

        public uint HowReady(Action onstatuschanged, out uint notready)
        {
            return implement.HowReady(onstatuschanged, out notready);
        }

        public void Ask(IInterrogationResult r)
        {
            implement.Ask(r);
        }

        public uint NowReady(Action<string> onstatuschanged, out uint notready)
        {
            return implement.NowReady(onstatuschanged, out notready);
        }

        public List<Exception> Failures
        {
            get { return implement.Failures; }
        }
        #endregion

        #region ICT Designable.

        /// <summary>
        /// This is used to group
        /// </summary>
        [System.ComponentModel.Category("Design")]
        [DevProperty(EditorType=typeof(GlobalEditor))]
        public int Global { get { return implement.Global;} set { implement.Global = value; } }

        /// <summary>
        /// When unloading it is true. Otherwise it is false.
        /// </summary>
        public bool IsDying { get; set; }

        /// <summary>
        /// This panel has no ZDataResult.
        /// </summary>
        public XElement ZDataResult { get { return null; } }

        /// <summary>
        /// Is this data-captured or not: a true or false value
        /// </summary>
        [DevProperty(IsBoolean=true)]
        public bool DataCapture
        {
            get { return datacap; }
            set
            {
                if (value == datacap)
                    return;

                datacap = value;
                _Raise("DataCapture");
                CTDev.CTDevSupport.OnDevelopmentAction(this, "DataCapture", datacap);
            }
        }

        /// <summary>
        /// New panels are data-captured by default.
        /// </summary>
        private bool datacap = true;
        #endregion

        /// <summary>
        /// ICaptureText. The default capture text is the text of the control.
        /// </summary>
        public string CaptureText { get { return implement.CaptureText; } }

        public int AcquireTabIndex(IMarkDirty m) { return 0; }
        public bool CanSimulate { get { return true; } }

        public DependencyProperty FontSizeProperty { get { return TextBlock.FontSizeProperty; } }
        public DependencyProperty FontWeightProperty { get { return TextBlock.FontWeightProperty; } }

        #region INotifyPropertyChanged implementation (managed by IModelMaintainance)
        /// <summary>
        /// The actual event
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add { PropertyChanges.EventManager.AddListener(this, value); }
            remove { PropertyChanges.EventManager.RemoveListener(this, value); }
        }

        /// <summary>
        /// Raise during the actual event transient. Do not call inside workflow.
        /// </summary>
        /// <param name="s"></param>
        protected void _Raise(String s)
        {
            PropertyChanges.EventManager.Fire(this, new PropertyChangedEventArgs(s));
        }

        /// <summary>
        /// Public form so that caller needn't know _Raise. Interface IRaisePropertyChanged
        /// </summary>
        /// <param name="s"></param>
        public void RaisePropertyChanged(string s)
        {
            _Raise(s);
        }

        #endregion


        object ICTDesignable.DataContext => this.DataContext;
        bool ICaptureText.IsVisible => this.IsVisible;
    }
}
