/*
 * A control for editing setup data and folder-type selections for one target and company. The
 * constructor fills a private session repository from a master repository, then creates the focus
 * source and the database. Loading builds grid columns from the focus source and fetches two data
 * sources from a web service. The name/value collection and the qualified type count are pull
 * properties recomputed from the sources they read. Child controls such as FolderTypeCheckBox
 * reach these fields through their Setup ancestor. Closing and saving go only to the data sources
 * that loaded.
 */
using CT;
using CT.Net;
using BriveRex;
using DoScript;
using MelneFen;
using TorraVio;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Xml.Linq;

namespace MelneFenView
{
    /// <summary>
    /// Interaction logic for Setup.xaml
    /// </summary>
    public partial class Setup : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged { add { CT.PropertyChanges.EventManager.AddListener(this, value); } remove { CT.PropertyChanges.EventManager.RemoveListener(this, value); } }
        private void _Raise(string property) { CT.PropertyChanges.EventManager.Fire(this, new PropertyChangedEventArgs(property)); }

        /// <summary>
        /// Per-control repository: the constructor copies Target, OwnerObject, TargetInfo, dna and
        /// Platform into it. DB and the two data sources are stored here later under those names.
        /// </summary>
        internal Repository Session = new Repository();

        internal string MyTarget = null;
        internal string MyCompany = null;
        internal CTDataProviderBase MyDB = null;

        internal PullField<CompanyFocusSource> pullf_myfs = new PullField<CompanyFocusSource>();
        void Pulls()
        {
            pullf_datasource.MainThreadNotify = MarkDirty.DoNothing;
            pullf_ftds.MainThreadNotify = MarkDirty.DoNothing;

            pullf_myfs.MainThreadNotify = CheckMyFocusSource;
            pull_nmval.generate = compute_nmval;
            pull_nmval.MainThreadNotify = MarkDirty.DoNothing;
            pull_qualifiedtypecount.generate = compute_qualifiedtypecount;
            pull_qualifiedtypecount.MainThreadNotify = CheckQualifiedTypeCount;
        }
        void CheckMyFocusSource()
        {
            _Raise("MyFocusSource");
        }
        public CompanyFocusSource MyFocusSource
        {
            get
            {
                return pullf_myfs.Get();
            }
            set
            {
                pullf_myfs.Set(value);
            }
        }
        /// <summary>
        /// Maps each profile key's property path to its pulled value, with "State" added after the
        /// profile order. Keys without a path are skipped, non-string values are stored as null,
        /// and a later key sharing a path overwrites an earlier one. A null focus source gives
        /// null, not an empty collection.
        /// </summary>
        NameValueCollection compute_nmval(IMarkDirty m)
        {
            var fs = pullf_myfs.Get(m);
            if (fs == null) return null;
            NameValueCollection nmval = new NameValueCollection();
            List<string> keylist = fs.profileOrder(m) ?? new List<string>();
            keylist.Add("State");
            foreach (string key in keylist)
            {
                string path = fs.GetPropPath(key);
                if (string.IsNullOrEmpty(path)) continue;
                var v = fs.Pull(m, key) as string;
                nmval[path] = v;
            }
            return nmval;
        }
        internal PullProperty<NameValueCollection> pull_nmval = new PullProperty<NameValueCollection>();

        /// <summary>
        /// Counts folder-type profiles whose dot-separated parts include every non-empty focus
        /// setting value. With settings Region=east, Size= and Kind=retail, "east.retail.x" counts
        /// but "east.x" does not. With no settings every profile counts; a missing focus source,
        /// type source or profile list gives zero.
        /// </summary>
        int compute_qualifiedtypecount(IMarkDirty m)
        {
            var fs = pullf_myfs.Get(m);
            if (fs == null) return 0;

            var fts = pullf_ftds.Get(m);
            if (fts == null) return 0;

            var alltypes = fts.GetProfiles(m);
            if (alltypes == null) return 0;

            var fsetting = fs.pull_currentfocussettings.Get(m);
            if (fsetting == null || fsetting.Count == 0) return alltypes.Count;

            var hsh = new List<string>();
            foreach (var k in fsetting.AllKeys)
            {
                var v = fsetting[k];
                if (!string.IsNullOrEmpty(v)) hsh.Add(v);
            }
            return alltypes.Count(profile => !hsh.Except(profile.Split('.')).Any());
        }
        PullProperty<int> pull_qualifiedtypecount = new PullProperty<int>();
        void CheckQualifiedTypeCount()
        {
            _Raise("QualifiedTypeCount");
        }
        public int QualifiedTypeCount { get { return pull_qualifiedtypecount.Get(); } }

