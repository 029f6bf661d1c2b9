using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Shapes;
using BriveRex;
using CT;
using FocusInputDesign;
using DoScript;

namespace Policy
{
    public class InputPoints : BareInputPoints
    {
        /// <summary>
        /// Gives each pull property its generate function and its main-thread notify callback.
        /// Fields (pullf_) only get a notify because they are set directly, never computed. Both
        /// constructors call this first, before any Get, so no pull is read without its generator.
        /// </summary>
        private void Pulls()
        {
            // Changes to the tab flag and to the preferred start raise no property event from this
            // class. The other four pulls raise a change notice through their Check methods.
            pullf_tabfired.MainThreadNotify = MarkDirty.DoNothing;
            pullf_topnode.MainThreadNotify = Checktopnode;
            pull_flattoplevelitems.generate = compute_flattoplevelitems;
            pull_flattoplevelitems.MainThreadNotify = CheckFlatTopLevelItems;
            pull_preferredstart.generate = compute_preferredstart;
            pull_preferredstart.MainThreadNotify = MarkDirty.DoNothing;
            pull_toplevelitems.generate = compute_toplevelitems;
            pull_toplevelitems.MainThreadNotify = CheckTopLevelItems;
            pull_useapproach.generate = compute_useapproach;
            pull_useapproach.MainThreadNotify = CheckUseApproach;
        }

        /// <summary>
        /// Preferred start of the whole outline, taken from the top node's own pull_preferredstart;
        /// FlatTopLevelItems and the input approach both depend on it.
        /// </summary>
        public PullProperty<InputPoints.IPNode> pull_preferredstart = new PullProperty<IPNode>();

        /// <summary>
        /// Returns null when there is no top node yet, for example while the definition is still
        /// loading.
        /// </summary>
        private IPNode compute_preferredstart(IMarkDirty m)
        {
            var starter = pullf_topnode.Get(m);
            if (starter == null ) return null;
            return starter.pull_preferredstart.Get(m);
        }

        public PullProperty<InputApproach> pull_useapproach = new PullProperty<InputApproach>();

        /// <summary>
        /// With no top node there is nothing to ask for, so the approach defaults to NotRequired
        /// instead of null.
        /// </summary>
        private InputApproach compute_useapproach(IMarkDirty m)
        {
            var starter = pullf_topnode.Get(m);
            if (starter == null) return InputApproach.NotRequired;
            return starter.pull_useapproach.Get(m);
        }

        private void CheckUseApproach() { _Raise("UseApproach"); }

        public InputApproach UseApproach { get { return pull_useapproach.Get(); } }

        /// <summary>
        /// Set only through TabFired. compute_updatedcontent reads it to decide whether the "Not
        /// required" message closes itself.
        /// </summary>
        internal PullField<bool> pullf_tabfired = new PullField<bool>();
        public bool TabFired { set { pullf_tabfired.Set(value); } }


        /// <summary>
        /// Held weakly so this static slot does not keep the last instance alive. The getter
        /// returns null when the slot was never set or the instance has been collected. _FinishGet
        /// sets it after every successful load.
        /// </summary>
        private static WeakReference<InputPoints> weaklastip = new WeakReference<InputPoints>(null);
        public static InputPoints LastInputPoints
        {
            get { InputPoints t=null; if (!weaklastip.TryGetTarget( out t )) return null; return t; }
            set { weaklastip.SetTarget(value); }
        }

        /// <summary>
        /// Replaceable static test that scores how far connector type a feeds into b. PathBranches
        /// keeps only scores above zero. The default returns zero for every pair, so PathBranches
        /// returns an empty list until another delegate is assigned.
        /// </summary>
        public static Func<string, string, decimal> AInheritsIntoB = (iga, igb) => decimal.Zero;

        /// <summary>
        /// Its Context object is compared by reference with each list item's context. A match marks
        /// that item as auto-selected (see the IPNode constructor and
        /// compute_hasautoselectedchild). IPNode.AutoSelectOnContext sets it after an add script
        /// creates a new object.
        /// </summary>
        public CTDataProviderBase AutoSelectContext = null;
        public event Action<IPNode> AutoSelectDetected = null;

        /// <summary>
        /// Called from inside the IPNode constructor. Scheduling through TrackedJob.SchedAfter
        /// keeps subscriber code out of node construction. The handler is read when the job runs,
        /// so subscribers attached after scheduling still get the event, and nothing happens when
        /// there are none.
        /// </summary>
        internal void RaiseAutoSelectDetected(IPNode p)
        {
            TrackedJob.SchedAfter(() =>
            {
                var d = AutoSelectDetected;
                if (d == null) return;
                d(p);
            });
        }

        #region Top Node is Functional

        /// <summary>
        /// Root of all derived state. It is set by both constructors, _FinishGet and _GetError,
        /// each time with a freshly built IPNode.
        /// </summary>
        private PullField<IPNode> pullf_topnode = new PullField<IPNode>();

        private void Checktopnode()
        {
            _Raise("topnode");

        }

        public IPNode topnode
        {
            get
            {
                return pullf_topnode.Get();
            }
            set
            {
                pullf_topnode.Set(value);
            }
        }
        #endregion

        #region Top Level Items is Fanout County

        internal PullCollection<InputPoints.IPNode> pull_toplevelitems = new PullCollection<InputPoints.IPNode>();

        private void CheckTopLevelItems()
        {
            _Raise("TopLevelItems");

        }




        public IList<InputPoints.IPNode> TopLevelItems
        {
            get
            {
                return pull_toplevelitems.collection;
            }
        }


        /// <summary>
        /// Yields a one-element list holding the top node, or null. For example, a top node that is
        /// ruled out while chaos mode is off yields null, so nothing is shown; in chaos mode the
        /// same node is listed anyway.
        /// </summary>
        private IList<InputPoints.IPNode> compute_toplevelitems(IMarkDirty m)
        {
            var starter = pullf_topnode.Get(m);
            if (starter == null) return null;
            // Chaos mode is read with the same IMarkDirty, so toggling it recomputes this list.
            if (starter.pull_isruledout.Get(m) && !IPNode.pullf_chaosmode.Get(m)) return null;
            return new[] { starter };
        }
        #endregion

        #region Flat Top Level Items is Functional

        /// <summary>
        /// Same shape as TopLevelItems, but rooted at the preferred start instead of the top node.
        /// This skips outline levels that have only a single engaged child and no content of their
        /// own.
        /// </summary>
        internal PullCollection<InputPoints.IPNode> pull_flattoplevelitems = new PullCollection<InputPoints.IPNode>();
        private void CheckFlatTopLevelItems()
        {
            _Raise("FlatTopLevelItems");

        }


        public IList<InputPoints.IPNode> FlatTopLevelItems
        {
            get
            {
                return pull_flattoplevelitems.collection;
            }
        }


        /// <summary>
        /// Returns null when the preferred start is null, which happens when the top node is not
        /// engaged or has no content at all.
        /// </summary>
        private IList<InputPoints.IPNode> compute_flattoplevelitems(IMarkDirty m)
        {
            var starter = pull_preferredstart.Get(m);
            if (starter == null) return null;
            return new[] { starter };
        }

        #endregion

        #region Place Strings In App Resources is Graph Maintenance


        /// <summary>
        /// Copies the base class's strings dictionary into Application.Current.Resources, and only
        /// on the main thread. Off that thread it hands itself to TrackedJob.SchedBackground and
        /// returns, so resource writes happen only when IsInMainThread reports true.
        /// </summary>
        private void PlaceStringsInAppResources()
        {
            if (!TrackedJob.IsInMainThread())
            {
                TrackedJob.SchedBackground(PlaceStringsInAppResources);
                return;
            }
            var a = Application.Current;
            // With no running Application, for example in a test or designer host, the method does
            // nothing.
            if (a == null) return;
            var r = a.Resources;
            if (r == null) return;
            // known holds string keys whose value is a string; globalknown holds every string key.
            // Both are used to decide, per key, whether to overwrite, skip or remove.
            HashSet<string> known = new HashSet<string>();
            HashSet<string> globalknown = new HashSet<string>();
            foreach (var g in r.Keys.OfType<string>())
            {
                globalknown.Add(g);
                var res = r[g];
                if (res == null || !(res is String)) continue;
                known.Add(g);
            }
            // The loop works on a snapshot of strings, so changes made to strings during this pass
            // do not affect it.
            var mycopy = new Dictionary<string, string>(strings);


            // Example: resources {A:"x", B:a brush, C:"y"} and strings {A:"z", B:"w", D:"q"} give
            // A="z", B left as the brush, D="q" added, and C removed.
            foreach (var h in mycopy)
            {
                // Remove also takes the key out of known, so the final loop deletes only string
                // resources that strings no longer provides.
                if (known.Remove(h.Key))
                {
                    r[h.Key] = h.Value;
                    continue;
                }
                // A key already used by a non-string resource is never replaced by a string.
                if (globalknown.Contains(h.Key)) continue;
                r[h.Key] = h.Value;
            }

            // Any string-valued resource whose key is not in strings is removed here, whoever
            // added it.
            foreach (var j in known)
            {
                r.Remove(j);
            }
        }
        #endregion

        #region References is Graph Maintenance

        /// <summary>
        /// Replaces every ref element in into with a deep copy of the element in from whose anchor
        /// attribute equals the ref's linkto. Copying leaves from untouched and lets one anchor
        /// serve several refs. An unknown anchor becomes a group whose header reports the missing
        /// anchor.
        /// </summary>
        private void ExpandReferences(XDocument into, XDocument from)
        {

            var r = XName.Get("ref", "http://schemas.jaldavel.com/2011/inputpoints");
            // ToList takes the list before the loop, because ReplaceWith changes the tree while it
            // is being walked.
            var allrefs = into.Descendants(r).Attributes("linkto").ToList();
            if (!allrefs.Any()) return;
            Dictionary<string, XElement> lookupgroups = new Dictionary<string, XElement>();
            if (from != null)
            {
                var allanchors = from.Descendants().Attributes("anchor");
                foreach (var ga in allanchors)
                {
                    var ai = ga.Value;
                    // When two elements share an anchor value, the first in document order wins.
                    if (lookupgroups.ContainsKey(ai)) continue;
                    lookupgroups[ai] = ga.Parent;
                }
            }

            foreach (var ga in allrefs)
            {
                var ai = ga.Value;
                XElement resolved = null;
                // new XElement(resolved) makes a deep copy, so the anchored element stays in the
                // source document.
                if (lookupgroups.TryGetValue(ai, out resolved)) resolved = new XElement(resolved);
                else resolved = new XElement(XName.Get("group", "http://schemas.jaldavel.com/2011/inputpoints"), new XAttribute("header", "Unable to resolve reference to anchor '" + ai + "'"));
                // ga.Parent is the ref element itself; the attribute goes with it when the element
                // is replaced.
                ga.Parent.ReplaceWith(resolved);
            }
        }
        #endregion

        /// <summary>
        /// Cache for DoRule, keyed by rule id. A null value means the id has no rules and counts as
        /// always passing. All access takes a lock on the dictionary itself, and _FinishGet clears
        /// it so a reloaded definition is parsed again.
        /// </summary>
        private Dictionary<string, List<IPNode.OrRule>> resolvedrules = new Dictionary<string, List<IPNode.OrRule>>();

