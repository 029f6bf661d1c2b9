using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows.Input;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using System.Windows.Data;
using System.Threading.Tasks;

using CT;
using CTData;
using CTDev;

namespace BriveRex
{
    /// <summary>
    /// Context-menu building, issue counting, bound-tree lookup and tab-order hand-off for IDocSpot
    /// controls. Most real behaviour comes from the static delegates below; until they are replaced
    /// they only show a message or return null/false.
    /// </summary>
    public static class IDocSpotExtender
    {
        /// <summary>
        /// Holds the spot so the menu can be built once the anchor's Loaded event fires.
        /// </summary>
        public class IDocSpotReact
        {
            public IDocSpot d;

            public void OnLoadAnchor(Object obj, RoutedEventArgs args)
            {
                FrameworkElement fe = obj as FrameworkElement;
                if (fe == null)
                    return;

                // Unhooks first, so a later reload of the anchor never adds a second set of menu
                // items.
                fe.Loaded -= OnLoadAnchor;
                FormulateMenu(d);
            }
        }

        /// <summary>
        /// Does nothing when there is no anchor. The menu is built at once if the anchor is loaded,
        /// otherwise on its first Loaded event.
        /// </summary>
        public static void PrepareMenu(this IDocSpot d)
        {
            // only works if control has an anchor
            FrameworkElement fe = d.ContextMenuAnchor;
            if (fe == null)
                return;
            
            // the menu is for the context, if the anchor isn't there yet
            // let's defer until it is and try again then
            if (fe.IsLoaded)
                FormulateMenu(d);
            else {
                IDocSpotReact react = new IDocSpotReact { d = d };
                fe.Loaded += react.OnLoadAnchor;
            }        
        }

        // used often, according to my memory, so let me have it at the ready
        public static TextBlock CountingHeader(String msg, String property, Object onobj)
        {
            // The binding is one-way on onobj, with msg as its format string; "getting" shows
            // until the property resolves.
            TextBlock tblock = new TextBlock();
            tblock.SetBinding(TextBlock.TextProperty, new Binding(property) { StringFormat = msg, Source = onobj, FallbackValue = "getting", Mode = BindingMode.OneWay });
            return tblock;
        }

        static void ShowDnaFor(IDocSpot d)
        {
            DnaInputFromDocSpot(d);
        }

        static void ShowDnaFor(IDocSpot d, Boolean all)
        {
            // Wraps the single spot in a list so it can use the list-based handler.
            List<IDocSpot> ds = new List<IDocSpot>(new IDocSpot[] { d });
            DnaInputFromDocSpots(ds, all);
        }

        /// <summary>
        /// When true, opening the context menu shows the property page in place of the menu.
        /// </summary>
        public static Boolean ShowPropertiesDirect = false;

        /// <summary>
        /// Placeholder handlers that only show a message until the host assigns real ones.
        /// </summary>
        public static Action<List<IDocSpot>, Boolean> DnaInputFromDocSpots = (str, all) => Message.Show("DnaInputFromDocSpots has not been implemented");

        public static Action<IDocSpot> DnaInputFromDocSpot = (str) => Message.Show("DnaInputFromDocSpot has not been implemented");
        /// <summary>
        /// Appends the issues item and two collapsed developer items to the anchor's existing menu,
        /// or to a new one. Calling this twice on the same spot appends them again.
        /// </summary>
        public static void FormulateMenu(IDocSpot d)
        {
            RoutedEventHandler issuenotify = (sender,e) => handle_menuitem(sender, d);
            RoutedEventHandler dpocb = (sender, e) => CTDev.CTDevSupport.ShowPropertyPage(d);
            RoutedEventHandler dnacb = (sender, e) => ShowDnaFor(d);

            TextBlock tblock = new TextBlock { DataContext = d };
            // The fallback label is used while TotalIssues cannot be read, so the item never shows
            // an empty header.
            tblock.SetBinding(TextBlock.TextProperty, new Binding("TotalIssues") { StringFormat = "Issues ({0})...", FallbackValue = "Issues..." });

            MenuItem mi = new MenuItem();
            mi.Header = tblock;
            mi.Click += issuenotify;
            d.IssueMenu = mi;

            // use standard menu and attach
            ContextMenu cm = d.ContextMenuAnchor.ContextMenu ?? new ContextMenu();
            // TextBox menus also get Select All and Copy, placed ahead of the issue item.
            if (d is TextBox)
            {
                cm.Items.Add(new MenuItem() { Header = "Select All", Command = ApplicationCommands.SelectAll, InputGestureText = "Ctrl A" });
                cm.Items.Add(new MenuItem() { Header = "Copy", Command = ApplicationCommands.Copy, InputGestureText = "Ctrl C" });
            }
            cm.Items.Add(d.IssueMenu);
            cm.Items.Add(MenuPrepExtension.Build(new MenuItem() { Visibility = Visibility.Collapsed }, "Properties...", dpocb));
            cm.Items.Add(MenuPrepExtension.Build(new MenuItem() { Visibility = Visibility.Collapsed }, "DNA Input Bindings...", dnacb));
            d.ContextMenuAnchor.ContextMenu = cm;

            // we'll make it visible only if we have some issues to show
            d.ContextMenuAnchor.ContextMenuOpening += (a, b) => prepare_menu(d, b);
        }

