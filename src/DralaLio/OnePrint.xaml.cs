/*
 * Drives a single-document print view whose state lives in the PackageDetails resource. Two pull
 * properties chain from the first choosable attachment of details to the version it will print.
 * The radio-button indicator classes bind to these, so the checked buttons follow the current
 * version and copy count, and a check writes the new value back. On load the featured form is
 * handed to details. A chain of one-shot PropertyChanged and CollectionChanged handlers then waits
 * for a first choice, a printer, versions and a paper type before setting up the job.
 */
namespace DralaLio
{
    using System;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Linq;
    using System.Printing;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Markup;
    using FormClass;
    using CT;
    using CTData;
    using BriveRex;
    using CommonExtensions;
    using System.Runtime.CompilerServices;
    using System.Collections.ObjectModel;

    /// <summary>
    /// Interaction logic for OnePrint.xaml
    /// </summary>
    public partial class OnePrint : UserControl
    {
        /// <summary>
        /// Taken from the control's resources in the constructor; it is null if no resource named
        /// details is found.
        /// </summary>
        internal PackageDetails details = null;

        PullProperty<ChoosableAttachment> pull_topchoice = new PullProperty<ChoosableAttachment>();
        PullProperty<IFormInContext> pull_selectedversion = new PullProperty<IFormInContext>();

        /// <summary>
        /// Form to print, set by DoOneDocPrint before the control loads; onloaded hands it to
        /// details.
        /// </summary>
        internal IFormInContext formfeatured = null;

        /// <summary>
        /// Raised after a successful print start; DoOneDocPrint attaches the window's Close to it.
        /// </summary>
        event Action OnSuccess = null;

        public OnePrint()
        {
            this.InitializeComponent();

            details = TryFindResource("details") as PackageDetails;

            // The browse-back command returns the tab list to its first tab.
            this.CommandBindings.Add(new CommandBinding(NavigationCommands.BrowseBack, ToMainPage));

            Pulls();

        }

        private void Pulls()
        {
            pull_selectedversion.generate = compute_selectedversion;
            pull_topchoice.generate = compute_topchoice;
        }

        /// <summary>
        /// Reads the choices through m, so the top choice is the first entry of the choice list of
        /// details. It is null if details is missing or the list is empty.
        /// </summary>
        private ChoosableAttachment compute_topchoice(IMarkDirty m)
        {
            var pd = details;
            if (pd == null) return null;
            return pd.pull_choices.Get(m).FirstOrDefault();
        }

        /// <summary>
        /// Chains through pull_topchoice with the same m. The result is null when there is no top
        /// choice, otherwise that attachment's version to print.
        /// </summary>
        IFormInContext compute_selectedversion(IMarkDirty m)
        {
            ChoosableAttachment ca = pull_topchoice.Get(m);
            if (ca == null) return null;
            return ca.pullf_ver2print.Get(m);
        }


        void ToMainPage(object obj, ExecutedRoutedEventArgs e)
        {
            tablist.SelectedIndex = 0;
        }


        /// <summary>
        /// Handles clicks on printer list items. The clicked element's DataContext becomes the
        /// current printer, its paper is set to the first choice's paper type, and the view returns
        /// to tab 0. Senders whose DataContext is not a printer are ignored.
        /// </summary>
        void chngprinter(object sender, RoutedEventArgs e)
        {
            var fe = sender as FrameworkElement;
            if (fe == null) return;
            var newprinter = fe.DataContext as WorkingPrinter;
            if (newprinter == null) return;
            details.CurrentPrinter = newprinter;
            using (new MTWaits())
            {
                var v = details.pull_choices.Get(null);
                if (v.Any())
                {
                    var f = v.First();
                    newprinter.UsePaper = f.PaperType;
                }
            }
            tablist.SelectedIndex = 0;
        }