        /// <summary>
        /// Creates an empty instance whose top node stays null until a load completes through
        /// _FinishGet or _GetError.
        /// </summary>
        public InputPoints()
        {
            Pulls();
        }

        /// <summary>
        /// Builds an instance from an outline element, optionally extending another instance's
        /// loaded definition. Refs are expanded before the node tree is built, so by the time
        /// children are created they are ordinary groups.
        /// </summary>
        public InputPoints(XElement outline, InputPoints extends)
        {
            Pulls();


            if (outline != null)
            {
                XDocument Definition = new XDocument();
                Definition.Add(outline);

                // The XDocument annotation makes DefDoc return the extended definition instead of
                // this small wrapper document. Block, list, rule and script lookups for nodes in
                // this outline therefore search the extended definition.
                if (extends != null && extends.ip != null)
                {
                    ExpandReferences(Definition, extends.ip);
                    Definition.AddAnnotation(extends.ip);

                }


                // SetDoc runs only when an outline was given; with a null outline the instance
                // just shows an error node.
                SetDoc(Definition);
            }

            if (outline == null)
            {
                topnode = new InputPoints.IPNode("No outline section found in definition file");
                return;
            }
            // Defaults the root header to "Input". The _FinishGet path uses "All Input" instead.
            if (outline.Attribute("header") == null) outline.SetAttributeValue("header", "Input");
            // Creating the root node recursively creates every group, outline and listitem child,
            // so the whole static tree exists once this returns.
            topnode = new IPNode(null, null, outline, this);
        }

        /// <summary>
        /// Builds a small outline with two i elements, the second pointing at a fixed path, and
        /// points the first at a path assembled from the slash-separated about string. Returns a
        /// new InputPoints that extends this one. Returns null when about is empty or no suffix of
        /// it names a block.
        /// </summary>
        public InputPoints FromAbout(string about)
        {
            if (string.IsNullOrEmpty(about)) return null;
            XElement ne = new XElement(XName.Get("outline", "http://schemas.jaldavel.com/2011/inputpoints"), new XElement(XName.Get("i", "http://schemas.jaldavel.com/2011/inputpoints")), new XElement(XName.Get("i", "http://schemas.jaldavel.com/2011/inputpoints"), new XAttribute("path", "Custom:InputCloser")));
            // Example: "a/b/c" gives chunks [a, b, c].
            var chunks = about.Split(new char[] { '/' });
            XElement found = null;
            var max = chunks.Length - 1;
            string path = null;
            // Tries ever longer suffixes against blocks: "c", then "b/c", then "a/b/c", stopping
            // at the first match. max is left at the index where the matched block name starts.
            for (; max >= 0; max--)
            {
                path = String.Join("/", chunks, max, chunks.Length - max);
                //need blocks
                if (blocks.TryGetValue(path, out found)) break;
            }
            // max below zero means even the full string matched no block.
            if (max < 0) return null; // nothing to connect
            int chmax;
            // Works leftwards from the matched block, joining the shortest preceding run of chunks
            // that names a path. Example: block "c" found at max 2; "b" found in paths gives path
            // "b\c" and max 1; then "a" gives "a\b\c" and max 0, which ends the loop.
            for (; max > 0; max = chmax)
            {
                chmax = max - 1;
                string najo = null;
                for (; chmax >= 0; chmax--)
                {
                    najo = String.Join("/", chunks, chmax, max - chmax);
                    //need paths
                    if (paths.TryGetValue(najo, out found)) break;
                }
                // Segments are joined with backslashes, the separator the IPNode constructor
                // splits path attributes on.
                path = najo + "\\" + path;
            }
            // The first i element (the one with no path) gets the assembled path.
            ne.Elements().First().SetAttributeValue("path", path);
            return new InputPoints(ne, this);
        }


            /// <summary>
            /// Runs after the base class has loaded ip. It drops cached rules, publishes strings,
            /// and rebuilds the top node from the outline element under the document root, falling
            /// back to an error node when there is no outline.
            /// </summary>
            protected override void _FinishGet()
        {
            // Rule lists resolved against the previous document must not survive a reload, so the
            // cache is emptied first.
            lock (resolvedrules)
            {
                resolvedrules.Clear();
            }
            PlaceStringsInAppResources();
            XElement outline = ip.Root.Element(XName.Get("outline", "http://schemas.jaldavel.com/2011/inputpoints"));
            if (outline == null)
            {
                topnode = new InputPoints.IPNode("No outline section found in definition file");
            }
            else
            {
                // Defaults the root header to "All Input", unlike the constructor's "Input".
                if (outline.Attribute("header") == null) outline.SetAttributeValue("header", "All Input");
                topnode = new InputPoints.IPNode(null, null, outline, this);
            }
            // Only a successful load becomes the value of LastInputPoints; _GetError does not set
            // it.
            LastInputPoints = this;
        }

        /// <summary>
        /// After the base handles the message, replaces the top node with an error node whose
        /// header shows the message. Dependent pulls then show the error instead of stale content.
        /// </summary>
        protected override void _GetError(string msg)
        {
            base._GetError(msg);
            topnode = new InputPoints.IPNode(msg);
        }

        /// <summary>
        /// The XElement behind the current top node. For an error node this is the synthetic error
        /// element.
        /// </summary>
        public override XElement TopNodeDriver
        {
            get
            {
                if (topnode == null) return null;
                return topnode.driver;
            }
        }

        /// <summary>
        /// Wraps obs in a ControlTemplate element in the WPF presentation namespace, parses it with
        /// XamlReader and seals it. A sealed template cannot be changed afterwards. The content
        /// must use namespaces XamlReader can resolve.
        /// </summary>
        public static System.Windows.Controls.ControlTemplate ControlTemplateWrap(params Object[] obs)
        {
            XElement res = new XElement(XName.Get("ControlTemplate", "http://schemas.microsoft.com/winfx/2006/xaml/presentation"), obs);
            using (XmlReader xr = res.CreateReader())
            {
                ControlTemplate t = XamlReader.Load(xr) as ControlTemplate;
                t.Seal();
                return t;
            }

        }

        /// <summary>
        /// Builds a FocusableText element. Focusable is written only when false and AutoCloses only
        /// when true; otherwise the control's own defaults apply.
        /// </summary>
        public static XElement TextElement(string say, bool canfocus, bool autocloses)
        {
            XElement ret = new XElement(XName.Get("FocusableText", "custom"));
            ret.SetAttributeValue("Text", say);
            if (!canfocus) ret.SetAttributeValue("Focusable", "False");
            if (autocloses) ret.SetAttributeValue("AutoCloses", "True");
            return ret;

        }
        public static ControlTemplate ErrorTemplate(string say, bool autocloses)
        {
            return ControlTemplateWrap(TextElement(say, true, autocloses));

        }

        /// <summary>
        /// Looks key up in lists, paths or blocks depending on what typ contains, and returns the
        /// cached FixedTinkerToy for the element found. Returns null on empty input or no match.
        /// </summary>
        public ITinkerToy FindTinkerToy(string key, string typ)
        {
            if (string.IsNullOrEmpty(key)) return null;
            if (string.IsNullOrEmpty(typ)) return null;
            XElement ret = null;
            bool present = false;
            // "List" is tested before "Path", so a typ containing both uses lists. A typ
            // containing neither uses blocks.
            if (typ.Contains("List"))    present = lists.TryGetValue(key, out ret);
            else if (typ.Contains("Path"))    present = paths.TryGetValue(key, out ret);
            else    present = blocks.TryGetValue(key, out ret);
            if (!present || ret == null) return null;
            return FixedTinkerToy.Get(ret);

        }


        /// <summary>
        /// Returns every path whose start connector AInheritsIntoB accepts for starttype, sorted by
        /// ConnectorName. After those come either the matching blocks or the matching lists, sorted
        /// as a separate group.
        /// </summary>
        public List<ITinkerToy> PathBranches(string starttype, bool includeblocks)
        {
            List<ITinkerToy> ret = new List<ITinkerToy>();
            // OfType converts the FixedTinkerToy sequence to ITinkerToy. Only a score above zero
            // keeps an entry.
            ret.AddRange(paths.Values.Select(p => FixedTinkerToy.Get(p)).Where(tt => InputPoints.AInheritsIntoB(tt.StartConnector,starttype) > 0).OrderBy(ftt=> ftt.ConnectorName).OfType<ITinkerToy>());
            if (includeblocks)
            {
                var blockitems = blocks.Values.Select(p => FixedTinkerToy.Get(p)).Where(tt => InputPoints.AInheritsIntoB(tt.StartConnector, starttype) > 0).OrderBy(ftt => ftt.ConnectorName).OfType<ITinkerToy>().ToList();
                ret.AddRange(blockitems);
            }
            else
            {
                var listitems = lists.Values.Select(p => FixedTinkerToy.Get(p)).Where(tt => InputPoints.AInheritsIntoB(tt.StartConnector, starttype) > 0).OrderBy(ftt => ftt.ConnectorName).OfType<ITinkerToy>().ToList();
                ret.AddRange(listitems);
            }

            return ret;
        }



        /// <summary>
        /// Script-callable rule check. actuals[0] is a composite rule id in the syntax GetOrRules
        /// parses, and the result is "yes" or "no". Missing arguments return an Exception object
        /// instead of throwing. An empty id answers "yes".
        /// </summary>
        public object DoRule(object env, params object[] actuals)
        {
            if (actuals.Length < 1) return new Exception("One string argument required");
            string id = Cast.ToString(actuals[0]);

            if (String.IsNullOrEmpty(id)) return "yes";

            Handle neednow = null;

            CTDataProviderBase ctx = null;

            // Without an IDoEnvironment both neednow and ctx stay null, and the rules are
            // evaluated with them as given.
            var myenv = env as IDoEnvironment;
            if (myenv != null)
            {
                // A new Handle based on the caller's full handle, with Anticipate switched on, is
                // what OrRule.Evaluate reads indeterminacy from.
                neednow = new Handle(myenv.FullHandle);
                neednow.Anticipate = true;
                ctx = myenv.DataContext as CTDataProviderBase;
            }


            List<IPNode.OrRule> resolvedrule = null;
            bool cached;

            // The lookup and the store each take the lock, but resolution runs outside it.
            // Concurrent calls for the same id may each resolve it, and the later store replaces
            // the earlier one.
            lock (resolvedrules)
            {
                cached = resolvedrules.TryGetValue(id, out resolvedrule);
            }
            if (!cached)
            {
                resolvedrule = IPNode.GetOrRules(id, ip);
                // An empty list becomes null, which Evaluate treats as passing. An id that names
                // no known rules therefore answers "yes", and that null is cached.
                if ((resolvedrule!=null) && !resolvedrule.Any()) resolvedrule = null;
                lock (resolvedrules)
                {
                    resolvedrules[id] = resolvedrule;
                }
            }

            var tf=IPNode.OrRule.Evaluate(resolvedrule, ctx, neednow);

            return tf?"yes":"no";


        }

        /// <summary>
        /// Read-only view of a block, path or list definition element, used by the connector and
        /// branch lookups. Each element gets at most one instance, stored as an annotation on the
        /// element.
        /// </summary>
        public class FixedTinkerToy : PropertyNotifier, ITinkerToy
        {
            protected XElement basedon = null;
            private bool idep = false;

