/*
 * A WPF grid that works as a clickable issue marker for one data path, shown as a star with red
 * and green paperclips. It derives an About key, either from Form or from the first data-bound
 * element near its parent. A chain of pull properties then turns that key into the issues tied to
 * it, taken from the context's IssuesManager. From those issues come the star text, colour,
 * cursor, tooltip and paperclip visibility. TouchSpotData exposes each pull as a plain property
 * for WPF bindings and raises its change when the pull notifies. Clicks go out through the static
 * OnTouchSpotPressed2 hook or Issue.OnIssueAttach.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using CT;
using System.Xml.Linq;

namespace BriveRex
{
    public class TouchSpot : Grid, IPullPropertySource, IDocSpot, IBindToInput, INotifyPropertyChanged, IRaisePropertyChanged, IDependencyShadow
    {
        public bool ConcealMe => false;
        /// <summary>
        /// Serves named values to the pull framework. "Context" is read through the dependency
        /// shadow with m, so the caller's dependency on DataContext is tracked. Any unknown name
        /// yields null.
        /// </summary>
        public object Pull(IMarkDirty m, string nm)
        {
            switch (nm)
            {
                case "Context": return general_dependencies.GetValue<CTDataProviderBase>(m, DataContextProperty);
                case "MainFPO": return MainFPO;
                case "Global": return Global;
                default: return null;
            }
        }
        #region
        /// <summary>
        /// Listeners are kept by PropertyChanges.EventManager rather than a delegate field, and
        /// _Raise fires through the same manager.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add { PropertyChanges.EventManager.AddListener(this, value); }
            remove { PropertyChanges.EventManager.RemoveListener(this, value); }
        }
        protected void _Raise(string s) { PropertyChanges.EventManager.Fire(this, new PropertyChangedEventArgs(s)); }
        public void RaisePropertyChanged(string s) { _Raise(s); }
        #endregion

        public DependencyShadow general_dependencies { get; private set; }
        private TouchSpotData tsp;

        /// <summary>
        /// One static monitor serves every instance; each TouchSpot attaches itself in its
        /// constructor with vismonitor.Bind(this).
        /// </summary>
        public static DependencyPropertyMonitor vismonitor = DependencyPropertyMonitor.FromProperty(UIElement.IsVisibleProperty, StaticVisChange);
        public TextBox LiveTextBox => null;

        /// <summary>
        /// IsVisible is boolean, so the old value is rebuilt as the negation of the new one. The
        /// change is then forwarded to the shadow so that pulls reading IsVisibleProperty are
        /// refreshed. Elements with no shadow are skipped.
        /// </summary>
        private static void StaticVisChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is UIElement uie)) return;
            if (d is IDependencyShadow ds)
            {
                var newvis = uie.IsVisible;
                var oldvis = !newvis;
                ds.general_dependencies?.DepChange(uie, new DependencyPropertyChangedEventArgs(UIElement.IsVisibleProperty, oldvis, newvis));
            }
        }

        /// <summary>
        /// The setter returns early on an equal value, so pullf_about is only set, and its notify
        /// only fires, when the key really changes.
        /// </summary>
        public string About { get => pullf_about.Get(); set { if (string.Equals(About, value)) return; pullf_about.Set(value); } }
        private PullField<string> pullf_about = new PullField<string>();
        private void CheckAbout() { _Raise(nameof(About)); }
        internal PullProperty<string> pull_tooltip = new PullProperty<string>();
        internal PullProperty<Cursor> pull_spotcursor = new PullProperty<Cursor>();
        internal PullProperty<string> pull_spottext = new PullProperty<string>();
        internal PullProperty<Brush> pull_spotcolor = new PullProperty<Brush>();
        PullListProperty<Issue> pull_tiedto = new PullListProperty<Issue>();
        internal PullListProperty<Issue> pull_aboutattach = new PullListProperty<Issue>();
        internal PullListProperty<Issue> pull_requireattach = new PullListProperty<Issue>(); //all issues tiedto whose attachment is still required
        /// <summary>
        /// Both clip pulls start as Collapsed, so the paperclips stay hidden until their compute
        /// functions produce a value.
        /// </summary>
        internal PullProperty<Visibility> pull_showredclip = new PullProperty<Visibility>(Visibility.Collapsed);
        internal PullProperty<Visibility> pull_showgreenclip = new PullProperty<Visibility>(Visibility.Collapsed);
        /// <summary>
        /// Returns null while the spot is hidden or has no issues container, so no tooltip shows.
        /// With no tied issues it shows the invitation text. Otherwise the non-empty full comments
        /// are joined with CRLF, and either a trailing note or a leading headline is added.
        /// </summary>
        private string compute_tooltip(IMarkDirty m)
        {
            if (!general_dependencies.GetValue<bool>(m, IsVisibleProperty)) return null;
            if (CanDisplayMenu(m) == null) return null;
            var tied = pull_tiedto.Get(m);
            if(!tied.Any()) return "Click here to add comments/issues"; //no issues at all
            var clist = tied.Select(ish => ish.pull_fullcomment.Get(m)).Where(str => !string.IsNullOrEmpty(str)).ToList();
            // Here a null satisfied state counts as satisfied. compute_spotcolor instead ranks
            // null as orange.
            if (tied.All(a => a.pull_satisfied.Get(m) ?? true))
            {
                if (tied.Any(a => a.pull_testsabout.Get(m))) clist.Add("Subject to data requirements.");
                if (tied.Any(a => a.pull_delayed.Get(m) ?? false)) clist.Add("Subject to future review.");
                return string.Join("\r\n", clist.ToArray());
            }
            // The headline looks at testsabout across all tied issues, not only the unsatisfied
            // ones. For example, one unsatisfied issue plus one satisfied issue with testsabout
            // gives "Data requirements not met." first.
            if (tied.Any(a => a.pull_testsabout.Get(m))) clist.Insert(0, "Data requirements not met.");
            else clist.Insert(0, "Overdue for review.");
            return string.Join("\r\n", clist.ToArray());
        }
        private Cursor compute_spotcursor(IMarkDirty m)
        {
            if (!general_dependencies.GetValue<bool>(m, IsVisibleProperty)) return null;
            if (CanDisplayMenu(m) == null) return null;
            return Cursors.Hand;
        }
        private string compute_spottext(IMarkDirty m)
        {
            if (!general_dependencies.GetValue<bool>(m, IsVisibleProperty)) return null;
            if (CanDisplayMenu(m) == null) return null;
            var tied = pull_tiedto.Get(m);
            if (!tied.Any()) return null;
            return "*";
        }
        /// <summary>
        /// Ranks the states from best to worst, true→0, null→1 and false→2, so that Max picks the
        /// worst state among the issues.
        /// </summary>
        private static int tonumber(bool? b)
        {
            if (!b.HasValue) return 1;
            if (b.Value) return 0;
            return 2;
        }
        private Brush compute_spotcolor(IMarkDirty m)
        {
            if (!general_dependencies.GetValue<bool>(m, IsVisibleProperty)) return null;
            if (CanDisplayMenu(m) == null) return null;
            var tied = pull_tiedto.Get(m);
            if (!tied.Any()) return null;
            // For example, satisfied states {true, null} give max(0,1)=1 and Orange. {true, false}
            // gives 2 and Red. All true gives 0 and Green.
            var n = tied.Max(ish => tonumber(ish.pull_satisfied.Get(m)));
            if (n == 0) return Brushes.Green;
            if (n == 2) return Brushes.Red;
            return Brushes.Orange;
        }
        /// <summary>
        /// Finds the IssuesManager as an association of the data context's container. It returns
        /// null when About is empty or no manager is found, and otherwise returns the issues that
        /// match About.
        /// </summary>
        private IEnumerable<Issue> compute_tiedto(IMarkDirty m)
        {
            var ab = pullf_about.Get(m);
            if (string.IsNullOrEmpty(ab)) return null;
            var context = general_dependencies.GetValue<CTDataProviderBase>(m, DataContextProperty);
            var issman = context?.MyContainer?.GetAssoc(m.GetHandle(), "IssuesManager") as IssuesManager;
            if (issman == null) return null;

            List<Issue> res = null;

            // Keys ending in "/$" match by prefix or suffix. For "image:3/1/$", Split(':') gives
            // ["image","3/1/$"], so the suffix is ":3/1/$" and the prefix is the whole key. With
            // no colon the suffix is null and only the prefix test applies.
            if (ab.EndsWith("/$"))
            {
                var suf = ab.Split(':').Skip(1).Select(c => ":" + c).FirstOrDefault();
                var pref = new StartOrEnd(ab, suf, m);
                res = issman.ComputeIssuesForPredicate(m, pref.Match);
            }
            else       
                res = issman.ComputeIssuesForPredicate(m, (ish) => ish.pull_about.Get(m) == ab);

            res.RemoveAll((ti) => ti.GroupDef); //we never want to include the -def tagged issues
            // An empty result returns before the serial filter runs.
            if (!res.Any()) return res;

            var spot = general_dependencies.GetValue<IDocSpot>(m, Input.CurrentDocSpotProperty);

            // The filter keeps issues whose serial equals the context's SafeSerial; for the main
            // folder it also keeps null or empty serials. If nothing survives, the unfiltered list
            // is kept. For example, if no issue carries the current serial, all matched issues
            // still show.
            if (context != null)
            {
                List<string> accept = new List<string>();
                accept.Add(context.SafeSerial);
                if (context.IsMainFolder)
                {                //we're dealing with the main folder issue spots should include this
                    accept.Add(null);
                    accept.Add(string.Empty);
                }
                var check = res.Where((ish) => accept.Contains(ish.pull_serial.Get(m))).ToList();
                if (check.Any()) res = check;
            }

            return res;
        }
        /// <summary>
        /// These are the tied issues that need an attachment. The method returns null when nothing
        /// is tied.
        /// </summary>
        private IEnumerable<Issue> compute_aboutattach(IMarkDirty m)
        {
            var tied = pull_tiedto.Get(m);
            if (!tied.Any()) return null;
            return tied.Where((t) => t.pull_needsattach.Get(m)).ToList();
        }
        /// <summary>
        /// Narrows aboutattach to the issues whose pull_attachmentold is Guid.Empty; those are the
        /// ones behind the red clip.
        /// </summary>
        private IEnumerable<Issue> compute_requireattach(IMarkDirty m)
        {
            var tied = pull_aboutattach.Get(m);
            if (!tied.Any()) return null;
            return tied.Where((t) => t.pull_attachmentold.Get(m) == Guid.Empty).ToList();
        }
        private Visibility compute_showredclip(IMarkDirty m)
        {
            var tied = pull_requireattach.Get(m);
            if (!tied.Any()) return Visibility.Collapsed;
            return Visibility.Visible;
        }
        /// <summary>
        /// Green needs at least one attach issue and none still required, so the red and green
        /// clips never show together.
        /// </summary>
        private Visibility compute_showgreenclip(IMarkDirty m)
        {
            var tied = pull_aboutattach.Get(m);
            if (!tied.Any()) return Visibility.Collapsed;
            tied = pull_requireattach.Get(m);
            if (tied.Any()) return Visibility.Collapsed; //can't have both red and green
            return Visibility.Visible;
        }

        /// <summary>
        /// Gives each pull its compute function and a notify callback, mostly TouchSpotData's Check
        /// methods that re-raise the bound property. It reads tsp, so it must run after tsp is
        /// created.
        /// </summary>
        private void Pulls()
        {
            pullf_about.MainThreadNotify = CheckAbout;
            pull_aboutattach.generate = compute_aboutattach;
            pull_aboutattach.MainThreadNotify = tsp.CheckTagGreen;
            pull_requireattach.generate = compute_requireattach;
            pull_requireattach.MainThreadNotify = tsp.CheckTagRed;
            pull_seeingred.generate = compute_seeingred;
            pull_seeingred.MainThreadNotify = CheckSeeingRed;
            pull_showgreenclip.generate = compute_showgreenclip;
            pull_showgreenclip.MainThreadNotify = tsp.CheckGreenClip;
            pull_showredclip.generate = compute_showredclip;
            pull_showredclip.MainThreadNotify = tsp.CheckRedClip;
            pull_spotcolor.generate = compute_spotcolor;
            pull_spotcolor.MainThreadNotify = tsp.CheckSpotColor;
            pull_spotcursor.generate = compute_spotcursor;
            pull_spotcursor.MainThreadNotify = tsp.CheckSpotCursor;
            pull_spottext.generate = compute_spottext;
            pull_spottext.MainThreadNotify = tsp.CheckSpotText;
            pull_tiedto.generate = compute_tiedto;
            // tiedto has nothing bound to it directly. The displayed pulls read it inside their
            // own compute functions.
            pull_tiedto.MainThreadNotify = MarkDirty.DoNothing;
            pull_tooltip.generate = compute_tooltip;
            pull_tooltip.MainThreadNotify = tsp.CheckToolTip;
        }
        public TouchSpot()
        {
            // Registers the dependency properties the shadow tracks. OnPropertyChanged reports
            // their changes, and GetValue calls read them with dependency tracking.
            var dep = general_dependencies = new DependencyShadow(this);

            dep.Register(DesignerProperties.IsInDesignModeProperty);
            dep.Register(FrameworkElement.NameProperty);
            dep.Register(FrameworkElement.DataContextProperty);
            dep.Register(IsVisibleProperty);
            dep.Register(Output.ProposedTIndexProperty);
            dep.Register(Control.TabIndexProperty);
            dep.Register(Input.CurrentDocSpotProperty); //we need this for Input
            DataContextChanged += dep.DepChange2;
            tsp = new TouchSpotData(this);
            Pulls();

            Background = Brushes.Transparent;

            // There are two equal star columns: the star sits in column 0, and the fill text and
            // both paperclips share column 1.
            ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(50, GridUnitType.Star) }); //star sign left
            ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(50, GridUnitType.Star) }); //clip paperclip right
            mystar = new TextBlock() {FontWeight = FontWeights.UltraBlack, Padding = new Thickness(0), TextAlignment = TextAlignment.Center };
            mystar.PreviewMouseUp += DisplayMenu;

            mystar.SetBinding(TextBlock.TextProperty, new Binding("SpotText") { Source = tsp });
            // The star shows "One moment..." until a tooltip comes from tsp. The grid and the fill
            // bind to the star's tooltip, so every part of the spot shows the same text.
            mystar.SetBinding(ToolTipProperty, new Binding("ToolTip") { Source = tsp, Mode = BindingMode.OneWay, FallbackValue="One moment..." });
            SetBinding(ToolTipProperty, new Binding("ToolTip") { Source = mystar, Mode = BindingMode.OneWay });
            mystar.SetBinding(TextBlock.ForegroundProperty, new Binding("SpotColor") { Source = tsp });

            Children.Add(mystar);

            // This empty block fills column 1, so clicks there open the menu when no clip covers
            // it.
            var fill = new TextBlock(); //to fill super space
            fill.SetValue(Grid.ColumnProperty, 1);
            fill.PreviewMouseUp += DisplayMenu;
            fill.SetBinding(ToolTipProperty, new Binding("ToolTip") { Source = mystar, Mode = BindingMode.OneWay });
            Children.Add(fill);

            myredclip = new Image() { Source = ImageLoader.Get("MelneFen;paperclipred.png") };
            myredclip.SetValue(Grid.ColumnProperty, 1);
            myredclip.ToolTip = "Click here to add an attachment.";
            myredclip.SetBinding(VisibilityProperty, new Binding("ShowRedClip") { Source = tsp, FallbackValue = Visibility.Collapsed });
            myredclip.SetBinding(TagProperty, new Binding("TagRed") { Source = tsp });
            myredclip.PreviewMouseUp += ReactRedGreen;
            Children.Add(myredclip);

            mygreenclip = new Image() { Source = ImageLoader.Get("MelneFen;paperclipgreen.png") };
            mygreenclip.SetValue(Grid.ColumnProperty, 1);
            mygreenclip.ToolTip = "Click here to view attachment(s)";
            mygreenclip.SetBinding(VisibilityProperty, new Binding("ShowGreenClip") { Source = tsp, FallbackValue = Visibility.Collapsed });
            mygreenclip.SetBinding(TagProperty, new Binding("TagGreen") { Source = tsp });
            mygreenclip.PreviewMouseUp += ReactRedGreen;
            Children.Add(mygreenclip);

            Margin = new Thickness(0);

            MouseEnter += MEnter;
            MouseLeave += MLeave;

            vismonitor.Bind(this);
            this.SetBinding(CursorProperty, new Binding("SpotCursor") { Source = tsp, Mode = BindingMode.OneWay });
            this.ContextMenu = new ContextMenu();
        }

        /// <summary>
        /// Every dependency-property change is forwarded to the shadow, which is how changes to the
        /// registered properties reach the pulls.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            general_dependencies.RegisteredDepChange(e);
        }

        /// <summary>
        /// Gate used by most compute functions and handlers: it needs a non-empty About, a data
        /// context, and an XElement under "container:issues". Event handlers call it with null
        /// instead of an IMarkDirty.
        /// </summary>
        private XElement CanDisplayMenu(IMarkDirty m)
        {
            if (string.IsNullOrEmpty(pullf_about.Get(m))) return null;
            var context = general_dependencies.GetValue<CTDataProviderBase>(m, DataContextProperty);
            if (context == null) return null;
            return context.GetValueOf(m.GetHandle(), "container:issues") as XElement;
        }
        /// <summary>
        /// When there is no current doc spot and About is a form key, the spot passes itself to the
        /// hook. Otherwise it passes the IDataBound found by RebindAbout, which is null when About
        /// came from Form.
        /// </summary>
        private void DisplayMenu(object obj, MouseEventArgs e)
        {
            if (CanDisplayMenu(null) == null) return;
            var doc = Input.GetCurrentDocSpot(this);
            if (doc == null && About.EndsWith("/$"))
            {
                OnTouchSpotPressed2(this);
            }
            else OnTouchSpotPressed2(_aboutinput);
        }

        /// <summary>
        /// Right-button releases are ignored. Tag holds the list that TouchSpotData.TagRed or
        /// TagGreen built. Exactly one issue attaches directly; zero or several take the menu path
        /// instead.
        /// </summary>
        private void ReactRedGreen(object obj, MouseEventArgs e)
        {
            if (e.RightButton == MouseButtonState.Pressed) return;
            if (!(obj is Image img)) return;
            if (!(img.Tag is List<Issue> its)) return;
            if (its.Count != 1 )
            {
                DisplayMenu(obj, e);
                return;
            }
            Issue.OnIssueAttach(its.First());
        }
        
        /// <summary>
        /// About is cleared first because RebindAbout does nothing while About is non-empty.
        /// </summary>
        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);
            About = null;
            RebindAbout();
        }

        public static readonly DependencyProperty FormProperty = DependencyProperty.Register("Form", typeof(int), typeof(TouchSpot),
            new PropertyMetadata(0, FormChanged));
        public int Form { get => (int)GetValue(FormProperty); set { if (Form == value) return; SetValue(FormProperty, value); } }
        /// <summary>
        /// Clears and rebuilds About the same way as a parent change, so the key follows the new
        /// form number.
        /// </summary>
        public static void FormChanged(object obj, DependencyPropertyChangedEventArgs args)
        {
            if (!(obj is TouchSpot ts)) return;
            ts.About = null;
            ts.RebindAbout();
        }

        /// <summary>
        /// With Form 12, About becomes "image:12/1/$". Otherwise About comes from the first
        /// IDataBound with a DataPath among the parent and its visual descendants. Displacement "a"
        /// with path "b" gives "a/b"; an empty displacement gives just "b". If there is no parent
        /// or no match, About stays empty.
        /// </summary>
        internal void RebindAbout()
        {
            if (!string.IsNullOrEmpty(About)) return;
            _aboutinput = null;
            if (Form > 0)
            {
                About = "image:" + Form + "/1/$";
            }
            else
            {
                var par = Parent;
                if (par == null) return;
                var neigh = par.VisualDescendantsOrSelf().OfType<IDataBound>().Where((b) => b.DataPath != null);
                var db = neigh.FirstOrDefault();
                if (db == null) return;
                _aboutinput = db;
                var am = db.Displacement;
                if (!string.IsNullOrEmpty(am)) am = am + "/" + db.DataPath;
                else am = db.DataPath;
                About = am;
            }
        }

        /// <summary>
        /// A static hook that does nothing by default. It receives either this TouchSpot or the
        /// IDataBound it was keyed from.
        /// </summary>
        public static Action<object> OnTouchSpotPressed2 = (object ids) => { };

        /// <summary>
        /// Prefers a DataH set locally on this spot. Next it takes the first non-null DataH from an
        /// IDataBound under the parent, and finally the static DefaultDataH.
        /// </summary>
        public DataH EffectiveDataH
        {
            get
            {
                if (this.ReadLocalValue(Input.DataHProperty) is DataH only) return only;
                if (!(Parent is UIElement uie)) return null;
                var dataHs = uie.VisualDescendantsOrSelf().OfType<IDataBound>().Select((i) => i.DataH).Where((c) => ((c != null)));
                var sing = dataHs.FirstOrDefault();
                if (sing != null) return sing;
                return DefaultDataH;
            }
        }

        public static DataH DefaultDataH { get => _defaultdh; set => _defaultdh = value; }
        private static DataH _defaultdh = null;

        public Brush WhenTouched { get => _whentouched; set => _whentouched = value; }
        private Brush _whentouched = Brushes.White;

        /// <summary>
        /// The highlight appears only when the menu could open. MLeave resets it in every case.
        /// </summary>
        private void MEnter(object obj, MouseEventArgs e)
        {
            if (CanDisplayMenu(null) == null) return;
            Background = WhenTouched;
            Opacity = .5;
        }

        private void MLeave(object obj, MouseEventArgs e)
        {
            Background = Brushes.Transparent;
            Opacity = 1;
        }

        IDataBound _aboutinput = null;

        TextBlock mystar = null;
        Image myredclip = null;
        Image mygreenclip = null;

        double IDocSpot.ActualWidth => ActualWidth;
        double IDocSpot.ActualHeight => ActualHeight;
        bool IDocSpot.IsVisible => IsVisible;

        /// <summary>
        /// True when any tied issue is not satisfied. It reads each issue's Satisfied property
        /// directly rather than through m.
        /// </summary>
        public bool SeeingRed => pull_seeingred.Get();
        private PullProperty<bool> pull_seeingred = new PullProperty<bool>();
        private void CheckSeeingRed() { _Raise(nameof(SeeingRed)); }
        private bool compute_seeingred(IMarkDirty m) 
        { 
            var nt = CanDisplayMenu(m);
            if (nt == null) return false;
            var tied = pull_tiedto.Get(m);
            return tied.Any((ish) => !ish.Satisfied);
        }

        /// <summary>
        /// These IDocSpot members return fixed values or ignore their setters.
        /// </summary>
        public bool IsBlue => false;
        public FrameworkElement ContextMenuAnchor => null;
        public MenuItem IssueMenu { get => null; set { } }
        public string Prompt => About; public string DataName => null;
        public Output.BlueCast MyType => Output.BlueCast.String; public string ItemStream => null;
        public int TIndex => 0;
        public event Action OnGotGlobal { add { } remove { } }
        public string TotalIssues => null;
        public int FormNumber => MainFPO.f;
        public int PageNumber => MainFPO.p;
        public string Ordinal => MainFPO.ord;
        /// <summary>
        /// For an "image:" key, the text after the 6-character prefix, such as "12/1/$", goes to
        /// FormPageOrd. Any other key gives a default FormPageOrd.
        /// </summary>
        public FormPageOrd MainFPO
        {
            get
            {
                if (About != null && About.StartsWith("image:")) return new FormPageOrd(About.Substring(6), 0, 0, null);
                return new FormPageOrd();
            }
        }
        public CTDataProviderBase Context => general_dependencies.GetValue<CTDataProviderBase>(null, DataContextProperty);
        public int Global => 0;
        public HashSet<string> Physms { get => new HashSet<string>(); }
        public XElement BoundToGlobal { get => null; set {; } } public XElement BoundToFPO { get => null; set {; } }
        public XElement BoundToDNA => null; public XElement BoundOutline => null;
        public bool Affected { get => false; set {; } }
        public void EndAffected(object token) { }

        /// <summary>
        /// Captures a prefix, a suffix and the IMarkDirty for use as a predicate. A null issue
        /// never matches, and a null issue key is compared as empty.
        /// </summary>
        public class StartOrEnd
        {
            string pref;
            string suf;
            IMarkDirty m;
            public StartOrEnd(string p, string s, IMarkDirty mi)
            {
                pref = p;
                suf = s;
                m = mi;
            }
            public bool Match(Issue i)
            {
                if (i == null) return false;
                var ab = i.pull_about.Get(m) ?? string.Empty;
                if (pref != null && ab.StartsWith(pref)) return true;
                if (suf != null && ab.EndsWith(suf)) return true;
                return false;
            }
        }
    }

    /// <summary>
    /// The binding source for the spot. Each property reads its pull, and each Check method raises
    /// that property so WPF reads it again. TagRed and TagGreen return List&lt;Issue&gt; copies,
    /// the type ReactRedGreen expects in Tag.
    /// </summary>
    public class TouchSpotData : PropertyNotifier
    {
        TouchSpot within;
        public TouchSpotData(TouchSpot iwithin)
        {
            within = iwithin;
        }
        public string SpotText => within.pull_spottext.Get();
        public Brush SpotColor => within.pull_spotcolor.Get();
        public Cursor SpotCursor => within.pull_spotcursor.Get();
        public string ToolTip => within.pull_tooltip.Get();
        public Visibility ShowRedClip => within.pull_showredclip.Get();
        public Visibility ShowGreenClip => within.pull_showgreenclip.Get();
        public object TagRed => within.pull_requireattach.Get().ToList();
        public object TagGreen => within.pull_aboutattach.Get().ToList();
        internal void CheckSpotText() { _Raise(nameof(SpotText)); }
        internal void CheckSpotColor() { _Raise(nameof(SpotColor)); }
        internal void CheckSpotCursor() { _Raise(nameof(SpotCursor)); }
        internal void CheckToolTip() { _Raise(nameof(ToolTip)); }
        internal void CheckRedClip() { _Raise(nameof(ShowRedClip)); }
        internal void CheckGreenClip() { _Raise(nameof(ShowGreenClip)); }
        internal void CheckTagRed() { _Raise(nameof(TagRed)); }
        internal void CheckTagGreen() { _Raise(nameof(TagGreen)); }
    }
}