        /// <summary>
        /// Runs on every menu opening, so visibility always reflects the current issues and roles
        /// rather than those at build time.
        /// </summary>
        static void prepare_menu(IDocSpot d, ContextMenuEventArgs e)
        {
            if (ShowPropertiesDirect) {
                e.Handled = true;
                CTDev.CTDevSupport.ShowPropertyPage(d);
            }
            else {
                Visibility v = Visibility.Collapsed;

                CTDataProviderBase ctdp;
                FormPageOrd fpo;
                // Context and MainFPO are read inside MTWaits. Their values are used after the
                // block ends.
                using (new MTWaits())
                {
                    ctdp = d.Context;
                    fpo = d.MainFPO;
                }

                // The issues item is shown only for a non-empty page with a data context that
                // returns an issues element.
                if ((!fpo.Empty) && (ctdp != null))
                {
                    XElement bigissuetree = ctdp.GetValueOf("container:issues") as XElement;
                    if (bigissuetree != null)
                        v = Visibility.Visible;
                }

                d.IssueMenu.Visibility = v;

                // all remaining are limited to admin-level attendant roles ...
                v = Visibility.Collapsed;
                Boolean candevelop = false;
                // candevelop is set only when the user has a developer role. Admin alone does not
                // set it.
                if (CanAdmin(ref candevelop))
                    v = Visibility.Visible;

                // Only a checkable item follows the admin result. Properties and DNA items need
                // developer rights.
                MenuItem mi = d.ContextMenuAnchor.ContextMenu.Items.OfType<MenuItem>().FirstOrDefault(a => a.IsCheckable);
                if (mi != null) {
                    mi.Visibility = v;
                }

                // Items are found by their header text. Renaming "Properties..." or "DNA Input
                // Bindings..." without updating these strings leaves those items collapsed. An
                // item whose Header is null would throw here.
                mi = d.ContextMenuAnchor.ContextMenu.Items.OfType<MenuItem>().FirstOrDefault(a => a.Header.ToString().Contains("Properties"));
                if (mi != null) {
                    mi.Visibility = candevelop ? Visibility.Visible : Visibility.Collapsed;
                }

                mi = d.ContextMenuAnchor.ContextMenu.Items.OfType<MenuItem>().FirstOrDefault(a => a.Header.ToString().Contains("DNA"));
                if (mi != null) {
                    mi.Visibility = candevelop ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Returns true for a developer or current admin, and sets candevelop only for developers.
        /// Returns false when no role presentation is registered.
        /// </summary>
        public static Boolean CanAdmin(ref Boolean candevelop)
        {
            candevelop = false;
            RolesPresentation rpresent = Repository.InProcess.Get<RolesPresentation>("RoleCh");
            if (rpresent == null)
                return false;

            // ToList never returns null, so the null test below never fires. An empty list gives
            // false.
            List<RoleCh> pchosen = rpresent.GetChosen(ForceWait.Handle).ToList();
            if (pchosen == null)
                return false;

            if (pchosen.Any(a => a.IsDeveloper)) {
                candevelop = true;
                return true;
            }

            return pchosen.Any(a => a.IsCurrentAdmin);
        }

        static void handle_menuitem(Object sender, IDocSpot d)
        {
            MenuItem mi = sender as MenuItem;
            if (mi == null)
                return;

            AllIssuesForControl(d);
        }

        public static Action<IDocSpot> AllIssuesForControl = (ids) => Message.Show("No interface available to show issues for control");

        /// <summary>
        /// Returns the issue count as text, with "0" when there is no spot, context or issues
        /// manager. Group-definition issues are never counted. With a prefix, only issues whose
        /// About equals prefix followed by the page id are counted.
        /// </summary>
        public static String GetIssueCount(IMarkDirty m, String prefix, IDocSpot d)
        {
            if (d == null)
                return "0";
            
            CTDataProviderBase ts = d.Pull(m, "Context") as CTDataProviderBase;
            if (ts == null)
                return "0";

            // issues manager and fpo cannot ever change without context changing, so no need to watch them separately
            // but, will need to check AssociatesRep for correct value of IssuesManager linked for context ...
            Handle hm = MarkDirty.GetHandle(m);
            // The issues manager is looked up through the context's container, because the manager
            // is tied to that context.
            IssuesManager imanager = (ts.MyContainer?.GetAssoc(hm, "IssuesManager")) as IssuesManager;

            if (imanager == null)
                return "0";
            
            FormPageOrd fpo = d.Pull(m, "MainFPO") as FormPageOrd;

            List<Issue> issues = imanager.ComputeIssuesFor(m, ts, fpo);
            // Drops issues whose group-definition flag is set for this mark.
            issues.RemoveAll(iss => iss.pull_groupdef.Get(m));

            if (!issues.Any())
                return "0";

            if (String.IsNullOrEmpty(prefix))
                return issues.Count.ToString();
            
            // For example, prefix "p:" with a page text of "12" counts issues with About "p:12".
            String testabout = prefix + fpo;
            return issues.Count(l => l.About == testabout).ToString();
        }

        /// <summary>
        /// Flags are bit values and may be combined. LocationMask picks out the location bits:
        /// image, startup and folder summary.
        /// </summary>
        public enum ActivationFlags
        {
            None = 0,
            // keyboard tab pressed
            TabPressed = 1,
            // mouse tapped
            MousePressed = 2,
            // programmatic call (i.e. not due to user action directly)
            Programmatic = 4,

            InImage = 8,
            AllowDelay = 16,
            Shifted = 32,
            // enables control focussing next control
            Controlled = 64,
            // forces closing of any "leftover" mode (i.e. Edit box) of control when starting fresh again
            InStartup = 128,
            InFolderSummary = 256,
            LocationMask = InImage | InStartup | InFolderSummary,
            More = 512,
            IssuesOnly = 1024,
            // the host's (016 AgentView) own activation kinds
            TabFired = 2048,
            InactivePosition = 4096,
            PlainVisit = 8192,
            Jump = 16384,
            FromTearpaper = 32768,
            Forward = 65536,
            EmphasisGroup = 131072,
            EmphasisSingle = 262144,
            ClosedCircle = 524288,
            Wrapped = 1048576,
            UnModified = 2097152,
            Toggle = 4194304,
            ForceToggle = 8388608,
            Popup = 16777216,
            ClickPopup = 33554432,
            ImmediateTab = 67108864,
            Continued = 134217728
        }

        /// <summary>
        /// By default, activation refuses after a one-millisecond delay. The host replaces it with
        /// a real activator.
        /// </summary>
        public static Func<IDocSpot, ActivationFlags, Task<Boolean>> Activate = NoActivate;

        static async Task<Boolean> NoActivate(IDocSpot ign1, ActivationFlags ign2)
        {
            await Task.Delay(1);
            return false;
        }

        public static event Action<FormPageOrd, CTDataProviderBase> OnSpotCreated = null;

        // this is used in such a fashion that the IDocSpot sent here is not expected to support PullPropertySource
        // hence, that is why this is shipped here, rather than done internally
        public static void SignalCreated(this IDocSpot created)
        {
            // Raised only when there is a listener, a bound context and a non-empty page.
            if (OnSpotCreated == null)
                return;
            if (created == null)
                return;
            CTDataProviderBase ctbound = created.Context;
            if (ctbound == null)
                return;
            // The cast assumes the spot also implements IPullPropertySource. If it does not, this
            // throws.
            FormPageOrd myfpo = (created as IPullPropertySource).Pull(ForceWait.Handle, "MainFPO") as FormPageOrd;
            if ((myfpo == null) || myfpo.Empty)
                return;
            OnSpotCreated(myfpo, ctbound);
        }

        /// <summary>
        /// A per-page "opin" DNA stored in the context is used first when a deserializer exists.
        /// The global DNABoundTo lookup comes next. Null means use the default binding.
        /// </summary>
        public static XElement _GetBoundDNA(this IDocSpot ids, IMarkDirty m, FormPageOrd p)
        {
            // note: throw exceptions if filled in incorrectly, willing to catch during deserialization of tree (i.e. catch on init, not continuously)
            if (ids == null)
                return null;

            Boolean ispage = (p != null) && !p.Empty;

            if (!ispage)
                return null;

            CTDataProviderBase ts = ids.Pull(m, "Context") as CTDataProviderBase;
            if (ts == null)
                return null;

            String bound = ts.Target;
            if (String.IsNullOrEmpty(bound))
                return null;
            
            if (DeserializeDNA != null)
            {
                XElement opin = ts.GetValueOf(MarkDirty.GetHandle(m), "opin:" + p) as XElement;
                if (opin != null) {
                    XElement vdna = opin.Element("dna");
                    // An existing but childless dna element is ignored, so the global lookup runs
                    // instead.
                    if ((vdna != null) && vdna.HasElements) {
                        return DeserializeDNA(vdna);
                    }
                }
            }
            
            if (DNABoundTo == null)
                return null;
            
            XElement dvalue = DNABoundTo(m, bound, p);
            if ((dvalue != null) && dvalue.HasElements)
                return dvalue;

            return null;   // but, binding will be to default AboutCollection
        }

        public static Func<IMarkDirty, object, XElement> GlobalBoundTo = null;
        public static Func<IMarkDirty, string, FormPageOrd, XElement> DNABoundTo = null;

        public static Func<XElement, XElement> DeserializeDNA = null;

        /// <summary>
        /// Only positive Int32 keys and non-empty pages resolve. Any other key gives null, which
        /// means the default binding.
        /// </summary>
        public static XElement _GetBoundTree(this IDocSpot ignored, IMarkDirty m, object obj)
        {
            if (obj == null)
                return null;
            if (GlobalBoundTo == null)
                return null;
            if (obj is Int32)
            {
                Int32 binder = (Int32)obj;
                if (binder > 0)
                    return GlobalBoundTo(m, binder);
                // otherwise, binding will be to default AboutCollection
                return null;
            }

            if (obj is FormPageOrd)
            {
                FormPageOrd binder = obj as FormPageOrd;
                if (binder.Empty)
                    return null;
                // again, if it is empty, then return null, and binding will be to default AboutCollection
                
                XElement value = GlobalBoundTo(m, binder);
                // not returning non existent element means defaulting (this is same as a recreation of issues from scratch, which makes no sense for Details)
                if ((value != null) && !value.HasElements)
                    return null;

                return value;
            }

            return null;
        }

        public static Action<Object,XElement> SetGlobalBinding = null;
        
        /// <summary>
        /// Writes only when the value differs from the current tree, so stored issues are not
        /// rebuilt needlessly. Invalid keys are dropped before the write.
        /// </summary>
        public static void _SetBoundTree(this IDocSpot spot, System.Object onkey, XElement value)
        {
            XElement prior = _GetBoundTree(spot, ForceWait.Handle, onkey);
            // don't recreate issues if it is same as last ...
            if (XElement.DeepEquals(value, prior))
                return;

            if (SetGlobalBinding != null)
            {
                if (onkey != null)
                {
                    if (onkey is Int32)
                    {
                        // Zero and negative ids mean the default binding, so nothing is stored for
                        // them.
                        if ((Int32)onkey <= 0)
                            onkey = null;
                    }
                    else if (onkey is FormPageOrd)
                    {
                        FormPageOrd binder = onkey as FormPageOrd;
                        if (binder.Empty)
                            onkey = null;
                    }
                    else
                        onkey = null;
                }

                if (onkey != null)
                    SetGlobalBinding(onkey, value);
            }
        }

        public static Action DoneTabIndex = () => { };

        // if fpos has just 1 element, goto it has highest priority, otherwise in precedence order: menu, image, pd flatray, summary, first element
        // similarly, goto fldr, if that is there, unless FPO==1
        public static Action<List<IDocSpot>, ActivationFlags> GotoBestFPO = (fpos, ismimage) => Message.Show("The handler for activating the best control from a group has not been defined");

        /// <summary>
        /// Clears Affected first. For "TabClosed" or "TabBack", it moves to the next or previous
        /// visible, bound control on the same page by TIndex.
        /// </summary>
        public static void _EndAffected(this IDocSpot spot, Object ign)
        {
            spot.Affected = false;

            if (ign == null)
                return;

            // wpf data validation issue, will "end up" on the destination that is about to take the tab, so, causing a second run of this, in an effort
            // to get that one in error also to show
            String snd = ign.ToString();
            if ((snd != "TabClosed") && (snd != "TabBack"))
                return;

            Boolean theyback = snd == "TabBack";

            ActivationFlags flag = ActivationFlags.None;
            List<IDocSpot> matches = null;
            using (new MTWaits())
            {
                // TIndex 0 means the spot is not in the tab order. Every early exit calls
                // DoneTabIndex.
                if (spot.TIndex == 0)
                { 
                    DoneTabIndex();
                    return;
                }

                DependencyObject spotd = spot as DependencyObject;
                if (spotd == null)
                {
                    DoneTabIndex();
                    return;
                }

                IDocPage page = spotd.Ancestors().OfType<IDocPage>().FirstOrDefault();
                DependencyObject pager = page as DependencyObject;
                if (pager == null)
                {
                    DoneTabIndex();
                    return;
                }

                Int32 mytindex = spot.TIndex;
                // Forward tabbing keeps higher indexes and backward keeps lower ones, so the
                // nearest candidate sorts first.
                Predicate<Int32> filt = dex => dex > mytindex;
                if (theyback)
                    filt = dex => dex < mytindex;

                matches = pager.Descendants().OfType<IDocSpot>().Where(op => (op.TIndex != 0) && filt(op.TIndex) && (!op.BindingSkipped()) && op.IsVisible).Distinct().ToList();

                if (!matches.Any())
                {
                    DoneTabIndex();
                    return;
                }

                if (matches.Count > 1)
                {
                    if (theyback)
                        matches.Sort((o2, o1) => o1.TIndex - o2.TIndex);
                    else
                        matches.Sort((o1, o2) => o1.TIndex - o2.TIndex);

                    var dup = matches.GroupBy(ids => ids.TIndex).FirstOrDefault(gx => gx.Count() > 1);

                    // Two candidates with the same index would make the order unclear, so
                    // activation stops after the warning. DoneTabIndex is not called on this path.
                    if (dup != null)
                    {
                        Message.Show("More than one control has the Tab Index value of " + dup.Key);
                        return;
                    }
                }

                // we prioritized ones in image, in earlier swoops
                flag = ActivationFlags.InImage;
                // handled as all or nothing, takes precedence over image bound controls on the page
                if (page is FormPage)
                {
                    flag = ActivationFlags.None;
                    FormPage fp = page as FormPage;
                    // Form number 8 is treated as the folder summary. Other FormPages get no
                    // location flag.
                    if (fp.FormNumber == 8)
                        flag = ActivationFlags.InFolderSummary;
                }
            }

            GotoBestFPO(matches, flag);
        }

        public static Func<IMarkDirty, FormPageOrd, Int32?> ExternalTIndex = (IMarkDirty ign, FormPageOrd fpo) => default(Int32?);

        // priority: proposed, page externalized, typical, summary, [0]
        public static Int32 EffectiveTIndex(IMarkDirty m, IDocSpot d)
        {
            if (d == null)
                return 0;

            IDependencyShadow ds = d as IDependencyShadow;
            DependencyObject dop = d as DependencyObject;

            Int32 pretio = -1;
            // basically, Binding TabIndex=ProposedX first will take priority over the control being avail for tab, and thereby causing lockouts (lack of active element)
            if (ds != null)
            {
                pretio = ds.general_dependencies.GetValue<Int32>(m, Output.ProposedTIndexProperty);
            }
            else if (dop != null)
            {
                // Dependency properties are read on the UI thread, because the caller may be on a
                // worker thread.
                pretio = TrackedJob.GetInMainThread<Int32>(() => (Int32)dop.GetValue(Output.ProposedTIndexProperty));
            }

            // deliberately not Int32? since the bind magic (if any) is automagically done when we grab DependenyProperty, not usable from shadow
            if (pretio > -1)
                return pretio;

            Int32? tio = null;
            FormPageOrd fpo = d.Pull(m, "MainFPO") as FormPageOrd;
            if ((fpo != null) && (!fpo.Empty))
            {
                // try the easy way to get this, if possible
                tio = ExternalTIndex(m, fpo);
            }

            if (tio.HasValue)
                return tio.Value;

            Int32 answer = 0;

            // just a little more robust, handles any odd ball old-school Control (not even sure there are any)
            if ((ds != null) || (dop != null))
            {
                if (ds != null)
                    answer = ds.general_dependencies.GetValue<Int32>(m, Control.TabIndexProperty);
                else
                    answer = TrackedJob.GetInMainThread<Int32>(() => (Int32)dop.GetValue(Control.TabIndexProperty));

                // Int32.MaxValue is WPF's default TabIndex, so it is treated as "no index".
                if (answer == Int32.MaxValue)
                    answer = 0;
            }

            return answer;
        }
    }
}