            internal FixedTinkerToy(XElement x)
            {
                basedon = x;
                if (x == null) return;
                x.AddAnnotation(this);
            }

            /// <summary>
            /// Returns the cached instance when there is one. Otherwise it creates one, and the
            /// constructor caches it, so repeated calls for the same element return the same
            /// object. A "list" element gets the ListTinker subclass.
            /// </summary>
            public static FixedTinkerToy Get(XElement x)
            {
                if (x == null) return null;
                var ret = x.Annotation<FixedTinkerToy>();
                if (ret == null)
                {
                    if (x.Name.LocalName == "list") ret = new ListTinker(x);
                    else ret = new FixedTinkerToy(x);
                }
                return ret;
            }

            /// <summary>
            /// True for "block" elements. The connector properties below read different attributes
            /// for blocks than for paths and lists.
            /// </summary>
            private bool IsItem { get { return basedon.Name.LocalName == "block"; } }

            private bool IsPath { get { return basedon.Name.LocalName == "path"; } }

            /// <summary>
            /// Blocks use their type attribute as the start connector; paths and lists use start.
            /// </summary>
            public string StartConnector
            {
                get
                {
                    if (IsItem) return basedon.Attributes("type").Select(t => t.Value).FirstOrDefault();
                    return basedon.Attributes("start").Select(t => t.Value).FirstOrDefault();
                }
            }

            /// <summary>
            /// Only path elements have an end connector; blocks and lists yield null.
            /// </summary>
            public string EndConnector
            {
                get
                {
                    if (IsPath) return basedon.Attributes("end").Select(t => t.Value).FirstOrDefault();
                    return null;
                }
            }

            /// <summary>
            /// The display name PathBranches sorts by: description for blocks, name otherwise.
            /// </summary>
            public string ConnectorName
            {
                get
                {
                    if (IsItem) return basedon.Attributes("description").Select(t => t.Value).FirstOrDefault();
                    return basedon.Attributes("name").Select(t => t.Value).FirstOrDefault();
                }
            }

            /// <summary>
            /// Blocks are keyed by name, paths and lists by spec. These match the attributes IPNode
            /// uses to find blocks and lists.
            /// </summary>
            public string Key
            {
                get
                {
                    if (IsItem) return basedon.Attributes("name").Select(t => t.Value).FirstOrDefault();
                    return basedon.Attributes("spec").Select(t => t.Value).FirstOrDefault();
                }
            }

            /// <summary>
            /// Only stored here. Every set, even to the same value, calls _Raise with a null
            /// property name.
            /// </summary>
            public bool IsDeprecated
            {
                get { return idep; }
                set
                {
                    idep = value;
                    _Raise(null);
                }
            }
        }

        /// <summary>
        /// List definition view that also exposes the list's end connector through IListDef.
        /// </summary>
        public class ListTinker : FixedTinkerToy, IListDef
        {
            internal ListTinker(XElement x) : base(x)
            {
            }

            public string End
            {
                get { return basedon.Attributes("end").Select(e => e.Value).FirstOrDefault(); }
            }
        }

        /// <summary>
        /// One node of the input outline, bound to a driver XElement whose local name sets its
        /// role. Groups, outlines and listitems own child nodes built at construction. A listref
        /// creates one listitem child per data item on demand. Items and links are leaves that
        /// render a template.
        /// </summary>
        public class IPNode : PropertyNotifier
        {
            /// <summary>
            /// Shared "Please make a selection" placeholder, built on first use by NoContent and
            /// reused by every node in every instance.
            /// </summary>
            private static TemplateCx notemplate;
            private IPNode parent;
            private XElement _driver;
            /// <summary>
            /// Static switch shared by all nodes. While true, every node counts as engaged and a
            /// ruled-out top node is still listed.
            /// </summary>
            internal static PullField<bool> pullf_chaosmode;

            /// <summary>
            /// Each instance's Pulls later reassigns the chaos field's notify to
            /// MarkDirty.DoNothing, so DoSynchronous is in effect only until the first node is
            /// built.
            /// </summary>
            static IPNode()
            {
                notemplate = null;
                var chaos = new PullField<bool>();
                chaos.MainThreadNotify = MarkDirty.DoSynchronous;
                pullf_chaosmode = chaos;
            }

            /// <summary>
            /// Wires every pull of this node. The header uses a FastNotify wrapper around
            /// CheckHeader; the others raise through their Check methods or do nothing.
            /// </summary>
            private void Pulls()
            {
                pullf_chaosmode.MainThreadNotify = MarkDirty.DoNothing;
                pullf_cx.MainThreadNotify = MarkDirty.DoNothing;
                pullf_subdefined.MainThreadNotify = MarkDirty.DoNothing;
                pull_contentitems.generate = compute_contentitems;
                pull_contentitems.MainThreadNotify = CheckContentItems;
                pull_engaged.generate = compute_engaged;
                pull_engaged.MainThreadNotify = CheckEngaged;
                pull_explainruledout.generate = compute_explainruledout;
                pull_explainruledout.MainThreadNotify = MarkDirty.DoNothing;
                pull_fixedheader.generate = compute_fixedheader;
                pull_fixedheader.MainThreadNotify = MarkDirty.DoNothing;
                pull_hasautoselectedchild.generate = compute_hasautoselectedchild;
                pull_hasautoselectedchild.MainThreadNotify = CheckHasAutoSelectedChild;
                pull_header.generate = compute_header;
                pull_header.MainThreadNotify = new FastNotify(CheckHeader).DoFast;
                pull_headerscript.generate = compute_headerscript;
                pull_headerscript.MainThreadNotify = MarkDirty.DoNothing;
                pull_incontext.generate = compute_incontext;
                pull_incontext.MainThreadNotify = CheckInContext;
                pull_indev.generate = compute_indev;
                pull_indev.MainThreadNotify = CheckInDev;
                pull_isruledout.generate = compute_isruledout;
                pull_isruledout.MainThreadNotify = CheckIsRuledOut;
                pull_preferredstart.generate = compute_preferredstart;
                pull_preferredstart.MainThreadNotify = MarkDirty.DoNothing;
                pull_subengaged.generate = compute_subengaged;
                pull_subengaged.MainThreadNotify = MarkDirty.DoNothing;
                pull_subitems.generate = compute_subitems;
                pull_subitems.MainThreadNotify = CheckSubItems;
                pull_useapproach.generate = compute_useapproach;
                pull_useapproach.MainThreadNotify = MarkDirty.DoNothing;
                pull_usefulcontent.generate = compute_usefulcontent;
                pull_usefulcontent.MainThreadNotify = MarkDirty.DoNothing;
            }

            /// <summary>
            /// The node where input should start: this node, a single-child descendant, or null.
            /// </summary>
            internal PullProperty<IPNode> pull_preferredstart = new PullProperty<IPNode>();

            /// <summary>
            /// Returns null when this node is not engaged. A leaf starts here only if it has
            /// content. With two or more subitems it starts here. With exactly one subitem it
            /// descends into that child only when this node has no content of its own, otherwise it
            /// starts here.
            /// </summary>
            private IPNode compute_preferredstart(IMarkDirty m)
            {
                if (!pull_engaged.Get(m)) return null;
                var subs = pull_subitems.Get(m).ToList();
                if (subs.Count == 0)
                {
                    var content = pull_contentitems.Get(m).ToList();
                    if (content.Count == 0) return null;
                    return this;
                }
                if (subs.Count > 1) return this;
                var single = pull_contentitems.Get(m).ToList();
                if (single.Count == 0) return subs.First().pull_preferredstart.Get(m);
                return this;
            }

            /// <summary>
            /// How the UI should present input from the preferred start.
            /// </summary>
            internal PullProperty<InputApproach> pull_useapproach = new PullProperty<InputApproach>();

            /// <summary>
            /// Starting from the preferred start: any subitem gives NeedsOutline. Otherwise the
            /// content count decides: 0 gives NotRequired, 1 gives CanTurtle, and for example 3
            /// templates give CanFlatten.
            /// </summary>
            private InputApproach compute_useapproach(IMarkDirty m)
            {
                var start = pull_preferredstart.Get(m);
                if (start == null) return InputApproach.NotRequired;
                if (start.pull_subitems.Get(m).Any()) return InputApproach.NeedsOutline;
                int count = start.pull_contentitems.Get(m).Count();
                if (count == 0) return InputApproach.NotRequired;
                if (count > 1) return InputApproach.CanFlatten;
                return InputApproach.CanTurtle;
            }

            /// <summary>
            /// Finds the owning InputPoints through an annotation on the driver's document. Returns
            /// null when the driver is detached or the document carries no such annotation.
            /// </summary>
            public InputPoints MyPoints
            {
                get
                {
                    if (driver == null) return null;
                    var doc = driver.Document;
                    if (doc == null) return null;
                    return doc.Annotation<InputPoints>();
                }
            }

            /// <summary>
            /// Child nodes built at construction, assigned only for listitem, group and outline
            /// drivers. Null means a leaf, and several computations branch on exactly that.
            /// </summary>
            private PullField<List<IPNode>> pullf_subdefined = new PullField<List<IPNode>>();

            private List<IPNode> _subdefined { set { pullf_subdefined.Set(value); } }

            /// <summary>
            /// Templates shown for this node. Leaves get their own template; composite nodes get
            /// those of their engaged leaf children.
            /// </summary>
            internal PullCollection<TemplateCx> pull_contentitems = new PullCollection<TemplateCx>();

            private void CheckContentItems() { _Raise("ContentItems"); }

            public IList<TemplateCx> ContentItems { get { return pull_contentitems.collection; } }

            /// <summary>
            /// A leaf that is not an outline node (an item or link) renders itself; an outline leaf
            /// yields null. A composite node passes compute_updatedcontent either its engaged
            /// non-outline children or, when none are engaged, an empty list.
            /// </summary>
            private IList<TemplateCx> compute_contentitems(IMarkDirty m)
            {
                if (pullf_subdefined.Get(m) == null)
                {
                    if (!InOutline) return null;
                    return compute_updatedcontent(m, null);
                }
                var engaged = pull_subengaged.Get(m).ToList();
                if (!engaged.Any()) return compute_updatedcontent(m, engaged);
                var content = engaged.Where(ipn => !ipn.InOutline).ToList();
                return compute_updatedcontent(m, content);
            }

            /// <summary>
            /// A missing context yields a single error template, and a leaf yields just its own
            /// template. A composite node with no content children but with subitems yields the
            /// shared placeholder. Otherwise it yields one template per content child.
            /// </summary>
            private IList<TemplateCx> compute_updatedcontent(IMarkDirty m, List<IPNode> sd)
            {
                var cx = pull_incontext.Get(m);
                if (cx == null) return new TemplateCx[] { ErrorContent("No data context provided", false) };
                if (pullf_subdefined.Get(m) == null) return new TemplateCx[] { GenTemplate(cx) };
                if (sd == null) sd = new List<IPNode>();
                if (!sd.Any() && pull_subitems.Get(m).Any()) return new TemplateCx[] { NoContent() };
                var ret = sd.Select(d => d.GenTemplate(cx)).ToList();
                // When no child is significant, a "Not required" message is appended. Example: two
                // engaged items whose blocks both fail Significant give three entries. The message
                // closes itself once TabFired has been set on the owning InputPoints.
                bool significant = sd.Any(d => d.Significant());
                if (!significant)
                {
                    var points = MyPoints;
                    bool autocloses = points != null && points.pullf_tabfired.Get(m);
                    ret.Add(ErrorContent("Not required", autocloses));
                }
                return ret;
            }

