/*
 * Handles anchors and links: a node defines an anchor attribute, and other nodes point at it
 * through linkto. Changes on either side raise notifications on the nodes affected. State shared
 * by all nodes of one document lives in annotations. The document holds a sorted AnchorBaby
 * collection and a NodeHolder that gives the container, and each anchored element carries its own
 * AnchorBaby, so repeated lookups return the same wrapper. B derives a data provider from the
 * static bsample through the node's displacement attribute.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using BriveRex;
using CT;

namespace FocusInputDesign
{
    public partial class Node : CT.PropertyNotifier
    {
        #region Anchor Backing Cache
        /// <summary>
        /// There is one wrapper per element, stored as the element's annotation. Changed fires for
        /// edits anywhere beneath the element, and each edit raises a notification with a null
        /// property name.
        /// </summary>
        public class AnchorBaby : CT.PropertyNotifier
        {
            private AnchorBaby(XElement gi)
            {
                g = gi;
                g.RemoveAnnotations<AnchorBaby>();          
                g.AddAnnotation(this);
                g.Changed += new EventHandler<XObjectChangeEventArgs>(g_Changed);
            }

            void g_Changed(object sender, XObjectChangeEventArgs e)
            {
                _Raise(null);
            }
            XElement g;
            /// <summary>
            /// Key is the anchor of the Node that wraps the element, or null when no Node is
            /// attached.
            /// </summary>
            public string Key { get {
                Node res = g.Annotation<Node>();
                return res == null ? null : res.Anchor;
            } }
            public override string ToString()
            {
 	             return Key;
            }
            /// <summary>
            /// Null input gives null. Otherwise the cached wrapper is reused, or a new one is
            /// created and attached.
            /// </summary>
            public static AnchorBaby Make(XElement from)
            {
                if (from == null) return null;
                AnchorBaby _r = from.Annotation<AnchorBaby>();
                if (_r == null) _r = new AnchorBaby(from);
                return _r;
            }

            public string Describer
            {
                get
                {
                    Node e = g.Annotation<Node>();
                    if (e == null) return "Unable to locate a tree element with matching anchor.";
                    return e.GeneralDescriber;
                }
            }
        }
        
        #endregion

        public static CTDataProviderBase bsample = null;

        #region Links and Anchors
        /// <summary>
        /// Only the five listed characters are removed; surrounding spaces are kept. " a/b "
        /// becomes " ab ", and "/:" becomes empty, which NullCheck turns into null.
        /// </summary>
        public static string cleansed(string st)
        {
            st = NullCheck(st);
            if (st == null) return st;
            st = st.Replace("/", string.Empty);
            st = st.Replace(":", string.Empty);
            st = st.Replace(">", string.Empty);
            st = st.Replace("<", string.Empty);
            st = st.Replace("^", string.Empty);
            return NullCheck(st);
        }

        /// <summary>
        /// Resolves LinkTo against the container's CleanRefs by key. It returns null when there is
        /// no link, no container, the container lacks that interface, or no key matches.
        /// </summary>
        public string ReferencedXml
        {
            get
            {
                string l = LinkTo;
                if (string.IsNullOrEmpty(l)) return null;
                if (Container == null) return null;
                IContainerWithCleanRefs refs = Container as IContainerWithCleanRefs;
                if (refs == null) return null;
                return (from c in refs.CleanRefs
                        where c.Key == l
                        select c.BindsTo).FirstOrDefault();
            }
        }

        /// <summary>
        /// An empty link is never broken; a non-empty link is broken when it resolves to nothing.
        /// </summary>
        public bool ReferenceBroken
        {
            get
            {
                string l = LinkTo;
                if (string.IsNullOrEmpty(l)) return false;
                return ReferencedXml == null;
            }
        }

        public string LinkTo
        {
            get { return (from c in x.Attributes("linkto") select c.Value).FirstOrDefault(); }
            set
            {
                value = cleansed(value);
                if (LinkTo == value) return;
                x.SetAttributeValue("linkto", value);
                // Name, the broken flags and the anchor lookups all depend on LinkTo, so
                // everything is refreshed.
                raiseall();
            }
        }

        public string Parameter
        {
            get { return (from p in x.Attributes("param") select p.Value).FirstOrDefault(); }
            set
            {
                string old = Parameter;
                value = NullCheck(value);
                if (old == value) return;
                x.SetAttributeValue("param", value);
                Raise("Parameter");
            }
        }

        public string Anchor
        {
            get { return (from p in x.Attributes("anchor") select p.Value).FirstOrDefault(); }
            set
            {
                string old = Anchor;
                value = cleansed(value);
                if (old == value) return;
                x.SetAttributeValue("anchor", value);
                raiseall();
                // Referrers of both the old value and the new value are notified. Links to the old
                // anchor may now be broken, and links to the new anchor may now resolve.
                NotifyReferrers(old, value);
                UpdateAllAnchors();
            }
        }

        void NotifyReferrers(params string[] ids)
        {
            if (x.Document == null) return;
            if (ids == null) return;
            // Nulls are dropped before the keys are made. From Anchor's setter the old and new
            // values always differ, so no duplicate key arises.
            Dictionary<string, string> seek = ids.Where(k => k != null).ToDictionary(k => k);
            if (!seek.Any()) return;
            List<XElement> referrers = (from lt in x.Document.Descendants().Attributes("linkto")
                                        where seek.ContainsKey(lt.Value)
                                        select lt.Parent).ToList();
            foreach (XElement r in referrers)
            {
                Node n = r.Annotation<Node>();
                if (n == null) continue;
                n.Raise("AnchorLinkedTo");
                n.Raise("AnchorLinkBroken");
            }
        }

        void UpdateAllAnchors()
        {
            if (x.Document == null) return;
            List<AnchorBaby> found = (from a in x.Document.Descendants().Attributes("anchor")
                                      select AnchorBaby.Make(a.Parent)).ToList();
            // Sorting uses ToString, which is Key, and string.Compare puts null keys first. Make
            // also attaches wrappers to any anchored element that lacks one.
            found.Sort((x1, x2) => string.Compare(x1.ToString(), x2.ToString()));
            ObservableCollection<AnchorBaby> all = AllAnchors;
            if (all == null) return;
            CT.CTUtil.UpdateValueCollection(all, found);
        }

        public ObservableCollection<AnchorBaby> AllAnchors
        {
            get
            {
                if (x.Document == null) return null;
                // The collection is created on first read for each document and filled
                // immediately. A detached node gets null.
                ObservableCollection<AnchorBaby> all = x.Document.Annotation<ObservableCollection<AnchorBaby>>();
                if (all == null)
                {
                    all = new ObservableCollection<AnchorBaby>();
                    x.Document.AddAnnotation(all);
                    UpdateAllAnchors();
                }
                return all;
            }
        }
        #endregion

        #region XElements connected to this object
        /// <summary>
        /// The container comes from the NodeHolder annotation on the document. Null input, a
        /// detached element or a missing holder all give null.
        /// </summary>
        public static object ContainerFromX(XElement xi)
        {
            if (xi == null || xi.Document == null) return null;
            var holder = xi.Document.Annotation<NodeHolder>();
            if(holder == null) return null;
            return holder.NodeContainer;
        }

        public object Container
        {
            get
            {
                return ContainerFromX(x);
            }
        }


        internal string localdisplacement
        {
            get
            {
                if (x == null) return null;
                return x.Attributes("displacement").Select(c => c.Value).FirstOrDefault();
            }
            set
            {
                if (x == null) return;
                // Empty text is stored as null, which removes the attribute.
                if (string.IsNullOrEmpty(value)) value = null;
                if (string.Equals(value, localdisplacement)) return;
                x.SetAttributeValue("displacement", value);
            }
        }

        public CTDataProviderBase B
        {
            get
            {
                // Without a displacement the shared sample itself is used. Otherwise the first
                // item is taken from the value found at the displacement.
                var b = bsample;
                if (b == null) return b;
                string d = localdisplacement;
                if(string.IsNullOrEmpty(d)) return b;
                    return b.ConvertToList(b.GetValueOf(d)).FirstOrDefault();
            }
        }
        #endregion


    }
}
