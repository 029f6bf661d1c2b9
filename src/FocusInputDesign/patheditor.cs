/*
 * Builds a backslash-separated path as a chain of combo-box steps and keeps that chain and the
 * PathToEdit string in step with each other. Each PathStep offers choices that the PathBranches
 * hook computes from its start context. Picking an item that has an end connector adds the next
 * step, or re-seeds it, with that connector as its start context. _Write joins the chosen keys
 * into PathToEdit, and PathChanged parses an externally set path back into steps through the
 * FindToy hook. The selfedit flag stops each direction from triggering the other, and
 * IndexedTinker, MissingTinker and NoTinkerToy stand for indexed list items, unresolved segments
 * and the empty placeholder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using CTData;
using BriveRex;
using CT;
using System.Windows.Input;

namespace FocusInputDesign
{
    /// <summary>
    /// Exposes the public container field through a read-only property, because WPF data binding
    /// reads properties, not fields.
    /// </summary>
    public class NodeHolder
    {
        public object container;
        public object NodeContainer { get { return container; } }
    }
    /// <summary>
    /// Interaction logic for patheditor.xaml
    /// </summary>
    public partial class PathEditor : UserControl
    {
        /// <summary>
        /// Holds one PathStep per path segment, in order. Code in this class never removes the
        /// first step, so First() in PathChanged and ReviseInitial always finds one here.
        /// </summary>
        public ObservableCollection<PathStep> pathsegments = new ObservableCollection<PathStep>();
        public PathEditor()
        {
            InitializeComponent();
            PathStep first = new PathStep(this);
            PathSegments.Add(first);
            first.OnChosenChanged += RevisePath;
        }
        /// <summary>
        /// Runs when a subscribed step's choice changes. A cleared choice, or one with no end
        /// connector, ends the path, so every later step is dropped. Otherwise the following step
        /// gets the choice's end connector as its start context, and a new step is appended if p
        /// was last. For example, with three steps, picking an item without an end connector in
        /// step 0 removes steps 1 and 2. Steps already removed give index -1 and are ignored.
        /// </summary>
        void RevisePath(PathStep p)
        {
            int ndx = PathSegments.IndexOf(p); if (ndx == -1) return;
            if ((p.Chosen == null) || (p.Chosen == NoTinkerToy.None) || (p.Chosen.EndConnector == null))
            {
                while (PathSegments.Count > ndx + 1) PathSegments.RemoveAt(ndx + 1);
                Write();
            }
            else
            {
                if (ndx == PathSegments.Count - 1)
                {
                    PathStep nupath = new PathStep(this);
                    nupath.StartContext = p.Chosen.EndConnector;
                    nupath.OnChosenChanged += RevisePath;
                    PathSegments.Add(nupath);
                    Write();
                }
                else
                {
                    PathStep lp = PathSegments[ndx + 1];
                    lp.StartContext = p.Chosen.EndConnector;
                    Write();
                }
            }
        }
        /// <summary>
        /// True while the editor itself writes PathToEdit or rebuilds steps from it, so the
        /// resulting notifications do not loop back through PathChanged or Write.
        /// </summary>
        internal bool selfedit = false;
        private void Write()
        {
            // Skipping here means rebuilding steps from PathToEdit never writes a regenerated
            // string back over the value being parsed.
            if (selfedit) return;
            TrackedJob.SchedBackground(_Write);
        }

        /// <summary>
        /// Joins chosen keys and puts a backslash after each choice that has an end connector. It
        /// stops at the first unchosen step or at a choice that ends the path. With keys A (has end
        /// connector) and B (none) the result is "A\B". If only A is chosen, the result is "A\",
        /// whose empty last part PathChanged reads as an open step.
        /// </summary>
        private void _Write()
        {
            string res = string.Empty;
            foreach (PathStep ps in PathSegments)
            {
                if (ps.Chosen == null || ps.Chosen == NoTinkerToy.None)
                {
                    break;
                }
                res += ps.Chosen.Key;
                if (ps.Chosen.EndConnector == null)
                {
                    break;
                }
                res += "\\";
            }
            // An empty result is stored as null rather than as an empty string.
            if (res.IsNullOrWhiteSpace()) res = null;
            // Suppresses PathChanged for this assignment, since the steps already match the new
            // string.
            selfedit = true;
            try { PathToEdit = res; }
            finally { selfedit = false; }
        }

        public ObservableCollection<PathStep> PathSegments { get { return pathsegments; } }
        /// <summary>
        /// Defaults to true. Changing it refills every step, because PathBranches receives it, and
        /// PathChanged uses it to resolve the last segment as a BlockDef or a ListDef.
        /// </summary>
        public static readonly DependencyProperty PickItemsProperty = DependencyProperty.Register("PickItems",
            typeof(bool), typeof(PathEditor), new PropertyMetadata(true, new PropertyChangedCallback(PickItemsChanged)));

        public bool PickItems
        {
            get { return (bool)GetValue(PickItemsProperty); }
            set { SetValue(PickItemsProperty, value); }
        }

        static void PickItemsChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            PathEditor pe = obj as PathEditor;
            if (pe != null) pe.UpdateChoices();
        }
        /// <summary>
        /// Fill re-queries PathBranches for each step, so its choices reflect the new PickItems
        /// value.
        /// </summary>
        void UpdateChoices()
        {
            for (int i = 0; i < PathSegments.Count; i++)
            {
                PathStep ps = PathSegments[i];
                ps.Fill();
            }
        }
        /// <summary>
        /// Seeds only the first step. Later steps take their start context from the previous step's
        /// chosen EndConnector in RevisePath.
        /// </summary>
        public static readonly DependencyProperty StartContextProperty = DependencyProperty.Register("StartContext", typeof(string),
            typeof(PathEditor), new PropertyMetadata(null, new PropertyChangedCallback(ReviseInitialChoices)));
        public string StartContext
        {
            get { return GetValue(StartContextProperty) as string; }
            set { SetValue(StartContextProperty, value); }
        }

        static void ReviseInitialChoices(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            PathEditor pe = obj as PathEditor;
            if (pe != null) pe.ReviseInitial();
        }

        void ReviseInitial()
        {
            if (pathsegments.Any())
                pathsegments.First().StartContext = StartContext;
        }
        /// <summary>
        /// Works in both directions: user choices reach it through _Write, and values set from
        /// outside are parsed into steps by PathChanged.
        /// </summary>
        public static readonly DependencyProperty PathToEditProperty = DependencyProperty.Register("PathToEdit", typeof(string),
            typeof(PathEditor), new PropertyMetadata(null, new PropertyChangedCallback(PathToEditChanged)));
        public string PathToEdit
        {
            get { return GetValue(PathToEditProperty) as string; }
            set { SetValue(PathToEditProperty, value); }
        }

        static void PathToEditChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            PathEditor pe = obj as PathEditor;
            if (pe != null) pe.PathChanged();
        }

        /// <summary>
        /// Re-parses the current PathToEdit without needing a change to its value.
        /// </summary>
        public void RefreshView()
        {
            TrackedJob.SchedBackground(PathChanged);
        }

        /// <summary>
        /// All parts but the last are looked up as PathDef. A part that fails and has the form
        /// name[position()='n'] is looked up as a ListDef and wrapped in an IndexedTinker. Anything
        /// still unresolved becomes a MissingTinker. A middle segment gets a dummy end connector so
        /// the path continues past it, while a last segment gets none. For "A\B[position()='2']\C",
        /// B resolves as ListDef B at index 2 and C as the final item.
        /// </summary>
        void PathChanged()
        {
            if (selfedit) return;
            string path = PathToEdit;
            if (string.IsNullOrEmpty(path))
            {
                while (PathSegments.Count > 1) PathSegments.RemoveAt(1);
                PathSegments.First().Chosen = NoTinkerToy.None;
            }
            else
            {
                string[] parts = path.Split('\\');
                List<ITinkerToy> newchoices = new List<ITinkerToy>();
                foreach(string seg in parts.Take(parts.Length -1))
                {
                    ITinkerToy itt = PathStep.FindToy(seg, "PathDef");
                    if (itt == null)
                    {
                        // The split must give exactly two pieces, and the second must end with
                        // "']". Trimming quotes and brackets leaves the number, and a negative or
                        // unparsable index leaves itt null.
                        string[] gumpts = seg.Split(new string[] { "[position()='" }, StringSplitOptions.None);
                        if ((gumpts.Length == 2) && gumpts[1].EndsWith("']"))
                        {
                            int index = -1;
                            if (int.TryParse(gumpts[1].TrimEnd('\'', ']'), out index) && (index >= 0))
                            {
                                itt = PathStep.FindToy(gumpts[0], "ListDef");
                                if (itt != null) itt = new IndexedTinker(itt, index);
                            }
                        }
                    }
                    if (itt == null) itt = MissingTinker.Missing( seg, "1.??" );
                    newchoices.Add(itt);
                }
                string last = parts.Last();
                if (!string.IsNullOrEmpty(last))
                {
                    ITinkerToy itt = PathStep.FindToy(last, PickItems ? "BlockDef" : "ListDef");
                    if (itt == null) itt = MissingTinker.Missing(last, null);
                    newchoices.Add(itt);
                }
                // Appends the placeholder when nothing was parsed or the last item continues, for
                // example after a trailing backslash, so an empty step waits for the next choice.
                if (!newchoices.Any() || (newchoices.Last().EndConnector != null)) newchoices.Add(NoTinkerToy.None);
                selfedit = true;
                try
                {
                    // Reconciles the steps in place. It reuses existing steps by setting Chosen,
                    // appends steps while there are more choices, and then removes surplus steps
                    // at index i. Setting Chosen on a subscribed step fires RevisePath, which may
                    // append, trim or re-seed later steps during the loop. The loop re-reads
                    // PathSegments.Count on every pass, so it copes with those changes.
                    for (int i = 0; true; )
                    {
                        if (i >= newchoices.Count)
                        {
                            if (i >= PathSegments.Count) break;
                            PathSegments.RemoveAt(i);
                        }
                        else
                        {
                            ITinkerToy itt = newchoices[i];
                            if (i >= PathSegments.Count)
                            {
                                PathStep ps = new PathStep(this);
                                PathSegments.Add(ps);
                            }
                            PathSegments[i].Chosen = itt;
                            i++;
                        }
                    }
                }
                finally
                {
                    selfedit = false;
                }
            }
        }

        /// <summary>
        /// A Ctrl+left click on a step's combo box jumps to its selected segment instead of the
        /// normal click handling, because the event is marked handled first.
        /// </summary>
        private void ctrlmousedown(object sender, MouseButtonEventArgs e)
        {
            
            if (e.LeftButton == MouseButtonState.Pressed && inCtrl())
            {
                e.Handled = true;
                ComboBox cb = sender as ComboBox;
                if (cb == null) return;
                ITinkerToy itt = cb.SelectedItem as ITinkerToy;
                if (itt == null) return;
                GoToTinker(itt);
            }
        }

        /// <summary>
        /// Ctrl+G gives the same jump from the keyboard.
        /// </summary>
        private void ctrlgpressed(object sender, KeyEventArgs e)
        {
            
            if (e.Key ==  Key.G && inCtrl())
            {
                e.Handled = true;
                ComboBox cb = sender as ComboBox;
                if (cb == null) return;
                ITinkerToy itt = cb.SelectedItem as ITinkerToy;
                if (itt == null) return;
                GoToTinker(itt);
            }
        }

        /// <summary>
        /// Combines both Ctrl keys' states and tests the Down flag, so either key counts.
        /// </summary>
        private bool inCtrl()
        {
            return ((Keyboard.GetKeyStates(Key.LeftCtrl) |  Keyboard.GetKeyStates(Key.RightCtrl)) & KeyStates.Down) == KeyStates.Down;
            
        }
        /// <summary>
        /// Static hook shared by all editors. Until it is replaced, navigation only shows a
        /// message.
        /// </summary>
        public static Action<ITinkerToy> _GoToTinker = (ITinkerToy itt) => Message.Show("Path segment lookup has not been defined");
        void GoToTinker(ITinkerToy itt)
        {
            _GoToTinker(itt);
        }
    }
    /// <summary>
    /// Presents one positioned item of a list definition as a path segment. Its Key has the
    /// "[position()='n']" suffix that PathChanged splits on to rebuild it.
    /// </summary>
    public class IndexedTinker : INotifyPropertyChanged, ITinkerToy
    {
        ITinkerToy wraps = null; int index = -1;
        public IndexedTinker(ITinkerToy iwraps, int ndex)
        {
            wraps = iwraps; index = ndex;
        }
        public string StartConnector
        {
            get
            {
                return wraps.StartConnector;
            }
        }
        public string EndConnector
        {
            // When the wrapped object is an IListDef, the item continues from the list's End
            // rather than from the list's own end connector.
            get
            {
                IListDef ild = wraps as IListDef;
                if (ild != null) return ild.End;
                else return wraps.EndConnector;
            }
        }
        public string ConnectorName
        {
            get
            {
                return wraps.ConnectorName + "( Item " + index + ")";
            }
        }
        public string Key
        {
            get { return wraps.Key + "[position()='" + index + "']"; }
        }
        bool depr = false;
        /// <summary>
        /// The flag is kept locally, but change notification is raised through the wrapped
        /// PropertyNotifier. This class stores no handlers of its own, and its PropertyChanged
        /// subscriptions go straight to the wrapped object.
        /// </summary>
        public bool IsDeprecated { get { return depr; } set { if (depr == value) return; depr = value; RaiseMe(); } }
        internal void RaiseMe()
        {
            PropertyNotifier pn = wraps as PropertyNotifier;
            if (pn != null) pn.raiseall();
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                INotifyPropertyChanged inpc = wraps as INotifyPropertyChanged;
                if (inpc != null) inpc.PropertyChanged += value;
            }

            remove
            {
                INotifyPropertyChanged inpc = wraps as INotifyPropertyChanged;
                if (inpc != null) inpc.PropertyChanged -= value;
            }
        }
    }
    /// <summary>
    /// Stands for a segment that FindToy could not resolve. IsDeprecated is always true and ignores
    /// sets, so it stays flagged in the choice list.
    /// </summary>
    public class MissingTinker : ITinkerToy
    {
        public string k; public string e;
        public static Dictionary<string, MissingTinker> d = new Dictionary<string, MissingTinker>();
        public MissingTinker(string ki, string ei) { k = ki; e = ei; }
        /// <summary>
        /// Caches instances by name plus end connector, so re-parsing the same path returns the
        /// same object and PathStep's equality checks see no change. Missing("X","1.??") is stored
        /// under "X1.??" and Missing("X",null) under "X".
        /// </summary>
        public static MissingTinker Missing(string a, string b)
        {
            string c = a + (b ?? string.Empty);
            if (d.ContainsKey(c)) return d[c];
            else
            {
                MissingTinker dd = new MissingTinker(a, b);
                d[c] = dd;
                return dd;
            }
        }
        public bool IsDeprecated
        {
            get
            {
                return true;
            }
            set
            {
                
            }
        }
        public string StartConnector
        {
            get
            {
                return null;
            }
        }
        public string EndConnector
        {
            get
            {
                return e;
            }
        }
        public string Key
        {
            get {
                return k;
            }
        }
        public string ConnectorName
        {
            get
            {
                return k + "(not found)";
            }
        }
    }
    /// <summary>
    /// Placeholder choices with null Key and EndConnector, so choosing one ends the path. None
    /// heads every step's choice list.
    /// </summary>
    public class NoTinkerToy : ITinkerToy
    {
        public static NoTinkerToy None = new NoTinkerToy("< Please select >");
        public static NoTinkerToy Alt = new NoTinkerToy("Alternate choices(upcast)...");
        private string say;
        public bool IsDeprecated
        {
            get
            {
                return false;
            }
            set
            {
                
            }
        }
        public string StartConnector
        {
            get
            {
                return null;
            }
        }
        public string EndConnector
        {
            get
            {
                return null;
            }
        }
        public string Key
        {
            get {
                return null;
            }
        }
        public string ConnectorName
        {
            get { return say; }
        }

        public NoTinkerToy(string si)
        {
            say = si;
        }
    }
    /// <summary>
    /// Models one combo box. basepds holds the raw branches from PathBranches, and pds is the
    /// displayed list built from them.
    /// </summary>
    public class PathStep : PropertyNotifier
    {
        public PathEditor within;
        internal ObservableCollection<ITinkerToy> basepds = new ObservableCollection<ITinkerToy>();
        ObservableCollection<ITinkerToy> pds = new ObservableCollection<ITinkerToy>();
        ITinkerToy chosen = NoTinkerToy.None;
        public PathStep(PathEditor wi)
        {
            within = wi;
            UpdateChoices();
        }

        /// <summary>
        /// Builds the displayed list: None first, then the base branches, then the current choice
        /// if it is not among them, marked deprecated. With base [A,B] and chosen C, the list
        /// becomes [None,A,B,C] with C flagged. Base items have the flag cleared first.
        /// </summary>
        private void UpdateChoices()
        {
            List<ITinkerToy> baseline = basepds.ToList();
            baseline.ForEach(i => i.IsDeprecated = false);
            if (!baseline.Contains(NoTinkerToy.None)) baseline.Insert(0, NoTinkerToy.None);
            var k = this.Chosen;
            if (k != null && k != NoTinkerToy.None)
            {
                if (!baseline.Contains(k)) { baseline.Add(k); k.IsDeprecated = true; }
                else k.IsDeprecated = false;
            }
            pds.UpdateValueCollection(baseline);
            this.Chosen = k;  //setting the combo box will overwrite Chosen.. so re-select it
        }

        public event Action<PathStep> OnChosenChanged;

        string startcontext;
        public string StartContext
        {
            get { return startcontext; }
            // Refills only when the context actually changes.
            set { if (startcontext == value) return; startcontext = value; Fill(); }
        }
        /// <summary>
        /// An empty context clears the base list, but only when it has items, which avoids a
        /// needless rebuild. Otherwise the list is re-queried with the editor's PickItems.
        /// </summary>
        internal void Fill()
        {
            if (string.IsNullOrEmpty(StartContext))
            {
                if (basepds.Any())
                {
                    basepds.Clear();
                    UpdateChoices();
                }
            }
            else
            {
                List<ITinkerToy> fresh = PathBranches(StartContext, within.PickItems);
                basepds.UpdateValueCollection(fresh);
                UpdateChoices();
            }
        }

        public ObservableCollection<ITinkerToy> Choices { get { return pds; } }

        public ITinkerToy Chosen
        {
            get { return chosen; }
            // The choice list is rebuilt before OnChosenChanged, so the new value is already
            // present when the editor adjusts later steps and when binding sees the Chosen
            // notification.
            set
            {
                if (chosen == value) return;
                chosen = value; UpdateChoices(); if (OnChosenChanged != null) OnChosenChanged(this); _Raise("Chosen");
            }
        }
        /// <summary>
        /// Static hooks shared by every step. With the defaults, steps offer no branches and every
        /// parsed segment becomes a MissingTinker.
        /// </summary>
        public static Func<string, bool, List<ITinkerToy>> PathBranches = (str, bln) => new List<ITinkerToy>();
        public static Func<string, string, ITinkerToy> FindToy = (str, typ) => null;
    }

    /// <summary>
    /// Exposes a container's list of key-to-binding references.
    /// </summary>
    public interface IContainerWithCleanRefs
    {
        List<IKeyBindsTo> CleanRefs { get; }
    }
    public interface IKeyBindsTo
    {
        string Key { get; }
        string BindsTo { get; }
    }
    /// <summary>
    /// Gives the End connector that IndexedTinker uses for a list's items.
    /// </summary>
    public interface IListDef
    {
        string End { get; }
    }
    /// <summary>
    /// One path segment: the connectors it joins, the Key written into the path text, and a display
    /// name. A null EndConnector ends the path.
    /// </summary>
    public interface ITinkerToy
    {
        string StartConnector { get; }
        string EndConnector { get; }
        string ConnectorName { get; }
        string Key { get; }
        bool IsDeprecated { get; set; }
    }

}
namespace Policy
{
    /// <summary>
    /// Each member has an explicit number, with Unknown as zero, so a default-initialized value
    /// reads as Unknown.
    /// </summary>
    public enum InputApproach { Unknown = 0, NotRequired = 1, CanTurtle = 2, CanFlatten = 3, NeedsOutline = 4 };
}
