/*
 * A check box that shows and toggles whether one folder type is selected in the folder-type data
 * source of its enclosing Setup. The folder-type key is built from the data context, a
 * NameValueCollection, by the Setup's focus source. The key feeds two pull properties: the checked
 * state and whether the key is ready. On first load the control finds its Setup ancestor and binds
 * IsChecked two-way to IChecked and IsEnabled one-way to KeyReady.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.ComponentModel;
using System.Linq;
using CT;
using BriveRex;

namespace MelneFenView
{
    public class FolderTypeCheckBox : CheckBox, IDependencyShadow, INotifyPropertyChanged, IRaisePropertyChanged
    {
        /// <summary>
        /// Attaches each pull property to its compute method and main-thread notifier, so the
        /// constructor runs it first. Only the checked and ready values raise a change; the setup
        /// field and key notify nothing themselves.
        /// </summary>
        void Pulls()
        {
            pullf_mysetup.MainThreadNotify = MarkDirty.DoNothing;
            pull_ichecked.generate = compute_ichecked;
            pull_ichecked.MainThreadNotify = CheckIChecked;
            pull_keyready.generate = compute_keyready;
            pull_keyready.MainThreadNotify = CheckKeyReady;
            pull_mykey.generate = compute_mykey;
            pull_mykey.MainThreadNotify = MarkDirty.DoNothing;
        }
        public event PropertyChangedEventHandler PropertyChanged { add { CT.PropertyChanges.EventManager.AddListener(this, value); } remove { CT.PropertyChanges.EventManager.RemoveListener(this, value); } }
        void _Raise(string property) { CT.PropertyChanges.EventManager.Fire(this, new PropertyChangedEventArgs(property)); }

        public DependencyShadow general_dependencies { get; private set; }
        public void RaisePropertyChanged(string s)
        {
            _Raise(s);
        }

        /// <summary>
        /// Unchecked unless the key is non-blank and the Setup's folder-type source exists;
        /// otherwise that source decides whether the key is selected.
        /// </summary>
        bool compute_ichecked(IMarkDirty m)
        {
            var key = pull_mykey.Get(m);
            if (string.IsNullOrWhiteSpace(key)) return false;
            var fts = pullf_mysetup.Get(m)?.pullf_ftds.Get(m);
            if (fts == null) return false;
            return fts.Selected(key);
        }
        PullProperty<bool> pull_ichecked = new PullProperty<bool>();

        /// <summary>
        /// Null until both the data-context collection and the focus source's foset exist. Reading
        /// DataContext through general_dependencies lets a context change mark this value dirty.
        /// </summary>
        string compute_mykey(IMarkDirty m)
        {
            var nmvc = general_dependencies.GetValue<NameValueCollection>(m, DataContextProperty);
            if (nmvc == null) return null;
            var foset = pullf_mysetup.Get(m)?.pullf_myfs.Get(m).pull_foset.Get(m);
            if (foset == null) return null;

            return foset.Standardize(nmvc);
        }
        PullProperty<string> pull_mykey = new PullProperty<string>();
        bool compute_keyready(IMarkDirty m)
        {
            return keylooksready(pull_mykey.Get(m));
        }
        PullProperty<bool> pull_keyready = new PullProperty<bool>();
        /// <summary>
        /// Ready means splitting on dots gives exactly seven non-blank parts: "a.b.c.d.e.f.g"
        /// passes, "a.b..c" has three and fails.
        /// </summary>
        bool keylooksready(string k)
        {
            if (string.IsNullOrEmpty(k)) return false;
            var a = k.Split('.');
            return a.Count(t => !string.IsNullOrWhiteSpace(t)) == 7;
        }
        void CheckKeyReady()
        {
            _Raise("KeyReady");
        }
        public bool KeyReady { get { return pull_keyready.Get(); } }



        public bool IChecked
        {
            get
            {
                return pull_ichecked.Get();
            }
            set
            {
                var localkey = pull_mykey.Current;
                var fts = pullf_mysetup.Look?.pullf_ftds.Look;
                // If the key is ready and the source accepts the change, only the checked value is
                // marked dirty. Otherwise IChecked is raised later from a background job, so the
                // bound IsChecked reads back the unchanged value.
                if (keylooksready(localkey) && fts != null)
                {
                    if (fts.SetSelected(localkey, value))
                    {
                        pull_ichecked.SetDirty();
                        return;
                    }
                }
                TrackedJob.SchedBackground(CheckIChecked);
            }
        }
        private void CheckIChecked()
        {
            _Raise("IChecked");
        }
        PullField<Setup> pullf_mysetup = new PullField<Setup>();

        public FolderTypeCheckBox()
        {
            Pulls();
            general_dependencies = new DependencyShadow(this);
            general_dependencies.Register(FrameworkElement.DataContextProperty);
            DataContextChanged += general_dependencies.DepChange2;
            Loaded += FolderTypeCheckBox_Loaded;
        }
        private void FolderTypeCheckBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Unhooks itself so the lookup and bindings happen once, after the control has
            // ancestors to search.
            Loaded -= FolderTypeCheckBox_Loaded;
            pullf_mysetup.Set(this.Ancestors().OfType<Setup>().FirstOrDefault());
            EstablishBinding();
        }
        private void EstablishBinding()
        {
            var bin = new System.Windows.Data.Binding();
            bin.Path = new PropertyPath("IChecked");
            bin.Source = this;
            bin.Mode = BindingMode.TwoWay;
            this.SetBinding(IsCheckedProperty, bin);

            var bin2 = new System.Windows.Data.Binding();
            bin2.Path = new PropertyPath("KeyReady");
            bin2.Source = this;
            bin2.Mode = BindingMode.OneWay;
            this.SetBinding(IsEnabledProperty, bin2);

        }
    }
}
