/*
 * Wraps one element of an input-design XML tree as a bindable node. The kind flags read the
 * element's local name, and the kind setters turn a "new" placeholder into a real element under
 * the parent. String properties such as Path, Filter, Rule and Header read and write attributes.
 * They turn blank input into null through NullCheck and raise change notifications, including
 * dependent ones such as Name, so views re-read them. Rule text is checked and described through
 * the replaceable static hooks TestRule and TestPath. Move and delete methods edit the parent's
 * XML first and then call UpdateChildren so Subs is rebuilt from it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Collections;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using BriveRex;

namespace FocusInputDesign
{
    public partial class Node : CT.PropertyNotifier
    {
        #region Basic Properties
        public bool IsOutline { get { return x.Name.LocalName == "outline"; } }

        public bool IsInstance { get { return x.Name.LocalName == "instance"; } }
        /// <summary>
        /// Setting true only has an effect on a "new" placeholder, because ConvertTo checks IsNew.
        /// Setting false is ignored. A node that has already been converted cannot change kind
        /// again.
        /// </summary>
        public bool IsGroup { 
            get { return x.Name.LocalName == "group"; }
            set
            {
                if (!value) return;
                ConvertTo("group");
            }
        }
        public bool IsRef
        {
            get { return x.Name.LocalName == "ref"; }
            set
            {
                if (!value) return;
                ConvertTo("ref");
            }
        }
        public bool IsList
        {
            get { return x.Name.LocalName == "listref"; }
            set
            {
                if (!value) return;
                ConvertTo("listref");
            }
        }
        public bool IsListItem
        {
            get { return x.Name.LocalName == "listitem"; }
        }

        /// <summary>
        /// These are the kinds whose header text appears in Name and GeneralDescriber.
        /// </summary>
        public bool HasHeader { get { return IsGroup || IsList || IsLink || IsInstance; } }
        public bool HasPath { get { return IsItem || IsList; } }
        /// <summary>
        /// Rules apply to every kind except placeholders and refs. Anchors are also excluded for
        /// links and instances, which point at anchors through LinkTo.
        /// </summary>
        public bool HasRule { get { return !IsNew && !IsRef; } }
        public bool HasAnchor { get { return !IsNew && !IsLink && !IsInstance && !IsRef; } }
        public bool HasLinkTo { get { return IsLink || IsRef; } }
        public string Path {
		    get { return (from p in x.Attributes("path") select p.Value).FirstOrDefault(); }
		    set {
		        value = NullCheck(value);
		        if (Path == value) return;
		        // When this kind has no path, nothing is stored. A background job re-raises Path
		        // instead, so listeners re-read the unchanged value.
		        if (!HasPath) {CT.TrackedJob.SchedBackground(new CT.OneArgAction<string>(_Raise,"Path").Call); return;}
		        x.SetAttributeValue("path", value);
		        _Raise("Path");
		        // Name is derived from Path for items and lists, so it must be refreshed too.
		        _Raise("Name");
		    }
		}

        public bool IsLink
        {
            get { return x.Name.LocalName == "link"; }
            set
            {
                if (!value) return;
                ConvertTo("link");
            }
        }
        public bool IsItem
        {
            get { return x.Name.LocalName == "i"; }
            set
            {
                if (!value) return;
                ConvertTo("i");
            }
        }

        /// <summary>
        /// The replacement element is created in the ipns namespace, while the placeholder element
        /// itself has no namespace.
        /// </summary>
        void ConvertTo(string local)
        {
            if (!IsNew) return;
            XElement newx = new XElement(XName.Get(local, ipns));
            ConvertTo(newx);
        }

        /// <summary>
        /// The placeholder element is never in the parent's XML, so newx is appended as the
        /// parent's last child. This Node's annotation moves to newx before Parent.UpdateChildren
        /// runs, so FromXElement reuses this object instead of building a second Node. The parent
        /// then gains a fresh trailing placeholder. UpdateChildren on self gives a new group or
        /// list its own placeholder, and raiseall refreshes every kind-dependent property.
        /// </summary>
        internal void ConvertTo(XElement newx)
        {
            if (!IsNew) return;
            Parent.x.Add(newx);
            x.RemoveAnnotations<Node>();
            newx.AddAnnotation(this);
            x = newx;
            Parent.UpdateChildren();
            UpdateChildren();
            raiseall();
            return;
        }

        public bool IsNew { get { return x.Name.LocalName == "new"; } }

        MayBeScriptRef _headerref = null;
        public MayBeScriptRef HeaderRef
        {
            get
            {
                // The lambda reads X each time rather than capturing the element, because
                // ConvertTo replaces x after this object may already exist.
                if (_headerref == null) _headerref = new MayBeScriptRef("header", () => X);
                return _headerref;
            }
        }
        public string Header
        {
            get { return HeaderRef.Value; }
            set 
            {
                // Notifications are raised only when SetValue reports that the stored value
                // changed.
                if (HeaderRef.SetValue(value)) { _Raise("Header"); _Raise("Name"); }
            }
        }
        public void Raise(string s)
        {
            _Raise(s);
        }
        #region Description Helpers
        /// <summary>
        /// Returns the first element in the document whose anchor attribute equals LinkTo. It
        /// returns null when there is no link or the node is detached, and an "error" element when
        /// no anchor matches. In that case AnchorLinkedTo wraps that error element.
        /// </summary>
        public XElement AnchorXml
        {
            get
            {
                string to = LinkTo;
                if (string.IsNullOrEmpty(to)) return null;
                if (x.Document == null) return null;
                XElement r = (from a in x.Document.Descendants().Attributes("anchor")
                              where a.Value == to
                              select a.Parent).FirstOrDefault();
                if (r == null) return new XElement("error");
                return r;
            }
        }

        /// <summary>
        /// For a group with header "Main" this gives "group Main". For an item with path "a\b" it
        /// gives "i, a\b".
        /// </summary>
        public string GeneralDescriber
        {
            get
            {
                string s = x.Name.LocalName;
                if (HasHeader) s += " " + Header;
                if (HasPath) s += ", " + Path;
                return s;
            }
        }

        public AnchorBaby AnchorLinkedTo { get { return AnchorBaby.Make(AnchorXml); } }
        #endregion
        #region Generic Errors & Descriptions

        /// <summary>
        /// Only a non-empty LinkTo with no matching anchor counts as broken. A node outside a
        /// document always reports false.
        /// </summary>
        public bool AnchorLinkBroken
        {
            get
            {
                string to = LinkTo;
                if (string.IsNullOrEmpty(to)) return false;
                if (x.Document == null) return false;
                return (!x.Document.Descendants().Attributes("anchor").Any(a => a.Value == to));
            }
        }
        public string Filter
        {
            get { return (from h in x.Attributes("filter") select h.Value).FirstOrDefault(); }
            set
            {
                value = NullCheck(value);
                if (Filter == value) return;
                x.SetAttributeValue("filter", value);
                _Raise("Filter");
            }
        }

        /// <summary>
        /// The value is inherited: with no attribute, the parent's value is used, and the root
        /// defaults to false. Any stored text other than "True" reads as false.
        /// </summary>
        public bool ObjectRequired
        {
            get { 
                var oroverride = x.Attribute("objectrequired");
                if (oroverride == null) 
                {
                    Node p = Parent;
                    if (p == null) return false;
                    return p.ObjectRequired;
                }
                return oroverride.Value == "True";
            }
            set
            {
                if (value == ObjectRequired) return;
                // If the new value equals the parent's, the attribute is removed so the node keeps
                // following the parent. Otherwise the value is stored explicitly.
                if (Parent != null && Parent.ObjectRequired == value) { 
                    x.SetAttributeValue("objectrequired", null);
                }else
                    x.SetAttributeValue("objectrequired", value ? "True" : "False");
                _Raise("ObjectRequired");
            }
        }
        public string RuleDisplacement
        {
            get { return (from h in x.Attributes("rdisp") select h.Value).FirstOrDefault(); }
            set
            {
                value = NullCheck(value);
                if (RuleDisplacement == value) return;
                x.SetAttributeValue("rdisp", value);
                _Raise("RuleDisplacement");
            }
        }

        public string Rule
        {
            get { return (from h in x.Attributes("rule") select h.Value).FirstOrDefault(); }
            set
            {
                value = NullCheck(value);
                if (Rule == value) return;
                x.SetAttributeValue("rule", value);
                _Raise("Rule");
                _Raise("RuleLinkBroken");
                _Raise("RuleError");
                _Raise("RuleLinkedTo");
            }
        }
        /// <summary>
        /// Backslash separates path steps and '+' separates alternatives in rule text.
        /// </summary>
        static char[] badchars = { '\\', '+' };
        /// <summary>
        /// "a and b", "and b" and "a\b" count as compound. "android" does not, because the word
        /// "and" must stand alone.
        /// </summary>
        public static bool HasConjunctions(string s)
        {
            if (s == null) return false;
            if (s.IndexOfAny(badchars) >= 0) return true;
            if (s.StartsWith("and ") || s.Contains(" and ") || s.EndsWith(" and")) return true;
            return false;
        }
        /// <summary>
        /// Only a single plain rule name is reported as a broken link. Compound text returns false
        /// here, even if one of its parts fails; RuleErrorIn covers those.
        /// </summary>
        public static bool RuleLinkBrokenIn(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            if (HasConjunctions(s)) return false;
            return RuleErrorIn(s);
        }

        /// <summary>
        /// The text is split on " and " and "+", and each part is split on backslash. The last
        /// segment must pass TestRule and the earlier ones must pass TestPath. For "p1\r1 and r2"
        /// the checks are TestPath("p1"), TestRule("r1") and TestRule("r2"). With the default
        /// hooks, any non-empty rule is an error.
        /// </summary>
        public static bool RuleErrorIn(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            string[] ands = s.Split(new []{" and ", "+" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string r in ands)
            {
                string[] path = r.Split('\\');
                string his = path.Last();
                if (TestRule(his) == null) return true;
                int hl = path.Length;
                if (hl > 1)
                {
                    foreach (string s1 in path.Take(hl - 1))
                    {
                        if (TestPath(s1) == null) return true;
                    }
                }
            }
            return false;
        }
        public bool RuleError
        {
            get
            {
                return RuleErrorIn(Rule);
            }
        }

        public bool RuleLinkBroken
        {
            get
            {
                return RuleLinkBrokenIn(Rule);
            }
        }
        /// <summary>
        /// Replaceable hooks. A null from TestRule or TestPath means "not found", and non-null text
        /// is the description that gets displayed. Until they are assigned they find nothing.
        /// </summary>
        public static Func<string, string> TestRule = new Func<string, string>(r => null);
        public static Func<string, string> TestPath = new Func<string, string>(p => null);
        public static Func<string, object> TestScriptOut = new Func<string, object>(a => null);

        public static Func<string> GetTopNodeObjectType = new Func<string>(() => null);
        /// <summary>
        /// A zero result is treated as "type a cannot start from type b" in EndContextType.
        /// </summary>
        public static Func<string, string, decimal> CheckInheritance = new Func<string, string, decimal>((a, binherted) => 0M);


        /// <summary>
        /// Plain text goes straight to TestRule. Otherwise the text is split on '+'. A single
        /// alternative may yield null; several alternatives are each described in full and joined
        /// by OR lines.
        /// </summary>
        public static string TestRuleWrap(string s)
        {
            if (!HasConjunctions(s))
                return TestRule(s);
            string[] ands = s.Split(new char[] { '+' }, StringSplitOptions.RemoveEmptyEntries);
            if (ands.Length == 1)
                return TestAnd(ands[0], true);
            return string.Join("\r\n OR\r\n", ands.Select((string op) => TestAnd(op, false)).ToArray());
        }

        /// <summary>
        /// Each path step adds one line, either "No such path" or its displacement, and then the
        /// rule's own text is appended. For "p\r", with TestPath("p")="D", TestRule("r")=null and
        /// allownull false, the result is "Displacement: D\r\nNo such rule: r". With allownull true
        /// and no path steps, a missing rule yields null.
        /// </summary>
        internal static string TestRuleWithPath(string s, bool allownull)
        {

            string[] path = s.Split('\\');
            string ret = string.Empty;
            for (int i = 0; i < path.Length - 1; i++)
            {
                string s1 = path[i];
                string h = TestPath(s1);
                if (h == null) ret += "No such path: " + s1 + "\r\n";
                else ret += "Displacement: " + h + "\r\n";
            }
            string his = path.Last();
            string res = TestRule(his);
            if (res == null)
            {
                if (!allownull) ret += "No such rule: " + his;
                else if (string.IsNullOrEmpty(ret)) ret = null;
            }
            else
                ret += res;
            return ret;
        }

        /// <summary>
        /// When several parts are joined with AND, each part uses allownull false, so every missing
        /// rule is named in the output.
        /// </summary>
        internal static string TestAnd(string s, bool allownull)
        {
            
            string[] ands = s.Split(new string[]{" and "}, StringSplitOptions.RemoveEmptyEntries);
            if (ands.Length == 1)
            {
                return TestRuleWithPath(ands[0], allownull);
            }
            return string.Join("\r\n AND\r\n", ands.Select((string p) => TestRuleWithPath(p, false)).ToArray());
        }

        /// <summary>
        /// A null from TestRuleWrap, which only happens for a single missing rule, becomes the
        /// creation prompt.
        /// </summary>
        public string RuleLinkedTo
        {
            get
            {
                if (string.IsNullOrEmpty(Rule)) return null;
                string r = TestRuleWrap(Rule);
                if (r != null) return r;
                return "Referenced rule not found. Press Ctrl-G or Ctrl+MouseDown to create new entry.";
            }
        }

        #endregion
        #region Tree and Node Data
        public string Name
        {
            get
            {
                if (IsOutline) return "Input Stack";

                if (IsGroup)
                {
                    string nm = Header;
                    if (nm.IsNullOrWhiteSpace()) return "<unnamed group>";
                    return nm;
                }
                else if (IsList)
                {
                    // Header "Orders" with path "x" gives "Orders(x)", with no space before the
                    // parenthesis. Without a path it gives "Orders (unbound)".
                    string nm = Header;
                    if (string.IsNullOrEmpty(nm)) nm = "<unnamed list>";
                    if (string.IsNullOrEmpty(Path))
                        nm += " (unbound)";
                    else nm += "(" + Path + ")";
                    return nm;
                }
                else if (IsItem)
                {
                    if (Path.IsNullOrWhiteSpace()) return "<unbound item>";
                    return Path;
                }
                else if (IsLink)
                {
                    string nm = Header;
                    if (nm.IsNullOrWhiteSpace()) nm = "<unnamed link>";
                    if (LinkTo.IsNullOrWhiteSpace())
                        nm += " (unbound)";
                    else if (AnchorLinkBroken)
                        nm += " => " + LinkTo + " (broken)";
                    else nm += " => " + LinkTo;
                    return nm;
                }
                else if (IsRef)
                {
                    string nm = "Reference";
                    if (LinkTo.IsNullOrWhiteSpace())
                        nm += "(unbound)";
                    else if (ReferenceBroken)
                        nm += " => " + LinkTo + " (broken)";
                    else nm += " => " + LinkTo;
                    return nm;
                }
                else if (IsInstance)
                {
                    string nm = Header;
                    // The type word comes from the parent list's header. It is split on '@' and
                    // spaces, and the last word ending in a single "s" is taken and its trailing s
                    // removed. "Lines@Class" gives "Line", because "Class" ends in "ss" and is
                    // skipped. With no match the word is "Item", so a "1st" instance reads "1st
                    // Line".
                    string type = par.Header;
                    if (string.IsNullOrEmpty(type)) type = "Item";
                    else
                    {
                        string possible;
                        possible = type.Split(new char[] { '@', ' ' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault((j) => j.EndsWith("s") && !j.EndsWith("ss"));
                        if (possible == null) type = "Item";
                        else type = possible.TrimEnd('s');
                    }
                    return nm + " " + type;
                }
                else if (IsNew) return "  *new";
                else if (IsListItem) return "List item (not a design element)";
                else return "Unknown node type";
            }
            set { }
        }
        
        
        
        /// <summary>
        /// subs holds the tree-kind children plus a trailing placeholder for groups, outlines and
        /// lists. isubs holds two synthetic instances for lists; otherwise it is a copy of subs
        /// taken in the constructor, before the placeholder is appended.
        /// </summary>
        ObservableCollection<Node> subs = null;
        List<Node> isubs = null;
        public ObservableCollection<Node> Subs { get { return subs; } }
        public List<Node> InstanceSubs { get { return isubs; } }
        #endregion

        /// <summary>
        /// The placeholder's element is not added to the parent's XML. It lives only in Subs until
        /// ConvertTo swaps in a real element.
        /// </summary>
        internal static Node New(Node paren)
        {
            return new Node( new XElement("new"),paren);
        }
        #endregion
        #region Tree Movement
        internal void SwapPreceding()
        {
            if (Parent == null) return;
            if (IsNew) return;
            int i = Parent.Subs.IndexOf(this);
            // -1 (not found) and 0 (already first) both stop here.
            if (i < 1) return;
            Node o = Parent.Subs[i - 1];

            // o is the preceding tree node, so any non-tree sibling elements between the two are
            // skipped over. The moved element goes directly before o's element.
            x.Remove();
            x.RemoveAnnotations<Node>();
            Node preserve = o.x.Annotation<Node>();
            o.x.AddBeforeSelf(x);
            if (o.x.Annotation<Node>() == null)
            {
                o.x.AddAnnotation(o);
            }
            // This node is re-attached to whichever element now sits directly before o in the
            // parent, which is where the moved element was inserted. That lets UpdateChildren
            // reuse this Node.
            var realelements = Parent.x.Elements().ToList();
            int ri = realelements.IndexOf(o.x);
            if (ri > 0)
            {
                var dontelement = realelements[ri - 1];

                dontelement.RemoveAnnotations<Node>();
                dontelement.AddAnnotation(this);
            }
            Parent.UpdateChildren();
        }
        internal void SwapNext()
        {
            if (Parent == null) return;
            if (IsNew) return;
            int i = Parent.Subs.IndexOf(this);
            // This also stops when the next sibling is the trailing placeholder. For example, with
            // Count 4 (three real children and a placeholder), i=1 passes and i=2 stops.
            if (Parent.Subs.Count - i < 3) return;
            var next = Parent.Subs[i+1];
            // Moving down is done by moving the next sibling up above this one.
            next.SwapPreceding();
           
        }


        internal XElement Kill()
        {
            if (Parent == null) return null;
            if (IsNew) return null;
            // The annotation is removed so the returned element can be wrapped by a fresh Node
            // later, since the constructor throws on an already annotated element.
            x.RemoveAnnotations<Node>();
            x.Remove();
            Parent.UpdateChildren();
            return x;
        }


        internal void ClearChildren()
        {
            if (IsNew) return;
            // All child elements are removed, including ones that are not tree kinds, and then
            // Subs gets only the placeholder back if this kind has one.
            x.Elements().Remove();
            UpdateChildren();
        }

        /// <summary>
        /// This is the object type that children start from. For path "a\b", "a" must resolve as a
        /// PathDef and "b" as a ListDef. The chain checks CheckInheritance(ContextType, a.Start)
        /// and then (a.End, b.Start), and returns the list's End. Any missing step or zero check
        /// gives null.
        /// </summary>
        public string EndContextType
        {
            get
            {
                if (!HasPath) return ContextType;
                string p = Path;
                if (string.IsNullOrEmpty(p)) return ContextType;
                string[] ps = p.Split('\\');
                List<ITinkerToy> all = new List<ITinkerToy>();

                foreach (var step in ps.Take(ps.Length - 1))
                {
                    var t = PathStep.FindToy(step, "PathDef");
                    if (t == null) return null;
                    all.Add(t);
                }

                string last = ps.Last();
                if (string.IsNullOrEmpty(last)) return null;

                var lst = PathStep.FindToy(last, "ListDef");
                if (lst == null) return null;
                all.Add(lst);
                if (!(lst is IListDef)) return null;

                string pre = ContextType;
                foreach (ITinkerToy a in all)
                {
                    if (CheckInheritance(pre,a.StartConnector) == 0M) return null;
                    pre = a.EndConnector;
                }
                return ((IListDef)lst).End;
            }
        }

        #endregion
        #region Context



        public string ContextType
        {
            get
            {
                // The root's type comes from the GetTopNodeObjectType hook, which returns null
                // until it is assigned.
                if (Parent == null) return GetTopNodeObjectType();
                return Parent.EndContextType;
            }
        }

        internal void RaiseContextType()
        {
            _Raise("ContextType");
            // Children are refreshed recursively, because each child's context derives from its
            // parent's EndContextType.
            foreach (Node n in Subs) n.RaiseContextType();
        }
        #endregion
        #region Clipboard

        internal IEnumerable<Node> DescendAndSelf()
        {
            // Pre-order traversal that includes placeholder nodes.
            Node[] me = { this };
            if (!Subs.Any()) return me;
            return me.Concat(Subs.SelectMany((Node s) => s.DescendAndSelf()));
        }

        public bool CanPaste
        {
            get
            {
                // Any earlier subscription is removed first, so repeated reads keep a single
                // handler.
                Clipboard.Board.PropertyChanged -= new PropertyChangedEventHandler(Clipboard_PropertyChanged);
                Clipboard.Board.PropertyChanged += new PropertyChangedEventHandler(Clipboard_PropertyChanged);
                // Paste is offered whenever the shared board holds a clipped outline, whatever
                // this node's kind.
                if (Clipboard.Board.ClippedOutline == null) return false;
                return true;
            }
        }
        void Clipboard_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Re-raising CanPaste makes bindings read it again, and that read re-subscribes a
            // single handler.
            _Raise("CanPaste");
        }
        #endregion 
    }
}
