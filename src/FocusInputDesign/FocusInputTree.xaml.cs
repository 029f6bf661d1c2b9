/*
 * Backs a tree view of Node items: it selects a node by expanding its ancestors, passes the detail
 * pane's GotoRule and GotoScript events through, and lets the first root's X be edited as raw XML
 * and written back. Beside it sit a shared holder for clipped XML, a whitespace test, and a
 * wrapper over one named attribute whose "@" values are resolved as script links.
 */
using CT;
using BriveRex;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Linq;

namespace FocusInputDesign
{
    public partial class FocusInputTree
    {
        public FocusInputTree()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Root node captured when the raw XML view opens; endviewxml compares the edited text with
        /// its X, and null there means there is nothing to save.
        /// </summary>
        Node startedrawview = null;

        private void GotoNode(Node node)
        {
            GotoNodeInTree(mytree, node);
        }

        /// <summary>
        /// No event storage here: add and remove go straight to mytreedetail, so handlers end up on
        /// the detail control.
        /// </summary>
        public event Action<string> GotoRule { add { mytreedetail.GotoRule += value; } remove { mytreedetail.GotoRule -= value; } }

        public event Action<string> GotoScript { add { mytreedetail.GotoScript += value; } remove { mytreedetail.GotoScript -= value; } }

        /// <summary>
        /// Static function to expand the tree down to the node and select it
        /// </summary>
        public static void GotoNodeInTree(System.Windows.Controls.TreeView mytree, Node node)
        {
            if (node == null || mytree == null) return;
            // The Parent chain is walked upward and each node inserted at the front, giving a
            // root-first path; for C under B under A the list is [A, B, C].
            List<Node> branch = new List<Node>();
            for (; node != null; node = node.Parent)
            {
                branch.Insert(0, node);
            }
            // The top level comes from the tree's own generator; each deeper level comes from the
            // generator of the item just expanded.
            System.Windows.Controls.ItemContainerGenerator scope = mytree.ItemContainerGenerator;
            foreach (Node nn in branch)
            {
                System.Windows.Controls.TreeViewItem tvi = scope.ContainerFromItem(nn) as System.Windows.Controls.TreeViewItem;
                // Containers exist only for realized items; if one is still not realized, for example
                // virtualized, the walk stops without selecting anything.
                if (tvi == null) return;
                if (nn == branch.Last())
                {
                    tvi.IsSelected = true;
                    return;
                }
                tvi.IsExpanded = true;
                // Forcing layout after expanding creates the child containers, which the next
                // ContainerFromItem call needs to find.
                tvi.UpdateLayout();
                scope = tvi.ItemContainerGenerator;
            }
        }

        private void viewxml(object sender, RoutedEventArgs e)
        {
            rawxml.Visibility = Visibility.Visible;
            startedrawview = null;
            System.Collections.IEnumerable src = mytree.ItemsSource;
            // Only the first Node in ItemsSource is shown; with none, the box is cleared and
            // nothing can be saved.
            if (src != null && src.OfType<Node>().Any()) startedrawview = src.OfType<Node>().First();
            rawxmlbox.Text = (startedrawview == null) ? null : (startedrawview.X.ToString());
        }

        private void endviewxml(object sender, RoutedEventArgs e)
        {
            if (startedrawview == null)
            {
                rawxml.Visibility = Visibility.Hidden;
                return;
            }
            string xml = rawxmlbox.Text;
            // Unchanged text closes the view without asking.
            if (string.Equals(xml, startedrawview.X.ToString()))
            {
                rawxml.Visibility = Visibility.Hidden;
                return;
            }
            if (Message.Show("Save Changes to XML?", "CONFIRM", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                rawxml.Visibility = Visibility.Hidden;
                return;
            }
            XElement x = null;
            try
            {
                x = XElement.Parse(xml);
            }
            catch
            {
                // On a parse failure, and on the name check below, the view stays open so the edit
                // can be corrected.
                Message.Show("The changes resulted in invalid xml. They will not be saved.");
                return;
            }
            if (startedrawview.X.Name != x.Name)
            {
                Message.Show("You've changed the name or namespace of the top element of the tree. These changes cannot be saved");
                return;
            }
            // The existing element is kept and only its attributes and child elements are swapped,
            // so anything holding that element sees the new content; UpdateChildren runs after the
            // replacement.
            startedrawview.X.ReplaceAll(x.Attributes(), x.Elements());
            startedrawview.UpdateChildren();
            rawxml.Visibility = Visibility.Hidden;
        }
    }

