/*
 * Code-behind for a page-picker control, plus the view models that drive it. PageSelector lets a
 * mouse drag on its buttons scroll MySelf vertically. PageSource derives the page count and the
 * page list from a form context or from test mode. Each PageIdent works out whether it is active
 * and its status brush from that same source. Values are held in Pull* fields whose generate
 * delegates recompute on demand. Their MainThreadNotify hooks re-raise PropertyChanged, so the
 * constructors must wire these before any value is read.
 */
using System.Collections.Generic;
using System.Linq;
using FormClass;
using BriveRex;
using CT;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace MelneFen
{
	public partial class PageSelector : UserControl
    {
        /// <summary>
        /// True between mouse-down and mouse-up on a button; mp holds the last pointer position in
        /// this control's coordinates.
        /// </summary>
        bool inmotion = false;
        Point mp;

        public PageSelector()
        {
            InitializeComponent();
            this.IsTabStop = false;
        }

        private void BingButton_GotFocus(object sender, RoutedEventArgs e)
        {
            var but = sender as Button;
            if (but == null) return;

            but.BringIntoView();
        }

        public PageSource PageSource
        {
            get
            {
                return Resources["PageSource"] as PageSource;
            }
        }

        private void BingButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (inmotion) return;   //not likely, but if startup ui thread issue...

            inmotion = true;
            mp = e.GetPosition(this);
        }

        private void BingButton_MouseMove(object sender, MouseEventArgs e)
        {
            if (!inmotion) return;

            Point m = e.GetPosition(this);
            // The offset moves by the pointer's travel since the last event, so the content
            // follows the drag. For example, moving the pointer up 10 units gives y = +10 and
            // scrolls 10 units further down.
            Vector v = (mp - m);
            double y = v.Y;
            mp = m;
            MySelf.ScrollToVerticalOffset(MySelf.VerticalOffset + y);
        }

        private void BingButton_MouseUp(object sender, MouseButtonEventArgs e)
        {
            inmotion = false;
        }

    }

    /// <summary>
    /// One page entry in a PageSource: a one-based page number, its selection flag, whether it is
    /// active, and its status colour.
    /// </summary>
    public class PageIdent : PropertyNotifier
    {
        PageSource inside;
        int i;

        internal void Raise(string s)
        {
            _Raise(s);
        }

        void rselected()
        {
            _Raise("IsSelected");
        }

        public int PageNumber { get { return i; } }
        /// <summary>
        /// Zero-based counterpart of PageNumber, used to index the UsePages string.
        /// </summary>
        public int PageIndex { get { return i - 1; } }

        PullField<bool> pullf_selected = new PullField<bool>();    

        public bool IsSelected 
        { 
            get
            {
                return pullf_selected.Get();
            }
            set
            {
                // Look is compared instead of Get, so an unchanged value does not notify or touch
                // the sibling pages.
                if (value == pullf_selected.Look) return;
                pullf_selected.Set(value);

                // Selecting a page deselects all other pages of the same source, like a radio
                // group. When called from the constructor, inside is still null, so building a new
                // list does not clear pages in the current one.
                if (value && inside != null)
                {
                    foreach (PageIdent o in inside.Pages.Except(new PageIdent[] { this }))
                        o.IsSelected = false;
                }

            }
        }
        public override string ToString()
        {
            return i.ToString();
        }

        PullProperty<bool> pull_active = new PullProperty<bool>();
        PullProperty<Brush> pull_statuscolor = new PullProperty<Brush>();

        void Pulls()
        {
            pullf_selected.MainThreadNotify = rselected;
            pull_active.generate = compute_active;
            pull_active.MainThreadNotify = CheckActive;
            pull_statuscolor.generate = compute_statuscolor;
            pull_statuscolor.MainThreadNotify = CheckStatusColor;
        }

        public PageIdent(PageSource par, int ix, bool isel)
        {
            // Pulls must run first so the notify hooks exist before IsSelected is assigned just
            // below.
            Pulls();
            i = ix;
            IsSelected = isel;
            inside = par;
        }

        /// <summary>
        /// In test mode every page except page 3 is active. Otherwise the form's UsePages string
        /// decides: the character at PageIndex must be '1'. For example, with "1101", page 3 reads
        /// '0' and is inactive, while page 5 is past the end and stays active. A missing source,
        /// form or string also counts as active.
        /// </summary>
        private bool compute_active(IMarkDirty m)
        {
            if (inside == null) return true;
            if (inside.pullf_testmode.Get(m))
                return !(PageNumber == 3);

            IFormInContext fi = inside.pullf_formbase.Get(m);

            if (fi == null) return true;

            string ixow = fi.Pull(m, "UsePages") as string;

            if (ixow == null || ixow.Length < PageNumber) return true;

            return (ixow[PageIndex] == '1');
        }

        public bool Active { get { return pull_active.Get(); } }
        void CheckActive() { _Raise("Active"); }

        /// <summary>
        /// Inactive pages are grey. A trouble code turns the brush into one of the listed colours
        /// only when the page number is positive and the source, form context, form and trouble
        /// provider all resolve, with a positive form number. Every other case is white.
        /// </summary>
        private Brush compute_statuscolor(IMarkDirty m)
        {
            if (!pull_active.Get(m)) return Output.MTBrush(255, 176, 176, 176); //like disabled...

            IFormInContext fi = null;
            TroubleCodeProvider source = null;

            if (PageNumber > 0 && inside != null
                && (fi = inside.pullf_formbase.Get(m)) != null && fi.Form != null
                && (source = inside.pull_troublesource.Get(m)) != null)
            {
                int fnum = fi.Form.Number;
                if (fnum > 0)
                {
                    CTDataProviderBase ctb = fi.Context;
                    TroubleCode code = source.Interrogate(m, ctb, fnum, PageNumber);

                    if (code == TroubleCode.Questionable)
                        return Output.MTBrush(255, 255, 0, 165);    //orange
                    if (code == TroubleCode.InError || code == TroubleCode.NoData)
                        return Output.MTBrush(255, 255, 64, 64);    //red-ish...
                    if (code == TroubleCode.Missing)
                        return Output.MTBrush(255, 255, 128, 128);  //red'ish?
                    if (code == TroubleCode.IsWarning)
                        return Brushes.Orange; //orage...
                }
            }

            return Brushes.White;
        }

        private static Brush _deciding = null;

        /// <summary>
        /// Builds one shared brush on first use that runs diagonally from yellow at the top-left to
        /// white at the bottom-right. It is frozen so that every instance can reuse it.
        /// </summary>
        private Brush decidingchange()
        {
            if (_deciding == null)
            {
                LinearGradientBrush lgb = new LinearGradientBrush() { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
                lgb.GradientStops.Add(new GradientStop(Colors.Yellow, 0));
                lgb.GradientStops.Add(new GradientStop(Colors.White, 1));
                lgb.Freeze();
                _deciding = lgb;
            }

            return _deciding;
        }

        private void CheckStatusColor() { _Raise("StatusColor"); }

        public Brush StatusColor
        {
            get
            {
                return pull_statuscolor.Get();
            }
        }
    }

    public class PageSource : PropertyNotifier
    {
        /// <summary>
        /// Each computed value gets its generator and its notify hook. pull_troublesource has a
        /// generator only, and is read by the PageIdent status colour.
        /// </summary>
        public PageSource()
        {
            pull_maximum.generate = compute_maximum;
            pull_maximum.MainThreadNotify = CheckMaximum;
            pull_pages.generate = compute_pages;
            pull_pages.MainThreadNotify = CheckPages;
            pull_troublesource.generate = compute_troublesource;

            pullf_formbase.MainThreadNotify = rformbase;
            pullf_testmode.MainThreadNotify = rtestmode;
        }

        void rtestmode()
        {
            _Raise("TestMode");
        }

        internal PullField<bool> pullf_testmode = new PullField<bool>();

        public bool TestMode
        {
            get { return pullf_testmode.Get(); }
            set
            {
                if (value == TestMode) return;
                pullf_testmode.Set(value);
            }
        }

        void rformbase()
        {
            _Raise("FormBase");
        }

        internal PullField<IFormInContext> pullf_formbase = new PullField<IFormInContext>();

        public IFormInContext FormBase
        {
            get { return pullf_formbase.Get(); }
            set
            {
                if (FormBase == value) return;
                pullf_formbase.Set(value);
            }
        }

        internal PullCollection<PageIdent> pull_pages = new PullCollection<PageIdent>();

        /// <summary>
        /// Test mode yields seven pages with page 6 selected. Otherwise the list is rebuilt with
        /// 1..Maximum pages and the page that was selected keeps its selection. For example, if
        /// page 4 was selected and Maximum drops to 3, no page is selected. With nothing selected,
        /// FirstOrDefault gives 0, which matches no page.
        /// </summary>
        IList<PageIdent> compute_pages(IMarkDirty m)
        {
            if (pullf_testmode.Get(m))
            {
                return (new int[] { 1, 2, 3, 4, 5, 6, 7 }).Select(i => new PageIdent(this, i, i == 6)).ToList();
            }

            int sel = pull_pages.Current.Where(t => t.IsSelected).Select(t => t.PageNumber).FirstOrDefault();

            List<PageIdent> k = new List<PageIdent>();
            int m2 = pull_maximum.Get(m);
            for (int i = 1; i <= m2; i++)
                k.Add(new PageIdent(this, i, i == sel));

            return k;
        }
        void CheckPages() { _Raise("Pages"); }

        public IList<PageIdent> Pages { get { return pull_pages.collection; } }

        internal PullProperty<TroubleCodeProvider> pull_troublesource = new PullProperty<TroubleCodeProvider>();

        /// <summary>
        /// Looks up the "DB" provider in the in-process repository, then its container's
        /// "TroubleSource" association. It yields null if any step is missing or the result is not
        /// a TroubleCodeProvider.
        /// </summary>
        private TroubleCodeProvider compute_troublesource(IMarkDirty m)
        {
            Handle h = MarkDirty.GetHandle(m);

            CTDataProviderBase ctbase = Repository.InProcess.Get<CTDataProviderBase>(h, "DB");

            return (ctbase?.MyContainer?.GetAssoc(h, "TroubleSource")) as TroubleCodeProvider;
        }

        internal PullProperty<int> pull_maximum = new PullProperty<int>();

        /// <summary>
        /// Test mode fixes the count at seven. Otherwise the form's MaxPage is used, and a missing
        /// form, a non-int value or anything below 1 all give 1.
        /// </summary>
        private int compute_maximum(IMarkDirty m)
        {
            if (pullf_testmode.Get(m)) return 7;

            IFormInContext fi = pullf_formbase.Get(m);
            if (fi == null) return 1; //but we will get called back when that is resolved...

            int p = (fi.Pull(m, "MaxPage") as int?).GetValueOrDefault();
            if (p < 1) p = 1;

            return p;
        }

        public int Maximum { get { return pull_maximum.Get(); } }

        void CheckMaximum() { _Raise("Maximum"); }

        /// <summary>
        /// Takes a one-based page number; a number with no matching page is ignored.
        /// </summary>
        internal void SetCurrent(int onebased)
        {
            var kg = Pages.FirstOrDefault(a => a.PageNumber == onebased);
            if (kg == null) return;

            kg.IsSelected = true;
        }

    }
}
