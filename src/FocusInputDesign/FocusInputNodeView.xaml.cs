/*
 * Code-behind for a WPF control that edits the Node set as its DataContext. Ctrl+G or
 * Ctrl+left-click on its combo and text boxes raise the GotoRule, GotoScript or GotoNodeInTree
 * events, chosen by the box type and the ComboBox Tag. Menu handlers move, remove, copy and clear
 * nodes, and two paste handlers read Clipboard.Board.ClippedOutline. Pasting into a new node
 * either converts that node or appends an outline's children to its parent. AdjustPath then
 * rewrites each pasted node's binding path from the cached input points, and asks the user through
 * the nested Disambiguator dialog when several paths fit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Xml.Linq;
using CT;
using CTData;
using BriveRex;

namespace FocusInputDesign
{
    /// <summary>
    /// Interaction logic for FocusInputNodeView.xaml
    /// </summary>
    public partial class FocusInputNodeView : UserControl
    {
        /// <summary>
        /// Handle GotoRule commands that arise on this view (as a member UserControl of the FocusInputModule)
        /// </summary>
        public event Action<string> GotoRule;
        /// <summary>
        /// Raised with a script name whose leading "@" has been stripped.
        /// </summary>
        public event Action<string> GotoScript;
        /// <summary>
        /// Raised with the Node annotation found on the target XElement.
        /// </summary>
        public event Action<Node> GotoNodeInTree;

        public FocusInputNodeView()
        {
            InitializeComponent();
        }

        private bool inCtrl()
        {
            // The two Ctrl states are ORed and masked with Down, so holding either Ctrl key is
            // enough.
            return ((Keyboard.GetKeyStates(Key.LeftCtrl) | Keyboard.GetKeyStates(Key.RightCtrl)) & KeyStates.Down) == KeyStates.Down;
        }

        /// <summary>
        /// Ctrl+G dispatch: a TextBox seeks a duplicate anchor, and a ComboBox acts by its Tag: "L"
        /// follows a link, "R" goes to a rule, any other Tag is treated as a script. The key is
        /// marked handled before dispatch, so it is swallowed even when no target is found.
        /// </summary>
        private void ctrlghandler(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.G && inCtrl())
            {
                e.Handled = true;
                var cb = sender as ComboBox;
                if (cb == null)
                {
                    var tb = sender as TextBox;
                    if (tb != null)
                        GoDupAnchor(tb);
                }
                else
                {
                    string s = cb.Text;
                    if (string.IsNullOrEmpty(s)) return;
                    string tag = cb.Tag as string;
                    // A missing or non-string Tag is null here and falls through to the script
                    // branch.
                    if (tag == "L")
                    {
                        GoAnchor(cb);
                        return;
                    }
                    if (tag == "R")
                    {
                        if (GotoRule == null) return;
                        GotoRule(s);
                    }
                    else // tag == "S" (Script)
                    {
                        if (!s.StartsWith("@")) return; // onlyscripts start with @
                        if (GotoScript == null) return;
                        // For example "@init" is raised as "init".
                        GotoScript(s.Substring(1));
                    }
                }
            }
        }

        /// <summary>
        /// Same dispatch as ctrlghandler, triggered by a Ctrl+left-button press instead of Ctrl+G.
        /// </summary>
        private void ctrlmousehandler(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && inCtrl())
            {
                e.Handled = true;
                var cb = sender as ComboBox;
                if (cb == null)
                {
                    var tb = sender as TextBox;
                    if (tb != null)
                        GoDupAnchor(tb);
                }
                else
                {
                    string s = cb.Text;
                    if (string.IsNullOrEmpty(s)) return;
                    string tag = cb.Tag as string;
                    if (tag == "L")
                    {
                        GoAnchor(cb);
                        return;
                    }
                    if (tag == "R")
                    {
                        if (GotoRule == null) return;
                        GotoRule(s);
                    }
                    else // tag == "S" (Script)
                    {
                        if (!s.StartsWith("@")) return; // onlyscripts start with @
                        if (GotoScript == null) return;
                        GotoScript(s.Substring(1));
                    }
                }
            }
        }

        /// <summary>
        /// Follows the node's LinkTo through AnchorXml rather than the displayed tree, and raises
        /// GotoNodeInTree with the Node annotation attached to that element.
        /// </summary>
        private void GoAnchor(ComboBox start)
        {
            if (start == null || GotoNodeInTree == null) return;
            var n = start.DataContext as Node;
            if (n == null) return;
            if (string.IsNullOrEmpty(n.LinkTo)) return;
            var x = n.AnchorXml;  // the anchor may be far away, out of display range -- thus we use this method
            if (x == null) return;
            var gotoNode = x.Annotation<Node>();
            GotoNodeInTree(gotoNode);
        }

        /// <summary>
        /// For a node that has an Anchor, jumps to NearestDup; when there is none, the user is told
        /// the anchor is unique.
        /// </summary>
        private void GoDupAnchor(TextBox start)
        {
            if (start == null || GotoNodeInTree == null) return;
            var n = start.DataContext as Node;
            if (n == null) return;
            if (string.IsNullOrEmpty(n.Anchor)) return;
            var nearest = n.NearestDup;
            if (nearest == null)
                Message.Show("This anchor is unique.");
            else
            {
                var gotoNode = nearest.Annotation<Node>();
                GotoNodeInTree(gotoNode);
            }
        }

        /// <summary>
        /// Non-consuming paste: only a node with IsNew set accepts it, and a copy of the clipped
        /// element is pasted, so the clipboard can be pasted again.
        /// </summary>
        private void dopastecopy(object sender, RoutedEventArgs e)
        {
            var n = this.DataContext as Node;
            if (n == null) return;
            if (!n.IsNew) return;
            var clone = Clipboard.Board.ClippedOutline;
            if (clone == null) return;
            FinishPaste(n, new XElement(clone));
        }

        private void dopaste(object sender, RoutedEventArgs e)
        {
            var n = this.DataContext as Node;
            if (n == null) return;
            if (!n.IsNew) return;
            var clone = Clipboard.Board.ClippedOutline;
            if (clone == null) return;
            // Unlike dopastecopy, the clipped element itself is handed on and the slot is emptied,
            // so it pastes only once.
            Clipboard.Board.ClippedOutline = null;
            FinishPaste(n, clone);
        }

        /// <summary>
        /// The hintpath attribute is read and then stripped before the element enters the tree. It
        /// reaches AdjustPath with the StartType of the target, which is read before the paste
        /// changes anything.
        /// </summary>
        private void FinishPaste(Node n, XElement c)
        {
            var hintpath = c.Attributes("hintpath").Select(h => h.Value).FirstOrDefault();  // may be null
            c.SetAttributeValue("hintpath", null);
            string sk = n.StartType;
            // An outline or treemap is a container: its children are appended to the target's
            // parent, and the target itself is not converted. An empty container does nothing.
            if (c.Name.LocalName == "outline" || c.Name.LocalName == "treemap")
            {
                if (!c.HasElements) return;  // disregard otherwise
                var nn = n.Parent;
                var newx = nn.X;
                foreach (var d in c.Elements())
                {
                    var dd = new XElement(d);
                    // The temporary "added" marker lets the new children be found among Subs after
                    // the rebuild and then be removed.
                    dd.SetAttributeValue("added", "True");
                    newx.Add(dd);
                }
                // Subs must be rebuilt before the loop below, or the new children would not be
                // found.
                nn.UpdateChildren();
                foreach (var ch in nn.Subs)
                {
                    var x = ch.X;
                    if (x.Attribute("added") == null) continue;
                    x.SetAttributeValue("added", null);
                    AdjustPath(ch, sk, hintpath);
                }
            }
            else
            {
                // Any other element replaces the target node's content, and only that node's path
                // is adjusted.
                n.ConvertTo(c);
                AdjustPath(n, sk, hintpath);
            }
        }

        /// <summary>
        /// Fit the binding path of a pasted node to its new location
        /// </summary>
        private void AdjustPath(Node n, string sk, string hintpath)
        {
            // Joins hintpath and Path into steps split on backslashes. The last step's type comes
            // from inputPoints.blocks, and each earlier step's "start" type from paths or lists,
            // inserted at the front so baseTypes[i] belongs to pathsteps[i]. Nothing changes for
            // list nodes, nodes without a path, an empty StartType, no cache, or any unknown step.
            if (!n.HasPath || string.IsNullOrEmpty(sk)) return;
            string orig = n.Path;
            var cont = n.B.MyContainer;
            string contType = cont.MainFolder.MyType.ToString();
            var pathsteps = new List<string>();
            if (!string.IsNullOrEmpty(hintpath))
                pathsteps.AddRange(hintpath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries));  // might be more than one
            // No empty entries are removed here, so a Path ending in a backslash leaves an empty
            // final step, which the next check rejects.
            pathsteps.AddRange(n.Path.Split(new char[] { '\\' }));
            var baseTypes = new List<string>();
            string finalStep = pathsteps.Last();
            if (string.IsNullOrEmpty(finalStep)) return;
            if (n.IsList) return;
            var inputPoints = Policy.InputPoints.LastInputPoints;  // recent cache, if any
            if (inputPoints == null) return;
            XElement bl;
            if (!inputPoints.blocks.TryGetValue(finalStep, out bl) || bl == null || bl.Attribute("type") == null)
                return; // ill formed path step
            baseTypes.Add(bl.Attribute("type").Value);
            foreach (var parstep in pathsteps.AsEnumerable().Reverse().Skip(1))  // omit that final leaf, take the rest in reverse
            {
                XElement p;
                if (!inputPoints.paths.TryGetValue(parstep, out p) || p == null)
                {
                    // An indexed step such as "Items[position()='2']" is looked up by its leader
                    // "Items" in the lists table.
                    if (!parstep.EndsWith("']")) return; // ill formed path step
                    int lb = parstep.LastIndexOf('[');
                    if (lb < 0) return; // ill formed path step
                    if (!parstep.Substring(lb + 1).StartsWith("position()='")) return; // unfamiliar list index step
                    var leader = parstep.Substring(0, lb);
                    if (!inputPoints.lists.TryGetValue(leader, out p) || p == null) return; // ill formed path step
                    // lists can't have upstream
                }
                if (p.Attribute("start") == null) return; // ill formed path step
                baseTypes.Insert(0, p.Attribute("start").Value);
            }
            // Returns true when t1 derives from t2, null when only t2 derives from t1, and false
            // when they are unrelated or either type has no tran.
            Func<string, string, bool?> qcompat = delegate(string t1, string t2)
            {
                if (t1 == null || t2 == null) return false;
                ITran tran1 = n.B.LookupTran(t1);
                if (tran1 == null) return false;
                ITran tran2 = n.B.LookupTran(t2);
                if (tran2 == null) return false;
                if (tran1.DerivedFrom(tran2)) return true;
                if (tran2.DerivedFrom(tran1)) return null;
                return false;
            };

            // a Field paste to anywhere suceeds if there is the same tran found or in hierarchy anywhere
            // a Field path to an Outline or MetaFields considers the root MetaFields

            bool rootchange = false;
            // If the container's type is related to the first step's type either way, the path is
            // rooted at "MF1" with type "1.$$". Both lists grow together, so the alignment by
            // index holds.
            if (qcompat(contType, baseTypes.FirstOrDefault()).GetValueOrDefault(true))
            {
                if (pathsteps.FirstOrDefault() != "MF1")
                {
                    pathsteps.Insert(0, "MF1");
                    baseTypes.Insert(0, "1.$$");
                    rootchange = true;
                }
            }
            // Each suffix of the steps, from the leaf alone up to the full path, is a candidate
            // when its first type is related to the StartType. For example, steps A, B, C with
            // only B's type related give "B\C".
            var paths = new List<string>();
            int last = baseTypes.Count - 1;
            for (int i = last; i >= 0; i--)
            {
                var qk = qcompat(baseTypes[i], sk);
                if (qk.HasValue && !qk.Value) continue;
                {
                    string path = string.Join("\\", pathsteps.Skip(i).ToArray());
                    paths.Add(path);
                }
            }
            if (paths.Any())
            {
                // If the added root produced one of several candidates, the "MF1" ones are dropped
                // in favour of the others.
                if (paths.Count > 1 & rootchange)
                {
                    //if more than one path and we've added MF on to the front-- remove that option
                    paths.RemoveAll(j => j.StartsWith("MF1"));  // these are at the beginning
                }
                if (paths.Count() > 1)
                {
                    // On OK the list holds only the choice. On cancel or an empty choice the path
                    // stays unchanged.
                    if (Disambiguator.Disambiguate(paths))
                       n.Path = paths.First();
                }
                else n.Path = paths.FirstOrDefault();  // the only remaining plausible path
            }
            // A changed path clears Rule, since the old rule was tied to the old path.
            if (!string.IsNullOrEmpty(n.Rule))
            {
                if (n.Path != orig)
                    n.Rule = null;  // if we've changed the path, that no longer refers to the current rule
            }
        }

        /// <summary>
        /// Editing commands within this view
        /// </summary>
        private void moveup(object sender, RoutedEventArgs e)
        {
            var n = this.DataContext as Node;
            if (n == null) return;
            // Reordering is left to the Node, and nothing happens when the DataContext is not a
            // Node.
            n.SwapPreceding();
        }

        private void movedown(object sender, RoutedEventArgs e)
        {
            var n = this.DataContext as Node;
            if (n == null) return;
            n.SwapNext();
        }

        /// <summary>
        /// Remove this node
        /// </summary>
        private void removeme(object sender, RoutedEventArgs e)
        {
            var n = this.DataContext as Node;
            if (n == null) return;
            // What Kill returns, when not null, replaces the clipboard contents, so removal works
            // like a cut that a later paste can reinsert.
            var newDeal = n.Kill();
            if (newDeal != null)
            {
                Clipboard.Board.ClippedOutline = newDeal;
            }
        }

        /// <summary>
        /// Copy this node to the clipboard
        /// </summary>
        private void copyme(object sender, RoutedEventArgs e)
        {
            var n = this.DataContext as Node;
            if (n == null) return;
            var x = n.X;
            if (x == null) return;
            // A copy is stored, so later edits to the node don't change what gets pasted.
            Clipboard.Board.ClippedOutline = new XElement(x);
        }

        private void debugme(object sender, RoutedEventArgs e)
        {
            var m = sender as FrameworkElement;
            if (m == null) return;
            // Takes the node from the sender's DataContext rather than this view's.
            var n = m.DataContext as Node;
            if (n == null) return;
            var s = n.EndContextType;
        }

        private void clearme(object sender, RoutedEventArgs e)
        {
            var n = this.DataContext as Node;
            if (n == null) return;
            // Removes the node's children through the Node itself.
            n.ClearChildren();
        }

        /// <summary>
        /// Small tool window listing candidate binding paths in a combo box with an OK button.
        /// </summary>
        public class Disambiguator : Window
        {
            private ComboBox cb;
            private StackPanel stk;
            public Disambiguator(List<string> s)
            {
                Title = "Choose...";
                ShowInTaskbar = false;
                WindowStyle = WindowStyle.ToolWindow;
                this.Width = 240;
                this.Height = 250;
                cb = new ComboBox() { ItemsSource = s, Width = 200, Margin = new Thickness(10) };
                stk = new StackPanel();
                this.Content = stk;
                stk.Children.Add(new TextBlock() { Text = "Several binding paths are possible. Please select the one you want to apply", TextWrapping = System.Windows.TextWrapping.Wrap, Width = 200 });
                stk.Children.Add(cb);
                Button ok = new Button() { Content = "OK", Width = 50, Margin = new Thickness(10), IsDefault=true };
                ok.Click += Affirm;
                stk.Children.Add(ok);
            }
            private void Affirm(object obj, RoutedEventArgs e)
            {
                // Only OK sets a true DialogResult; closing the window any other way leaves
                // Disambiguate returning false.
                DialogResult = true;
                Close();
            }
            /// <summary>
            /// Shows the dialog modally and changes the caller's list in place to hold just the
            /// chosen path. A null dialog result counts as cancel.
            /// </summary>
            public static bool Disambiguate(List<string> s)
            {
                var dis = new Disambiguator(s);
                if (dis.SafeShowDialog().GetValueOrDefault())
                {
                    string choice = dis.cb.SelectedValue as string;
                    if (string.IsNullOrEmpty(choice)) return false;
                    s.Clear();
                    s.Add(choice);
                    return true;
                }
                return false;
            }
        }
    }
}