    public class Clipboard : PropertyNotifier
    {
        public XElement ClippedOutline
        {
            get { return clippy; }
            set
            {
                // Notification fires only when null-ness changes: null to an element raises, but
                // replacing one element with another does not.
                bool raise = clippy == null ^ value == null;
                clippy = value;
                if (raise) _Raise(null);
            }
        }
        XElement clippy = null;

        public Clipboard() { }

        public static Clipboard Board = new Clipboard();

    }

    public class StringTest
    {
        /// <summary>
        /// Null, empty, or only characters that Trim removes all count as blank.
        /// </summary>
        public static bool IsNullOrWhiteSpace(string s)
        {
            if (s == null) return true;
            if (s.Length == 0) return true;
            return s.Trim().Length == 0;
        }
    }

    public class MayBeScriptRef : PropertyNotifier
    {
        /// <summary>
        /// Property is just an enchanced attribute
        /// </summary>
        public MayBeScriptRef(string property, Func<XElement> getx)
        {
            prop = property;
            // The delegate is called on every xprop read, so the element is looked up afresh each
            // time rather than cached.
            _xprop = getx;
        }
        internal XElement xprop { get { return _xprop(); } }
        internal string prop = null;
        internal Func<XElement> _xprop = () => null;
        public string Value
        {
            get
            {
                // Attribute names are unique per element, so this yields the single matching value
                // or null.
                if (xprop == null || String.IsNullOrEmpty(prop)) return null;
                return xprop.Attributes(prop).Select(c => c.Value).FirstOrDefault();
            }
            set
            {
                SetValue(value);
            }
        }
        internal bool SetValue(string value)
        {
            value = Node.NullCheck(value);
            // An equal value writes nothing and reports false.
            if (Value == value) return false;
            if (String.IsNullOrEmpty(prop) || xprop == null)
            {
                TrackedJob.SchedBackground(() => _Raise("Value"));
                return false;
            }
            // A null value here removes the attribute rather than storing an empty one.
            xprop.SetAttributeValue(prop, value);
            _Raise(null);
            return true;
        }

        public object ScriptLinkedTo
        {
            get
            {
                // Null means no link at all; a value such as "@foo" passes "foo" to TestScriptOut,
                // and an unresolved name returns the shared CanCreate marker instead of null.
                if (String.IsNullOrEmpty(Value)) return null;
                if (!Value.StartsWith("@")) return null;
                object o = Node.TestScriptOut(Value.Substring(1));
                if (o != null) return o;
                return BadScriptLink.CanCreate;
            }
        }

        public bool ScriptLinkBroken
        {
            get
            {

                if (String.IsNullOrEmpty(Value) || !Value.StartsWith("@")) return false;
                // Same test as ScriptLinkedTo, reduced to true only for an "@" value that does not
                // resolve.
                return Node.TestScriptOut(Value.Substring(1)) == null;
            }
        }

        public object Container
        {
            get
            {
                return Node.ContainerFromX(xprop);
            }
        }
    }

    public class BadScriptLink
    {
        public string val;
        public BadScriptLink(string v) { val = v; }
        public string Value { get { return val; } }
        public static BadScriptLink CanCreate = new BadScriptLink("Referenced script not found. Press Ctrl-G or Ctrl+MouseDown to create new entry.");
    }

}
