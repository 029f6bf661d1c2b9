/*
 * A text-choice combo whose Value is bound two-way to a RawDataBinding, which holds the stored
 * value and commits it on save. Focus loss, Return, Tab and a user close with SaveOnClose set all
 * save through ExecuteSave. Keys other than Tab and Escape isolate the edited value, and Escape
 * reloads it from the binding. ItemStreamPath binds the item list to a DataPoint, and a
 * DependencyShadow tracks the displacement, data path and data context. The combo also resets any
 * fixed Height below 250 to automatic sizing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using CT;
using CTData;
using CTDev;
using static CT.PropertyChanges;
using System.ComponentModel;

namespace BriveRex
{
    public class CTCombo : TextChoice, IDataBound, INotifyPropertyChanged, IPullPropertySource, IDependencyShadow, IRaisePropertyChanged
    {
        internal RawDataBinding rdb;

        static public Type mytype = typeof(CTCombo);

        DependencyShadow gdep;


        /// <summary>
        /// Defaults to false; saveOnCloseChanged raises PropertyChanged for SaveOnClose whenever
        /// the value changes.
        /// </summary>
        public static readonly DependencyProperty SaveOnCloseProperty =
    DependencyProperty.Register("SaveOnClose", typeof(bool), typeof(TextChoice), new PropertyMetadata(false,saveOnCloseChanged));

        string _itemstreampath = null;
        /// <summary>
        /// AutoDropDown starts on, so the list opens whenever keyboard focus enters.
        /// </summary>
        bool _autodrop=true;
        public CTCombo()
        {
            gdep = new DependencyShadow(this);
            gdep.Register(Input.DisplacementProperty);
            gdep.Register(Input.DataPathProperty);
            gdep.Register(FrameworkElement.DataContextProperty);

            // Forwards data context changes to the shadow, which has DataContextProperty
            // registered above.
            DataContextChanged += gdep.DepChange2;
            OnUserClose+=CTCombo_OnUserClose;
            Loaded += ContextMenuSetup.Init;
            
            rdb = new RawDataBinding(this);
            // UpdateSourceTrigger.PropertyChanged pushes each change of Value to rdb at once;
            // storing it happens separately in ExecuteSave through rdb.Commit.
            SetBinding(ValueProperty, new Binding("Value") { Source = rdb, Mode = BindingMode.TwoWay, UpdateSourceTrigger=UpdateSourceTrigger.PropertyChanged});
            
            MinHeight = 10;
            MinWidth = 10;
            KeyDown += Box_KeyDown;
            PreviewKeyDown += Box_PreviewKeyDown;
            IsKeyboardFocusWithinChanged += CTCombo_IsKeyboardFocusWithinChanged;
            CTDevSupport.PrepareDevelopment(this);
            
            Tip.InitTip(this);
        }
        void CTCombo_OnUserClose(object sender,RoutedEventArgs e)
        {
            if (SaveOnClose) ExecuteSave();
        }
        public bool IsPopUp { get { return false; } }

        #region IDataBound Members

        /// <summary>
        /// Delegates to IDataBoundExtender.PullImpl with this control as the bound source.
        /// </summary>
        public object Pull(IMarkDirty m, string key)
        {
            return IDataBoundExtender.PullImpl(this, m, key);
        }

        object IDataBound.DataContext { get { return DataContext; } }

        System.Windows.Threading.Dispatcher IDataBound.Dispatcher { get { return Dispatcher; } }

        #endregion

        #region IDevelopmentComponent
        [DevProperty(ReadOnly=true)]
        public string Displacement { get { return gdep.GetValue<string>(null, Input.DisplacementProperty); } }

        [DevProperty]
        public string DataPath { get { return Input.GetDataPath(this); } set { Input.SetDataPath(this, value); } }

        [DevProperty]
        public string ItemStreamPath
        {
            get { return _itemstreampath; }
            set {
                // The same path returns early. A blank path only updates the field, and any
                // existing ItemStream binding stays in place.
                if (_itemstreampath == value) return;
                _itemstreampath = value;
                if (!string.IsNullOrWhiteSpace(_itemstreampath))
                {
                    // One-way binding: the combo's item stream follows the DataPoint's Value for
                    // that path.
                    SetBinding(ItemStreamProperty, new Binding("Value") { Source = new DataPoint(_itemstreampath, this), Mode = BindingMode.OneWay });
                }
            }
        }

        void RestoreHeight()
        {
            Height = Double.NaN;
        }
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Every property change is passed to the shadow before the Height check below.
            gdep.RegisteredDepChange(e);
            // A numeric Height under 250, e.g. 120, schedules a background job that sets Height
            // back to NaN; 300 or NaN is left as is.
            if (e.Property == HeightProperty && e.NewValue != null && e.NewValue is double)
            {
                double val = (double)e.NewValue;
                if (!double.IsNaN(val) && val < 250)
                    TrackedJob.SchedBackground(RestoreHeight);
            }
        }

        [DevProperty(MultiLine = true)]
        public string InputScript { get { return Input.GetInputScript(this); } set { Input.SetInputScript(this, value); } }

        /// <summary>
        /// A missing symbol or a CharLimit of zero or less makes the box read-only. Otherwise
        /// MaxLength takes the limit, e.g. 40, and IsReadOnly is not changed.
        /// </summary>
        public void SeeSymbol(ISymbol saw)
        {
            if (saw == null || saw.CharLimit <= 0 )
            {
                IsReadOnly = true;
                return;
            }
            MaxLength = saw.CharLimit;
        }
        public List<string> Physms
        {
            get { return rdb.physm; }
        }
        /// <summary>
        /// Switching it on while focus is inside opens the list immediately; switching it off never
        /// closes an open list.
        /// </summary>
        [DevProperty]
        public bool AutoDropDown { get { return _autodrop; } set {
            if (AutoDropDown == value) return;
            _autodrop = value;
            _Raise("AutoDropDown");
            if (value && IsKeyboardFocusWithin) IsExpanded = true;
        } }
        /// <summary>
        /// Static change callback for SaveOnCloseProperty; senders that are not a CTCombo are
        /// ignored.
        /// </summary>
        static void saveOnCloseChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            CTCombo sendee = sender as CTCombo;
            if (sendee == null) return;
            sendee._Raise("SaveOnClose");
        }
        [DevProperty]
        public bool SaveOnClose { get { return (bool)GetValue(SaveOnCloseProperty); } set { SetValue(SaveOnCloseProperty, value); } }
        #endregion
        #region UI
        void CTCombo_IsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Losing keyboard focus saves the current value and stops there, so the dropdown logic
            // below runs only on gaining focus.
            if (!IsKeyboardFocusWithin)
            {//going away, store current result
                ExecuteSave();
                return;
            }
            if (!AutoDropDown) return;
            if (IsKeyboardFocusWithin) IsExpanded = true;
        }
        protected override void OnToolTipOpening(ToolTipEventArgs e)
        {
            base.OnToolTipOpening(e);
            Tip.Generic_ToolTipOpening(this, e);
        }
        /// <summary>
        /// Return is handled in the preview stage: it saves and then moves focus to the next
        /// element. Any other key except Tab and Escape, e.g. typing a letter, sets
        /// rdb.IsolateValue.
        /// </summary>
        private void Box_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                ExecuteSave();
                MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
            else if (e.Key!=Key.Tab && e.Key != Key.Escape)
                rdb.IsolateValue = true;
        }
        #endregion
        /// <summary>
        /// Escape reloads the value from rdb and ends isolation without saving, while Tab saves and
        /// leaves the focus move to normal tab handling.
        /// </summary>
        void Box_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                rdb.RefreshValue();
                rdb.IsolateValue = false;
            }
            else if (e.Key == Key.Tab)
            {
                ExecuteSave();
            }
        }
        /// <summary>
        /// Commits to rdb, clears isolation and closes the list; focus loss, Return, Tab and a user
        /// close with SaveOnClose all share this step.
        /// </summary>
        void ExecuteSave()
        {
            rdb.Commit();
            rdb.IsolateValue = false;
            IsExpanded = false;
        }
        
        #region IInterrogationSite, IGlobalRaw Members

        /// <summary>
        /// Starts empty; ClearFailures empties this list in place, while SetFailures can replace
        /// it.
        /// </summary>
        private List<Exception> fail = new List<Exception>();

        public List<Exception> Failures
        {
            get { return fail; }
        }
        /// <summary>
        /// A null argument clears the current list; any other list replaces the reference, so later
        /// clears act on the caller's list.
        /// </summary>
        public void SetFailures(List<Exception> ex)
        {
            if (ex == null) ClearFailures();
            else fail = ex;
        }
        public void ClearFailures()
        {
            fail.Clear();
        }

        /// <summary>
        /// CanPlay and CanRecord are always false.
        /// </summary>
        public bool CanPlay
        {
            get { return false; }
        }

        public bool CanRecord
        {
            get { return false; }
        }


        /// <summary>
        /// Always reads null, and assignments are ignored.
        /// </summary>
        public DataH DataH
        {
            get { return null; }
            set  { }
        }

        #endregion

        #region IDesignable Members

        

        public DependencyShadow general_dependencies { get { return gdep; } }


        #endregion

        #region IDesignable Members

        /// <summary>
        /// Forwards to _Raise, the same path used for the SaveOnClose and AutoDropDown
        /// notifications.
        /// </summary>
        public void RaisePropertyChanged(string propertyname)
        {
            _Raise(propertyname);
        }

        #endregion

    }
}