            /// <summary>
            /// Optional displacement attribute that moves this node's data context to a related
            /// object (see compute_incontext).
            /// </summary>
            private string SpotDisplacement
            {
                get
                {
                    if (driver == null) return null;
                    return driver.Attributes("displacement").Select(c => c.Value).FirstOrDefault();
                }
            }

            /// <summary>
            /// The data provider this node works against: its own context if it has one, otherwise
            /// its parent's, then moved by SpotDisplacement when that is set.
            /// </summary>
            internal PullProperty<CTDataProviderBase> pull_incontext = new PullProperty<CTDataProviderBase>();

            private void CheckInContext() { _Raise("InContext"); }

            public CTDataProviderBase InContext { get { return pull_incontext.Get(); } }

            /// <summary>
            /// Returns null when neither this node nor any ancestor has a context. Children built
            /// with a null context therefore inherit from the nearest ancestor that has one.
            /// </summary>
            private CTDataProviderBase compute_incontext(IMarkDirty m)
            {
                var cx = pullf_cx.Get(m);
                if (cx == null)
                {
                    if (parent == null) return null;
                    cx = parent.pull_incontext.Get(m);
                    if (cx == null) return null;
                }
                string displacement = SpotDisplacement;
                if (string.IsNullOrEmpty(displacement)) return cx;
                // Moves along the displacement and keeps only the first resulting provider. If the
                // displacement leads nowhere, the context is null.
                return cx.ConvertToList(cx.GetValueOf(MarkDirty.GetResponsiveHandle(m), displacement)).FirstOrDefault();
            }

            /// <summary>
            /// Whether any currently chosen role is a developer role. The role presentation is
            /// fetched from Repository.InProcess under "RoleCh".
            /// </summary>
            private PullProperty<bool> pull_indev = new PullProperty<bool>();

            private bool compute_indev(IMarkDirty m)
            {
                var roles = Repository.InProcess.Get<RolesPresentation>(MarkDirty.GetHandle(m), "RoleCh");
                if (roles == null) return false;
                var chosen = roles.GetChosen(m);
                return chosen.Any(g => g.IsDeveloper);
            }

            private void CheckInDev() { _Raise("InDev"); }

            public bool InDev { get { return pull_indev.Get(); } }

            /// <summary>
            /// Child nodes shown in the outline. For groups these are the engaged outline-kind
            /// children; for a listref, one listitem per data item.
            /// </summary>
            internal PullCollection<IPNode> pull_subitems = new PullCollection<IPNode>();

            private void CheckSubItems() { _Raise("SubItems"); }

            public IList<IPNode> SubItems { get { return pull_subitems.collection; } }

            /// <summary>
            /// A non-listref returns its engaged children that are outline nodes, or null when it
            /// has none. A listref needs a context, a path attribute and a resolved list
            /// definition; without any of them it returns null.
            /// </summary>
            private IEnumerable<IPNode> compute_subitems(IMarkDirty m)
            {
                if (!IsListRef)
                {
                    if (pullf_subdefined.Get(m) == null) return null;
                    var engaged = pull_subengaged.Get(m).ToList();
                    if (!engaged.Any()) return null;
                    return engaged.Where(ipn => ipn.InOutline).ToList();
                }
                var cx = pull_incontext.Get(m);
                if (cx == null) return null;
                var pathattr = driver.Attribute("path");
                if (pathattr == null) return null;
                var listdef = pathattr.Annotation<XElement>();
                if (listdef == null) return null;
                // Here the whole path is used as the displacement, backslashes turned into
                // slashes. Example: "Orders\Lines" is read as "Orders/Lines" from the context.
                string displacement = pathattr.Value.Replace('\\', '/');
                var h = MarkDirty.GetHandle(m);
                var items = cx.ConvertToList(cx.GetValueOf(h, displacement));
                // While the value is still pending, the previous children are kept rather than the
                // list being cleared.
                if (h.Indeterminate) return pull_subitems.Current;
                if (items == null || !items.Any()) return null;

                // A filter of "=" keeps only items referenced by the current doc spot. Any other
                // filter is resolved to allowed values matched at the list's filterpath. Without a
                // doc spot, "=" filters nothing.
                string filter = FilterOverride;
                if (!string.IsNullOrEmpty(filter))
                {
                    string filterpath = listdef.Attributes("filterpath").Select(p => p.Value).FirstOrDefault();
                    if (filter == "=")
                    {
                        var spot = CurrentDocSpot;
                        if (spot != null)
                        {
                            var physms = ((IBindToInput)spot).Physms;
                            if (physms == null || !physms.Any()) return null;
                            // Each Physms entry's first slash segment is a serial. Example:
                            // ["17/a", "17/b", "22/c"] keeps items whose SafeSerial is 17 or 22.
                            var serials = physms.Select(n => n.Split('/').First()).Distinct().ToList();
                            items = items.Where(i => serials.Contains(i.SafeSerial)).ToArray();
                        }
                    }
                    else if (!string.IsNullOrEmpty(filterpath))
                    {
                        // When the filter resolves to no values, no filtering is applied.
                        var allowed = ComboBuiltIns.Resolve(filter);
                        if (allowed.Any())
                        {
                            var values = new HashSet<string>(allowed.Select(ctc => ctc.DataValue));
                            var kept = new List<CTDataProviderBase>();
                            foreach (var item in items)
                            {
                                var ih = MarkDirty.GetHandle(m);
                                string v = Convert.ToString(item.GetValueOf(ih, filterpath));
                                // Items whose filter value is still pending are left out of this
                                // pass.
                                if (ih.Indeterminate) continue;
                                // A null value is matched as the empty string, so an allowed empty
                                // DataValue keeps items that have no value.
                                if (v == null) v = string.Empty;
                                if (values.Contains(v)) kept.Add(item);
                            }
                            items = kept.ToArray();
                        }
                    }
                }

                var ret = new List<IPNode>();
                var bycontext = new Dictionary<object, IPNode>();
                // Existing children are indexed by their context object, so an item whose Context
                // is already shown reuses its node along with its state. Only new items get new
                // nodes.
                var existing = pull_subitems.Current.ToList();
                foreach (var node in existing)
                {
                    var ncx = node.pull_incontext.Get(null);
                    if (ncx == null) continue;
                    if (ncx.Context == null) continue;
                    bycontext[ncx.Context] = node;
                }
                foreach (var item in items)
                {
                    IPNode found = null;
                    // Items with a null Context are never reused and always get a new node.
                    if (item.Context != null && bycontext.TryGetValue(item.Context, out found))
                    {
                        ret.Add(found);
                        continue;
                    }
                    // The synthetic listitem carries the list's label as its header. A label
                    // starting with "@" has its script resolved and cached on the new header
                    // attribute at once.
                    var listitem = new XElement("listitem");
                    var label = listdef.Attribute("label");
                    if (label != null)
                    {
                        var header = new XAttribute("header", label.Value);
                        listitem.Add(header);
                        if (header.Value.StartsWith("@")) LookupScript(listdef, header);
                    }
                    // The new node's children are built from this listref's child elements (see
                    // the constructor). The item becomes its context.
                    ret.Add(new IPNode(this, item, listitem, containedby));
                }
                return ret;
            }

