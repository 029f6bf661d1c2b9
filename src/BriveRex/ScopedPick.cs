using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using CT;

using CTDev;

namespace BriveRex
{
    /// <summary>
    /// A scoped pick is a hidden widget that mimics the UI function of a list
    /// but instead of presenting a UI builds a string from the underlying list.
    /// This ViewBlock unlike the other ones is not a UI element. It has no visible affect. Its
    /// sole purpose is to "pick" from the underlying list.
    /// </summary>
    public class ScopedPick : 
        Control,
        INotifyPropertyChanged,
        IRaisePropertyChanged,
        IDependencyShadow
    {
        #region Documentation pull

        public string DataPath
        {
            get { return Input.GetDataPath(this);}
            set { Input.SetDataPath(this, value);}
        }

        /// <summary>
        /// The general dependency shadow property.
        /// </summary>
        public DependencyShadow general_dependencies { get; private set; }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Every property change goes to the shadow, so the registered properties (DataContext,
            // DataPath) can mark dependent calculations dirty.
            general_dependencies.RegisteredDepChange(e);
        }

        #endregion

        #region ItemStream pull
        /// <summary>
        /// The pull-property for ItemStream in the view-model
        /// </summary>
        private CT.PullProperty<String> pull_itemstream = new CT.PullProperty<string>();

        /// <summary>
        /// This calculation gets the item-stream that logically underlies the list.
        /// </summary>
        public string ItemStream
        {
            get
            {
                return pull_itemstream.Get(null);
            }
        }

        /// <summary>
        /// This notifies that calculation has become dirty.
        /// </summary>
        private void CheckItemStream()
        {
            _Raise("ItemStream");
        }

        /// <summary>
        /// This calculation gets the item-stream that logically underlies the list.
        /// </summary>
        private String compute_itemstream(IMarkDirty m)
        {
            var dc = general_dependencies.GetValue<CTDataProviderBase>(m, DataContextProperty);
            if (dc == null)
                return null;

            var path = general_dependencies.GetValue<string>(m, Input.DataPathProperty);
            if(string.IsNullOrWhiteSpace(path))
                return null;

            // Example: DataPath "Cities" queries
            // "list:Cities.Active.addblank.addcurrent.tostream".
            var val = dc.GetValueOf(MarkDirty.GetHandle(m), "list:" + path + ".Active.addblank.addcurrent.tostream");

            if (val == null)
                return null;

            var e = val as Exception;
            // Errors give null, the same result as a missing context or path, so ItemStream can't
            // tell them apart.
            if (e != null)
                return null;

            return val.ToString();
        }
        #endregion

        /// <summary>
        /// Constructor for scoped pick
        /// </summary>
        public ScopedPick()
        {
            general_dependencies = new DependencyShadow(this);
            // Only these two registered properties feed compute_itemstream through the shadow.
            general_dependencies.Register(DataContextProperty);
            general_dependencies.Register(Input.DataPathProperty);
            // But because it's not a panel, if you touch the dependency 
            // property you might not be informed.
            DataContextChanged += general_dependencies.DepChange2;

            // The control never takes focus or a tab stop, so it leaves the form's tab order
            // untouched.
            Focusable = IsTabStop = false;

            // It is a invisible, and set to size zero by default.
            Width = Height = 0;
            // Collapsed with zero size, it takes no layout space.
            Visibility = Visibility.Collapsed;

            // Until this runs, ItemStream has no calculation.
            Pulls();
        }

        /// <summary>
        /// This function configures the pull-properties.
        /// </summary>
        private void Pulls()
        {
            // Set notification for changes to the pull-property
            // for ItemStream
            pull_itemstream.generate = compute_itemstream;
            pull_itemstream.MainThreadNotify = CheckItemStream;
        }

        #region INotifyPropertyChanged implementation.
        /// <summary>
        /// The actual event
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add { PropertyChanges.EventManager.AddListener(this, value); }
            remove { PropertyChanges.EventManager.RemoveListener(this, value); }
        }

        /// <summary>
        /// Raise during the actual event transient. Do not call inside work-flow.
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

        /// <summary>
        /// The dictionary that maps variables to their string descriptions.
        /// </summary>
        public Object Dict
        {
            get { return GetValue(DictProperty); }
            set { SetValue(DictProperty, value); }
        }

        /// <summary>
        /// The dependency property for Dict.
        /// </summary>
        private static readonly DependencyProperty DictProperty = DependencyProperty.Register(
            "Dict", typeof(Object), typeof(ScopedPick));
    }
}
