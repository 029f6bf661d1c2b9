/*
 * Wraps one LINQ to XML element or attribute so callers can handle both alike. It can read the
 * node's name and text, swap or detach the node, move it under a new parent, compare it with
 * another node, or rewrite it from one. Detaching goes through Clear, which strips DatNode
 * annotations and removes the node from its parent, so Set, SetParent and ReplaceWith all detach
 * whatever node was held before. SetParent and ReplaceWith throw rather than leave two same-named
 * elements or attributes under one parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Norbelor
{
    public class UnSerializable : Exception
    {
        public UnSerializable() : base("Item cannot be serialized because it is not listed in the manifest of the datacore it claims to be part of.") { }
    }

    public struct ElemAttr
    {
        /// <summary>
        /// Shared empty value; the int argument is ignored and only selects the constructor that
        /// leaves xo null.
        /// </summary>
        public static ElemAttr None = new ElemAttr(0);

        public XObject xo;
        public ElemAttr(int ign) { xo = null; }
        public ElemAttr(XObject xi) { xo = xi; }

        public void Clear()
        {
            if (IsEmpty) return;
            xo.RemoveAnnotations<DatNode>();
            if (xo.Parent != null) { if (IsAttrib) Attrib.Remove(); else Element.Remove(); }
            xo = null;
        }

        public XName Name { get { if (IsEmpty) return null; else if (IsAttrib) return Attrib.Name; else return Element.Name; } }
        /// <summary>
        /// An element with child elements has no single value and yields null, so DiffersFrom
        /// compares its children separately.
        /// </summary>
        public String Value { get { if (IsEmpty) return null; else if (IsAttrib) return Attrib.Value; else { var e = Element; if (e.HasElements) return null; return e.Value; } } }

        public bool IsEmpty { get { return xo == null; } }
        public bool IsElement { get { return Element != null; } }
        public XElement Element { get { return xo as XElement; } }
        public bool IsAttrib { get { return Attrib != null; } }
        public XAttribute Attrib { get { return xo as XAttribute; } }

        /// <summary>returns whether something changed</summary>
        public bool Set(XObject x)
        {
            if (x != null && !(x is XAttribute) && !(x is XElement))
                x = null;
            if (xo == x)
                return false;
            Clear();
            xo = x;
            return true;
        }

        /// <summary>moves and brings annotations over and makes sure of validity, throwing exception if inappropriate</summary>
        public void SetParent(XElement x)
        {
            if (IsEmpty || x == null) return;

            // Checked before Add, so a same-named sibling aborts the call without changing the
            // tree.
            if (IsElement ? x.Elements(Name).Any() : x.Attribute(Name) != null)
                throw new Exception("Duplicate names under parent");

            x.Add(xo);
            XName nm = Name;
            XObject[] r = null;
            if (IsElement)
                r = x.Elements(nm).OfType<XObject>().ToArray();
            else
                r = x.Attributes(nm).OfType<XObject>().ToArray();

            if (r.Length < 1)
                throw new Exception("Failed to add child element by name");

            if (r.Length > 1)
                throw new Exception("Duplicate names under parent");

            // Add copies a node that already has a parent, so the node found here may be that
            // copy; a parentless node is added as itself and the method returns.
            XObject nx = r.First();

            if (nx == xo)
                return;

            // The copy takes every annotation of the original, then Set detaches the original from
            // its old parent, so the call acts as a move.
            nx.RemoveAnnotations<object>();
            foreach (object o in xo.Annotations(typeof(object)))
                nx.AddAnnotation(o);
            Set(nx);
        }

        public bool DiffersFrom(ElemAttr t)
        {
            bool ret;
            // Two empty values count as equal; for attributes kind, name and value decide, while
            // elements go on to compare attributes and children.
            if (IsEmpty)
                ret = !t.IsEmpty;
            else if (t.IsEmpty)
                ret = true;
            else if (IsElement != t.IsElement)
                ret = true;
            else if (Name != t.Name)
                ret = true;
            else if (!string.Equals(Value, t.Value))
                ret = true;
            else if (!IsElement)
                ret = false;
            else
            {
                XElement a = Element, b = t.Element;
                if (a.HasAttributes != b.HasAttributes)
                    ret = true;
                else
                {
                    if (a.HasAttributes)
                    {
                        // Attributes are matched by name, so order is ignored: a x="1" y="2" and a
                        // y="2" x="1" with no children compare as equal.
                        Dictionary<XName, String> aa = a.Attributes().ToDictionary(x => x.Name, x => x.Value);
                        List<XAttribute> bb = b.Attributes().ToList();
                        if (aa.Count != bb.Count)
                            return true;
                        foreach (XAttribute ba in bb)
                        {
                            if (!aa.ContainsKey(ba.Name))
                                return true;
                            if (aa[ba.Name] != ba.Value)
                                return true;
                        }
                    }
                    if (a.HasElements != b.HasElements)
                        ret = true;
                    else if (a.HasElements)
                    {
                        // Children are compared in order by unformatted XML text, so the same
                        // children in another order count as a difference.
                        bool eq = a.Elements().Select(m => m.ToString(SaveOptions.DisableFormatting)).SequenceEqual(b.Elements().Select(m => m.ToString(SaveOptions.DisableFormatting)));
                        ret = !eq;
                    }
                    else
                        ret = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// Makes the XML in this element match the XML in the supplied element, while retaining this position in its parent and updating the DatNode,
        /// Compared to using Set, this method will preserve semantic positioning relationships,
        /// alo more efficient because it can re-use existing structures.
        /// If 'with' is not an object do empty.
        /// </summary>
        public void ReplaceWith(ElemAttr with)
        {
            if (IsEmpty)
                return;

            if (with.IsEmpty)
            {
                Clear();
                return;
            }

            // With the same kind and name, content is copied in place, keeping this node's
            // position, parent and annotations.
            if (IsAttrib)
            {
                if (with.IsAttrib && with.Name == Name)
                {
                    Attrib.Value = with.Value;
                    return;
                }
            }
            else
            {
                if (with.IsElement && with.Name == Name)
                {
                    Element.ReplaceAttributes(with.Element.Attributes());
                    Element.ReplaceNodes(with.Element.Nodes());
                    return;
                }
            }
            var parent = IsAttrib ? Attrib.Parent : Element.Parent;
            var dn = xo.Annotation<DatNode>();
            var old = xo;
            // The node being replaced is excluded because it is removed next.
            if (parent != null && (with.IsElement ? parent.Elements(with.Name).Any(e => e != old) : parent.Attributes(with.Name).Any(a => a != old)))
                throw new Exception("Duplicate names under parent");
            Clear();
            if (parent == null)
                return;
            // The source node is taken over and SetParent appends it at the end of the parent,
            // detaching it from any tree it was in; the saved DatNode goes with it.
            xo = with.xo;
            with.xo = null;
            if (dn != null) xo.AddAnnotation(dn);
            SetParent(parent);
        }
    }
}