        public Setup(Platform pl, Repository master = null)
        {
            // Pulls runs first so the pull fields have their notifiers before MyFocusSource is
            // assigned below. A null platform leaves MyTarget null, which stops Setup_Loaded
            // before any fetch.
            Pulls();
            InitializeComponent();

            master = master ?? Repository.InProcess;

            MyTarget = pl?.Target;
            Session.SetValue("Target", MyTarget);
            Session.SetValue("OwnerObject", master.Get<object>("OwnerObject"));
            Session.SetValue("TargetInfo", master.Get<object>("TargetInfo"));
            Session.SetValue("dna", master.Get<object>("dna"));
            Session.SetValue("Platform", pl);
            MyFocusSource = new CompanyFocusSource()
            {
                Session = Session
            };

            var dc = new Norbelor.DataContainer(Session, pl);
            MyDB = dc.MainFolder;
            DataContext = MyDB;
            Session.SetValue("DB", MyDB);

            Loaded += Setup_Loaded;
        }
        internal SetupDataSource datasource
        {
            get { return pullf_datasource.Look; }
            set { pullf_datasource.Set(value); }
        }
        internal PullField<SetupDataSource> pullf_datasource = new PullField<SetupDataSource>()
        {
            MainThreadNotify = MarkDirty.DoNothing
        };
        FolderTypeDataSource ftdatasource
        {
            get { return pullf_ftds.Look; }
            set { pullf_ftds.Set(value); }
        }
        internal PullField<FolderTypeDataSource> pullf_ftds = new PullField<FolderTypeDataSource>();

        /// <summary>
        /// Columns are built before the target check, so the grid is set up even with no target.
        /// The owner object is awaited for up to three seconds. Without a target or a non-blank
        /// company name, neither data source is fetched and both stay null.
        /// </summary>
        private async void Setup_Loaded(object sender, RoutedEventArgs e)
        {
            Loaded -= Setup_Loaded;
            GetColumns();
            if (string.IsNullOrWhiteSpace(MyTarget)) return;
            var ownerobj = new SyncEvalPull<User>(m => Session.Pull<User>(m, "OwnerObject")) { AllowDefault = false };
            var own = await ownerobj.Get(TimeSpan.FromSeconds(3));
            MyCompany = own?._UserName() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(MyCompany)) return;

