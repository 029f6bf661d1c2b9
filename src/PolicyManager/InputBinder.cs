/*
 * Runs a modal WPF dialog that edits one outline element against the input points held in the
 * policy dictionary. EditOutline builds an IPBindCx container holding a node made from the
 * element. It fills the container with master nodes, rules, scripts and anchor references from the
 * repository, makes it the dialog's data context, and returns whether the user saved. The handlers
 * below let the user copy master items to the outline clipboard and edit the first tree node as
 * raw XML. Those raw edits replace the element's children in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Xml.Linq;
using BriveRex;

namespace PolicyManager
{
    /// <summary>
    /// Interaction logic for InputBinder.xaml
    /// </summary>
    public partial class InputBinder : Window
    {

        public InputBinder()
        {
            InitializeComponent();
        }

        private void binderloaded(object sender, RoutedEventArgs e)
        {
        }

        private void savechanges(object sender, RoutedEventArgs e)
        {
            // The value set here and in cancelchanges is the dialog result that EditOutline
            // returns.
            DialogResult = true;
            Close();
        }

        private void cancelchanges(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        public static bool EditOutline(Window par, XElement x, BriveRex.CTDataProviderBase b)
        {
            // This is a static field, so the last call wins for every binder; it is set before any
            // Node is built below.
            FocusInputDesign.Node.bsample = b;
            InputBinder ib = new InputBinder();
            ib.Owner = par;
            IPBindCx ibcx = new IPBindCx();
            // A detached element has no document, so no NodeHolder annotation is attached.
            if (x.Document != null)
            {
                // Removing any old holder first leaves exactly one holder, pointing at this
                // dialog's container.
                x.Document.RemoveAnnotations<FocusInputDesign.NodeHolder>();
                x.Document.AddAnnotation(new FocusInputDesign.NodeHolder() { container = ibcx });
            }
            ibcx.nodes = new List<FocusInputDesign.Node>(new FocusInputDesign.Node[] { FocusInputDesign.Node.FromXElement(x, null) });

            var myapp = System.Windows.Application.Current;
            if (myapp != null)
            {
                // Master data is loaded only when an application is running and the repository has
                // this entry; otherwise the container's lists stay empty as initialized.
                var pd = CT.Repository.InProcess.Get<Policy.PolicyDict>("PolicyDictionary");
                if (pd != null)
                {
                    var ipb = pd.InputPoints;
                    if (ipb != null && ipb.TopNodeDriver != null)
                    {
                        ibcx.masternodes = new List<FocusInputDesign.Node>(new FocusInputDesign.Node[] { FocusInputDesign.Node.FromXElement(ipb.TopNodeDriver, null) });

                        ibcx.cleanrules = ipb.rules.Select(r => new KeyValueJoin(r)).OrderBy(kvj => kvj.Key).ToList<KeyValueJoin>();
                        // Scripts are wrapped as KeyValueJoinIndirect so they display with an "@"
                        // prefix, e.g. key "calc" shows as "@calc".
                        ibcx.cleanscripts = ipb.scripts.Select(s => new KeyValueJoinIndirect(s)).OrderBy(kvji => kvji.Key).ToList<KeyValueJoinIndirect>();
                        // Collects every "anchor" attribute in the master tree, including its
                        // root, sorted by the attribute's value.
                        ibcx.cleanrefs = ipb.TopNodeDriver.DescendantsAndSelf().Attributes("anchor").Select(atr => new XAtt(atr)).OrderBy(nattr => nattr.Key).ToList<XAtt>();
                    }
                }
            }
            ib.DataContext = ibcx;
            // A null dialog result becomes false, so only an explicit save returns true.
            return BriveRex.WindowExtender.SafeShowDialog(ib).GetValueOrDefault();
        }

        /// <summary>
        /// Wraps a string pair so bindings can read Key and Value; it displays as its key alone.
        /// </summary>
        public class KeyValueJoin
        {
            KeyValuePair<string, string> kv;

            public KeyValueJoin(KeyValuePair<string, string> kvi)
            {
                kv = kvi;
            }

            public string Key { get { return kv.Key; } }

            public string Value { get { return kv.Value; } }

            public override string ToString()
            {
                return kv.Key;
            }
        }

        public class KeyValueJoinIndirect : KeyValueJoin
        {
            public KeyValueJoinIndirect(KeyValuePair<string, string> kvi)
                : base(kvi)
            {
            }

            public override string ToString()
            {
                var baseresult = base.ToString();
                return "@" + baseresult;
            }
        }

        /// <summary>
        /// Serves as the dialog's data context: EditOutline fills the internal fields, and bindings
        /// read the public properties.
        /// </summary>
        public class IPBindCx : FocusInputDesign.IContainerWithCleanRefs
        {
            internal List<FocusInputDesign.Node> nodes = new List<FocusInputDesign.Node>();
            internal List<FocusInputDesign.Node> masternodes = new List<FocusInputDesign.Node>();
            internal List<KeyValueJoin> cleanrules = new List<KeyValueJoin>();
            internal List<XAtt> cleanrefs = new List<XAtt>();
            internal List<KeyValueJoinIndirect> cleanscripts = new List<KeyValueJoinIndirect>();

            public List<FocusInputDesign.Node> Nodes { get { return nodes; } }
            public List<FocusInputDesign.Node> MasterNodes { get { return masternodes; } }
            public List<KeyValueJoin> CleanRules { get { return cleanrules; } }
            /// <summary>
            /// Builds a new list on every read, so changes to the returned list do not reach
            /// cleanrefs.
            /// </summary>
            public List<FocusInputDesign.IKeyBindsTo> CleanRefs { get { return cleanrefs.Cast<FocusInputDesign.IKeyBindsTo>().ToList<FocusInputDesign.IKeyBindsTo>(); } }
            public List<KeyValueJoinIndirect> CleanScripts { get { return cleanscripts; } }

            /// <summary>
            /// Proxies the first edited node's localdisplacement; with no nodes it reads as null
            /// and ignores writes.
            /// </summary>
            public string Displacement
            {
                get
                {
                    if (!Nodes.Any())
                        return null;

                    return Nodes.First().localdisplacement;
                }

                set
                {
                    if (!Nodes.Any())
                        return;

                    Nodes.First().localdisplacement = value;
                }
            }
        }

        /// <summary>
        /// The key is the attribute's value, not its name; BindsTo gives the full XML of the
        /// element that owns the attribute.
        /// </summary>
        public class XAtt : FocusInputDesign.IKeyBindsTo
        {
            private XAttribute x;

            public XAtt(XAttribute xi)
            {
                x = xi;
            }

            public string Key { get { return x.Value; } }

            public string BindsTo { get { return x.Parent.ToString(); } }

            public override string ToString()
            {
                return Key;
            }
        }

        /// <summary>
        /// Holds the node opened by editxml, which endraw writes back to.
        /// </summary>
        FocusInputDesign.Node editing = null;

        private void GotoNode(FocusInputDesign.Node obj)
        {
            FocusInputDesign.FocusInputTree.GotoNodeInTree(mytree, obj);
        }

        private void copymaster(object sender, RoutedEventArgs e)
        {
            var cmi = sender as FrameworkElement;
            if (cmi == null)
                return;
            var n = cmi.DataContext as FocusInputDesign.Node;
            if (n == null || n.X == null)
                return;
            // Only item nodes can be copied.
            if (!n.IsItem)
                return;
            // The element is deep-copied, so adding hintpath leaves the master tree unchanged.
            var copyx = new XElement(n.X);
            copyx.SetAttributeValue("hintpath",n.HintPath);
            FocusInputDesign.Clipboard.Board.ClippedOutline = copyx;
        }

        private void doubledown(object sender, MouseButtonEventArgs e)
        {
            // Only a left-button double-click copies.
            if (e.ChangedButton != MouseButton.Left)
                return;

            if (e.ClickCount != 2)
                return;

            copymaster(sender, e);
        }

        private void editxml(object sender, RoutedEventArgs e)
        {
            rawxml.Visibility = Visibility.Visible;
            var itx = mytree.ItemsSource;
            rawxmlbox.Text = null;
            editing = null;
            if (itx == null)
                return;
            // Only the first node in the tree is opened for raw editing.
            editing = itx.OfType<FocusInputDesign.Node>().FirstOrDefault();
            if (editing != null)
                rawxmlbox.Text = editing.X.ToString();
        }

        private void endraw(object sender, RoutedEventArgs e)
        {
            rawxml.Visibility = Visibility.Collapsed;
            // Closing with unchanged text leaves the node untouched.
            if (editing == null ||
                string.Equals(editing.X.ToString(), rawxmlbox.Text))
                return;
            // The message starts as the parse error, so a parse exception reports it; once msg is
            // cleared, a later exception shows its own message instead.
            string msg = "Your changes are not valid XML.";
            try
            {
                var parsed = XElement.Parse(rawxmlbox.Text);
                if (parsed.Name != editing.X.Name)
                    msg = "The topmost element must not be changed.";
                else
                {
                    msg = null;
                    // Attributes are compared as sorted "name=value" strings, so order does not
                    // matter; any other difference is only reported, because just the child
                    // elements are copied back.
                    if (!parsed.Attributes().Select(a => a.Name.ToString() + "=" + a.Value).OrderBy(a => a)
                        .SequenceEqual(editing.X.Attributes().Select(a => a.Name.ToString() + "=" + a.Value).OrderBy(a => a)))
                        msg = "Changes to the attributes of the topmost element have been ignored";
                    // Only elements are taken, so text and comments typed directly under the top
                    // element are dropped; the top element keeps its own attributes.
                    editing.X.ReplaceNodes(parsed.Elements());
                    // Rebuilds the node's children from the replaced XML so the tree matches it.
                    editing.UpdateChildren();
                }
            }
            catch (Exception ex)
            {
                if (msg == null)
                    msg = ex.Message;
            }
            if (msg != null)
                Message.Show(msg);
        }
    }
}