        /// <summary>
        /// Binds a version radio button, whose DataContext is an IFormInContext, to a new
        /// SelectedIndicator. Its checked state is then driven by the binding rather than by group
        /// membership.
        /// </summary>
        void rigradio(object sender, RoutedEventArgs e)
        {
            var ff = sender as RadioButton;
            if (ff == null) return;
            ff.GroupName = Guid.NewGuid().ToString("N"); // needed because two radiobuttons might match this
            var ifc = ff.DataContext as IFormInContext;
            if (ifc == null) return;
            var si = new SelectedIndicator(this, ifc);
            ff.SetBinding(RadioButton.IsCheckedProperty, new Binding("Matches") { Source = si, Mode = BindingMode.TwoWay });
        }

        /// <summary>
        /// Two-way radio source for copy counts: Matches is true when the first choice's document
        /// copies equal tomatch. Setting it true stores tomatch as the copy count. Setting it false
        /// is ignored, so unchecking a button changes nothing.
        /// </summary>
        public class SelectedCopyIndicator : PropertyNotifier
        {
            int tomatch;
            OnePrint pr;
            PullProperty<bool> pull_matches = new PullProperty<bool>();
            public SelectedCopyIndicator(OnePrint onepr, int v)
            {
                pr = onepr;
                tomatch = v;
                pull_matches.generate = compute_matches;
                // Recomputed values are announced through raiseall on the main thread so the bound
                // button refreshes.
                pull_matches.MainThreadNotify = raiseall;
            }

            bool compute_matches(IMarkDirty m)
            {
                if (pr == null) return false;
                var pd = pr.details;
                if (pd == null) return false;
                var ca = pd.pull_firstchoice.Get(m);
                if (ca == null) return false;
                return ca.pullf_doccopies.Get(m) == tomatch;
            }

            public bool Matches
            {
                get { return pull_matches.Get(null); }
                set
                {
                    if (!value) return;
                    if (pr == null || pr.details == null) return;
                    using (new MTWaits())
                    {
                        var f = pr.details.FirstChoice;
                        if (f != null) f.pullf_doccopies.Set(tomatch);
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern for versions: Matches compares the selected version with tomatch by
        /// reference. Setting it true makes tomatch the top choice's VersionToPrint on a tracked
        /// background job.
        /// </summary>
        public class SelectedIndicator : PropertyNotifier
        {
            IFormInContext tomatch;
            OnePrint pr;
            PullProperty<bool> pull_matches = new PullProperty<bool>();
            public SelectedIndicator(OnePrint onepr, IFormInContext ifi)
            {
                pr = onepr;
                tomatch = ifi;
                pull_matches.generate = compute_matches;
                pull_matches.MainThreadNotify = raiseall;
            }

            bool compute_matches(IMarkDirty m)
            {
                return pr.pull_selectedversion.Get(m) == tomatch;
            }

            public bool Matches
            {
                get { return pull_matches.Get(null); }
                set
                {
                    if (!value) return;
                    TrackedJob.RunAsync(() =>
                    {
                        var t = pr.pull_topchoice.Get(null);
                        if (t != null) t.VersionToPrint = tomatch;
                    });
                }
            }
        }

        /// <summary>
        /// Copy-count counterpart of rigradio: the button's DataContext must be a boxed int. For
        /// example, a value of 2 binds a button that is checked while two copies are chosen.
        /// </summary>
        void rigradio2(object sender, RoutedEventArgs e)
        {
            var ff = sender as RadioButton;
            if (ff == null) return;
            ff.GroupName = Guid.NewGuid().ToString("N"); // needed because two radiobuttons might match this
            var ifc = ff.DataContext;
            if (!(ifc is int)) return;
            int icopies = (int)ifc;
            var si = new SelectedCopyIndicator(this,icopies);
            ff.SetBinding(RadioButton.IsCheckedProperty, new Binding("Matches") { Source = si, Mode = BindingMode.TwoWay });
        }


        void ChangePrinter(object sender, RoutedEventArgs e)
        {
            tablist.SelectedIndex = 1;
        }

        /// <summary>
        /// Runs setup once: if details already holds a singular form, a later Loaded does nothing.
        /// The handler is attached before the form is set so that the change the form causes is
        /// seen.
        /// </summary>
        void onloaded(object sender, RoutedEventArgs e)
        {
            var ff = formfeatured;
            if (ff == null) return;
            if (details.pullf_singular.Look != null) return;

            details.PropertyChanged += details_PropertyChanged;
            details.pullf_singular.Set(ff);
        }

        /// <summary>
        /// Needs details.FirstChoice and CurrentPrinter, which details_PropertyChanged ensures are
        /// present. With no versions yet, it waits for the collection to fill. Otherwise it picks
        /// the first FutureVersion, or the first version if there is none, and copies the paper
        /// type to the printer now or once it is known.
        /// </summary>
        void InitJob()
        {
            ChoosableAttachment top = details.FirstChoice;
            if (!top.AvailableVersions.Any())
            {
                top.AvailableVersions.CollectionChanged += AvailableVersions_CollectionChanged;
            }
            else
            {
                var v1 = top.AvailableVersions.FirstOrDefault(av => av is FutureVersion) ?? top.AvailableVersions.First();
                top.VersionToPrint = v1;
                if (top.PaperType == null)
                {
                    top.PropertyChanged += fir_PropertyChanged;
                }
                else details.CurrentPrinter.UsePaper = top.PaperType;
            }
        }

        /// <summary>
        /// Ignores changes that leave the collection empty; on the first non-empty change it
        /// detaches and retries InitJob.
        /// </summary>
        void AvailableVersions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var c = sender as ObservableCollection<IFormInContext>;
            if (c == null) return;
            if (!c.Any()) return;
            c.CollectionChanged -= AvailableVersions_CollectionChanged;
            InitJob();
        }

        /// <summary>
        /// Waits until details has both a first choice and a current printer, then detaches so that
        /// InitJob runs only once from here.
        /// </summary>
        void details_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (details.FirstChoice == null) return;
            if (details.CurrentPrinter == null) return;
            details.PropertyChanged -= details_PropertyChanged;
            InitJob();
        }

        /// <summary>
        /// One-shot handler: applies the attachment's paper type to the current printer as soon as
        /// it becomes non-null.
        /// </summary>
        public void fir_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var f = sender as ChoosableAttachment;
            if (f == null) return;
            if (f.PaperType == null) return;
            f.PropertyChanged -= fir_PropertyChanged;
            details.CurrentPrinter.UsePaper = f.PaperType;
        }