            /// <summary>
            /// Builds XAML for tagging items from a choices list. TagBinder receives DataPath and
            /// Choices. The first Output.Script, the one inside each list row, gets iheader, and
            /// the second, beside the list, gets chheader. A null header leaves that script empty.
            /// </summary>
            public XElement TagBinderXaml(string spec, string choices, string chheader, string iheader)
            {
                string xaml = @"<StackPanel xmlns='{presentationns}' xmlns:Custom='custom' xmlns:x='{xamlns}'>
    <StackPanel.Resources>
       <Style x:Key='lbitemstyle' TargetType='ListBoxItem'>
          <Setter Property='HorizontalAlignment' Value='Right' />
       </Style>
    </StackPanel.Resources>
    <Custom:TagBinder x:Name='tagbinder'/>
    <Custom:VisionGrid>
        <ListBox HorizontalAlignment='Right' ItemsSource='{Binding List,ElementName=tagbinder}' Background='Transparent' BorderThickness='0' 
                ItemContainerStyle='{StaticResource lbitemstyle}' >
            <ListBox.ItemTemplate>
                <DataTemplate>
                   <StackPanel Orientation='Horizontal' >
                      <Custom:Output Displacement='' xml:space='preserve' >
                        <Custom:Output.Script>
                        </Custom:Output.Script>
                      </Custom:Output>
                      <CheckBox IsChecked='{Binding Included}' Margin='5,0,0,0' />
                   </StackPanel>
                </DataTemplate>
            </ListBox.ItemTemplate>
        </ListBox>
        <Custom:Output Grid.Column='2' xml:space='preserve'>
           <Custom:Output.Script>
           </Custom:Output.Script>
        </Custom:Output>
    </Custom:VisionGrid>
</StackPanel>
";
                // The placeholders are filled in before parsing so that the namespace declarations
                // are valid when XElement.Parse reads them.
                string filled = xaml.Replace("{presentationns}", "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
                filled = filled.Replace("{xamlns}", "http://schemas.microsoft.com/winfx/2006/xaml");
                var root = XElement.Parse(filled);
                var binder = root.Descendants(XName.Get("TagBinder", "custom")).FirstOrDefault();
                if (binder != null)
                {
                    binder.SetAttributeValue("DataPath", spec);
                    binder.SetAttributeValue("Choices", choices);
                }
                var scripts = root.Descendants(XName.Get("Output.Script", "custom")).ToList();
                if (scripts.Count > 0 && iheader != null) scripts[0].Add(new XCData(iheader));
                if (scripts.Count > 1 && chheader != null) scripts[1].Add(new XCData(chheader));
                return root;
            }

            /// <summary>
            /// Button that sends the New command with the "InputListItem" parameter. label becomes
            /// its content and may be text or an element.
            /// </summary>
            public XElement CTButtonXaml(object label)
            {
                return new XElement(XName.Get("Button", "http://schemas.microsoft.com/winfx/2006/xaml/presentation"),
                    new XAttribute("Height", "22"),
                    new XAttribute("Padding", "10,0,10,0"),
                    new XAttribute("HorizontalAlignment", "Center"),
                    new XAttribute("Margin", "10"),
                    new XAttribute("Command", "New"),
                    new XAttribute("CommandParameter", "InputListItem"),
                    label);
            }

            /// <summary>
            /// Stacks the given parts and appends a Continue jump with an empty target.
            /// </summary>
            public ControlTemplate MultipleContent(List<XElement> l)
            {
                var panel = new XElement(XName.Get("StackPanel", "http://schemas.microsoft.com/winfx/2006/xaml/presentation"), l);
                panel.Add(JumpButtonXaml("Continue", string.Empty));
                return InputPoints.ControlTemplateWrap(panel);
            }

            /// <summary>
            /// Built once and shared. The TemplateCx has a null context because the placeholder
            /// binds to no data.
            /// </summary>
            private TemplateCx NoContent()
            {
                if (notemplate == null)
                {
                    var panel = new XElement(XName.Get("StackPanel", "http://schemas.microsoft.com/winfx/2006/xaml/presentation"),
                        InputPoints.TextElement("Please make a selection", false, false),
                        JumpButtonXaml("Continue", string.Empty));
                    var template = InputPoints.ControlTemplateWrap(panel);
                    notemplate = new TemplateCx(null) { T = template };
                }
                return notemplate;
            }

            /// <summary>
            /// Creates a new error template on every call; nothing is cached, unlike NoContent.
            /// </summary>
            public static TemplateCx ErrorContent(string s, bool autocloses)
            {
                return new TemplateCx(null) { T = InputPoints.ErrorTemplate(s, autocloses) };
            }

            internal PullProperty<bool> pull_usefulcontent = new PullProperty<bool>();

            /// <summary>
            /// Whether this node has anything worth showing. False without a context. Item and link
            /// leaves always count. A listref leaf counts only when it has an add script or
            /// choices. A composite node counts when one of its engaged content children is
            /// significant.
            /// </summary>
            private bool compute_usefulcontent(IMarkDirty m)
            {
                var cx = pull_incontext.Get(m);
                if (cx == null) return false;
                if (pullf_subdefined.Get(m) == null)
                {
                    if (!InOutline) return true;
                    return IsListRef && (!string.IsNullOrEmpty(Script) || !string.IsNullOrEmpty(Choices));
                }
                var engaged = pull_subengaged.Get(m).ToList();
                if (!engaged.Any()) return false;
                var content = engaged.Where(ipn => !ipn.InOutline).ToList();
                if (!content.Any()) return false;
                return content.Any(d => d.Significant());
            }

            /// <summary>
            /// Returns the definition document used for lookups: the XDocument annotation on n's
            /// document when present, otherwise that document. Returns null when n is detached.
            /// </summary>
            public static XDocument DefDoc(XObject n)
            {
                if (n == null) return null;
                var doc = n.Document;
                if (doc == null) return null;
                var def = doc.Annotation<XDocument>();
                return def ?? doc;
            }

            private PullProperty<bool> pull_hasautoselectedchild = new PullProperty<bool>();

            private void CheckHasAutoSelectedChild() { _Raise("HasAutoSelectedChild"); }

            public bool HasAutoSelectedChild { get { return pull_hasautoselectedchild.Get(); } }

            /// <summary>
            /// True when this listref has a child whose context is the very object stored in
            /// AutoSelectContext.
            /// </summary>
            private bool compute_hasautoselectedchild(IMarkDirty m)
            {
                if (!IsListRef || containedby == null || containedby.AutoSelectContext == null) return false;
                var subs = pull_subitems.Get(m);
                if (subs == null || !subs.Any()) return false;
                object mama = containedby.AutoSelectContext.Context;
                return subs.Any(c =>
                {
                    var cx = c.pull_incontext.Get(m);
                    if (cx == null) return false;
                    // Both sides are typed object, so this is a reference comparison.
                    return cx.Context == mama;
                });
            }

            /// <summary>
            /// Each kind test below matches only the driver's local name, ignoring namespace, and
            /// is false when there is no driver.
            /// </summary>
            public bool IsListRef
            {
                get
                {
                    if (driver == null) return false;
                    return driver.Name.LocalName == "listref";
                }
            }

            public bool IsListItem
            {
                get
                {
                    if (driver == null) return false;
                    return driver.Name.LocalName == "listitem";
                }
            }

            public bool IsLink
            {
                get
                {
                    if (driver == null) return false;
                    return driver.Name.LocalName == "link";
                }
            }

            public bool IsReference
            {
                get
                {
                    if (driver == null) return false;
                    return driver.Name.LocalName == "ref";
                }
            }

            public bool IsItem
            {
                get
                {
                    if (driver == null) return false;
                    return driver.Name.LocalName == "i";
                }
            }

            /// <summary>
            /// Any object that is not a CTDataProviderBase clears the node's own context, so the
            /// node falls back to its parent's.
            /// </summary>
            public void ChangeContext(object obj)
            {
                pullf_cx.Set(obj as CTDataProviderBase);
            }

            /// <summary>
            /// The InputPoints this node belongs to, passed down to every child and list item. It
            /// is null for error nodes.
            /// </summary>
            internal InputPoints containedby = null;
            private PullField<CTDataProviderBase> pullf_cx = new PullField<CTDataProviderBase>();
            private PullProperty<string> pull_explainruledout = new PullProperty<string>();
            internal PullProperty<bool> pull_isruledout = new PullProperty<bool>();
            private PullProperty<bool> pull_engaged = new PullProperty<bool>();
            private PullListProperty<IPNode> pull_subengaged = new PullListProperty<IPNode>();
            private PullProperty<string> pull_fixedheader = new PullProperty<string>();
            private PullProperty<string> pull_headerscript = new PullProperty<string>();
            /// <summary>
            /// Shows "getting..." until the first header computation finishes.
            /// </summary>
            private PullAlwaysProperty<string> pull_header = new PullAlwaysProperty<string>(() => "getting...");

            /// <summary>
            /// Error node. Its driver is a synthetic "error" element whose header carries the
            /// message. It has no parent, children or owner.
            /// </summary>
            public IPNode(string error)
            {
                Pulls();
                parent = null;
                _driver = new XElement("error", new XAttribute("header", "ERROR: " + error));
            }

            /// <summary>
            /// The list definition that applies to this node: a listref uses its own path, any
            /// other node uses its parent's path. That covers listitems under a listref. The
            /// definition is whatever element the constructor cached on that path attribute.
            /// </summary>
            public XElement ListDef
            {
                get
                {
                    XAttribute pathattr = null;
                    if (IsListRef) pathattr = driver.Attribute("path");
                    else
                    {
                        if (parent == null || parent.driver == null) return null;
                        pathattr = parent.driver.Attribute("path");
                    }
                    if (pathattr == null) return null;
                    return pathattr.Annotation<XElement>();
                }
            }

            /// <summary>
            /// Pulls is wired first, then parent, owner, context and driver are stored. The rest
            /// depends on the driver kind: children are built for listitems, groups and outlines,
            /// and listrefs and items resolve their path attribute once.
            /// </summary>
            public IPNode(IPNode par, CTDataProviderBase b, XElement dr, InputPoints cntnr)
            {
                Pulls();
                parent = par;
                containedby = cntnr;
                pullf_cx.Set(b);
                _driver = dr;
                if (driver == null) return;
                // Always null, so children are created without a context and take theirs from this
                // node through compute_incontext.
                CTDataProviderBase inheritcx = null;
                if (IsListItem)
                {
                    // A listitem's children are built from its parent listref's child elements.
                    // Each data item therefore gets its own copy of the listref's subtree.
                    if (parent == null || parent.driver == null || !parent.driver.HasElements) _subdefined = null;
                    else _subdefined = parent.driver.Elements().Select(g => new IPNode(this, inheritcx, g, containedby)).ToList();
                    // Only listitems whose data object is the selected context trigger the event.
                    // It is raised later through RaiseAutoSelectDetected.
                    if (containedby != null && containedby.AutoSelectContext != null && b != null && b.Context == containedby.AutoSelectContext.Context)
                    {
                        containedby.RaiseAutoSelectDetected(this);
                    }
                }
                else if (IsListRef)
                {
                    var pathattr = driver.Attribute("path");
                    if (pathattr == null) return;
                    var listdef = pathattr.Annotation<XElement>();
                    // Resolves only once per attribute; later nodes for the same element find the
                    // cached list definition.
                    if (listdef == null)
                    {
                        string fullpath = pathattr.Value;
                        string[] parts = fullpath.Split('\\');
                        string lastref = parts.Last();
                        // Everything before the last backslash is cached as a slash-joined string,
                        // which GenTemplate and the rule checks use as the displacement. Example:
                        // "Order\Lines" caches "Order" and looks for a list whose spec is "Lines".
                        if (parts.Length > 1) pathattr.AddAnnotation(string.Join("/", parts.Take(parts.Length - 1).ToArray()));
                        if (string.IsNullOrEmpty(lastref)) return;
                        var defdoc = DefDoc(driver);
                        // Searches the definition document from DefDoc for a list element whose
                        // spec attribute equals the last segment. The first match wins.
                        if (defdoc != null) listdef = defdoc.Root.Descendants(XName.Get("list", "http://schemas.jaldavel.com/2011/inputpoints")).Attributes("spec").Where(j => j.Value == lastref).Select(p => p.Parent).FirstOrDefault();
                        if (listdef == null) return;
                        pathattr.AddAnnotation(listdef);
                    }
                }
                else if (IsItem)
                {
                    // Same resolution as for listrefs, but matching a block element by its name
                    // attribute. Example: "Order\Customer\Address" caches "Order/Customer" and
                    // finds the block named "Address".
                    var pathattr = driver.Attribute("path");
                    if (pathattr == null) return;
                    var block = pathattr.Annotation<XElement>();
                    if (block == null)
                    {
                        string[] parts = pathattr.Value.Split('\\');
                        string lastref = parts.Last();
                        if (parts.Length > 1) pathattr.AddAnnotation(string.Join("/", parts.Take(parts.Length - 1).ToArray()));
                        if (string.IsNullOrEmpty(lastref)) return;
                        var defdoc = DefDoc(driver);
                        if (defdoc != null) block = defdoc.Root.Descendants(XName.Get("block", "http://schemas.jaldavel.com/2011/inputpoints")).Attributes("name").Where(j => j.Value == lastref).Select(p => p.Parent).FirstOrDefault();
                        if (block == null) return;
                        pathattr.AddAnnotation(block);
                    }
                }
                else if (driver.Name.LocalName == "group" || driver.Name.LocalName == "outline")
                {
                    // A group or outline with no child elements stays a leaf; otherwise each child
                    // element becomes a child node.
                    if (!driver.HasElements) _subdefined = null;
                    else _subdefined = driver.Elements().Select(g => new IPNode(this, inheritcx, g, containedby)).ToList();
                }
            }

            public IPNode Parent { get { return parent; } }

            internal XElement driver { get { return _driver; } }

            /// <summary>
            /// Everything except i and link counts as an outline node: group, outline, listref,
            /// listitem, ref and error.
            /// </summary>
            public bool InOutline { get { return !IsItem && !IsLink; } }

            /// <summary>
            /// Parses and caches the single XAML root inside a block as a sealed ControlTemplate.
            /// The annotation on the block is returned on later calls.
            /// </summary>
            public static ControlTemplate GetTemplateIn(XElement matched)
            {
                if (matched == null) return null;
                var template = matched.Annotation<ControlTemplate>();
                if (template != null) return template;
                // A block with no children or with several gets an error template instead, and the
                // error is cached like a real template.
                if (!matched.HasElements) template = InputPoints.ErrorTemplate("Block '" + matched.Attribute("name").Value + "' has no xaml content", false);
                else if (matched.Elements().Count() > 1) template = InputPoints.ErrorTemplate("Block '" + matched.Attribute("name").Value + "' does not have a single root xaml definition", false);
                else
                {
                    // A parse exception or a root that is not a ControlTemplate also gives a
                    // cached error template, so a broken block is not parsed again.
                    try
                    {
                        using (XmlReader xr = matched.Elements().First().CreateReader())
                        {
                            template = XamlReader.Load(xr) as ControlTemplate;
                            if (template == null) template = InputPoints.ErrorTemplate("Parse of block reference did not yield a ControlTemplate", false);
                            else template.Seal();
                        }
                    }
                    catch (Exception ex)
                    {
                        template = InputPoints.ErrorTemplate("Error parsing block '" + matched.Attribute("name").Value + "': " + ex.Message, false);
                    }
                }
                matched.AddAnnotation(template);
                return template;
            }

            /// <summary>
            /// Jump control in the "custom" namespace. target goes into CommandParameter, and an
            /// empty string is used for a plain Continue.
            /// </summary>
            public XElement JumpButtonXaml(string header, string target)
            {
                var ret = new XElement(XName.Get("centeredjump", "custom"), new XAttribute("Label", header));
                ret.SetAttributeValue("CommandParameter", target);
                return ret;
            }

            /// <summary>
            /// True only for an item whose path resolved to a block, and only when no type
            /// attribute on that block equals the literal checked here. compute_updatedcontent and
            /// compute_usefulcontent use it to decide whether content matters.
            /// </summary>
            public bool Significant()
            {
                if (driver == null) return false;
                if (!IsItem) return false;
                var pathattr = driver.Attribute("path");
                if (pathattr == null) return false;
                var block = pathattr.Annotation<XElement>();
                if (block == null) return false;
                if (block.Attributes("type").Any(tp => tp.Value == "1.$$")) return false;
                return true;
            }

            /// <summary>
            /// Returns a new TemplateCx for context b each time. The ControlTemplate behind it is
            /// built once per driver and cached as an annotation. Outline nodes other than listrefs
            /// get the shared placeholder.
            /// </summary>
            public TemplateCx GenTemplate(CTDataProviderBase b)
            {
                if (driver == null) return ErrorContent("no underlying xml binding", false);
                string kind = "block";
                bool islist = false;
                if (InOutline)
                {
                    if (IsListRef)
                    {
                        kind = "list";
                        islist = true;
                    }
                    else return NoContent();
                }
                var template = driver.Annotation<ControlTemplate>();
                var blockname = driver.Annotation<BlockName>();
                string displacement = null;
                string filteroptions = FilterOptions;
                var docspot = CurrentDocSpot;
                var pathattr = driver.Attribute("path");
                // For items and listrefs this is the string the constructor cached from the path
                // prefix.
                if (pathattr != null) displacement = pathattr.Annotation<string>();
                if (template == null)
                {
                    string name = null;
                    // A link becomes a jump button. Its label is the fixed header, or "Go to" plus
                    // linkto, or "Next" when neither exists. A link whose header is a script gets
                    // a button with the literal "Dynamic Label(not implemented)" text.
                    if (IsLink)
                    {
                        string label = pull_fixedheader.Get(ForceWait.Handle);
                        string script = null;
                        if (string.IsNullOrEmpty(label))
                        {
                            script = pull_headerscript.Get(ForceWait.Handle);
                        }
                        string linkto = driver.Attributes("linkto").Select(a => a.Value).FirstOrDefault();
                        if (string.IsNullOrEmpty(label) && string.IsNullOrEmpty(script))
                        {
                            if (string.IsNullOrEmpty(linkto)) label = "Next";
                            else label = "Go to " + linkto;
                        }
                        if (!string.IsNullOrEmpty(label)) template = InputPoints.ControlTemplateWrap(JumpButtonXaml(label, linkto));
                        else template = InputPoints.ControlTemplateWrap(JumpButtonXaml("Dynamic Label(not implemented)", linkto));
                    }
                    else if (pathattr == null || string.IsNullOrEmpty(pathattr.Value))
                    {
                        template = InputPoints.ErrorTemplate("No reference path found in item", false);
                    }
                    else
                    {
                        var target = pathattr.Annotation<XElement>();
                        if (target == null)
                        {
                            // Reports the final backslash segment, the name the constructor failed
                            // to find.
                            string lastref = pathattr.Value.Split('\\').Last();
                            if (string.IsNullOrEmpty(lastref)) template = InputPoints.ErrorTemplate("Final " + kind + " name reference missing", false);
                            else template = InputPoints.ErrorTemplate("No " + kind + " match for reference: " + lastref, false);
                        }
                        else if (islist)
                        {
                            string script = Script;
                            string choices = Choices;
                            // A list with neither an add script nor choices reuses the
                            // placeholder's template.
                            if (string.IsNullOrEmpty(script) && string.IsNullOrEmpty(choices)) template = NoContent().T;
                            else
                            {
                                var parts = new List<XElement>();
                                if (!string.IsNullOrEmpty(choices))
                                {
                                    // For a listref, ListDef is the same element as target, which
                                    // was checked just above to be non-null.
                                    var listdef = ListDef;
                                    string spec = listdef.Attributes("spec").Select(sp => sp.Value).FirstOrDefault();
                                    if (!string.IsNullOrEmpty(spec))
                                    {
                                        spec = spec.Replace('\\', '/');
                                        var choiceheader = listdef.Attribute("choiceheader");
                                        string chheader = LookupScript(listdef, choiceheader);
                                        var itemlabel = listdef.Attribute("label");
                                        string iheader = LookupScript(listdef, itemlabel);
                                        parts.Add(TagBinderXaml(spec, choices, chheader, iheader));
                                    }
                                }
                                if (!string.IsNullOrEmpty(script))
                                {
                                    // A script header ("@" prefix) is rendered by an Output
                                    // element at run time. Otherwise the computed Header text is
                                    // baked into the button label.
                                    if (!string.IsNullOrEmpty(HeaderScript))
                                    {
                                        var face = new XElement(XName.Get("StackPanel", "http://schemas.microsoft.com/winfx/2006/xaml/presentation"), new XAttribute("Orientation", "Horizontal"));
                                        var piece = new XElement(XName.Get("TextBlock", "http://schemas.microsoft.com/winfx/2006/xaml/presentation"), new XAttribute("Text", "Add Another Item To "));
                                        face.Add(piece);
                                        piece = new XElement(XName.Get("Output", "custom"), new XAttribute("Script", HeaderScript));
                                        face.Add(piece);
                                        parts.Add(CTButtonXaml(face));
                                    }
                                    else parts.Add(CTButtonXaml("Add Another Item To " + Header));
                                }
                                template = MultipleContent(parts);
                            }
                        }
                        else
                        {
                            template = GetTemplateIn(target);
                            name = target.Attributes("name").Select(s => s.Value).FirstOrDefault();
                        }
                    }
                    // The template is cached even when it is an error template. A BlockName is
                    // stored only for a resolved block, replacing any earlier one.
                    driver.AddAnnotation(template);
                    if (!string.IsNullOrEmpty(name))
                    {
                        blockname = new BlockName(name);
                        driver.RemoveAnnotations<BlockName>();
                        driver.AddAnnotation(blockname);
                    }
                }
                // The per-call values are displacement, filter options, doc spot, block name and
                // the inherited param, set alongside the cached template.
                var ret = new TemplateCx(b) { d = displacement, f = filteroptions, t = template, _docspot = docspot };
                if (blockname != null) ret.bname = blockname.s;
                if (Parameter != null) ret.pram = Parameter;
                return ret;
            }

            /// <summary>
            /// Computes the explanation through SyncEvalPull with a three-second limit, for callers
            /// outside the pull framework.
            /// </summary>
            public async Task<string> ExplainRuledOut()
            {
                return await new SyncEvalPull<string>(pull_explainruledout.Get).Get(TimeSpan.FromSeconds(3));
            }

            /// <summary>
            /// Follows compute_isruledout step for step but returns the reason as a sentence. The
            /// last two lines give the "included" wording for leaf and composite nodes. Any change
            /// to one method needs the same change in the other.
            /// </summary>
            private string compute_explainruledout(IMarkDirty m)
            {
                var cx = pull_incontext.Get(m);
                if (IsItem && ObjectRequired)
                {
                    if (cx == null) return "The context is null, and this item has an 'object required' rule.";
                    if (string.IsNullOrEmpty(Convert.ToString(cx.GetValueOf("$$40")))) return "The context's type cannot be determined, and this item has an 'object required' rule.";
                    var pathattr = driver.Attribute("path");
                    if (pathattr != null)
                    {
                        string displacement = pathattr.Annotation<string>();
                        if (!string.IsNullOrEmpty(displacement))
                        {
                            var h = MarkDirty.GetHandle(m);
                            var found = cx.ConvertToList(cx.GetValueOf(h, displacement));
                            if (found == null || !found.Any()) return "A displacement of '" + displacement + "' from " + cx.SafeSerial + " leads to no context, and this item has an 'object required' rule.";
                        }
                    }
                }
                if (cx != null && driver != null)
                {
                    string why = ExplainRuledOut(m, driver, null);
                    if (!string.IsNullOrEmpty(why)) return why;
                    var pathattr = driver.Attribute("path");
                    if (pathattr != null)
                    {
                        // Checks the rule on the resolved block or list element, with the path
                        // prefix as displacement.
                        why = ExplainRuledOut(m, pathattr.Annotation<XElement>(), pathattr.Annotation<string>());
                        if (!string.IsNullOrEmpty(why)) return why;
                    }
                }
                if (pullf_subdefined.Get(m) == null) return "This node is included.";
                return "This node is included if at least one of its children is.";
            }

            private void CheckIsRuledOut() { _Raise("IsRuledOut"); }

            /// <summary>
            /// Object-required items are ruled out when there is no context, when the context's
            /// value for the fixed key tested here is empty, or when the path prefix leads to no
            /// object. After that, the driver's own rule is tested, then the resolved definition's
            /// rule at the path prefix.
            /// </summary>
            private bool compute_isruledout(IMarkDirty m)
            {
                var cx = pull_incontext.Get(m);
                if (IsItem && ObjectRequired)
                {
                    if (cx == null) return true;
                    if (string.IsNullOrEmpty(Convert.ToString(cx.GetValueOf("$$40")))) return true;
                    var pathattr = driver.Attribute("path");
                    if (pathattr != null)
                    {
                        string displacement = pathattr.Annotation<string>();
                        if (!string.IsNullOrEmpty(displacement))
                        {
                            var h = MarkDirty.GetHandle(m);
                            var found = cx.ConvertToList(cx.GetValueOf(h, displacement));
                            if (found == null || !found.Any()) return true;
                        }
                    }
                }
                if (cx != null && driver != null)
                {
                    if (RuledOut(m, driver, null)) return true;
                    var pathattr = driver.Attribute("path");
                    // Example: path "Order\Address", where block Address has rule="HasZip". HasZip
                    // is evaluated against the first object reached through "Order".
                    if (pathattr != null && RuledOut(m, pathattr.Annotation<XElement>(), pathattr.Annotation<string>())) return true;
                }
                return false;
            }

            public bool IsRuledOut { get { return pull_isruledout.Get(); } }

            /// <summary>
            /// The nearest param attribute on this node or an ancestor, or null when there is none.
            /// </summary>
            public string Parameter
            {
                get
                {
                    if (driver == null) return null;
                    var param = driver.Attribute("param");
                    if (param != null) return param.Value;
                    var up = Parent;
                    if (up == null) return null;
                    return up.Parameter;
                }
            }

            /// <summary>
            /// Uses the nearest objectrequired attribute up the parent chain. Only the exact text
            /// "True" turns it on. Any other value, such as "true" or "False", turns it off and
            /// stops the search.
            /// </summary>
            private bool ObjectRequired
            {
                get
                {
                    if (driver == null) return false;
                    var required = driver.Attribute("objectrequired");
                    if (required != null) return required.Value == "True";
                    var up = Parent;
                    if (up == null) return false;
                    return up.ObjectRequired;
                }
            }

            private void CheckEngaged() { _Raise("Engaged"); }

            /// <summary>
            /// Chaos mode engages everything. Otherwise a ruled-out node is disengaged, a leaf is
            /// engaged, and a composite node is engaged only while some child is. Example: a group
            /// whose two items are both ruled out drops out, and so can its parent.
            /// </summary>
            private bool compute_engaged(IMarkDirty m)
            {
                if (pullf_chaosmode.Get(m)) return true;
                if (pull_isruledout.Get(m)) return false;
                if (pullf_subdefined.Get(m) == null) return true;
                var engaged = pull_subengaged.Get(m);
                if (!engaged.Any()) return false;
                return true;
            }

            /// <summary>
            /// Children that are currently engaged, or null for a leaf. Every composite computation
            /// above works from this list.
            /// </summary>
            private IEnumerable<IPNode> compute_subengaged(IMarkDirty m)
            {
                var defined = pullf_subdefined.Get(m);
                if (defined == null) return null;
                return defined.Where(s => s.pull_engaged.Get(m)).ToList();
            }

            public bool Engaged { get { return pull_engaged.Get(); } }

            /// <summary>
            /// Static: changes engagement and top-item visibility for every node of every
            /// InputPoints.
            /// </summary>
            public static void SetChaosMode(bool m)
            {
                pullf_chaosmode.Set(m);
            }

            /// <summary>
            /// Parses a composite rule id into OR options. Empty input or a null document gives an
            /// empty list. Options whose rule names are all unknown are dropped. Example: "A and
            /// Sub\B+C" gives two options, [A, Sub/B] and [C].
            /// </summary>
            public static List<OrRule> GetOrRules(string composite, XDocument ddoc)
            {
                if (ddoc == null || string.IsNullOrEmpty(composite)) return new List<OrRule>();
                string[] options = composite.Split(new char[] { '+' }, StringSplitOptions.RemoveEmptyEntries);
                return options.Select(tj => GetClauses(ddoc, tj)).Where(cl => cl != null).ToList();
            }

            /// <summary>
            /// Builds one OrRule from an " and " separated option. Each term's last backslash
            /// segment names a rule, and the segments before it, joined with '/', give where to
            /// evaluate it. Example: "Sub\A and A" yields A at "Sub" and A with no displacement.
            /// </summary>
            private static OrRule GetClauses(XDocument ddoc, string c)
            {
                string[] terms = c.Split(new string[] { " and " }, StringSplitOptions.RemoveEmptyEntries);
                var hashup = new Dictionary<string, HashSet<string>>();
                foreach (string term in terms)
                {
                    string[] parts = term.Split('\\');
                    string name = parts.Last();
                    string displacement = null;
                    if (parts.Length > 1) displacement = string.Join("/", parts.Take(parts.Length - 1).ToArray());
                    if (!hashup.ContainsKey(name)) hashup[name] = new HashSet<string>(new string[] { displacement });
                    else hashup[name].Add(displacement);
                }
                // Matching rule elements are keyed by name. Two matched rule elements with the
                // same name make ToDictionary throw.
                var rules = ddoc.Root.Descendants(XName.Get("rule", "http://schemas.jaldavel.com/2011/inputpoints")).Attributes("name").Where(a => hashup.ContainsKey(a.Value)).ToDictionary(xa => xa.Value, xa => xa.Parent);
                if (!rules.Any()) return null;
                var clauses = new List<DisplacedClause>();
                foreach (var r in hashup)
                {
                    // Terms naming unknown rules are skipped. Null is returned above only when
                    // none of the names matched.
                    if (!rules.ContainsKey(r.Key)) continue;
                    foreach (string v in r.Value) clauses.Add(new DisplacedClause() { displacement = v, rule = rules[r.Key] });
                }
                return new OrRule(clauses);
            }

            /// <summary>
            /// ExplainBadPath and BadPath make the same decision, one returning the text and the
            /// other a bool. A path that reaches an object sets endpoint to the first object and is
            /// fine. A path that reaches nothing clears endpoint, and it counts as bad only when
            /// TestPath, given the end type's ITran if there is one, returns an exception.
            /// </summary>
            private string ExplainBadPath(IMarkDirty m, string displacement, string endtype, out CTDataProviderBase endpoint)
            {
                var start = endpoint = pull_incontext.Get(m);
                if (string.IsNullOrEmpty(displacement)) return null;
                if (endpoint == null) return null;
                var h = MarkDirty.GetHandle(m);
                var found = endpoint.ConvertToList(endpoint.GetValueOf(h, displacement));
                if (found != null && found.Count() >= 1)
                {
                    endpoint = found[0];
                    return null;
                }
                endpoint = null;
                ITran tran = null;
                if (!string.IsNullOrEmpty(endtype)) tran = start.LookupTran(endtype);
                var ex = start.TestPath(h, displacement, tran);
                if (ex == null) return null;
                string msg = "Path cannot be expanded: " + displacement;
                if (!string.IsNullOrEmpty(endtype)) msg = msg + "(end type " + endtype + "): ";
                return msg + ex.Message;
            }

            private bool BadPath(IMarkDirty m, string displacement, string endtype, out CTDataProviderBase endpoint)
            {
                var start = endpoint = pull_incontext.Get(m);
                if (string.IsNullOrEmpty(displacement)) return false;
                if (endpoint == null) return false;
                var h = MarkDirty.GetHandle(m);
                var found = endpoint.ConvertToList(endpoint.GetValueOf(h, displacement));
                if (found != null && found.Count() >= 1)
                {
                    endpoint = found[0];
                    return false;
                }
                endpoint = null;
                ITran tran = null;
                if (!string.IsNullOrEmpty(endtype)) tran = start.LookupTran(endtype);
                var ex = start.TestPath(h, displacement, tran);
                return ex != null;
            }

            /// <summary>
            /// Rule lists are cached as OrRule annotations on the attribute, and the attribute
            /// itself is the lock. A definition with no usable rule is cached as one always-true
            /// option, so later calls hit the cache instead of parsing again.
            /// </summary>
            private List<OrRule> GetOrRules(XAttribute c)
            {
                if (c == null) return null;
                List<OrRule> rules = null;
                lock (c)
                {
                    rules = c.Annotations<OrRule>().ToList();
                    if (rules.Any()) return rules;
                }
                var defdoc = DefDoc(c);
                if (defdoc == null) return null;
                rules = GetOrRules(c.Value, defdoc);
                if (!rules.Any()) rules.Add(new OrRule());
                lock (c)
                {
                    // If another thread stored rules first, those stay on the attribute and this
                    // call returns its own equal-purpose list without adding it.
                    if (c.Annotations<OrRule>().Any()) return rules;
                    foreach (var o in rules) c.AddAnnotation(o);
                }
                return rules;
            }

            /// <summary>
            /// Returns why the rules on ruleholder fail at the given displacement. The order is:
            /// path validity alone when there is no holder or no rule attribute, then path validity
            /// with rdisp appended, then the OR options. Null means no reason.
            /// </summary>
            private string ExplainRuledOut(IMarkDirty m, XElement ruleholder, string displacement)
            {
                CTDataProviderBase endpoint = null;
                if (ruleholder == null) return ExplainBadPath(m, displacement, null, out endpoint);
                string endtype = ruleholder.Attributes("type").Select(t => t.Value).FirstOrDefault();
                var ruleattr = ruleholder.Attribute("rule");
                if (ruleattr == null) return ExplainBadPath(m, displacement, endtype, out endpoint);
                var rules = GetOrRules(ruleattr);
                var start = endpoint = pull_incontext.Get(m);
                if (endpoint == null) return null;
                // rdisp is appended to the incoming displacement. Example: "Order" plus "Customer"
                // gives "Order/Customer"; with no displacement, rdisp is used alone.
                string rdisp = ruleholder.Attributes("rdisp").Select(a => a.Value).FirstOrDefault();
                if (!string.IsNullOrEmpty(rdisp))
                {
                    if (string.IsNullOrEmpty(displacement)) displacement = rdisp;
                    else displacement = displacement + "/" + rdisp;
                }
                if (!string.IsNullOrEmpty(displacement))
                {
                    string bad = ExplainBadPath(m, displacement, endtype, out endpoint);
                    if (!string.IsNullOrEmpty(bad)) return bad;
                    if (endpoint == null) endpoint = new NoData(start);
                }
                if (rules == null) return null;
                // Each failing option is listed through its ToString, joined with " AND " inside
                // and one option per line.
                if (OrRule.Evaluate(rules, endpoint, m)) return null;
                return "All of the following rule options failed:\r\n" + string.Join("\r\n", rules.Select(orb => orb.ToString()).ToArray());
            }

            /// <summary>
            /// Boolean twin of ExplainRuledOut. A null rule list counts as passing, because
            /// Evaluate returns true for null.
            /// </summary>
            private bool RuledOut(IMarkDirty m, XElement ruleholder, string displacement)
            {
                CTDataProviderBase endpoint = null;
                if (ruleholder == null) return BadPath(m, displacement, null, out endpoint);
                string endtype = ruleholder.Attributes("type").Select(t => t.Value).FirstOrDefault();
                var ruleattr = ruleholder.Attribute("rule");
                if (ruleattr == null) return BadPath(m, displacement, endtype, out endpoint);
                var rules = GetOrRules(ruleattr);
                var start = endpoint = pull_incontext.Get(m);
                if (endpoint == null) return false;
                string rdisp = ruleholder.Attributes("rdisp").Select(a => a.Value).FirstOrDefault();
                if (!string.IsNullOrEmpty(rdisp))
                {
                    if (string.IsNullOrEmpty(displacement)) displacement = rdisp;
                    else displacement = displacement + "/" + rdisp;
                }
                if (!string.IsNullOrEmpty(displacement))
                {
                    if (BadPath(m, displacement, endtype, out endpoint)) return true;
                    // A valid path that reaches no object is evaluated against a NoData wrapper of
                    // the starting context, so rules still run.
                    if (endpoint == null) endpoint = new NoData(start);
                }
                return !OrRule.Evaluate(rules, endpoint, m);
            }

            /// <summary>
            /// Stores b on the owning InputPoints so the matching list item can be auto-selected
            /// when it appears.
            /// </summary>
            public void AutoSelectOnContext(CTDataProviderBase b)
            {
                if (b == null || containedby == null) return;
                containedby.AutoSelectContext = b;
            }

            /// <summary>
            /// Runs the list's add script (listref) or remove script (other nodes) against this
            /// node's context, read with a three-second limit. It does nothing when there is no
            /// script or no context.
            /// </summary>
            public async Task Pushed()
            {
                string script = Script;
                if (string.IsNullOrWhiteSpace(script)) return;
                var cx = await new SyncEvalPull<CTDataProviderBase>(pull_incontext.Get).Get(TimeSpan.FromSeconds(3));
                if (cx == null) return;
                string preset = null;
                if (IsListRef)
                {
                    string options = FilterOptions;
                    var items = ComboBuiltIns.Resolve(options);
                    items.RemoveAll(j => string.IsNullOrEmpty(j.DataValue));
                    // Example: filter options that resolve to "" and "Open" leave one non-empty
                    // value after the removal, so "Open" is passed to the script as a preset.
                    if (items.Count == 1) preset = items.First().DataValue;
                }
                var created = cx.ExecuteScript("Inputpoints add/remove script", script, new object[] { preset }) as CTDataProviderBase;
                // After a remove there is nothing to select. After an add, the object the script
                // returns, if it is a provider, becomes the auto-select target.
                if (IsListItem) return;
                AutoSelectOnContext(created);
            }

            /// <summary>
            /// The choices attribute of the applicable list definition, which TagBinderXaml uses.
            /// </summary>
            public string Choices
            {
                get
                {
                    var listdef = ListDef;
                    if (listdef == null) return null;
                    return listdef.Attributes("choices").Select(g => g.Value).FirstOrDefault();
                }
            }

            public string Script
            {
                get
                {
                    var listdef = ListDef;
                    if (listdef == null) return null;
                    // The same ListDef serves both sides: a listref reads the add element, while a
                    // listitem, whose ListDef comes from its parent listref, reads remove.
                    string which = IsListRef ? "add" : "remove";
                    var scriptelement = listdef.Element(XName.Get(which, "http://schemas.jaldavel.com/2011/inputpoints"));
                    if (scriptelement == null) return null;
                    return scriptelement.Value;
                }
            }

            public string ButtonFace
            {
                get
                {
                    if (IsListRef) return "Add Another";
                    if (IsListItem) return "Remove";
                    return null;
                }
            }

            /// <summary>
            /// Returns the resolved script only for "@" headers; plain text headers give null.
            /// </summary>
            public string HeaderScript
            {
                get
                {
                    if (driver == null) return null;
                    var header = driver.Attribute("header");
                    if (header == null || header.Value == null || !header.Value.StartsWith("@")) return null;
                    return LookupScript(driver, header);
                }
            }

            /// <summary>
            /// Fixed header text, or a placeholder text for an unbound or blank header. Returns
            /// null for "@" headers, which sends compute_header on to the script.
            /// </summary>
            private string compute_fixedheader(IMarkDirty m)
            {
                if (driver == null) return "Unbound Node";
                var header = driver.Attribute("header");
                if (header == null || string.IsNullOrEmpty(header.Value) || header.Value.Trim().Length == 0) return "Headerless Node";
                string text = header.Value;
                if (!text.StartsWith("@")) return text;
                return null;
            }

            /// <summary>
            /// Always returns a script. Plain text is wrapped in a script that returns it, and "@"
            /// headers resolve through LookupScript.
            /// </summary>
            private string compute_headerscript(IMarkDirty m)
            {
                if (driver == null) return "Return('Unbound Node')";
                var header = driver.Attribute("header");
                if (header == null || string.IsNullOrEmpty(header.Value) || header.Value.Trim().Length == 0) return "Return('Headerless Node')";
                string text = header.Value;
                if (!text.StartsWith("@")) return "<fixed>" + text + "</fixed>Return(fixed)";
                string script = LookupScript(header, header);
                if (script == null) return "<reference>" + text + "</reference>Return('Variable header reference unresolved: ' + reference)";
                return script;
            }

            /// <summary>
            /// Fixed text is used as is. Otherwise the header script runs in the node's context,
            /// showing "getting..." while the result is pending and explanatory text for a blank
            /// result or a missing context.
            /// </summary>
            private string compute_header(IMarkDirty m)
            {
                string text = pull_fixedheader.Get(m);
                if (!string.IsNullOrEmpty(text)) return text;
                text = pull_headerscript.Get(m);
                if (string.IsNullOrEmpty(text)) return "Variable header: script resolved to blank";
                var cx = pull_incontext.Get(m);
                if (cx == null) return "Variable header without data context";
                var h = MarkDirty.GetHandle(m);
                object result = cx.ExecuteScriptAsync("Inputpoints header", h, text, new object[0]);
                if (h.Indeterminate) return "getting...";
                if (result == null) return "Variable header computed to be blank";
                string shown = Convert.ToString(result);
                if (string.IsNullOrEmpty(shown) || shown.Trim().Length == 0) return "Variable header computed to be blank";
                return shown;
            }

            public string Header { get { return pull_header.Get(); } }

            private void CheckHeader() { _Raise("Header"); }

            private string FindHeaderScript(XObject refpoint, string h)
            {
                if (string.IsNullOrEmpty(h)) return "Return(|Header has no value|)";
                if (!h.StartsWith("@")) return "Return(|" + h + "|)";
                var defdoc = DefDoc(refpoint);
                if (defdoc == null) return "Return(|No document context for variable header|)";
                string hm = h.TrimStart('@');
                var script = defdoc.Root.Descendants(XName.Get("script", "http://schemas.jaldavel.com/2011/inputpoints")).Attributes("name").Where(a => a.Value == hm).Select(p => p.Parent).FirstOrDefault();
                if (script != null) return script.Value;
                return "Return(|Unresolved variable header reference: " + hm + "|)";
            }

            /// <summary>
            /// Resolves an attribute's script once and caches it as a string annotation on that
            /// attribute. Later changes to the attribute value are not picked up. A null attribute
            /// gives a script that reports no header.
            /// </summary>
            private string LookupScript(XObject refpoint, XAttribute refr)
            {
                if (refr == null) return "Return(|No header defined|)";
                string script = refr.Annotation<string>();
                if (script == null)
                {
                    script = FindHeaderScript(refpoint, refr.Value);
                    refr.AddAnnotation(script);
                }
                return script;
            }

            /// <summary>
            /// The listref's own filter attribute, with a blank value treated as absent. Other node
            /// kinds always get null.
            /// </summary>
            public string FilterOverride
            {
                get
                {
                    if (!IsListRef) return null;
                    string filter = driver.Attributes("filter").Select(s => s.Value).FirstOrDefault();
                    if (filter != null && filter.Trim().Length == 0) filter = null;
                    return filter;
                }
            }

            /// <summary>
            /// IDocSpot annotation on the driver's document, used for the "=" filter and passed
            /// into every TemplateCx.
            /// </summary>
            public IDocSpot CurrentDocSpot
            {
                get
                {
                    if (driver == null) return null;
                    var doc = driver.Document;
                    if (doc == null) return null;
                    return doc.Annotation<IDocSpot>();
                }
            }

            /// <summary>
            /// A listref uses its filter attribute, then its list definition's non-blank
            /// filteroptions. Every other node takes the value from its parent, so list items and
            /// their descendants use their listref's options.
            /// </summary>
            public string FilterOptions
            {
                get
                {
                    if (IsListRef)
                    {
                        string options = FilterOverride;
                        if (!string.IsNullOrEmpty(options)) return options;
                        var listdef = ListDef;
                        if (listdef == null) return null;
                        options = listdef.Attributes("filteroptions").Select(h => h.Value).FirstOrDefault();
                        if (options != null && options.Trim().Length != 0) return options;
                        return null;
                    }
                    var up = Parent;
                    if (up == null) return null;
                    return up.FilterOptions;
                }
            }

            /// <summary>
            /// Block name stored as its own annotation type, so Annotation&lt;BlockName&gt;() finds
            /// it without matching any string annotation on the same element.
            /// </summary>
            public class BlockName
            {
                public string s;

                public BlockName(string si)
                {
                    s = si;
                }

                public override string ToString()
                {
                    return s;
                }
            }

            /// <summary>
            /// One rule element plus the displacement, if any, at which to evaluate it.
            /// </summary>
            public class DisplacedClause
            {
                public XElement rule;
                public string displacement;

                /// <summary>
                /// Synthetic rule named ALWAYS whose script returns yes. An OrRule built from it
                /// always passes.
                /// </summary>
                public static DisplacedClause Tautology()
                {
                    var ret = new DisplacedClause();
                    ret.rule = new XElement(XName.Get("rule", "http://schemas.jaldavel.com/2011/inputpoints"), new XAttribute("name", "ALWAYS"), "Return(|yes|)");
                    return ret;
                }

                /// <summary>
                /// Shows the clause as "displacement/rule", for example "Sub/A", for
                /// ExplainRuledOut messages.
                /// </summary>
                public override string ToString()
                {
                    if (!string.IsNullOrEmpty(displacement)) return displacement + "/" + RuleName;
                    return RuleName;
                }

                private string RuleName
                {
                    get
                    {
                        if (rule == null) return "No Rule!";
                        return rule.Attributes("name").Select(n => n.Value).FirstOrDefault() ?? "Unamed Rule(" + rule.Value + ")";
                    }
                }
            }

            /// <summary>
            /// A conjunction of clauses. A list of OrRules is read as a disjunction: it passes when
            /// any one OrRule has every clause answer "yes".
            /// </summary>
            public class OrRule
            {
                public List<DisplacedClause> clause;

                public OrRule(List<DisplacedClause> cli)
                {
                    clause = cli;
                }

                /// <summary>
                /// With no arguments the OrRule holds just the always-true clause;
                /// GetOrRules(XAttribute) uses this for definitions with no rules.
                /// </summary>
                public OrRule()
                {
                    clause = new List<DisplacedClause>();
                    clause.Add(DisplacedClause.Tautology());
                }

                public override string ToString()
                {
                    return string.Join(" AND ", clause.Select(c => c.ToString()).ToArray());
                }

                /// <summary>
                /// A null list passes, while an empty list fails because no option is tried. A
                /// clause whose target or answer is still pending is skipped rather than failed.
                /// Example: options [A] and [B, Sub/C], with A answering "no" and both B and C at
                /// Sub answering "yes", return true.
                /// </summary>
                public static bool Evaluate(List<OrRule> ru, CTDataProviderBase oncx, IMarkDirty m)
                {
                    if (ru == null) return true;
                    foreach (var option in ru)
                    {
                        bool allyes = true;
                        foreach (var cl in option.clause)
                        {
                            var target = oncx;
                            if (!string.IsNullOrEmpty(cl.displacement))
                            {
                                var dh = MarkDirty.GetHandle(m);
                                var found = oncx.ConvertToList(oncx.GetValueOf(dh, cl.displacement));
                                // The pending check comes before the target is chosen, so a clause
                                // whose displacement is pending is never run.
                                if (dh != null && dh.Indeterminate) continue;
                                if (found == null || !found.Any()) target = null;
                                else target = found[0];
                                // A displacement that reaches no object runs the rule on NoData
                                // wrapping the original context, not on null.
                                if (target == null) target = new NoData(oncx);
                            }
                            var h = MarkDirty.GetHandle(m);
                            string answer = Cast.ToString(target.ExecuteScriptAsync("InputPoints rule", h, cl.rule.Value, new object[0]));
                            if (h != null && h.Indeterminate) continue;
                            // Only the exact string "yes" passes; any other answer, including
                            // null, fails the option.
                            if (answer != "yes") allyes = false;
                        }
                        if (allyes) return true;
                    }
                    return false;
                }
            }
        }
    }
}