            {
                // Both requests differ only in the company suffix. Any failure is swallowed and
                // leaves that data source null, so saving and closing skip it.
                var wm = new WebManager { Url = Values.PublicWebCall("datahws2.aspx"), RetryCount = 1 };
                wm.SetParam("method", "GetScopedData");
                wm.SetParam("target", MyTarget);
                wm.SetParam("company", MyCompany + ".init");
                try
                {
                    var sult = await wm.FetchXmlTaskAsync();
                    var datasource = this.datasource = new SetupDataSource(sult);
                    Session.SetValue("SetupDataSource", datasource);
                    Resources.Add("SetupDataSource", datasource);
                }
                catch { }
            }
            {
                var wm = new WebManager { Url = Values.PublicWebCall("datahws2.aspx"), RetryCount = 1 };
                wm.SetParam("method", "GetScopedData");
                wm.SetParam("target", MyTarget);
                wm.SetParam("company", MyCompany + ".foldertypes");
                try
                {
                    var sult = await wm.FetchXmlTaskAsync();
                    var ftdatasource = this.ftdatasource = new FolderTypeDataSource(sult);
                    Session.SetValue("FolderTypeDataSource", ftdatasource);
                    Resources.Add("FolderTypeDataSource", ftdatasource);
                }
                catch { }
            }
        }
        /// <summary>
        /// Always works on the main thread, re-posting itself there if needed. GetColumns is given
        /// as every callback of the handle, so a notification re-runs this method. While the value
        /// is indeterminate the grid is left as is; a null list removes every named column.
        /// </summary>
        private void GetColumns()
        {
            if (!TrackedJob.IsInMainThread())
            {
                TrackedJob.InMainThread(GetColumns);
                return;
            }

            var h = new Handle(GetColumns, GetColumns) { FastChanged = GetColumns };
            var snd = MyFocusSource.pull_unpinned.Get(h);
            if (h.Indeterminate) return;
            if (snd == null) UpdateColumns(new List<string>());
            else UpdateColumns(snd.ToList());
        }
        /// <summary>
        /// A column's Name is its key with spaces removed, so key "Zip Code" matches column
        /// "ZipCode". Two keys differing only by spaces make ToDictionary throw.
        /// </summary>
        private void UpdateColumns(List<string> snd)
        {
            var newkeys = snd
                .ToDictionary(s => s.Replace(" ", ""));

            // Works on a copy so columns can be removed in the loop. Unnamed columns are kept, and
            // matched columns stay and drop out of the key set.
            var now = folderTypeGrid.Columns.ToList();
            foreach (var c in now)
            {
                var name = c.GetValue(FrameworkElement.NameProperty) as string;
                if (string.IsNullOrEmpty(name)) continue;
                if (newkeys.Remove(name)) continue;
                folderTypeGrid.Columns.Remove(c);
            }

            // Each key left over gets an auto-width column bound through the row indexer with its
            // original key, headed by its label or the raw key.
            foreach (var kvp in newkeys)
            {
                var resolvedname = MyFocusSource.GetLabel(null, kvp.Value) ?? kvp.Value;
                
                var gc = new GridViewColumn()
                {
                    Header = resolvedname,
                    Width = double.NaN,
                };
                gc.DisplayMemberBinding = new Binding("[" + kvp.Value + "]");
                gc.SetValue(FrameworkElement.NameProperty, kvp.Key);
                folderTypeGrid.Columns.Add(gc);
            }
        }

        /// <summary>
        /// The setup source handles closing first; if it sets Cancel, the folder-type source is
        /// never asked. Callers must await this before reading e.Cancel.
        /// </summary>
        public async Task OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var ds = datasource;
            if (ds != null)
            {
                await ds.ProcessClosing(sender, e);
                if (e.Cancel) return;
            }
            var ftds = ftdatasource;
            if (ftds != null)
            {
                await ftds.ProcessClosing(sender, e);
            }
        }

        private void GroupHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var me = sender as FrameworkElement;
            if (me == null) return;
            var xcvg = me.DataContext as System.Windows.Data.CollectionViewGroup;
            if (xcvg == null) return;
            var name = xcvg.Name as Guid?;
            if (!name.HasValue) return;
            // Shows the group's Guid as 32 digits without hyphens.
            BriveRex.Message.Show(name.Value.ToString("N"));
        }

        // Expose all settings

        private void ExposeAllFocusSettings(object sender, RoutedEventArgs e)
        {
            MyFocusSource.IgnoreCompany = true;
        }
        private void RestrictFocusSettings(object sender, RoutedEventArgs e)
        {
            MyFocusSource.IgnoreCompany = false;
        }
        /// <summary>
        /// Save handlers for the two data sources; each does nothing until its source has loaded.
        /// </summary>
        private async void dosave(object sender, RoutedEventArgs e)
        {
            var ds = datasource;
            if (ds != null)
            {
                await ds.DoSave();
            }

        }
        private async void dosave2(object sender, RoutedEventArgs e)
        {
            var ds = ftdatasource;
            if (ds != null)
            {
                await ds.DoSave();
            }
        }
    }
}