        /// <summary>
        /// Each await must report true for the click to go on. A false from the folder check stops
        /// before printing, and OnSuccess fires only after BeginPrint reports success.
        /// </summary>
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            if (!(await details.CheckFolderCommit())) return;
            if (!(await details.BeginPrint())) return;
            if (OnSuccess != null) OnSuccess(); // close the window
        }

        /// <summary>
        /// Halts the work of details; DoOneDocPrint does the same after the dialog closes.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            details.Halt();
        }


        /// <summary>
        /// Shows the control in a modal window whose minimum size is the control's plus a margin.
        /// For example, a MinHeight of 400 gives 480, and a MinWidth of 600 gives 640.
        /// </summary>
        public static void DoOneDocPrint(IFormInContext ic)
        {
            var w = new Window();
            var op = new OnePrint { formfeatured = ic };
            op.OnSuccess += w.Close;
            w.Content = op;
            w.MinHeight = op.MinHeight + 80;
            w.MinWidth = op.MinWidth + 40;
            w.SafeShowDialog();
            op.details.Halt();          // stop the thread if it was going
        }

        private void runpjobdiag(object sender, RoutedEventArgs e)
        {
            GroupPrint.runprintjobdiagnostic(sender, e);
        }

        /// <summary>
        /// Opens configuration for the current printer; does nothing if details or its printer is
        /// missing.
        /// </summary>
        private void ConfigurePrinter(object sender, RoutedEventArgs e)
        {
            var details = this.details;
            if (details == null) return;
            var curprinter = details.CurrentPrinter;
            if (curprinter == null) return;
            curprinter.Config();
        }
    }
}
