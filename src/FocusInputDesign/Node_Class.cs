/*
 * Creates and keeps Node wrappers in step with their elements, with each element holding at most
 * one Node as its annotation. The constructor wraps tree-kind children recursively into Subs and
 * appends a "new" placeholder for groups, outlines and lists. UpdateChildren later re-syncs Subs
 * from the XML, reusing the Nodes it finds through those annotations. The rest derives view state:
 * whether move, cut, copy and clear are allowed, duplicate anchors, a hint path built from
 * ancestors, the start type, and a cached template looked up through
 * Policy.InputPoints.LastInputPoints.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using BriveRex;

namespace FocusInputDesign
{
    public partial class Node : CT.PropertyNotifier
    {
        public const string ipns =  "http://schemas.jaldavel.com/2011/inputpoints";
        /// <summary>
        /// Only elements with these local names become child Nodes, whatever their namespace.
        /// "new", "outline" and "instance" are not included.
        /// </summary>
        static HashSet<string> treeElems = new HashSet<string>() { "group", "i", "listref", "link", "listitem", "ref" };
        XElement x;

        #region Initialization
        internal static Node FromXElement(XElement xi, Node onpar)
        {
            // An existing wrapper is reused and given the new parent, which keeps Node identity
            // across moves and rebuilds.
            Node r = xi.Annotation<Node>();
            if (r != null)
            {
                r.par = onpar;
                return r;
            }
            return new Node(xi, onpar);
        }
        #endregion
        Node par = null;

        internal Node(XElement xi, Node paren) 
        { 
            x = xi;
            if (xi.Annotation<Node>() != null) throw new Exception("Annotation should be made once.");
            xi.AddAnnotation(this);
            par = paren;
            subs = new ObservableCollection<Node>(x.Elements().Where((e) => treeElems.Contains(e.Name.LocalName))
                .Select((xx) => FromXElement(xx, this)));
            // A list gets two synthetic instance elements. Each is a parentless copy of the list
            // element, renamed "instance", with its attributes stripped and header "1st" or "2nd",
            // so each instance shows the list's children. HintPath reads the first character of
            // that header.
            if (IsList)
            {
                isubs = new List<Node>();
                XElement second = new XElement(x);
                second.Name = XName.Get("instance");
                second.RemoveAttributes();
                second.SetAttributeValue("header", "1st");
                isubs.Add(new Node(second, this));
                second = new XElement(x);
                second.Name = XName.Get("instance");
                second.RemoveAttributes();
                second.SetAttributeValue("header", "2nd");
                isubs.Add(new Node(second, this));
            }
            else
                isubs = subs.ToList();
            
            if(IsGroup || IsOutline || IsList)
            subs.Add(Node.New(this));
        }

        private Node nodefor(XElement xx) => Node.FromXElement(xx, this);

        internal void UpdateChildren()
        {
            List<Node> newones = x.Elements().Where((XElement e) => treeElems.Contains(e.Name.LocalName))
                .Select(nodefor).ToList();
            if(IsGroup || IsOutline || IsList)
            newones.Add(Node.New(this));
            CT.CTUtil.UpdateValueCollection(subs, newones);
            // Every child is refreshed in the background, since order-dependent flags such as
            // CanMoveUp and CanMoveDown may have changed.
            foreach (Node n in subs) CT.TrackedJob.SchedBackground(n.raiseall);
        }

        internal Node Parent { get { return par; } }

        #region Properties
        
        public XElement X { get { return x; } }



        /// <summary>
        /// A count below 3 means at most one real child plus the placeholder, so nothing can move.
        /// Down is refused for the second-last entry, which is the last real child.
        /// </summary>
        public bool CanMoveUp { get { if (Parent == null || IsNew) return false; if (Parent.Subs.Count < 3) return false; return (Parent.Subs.IndexOf(this) > 0); } }
        public bool CanMoveDown { get { if (Parent == null || IsNew) return false; if (Parent.Subs.Count < 3) return false; return (!object.ReferenceEquals(Parent.Subs.Reverse().Skip(1).First(), this)); } }

        public bool CanCut { get { return !IsNew && !IsOutline; } }
        public bool CanCopy { get { return !IsNew && !IsListItem; } }
        public bool CanClear { get { return !IsNew && !IsItem && !IsLink && !IsRef ; } }

        public static string NullCheck(string v)
        {
            if (v == null) return v;
            else if (v.IsNullOrWhiteSpace()) return null; // already empty or just whitespace
            else return v; //has content, keep.
        }
        #endregion
        #region RuleDuplication
        /// <summary>
        /// Finds the next element in document order with the same anchor, or wraps around to the
        /// first one. It returns null unless the anchor is used at least twice.
        /// </summary>
        public XElement NearestDup {
            get {
                string an = Anchor;
                if (an.IsNullOrWhiteSpace()) return null;
                if (x.Document == null) return null;
                List<XElement> dupes = (from a in x.Document.Descendants().Attributes("anchor")
                                        where a.Value == an
                                        select a.Parent).ToList();
                if (dupes.Count < 2) return null;
                XElement r = dupes.FirstOrDefault(m => XNode.CompareDocumentOrder(m, x) > 0);
                if(r == null) r=dupes.First();
                return r;
            }
        }
        public bool AnchorDup
        {
            get
            {
                string an = Anchor;
                if (an.IsNullOrWhiteSpace()) return false;
                if (x.Document == null) return false;
                List<XElement> dupes = (from a in x.Document.Descendants().Attributes("anchor")
                                        where a.Value == an
                                        select a.Parent).ToList();
                if (dupes.Count < 2) return false;
                return true;
            }
        }
#endregion
        #region Hint String
        public string HintPath
        {
            get
            {
                if (Parent == null) return null;
                if (Parent.IsInstance)
                {
                    // The index comes from the first character of the instance header. "2nd" gives
                    // 2, decremented to 1, so the result ends in "[position()='1']". A parent with
                    // a path adds "\" and that path after its own hint.
                    int i = Convert.ToInt32(Parent.Header.Substring(0, 1));
                    i--;
                    return (Parent.HintPath ?? string.Empty) + "[position()='" + i + "']";
                }
                else if (Parent.HasPath) return (Parent.HintPath ?? string.Empty) + "\\" + (Parent.Path ?? string.Empty);
                return Parent.HintPath;
            }
        }

        #endregion
        #region StartType


        public string StartType
        {
            get
            {
                if (Parent == null)
                {
                    if (B == null) return null;
                    return B.MyType.ToString();
                }
                // Under a list, the start type is the "end" attribute of the list definition named
                // by the last segment of this node's path.
                if (Parent.IsList)
                {
                    string pth = Path;
                    if (string.IsNullOrEmpty(pth)) return null;
                    pth = pth.Split('\\').Last();
                    if (string.IsNullOrEmpty(pth)) return null;
                    Policy.InputPoints lip = Policy.InputPoints.LastInputPoints;
                    if (lip == null) return null;
                    XElement def = null;
                    if (!lip.lists.TryGetValue(pth, out def)) return null;
                    if (def == null) return null;
                    return (from c in def.Attributes("end") select c.Value).FirstOrDefault();
                }
                return Parent.StartType;
            }
        }
        #endregion
        #region Template
        public ControlTemplate MyTemplate
        {
            get
            {
                if (!IsItem) return null;
                // A found template is cached on the element. Failed lookups are not cached, so
                // they are retried on the next read.
                ControlTemplate r = x.Annotation<ControlTemplate>();
                if (r != null) return r;
                string pth = Path;
                if (string.IsNullOrEmpty(pth)) return null;
                pth = pth.Split('\\').Last();
                if (string.IsNullOrEmpty(pth)) return null;
                if (Policy.InputPoints.LastInputPoints == null) return null;
                XElement def;
                if (!Policy.InputPoints.LastInputPoints.blocks.TryGetValue(pth, out def)) return null;
                if (def == null) return null;
                r = Policy.InputPoints.IPNode.GetTemplateIn(def);
                if(r!=null)x.AddAnnotation(r);
                return r;
                
               
            }
        }
#endregion
    }
}
