/*
 * Binds one named XML attribute for reading and writing on elements, along with reporting
 * metadata. A three-state inherit flag controls how values flow between an element and an
 * enclosing issue element. Get and Set must stay in step: when inherit is null, Set stores the
 * overrideempty marker for an empty value, and Get turns that marker back into null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BriveRex
{
    public class XmlBinderBase
    {
        public System.Xml.Linq.XName AttributeName { get; protected set; }
        public XmlBinderBase(System.Xml.Linq.XName nm)
        {
            AttributeName = nm;
            // By default, values are not inherited and the attribute is reportable as a plain
            // flag.
            inherit = false;
            reportableinfo = "1";
        }
        // whether a missing value is taken from an enclosing issue
        public bool? inherit { get; internal set; }
        // when longer than a flag, reportableinfo is
        // columnname,schematype
        public bool reportable
        {
            get { return reportableinfo != null; }
            internal set
            {
                // Setting true resets any column and schema info back to the plain flag "1".
                if (value)
                    reportableinfo = "1";
                else
                    reportableinfo = null;
            }
        }
        public string reportableinfo { get; internal set; }
        public string reportingcolumn
        {
            get
            {
                // A value longer than one character is read as column,schematype. "amt,decimal"
                // gives "amt", while "1" falls back to the attribute's local name.
                if (reportableinfo != null && reportableinfo.Length > 1)
                    return reportableinfo.Split(',').First();
                return AttributeName.LocalName;
            }
        }
        public virtual string naturalschematype
        {
            get
            {
                return null;
            }
        }
        public string effectiveschematype
        {
            get
            {
                // "amt,decimal" gives "decimal"; without a comma, naturalschematype from the
                // subclass is used.
                if (reportableinfo != null && reportableinfo.Contains(','))
                    return reportableinfo.Split(',').Skip(1).FirstOrDefault();
                return naturalschematype;
            }
        }


        public bool preset_invariant { get; internal set; }
        public bool no_edit { get; internal set; }
        public bool hide_edit { get; internal set; }
        public bool big_alpha { get; internal set; }
        public string explanation { get; internal set; }



        public string Get(XElement from)
        {
            var q = from.Attribute(AttributeName);
            if (q == null)
            {
                // When the attribute is missing and inherit is null or true, lookup moves to a
                // parent named issue and can climb through nested issues. inherit false stops
                // here.
                if (inherit.GetValueOrDefault(true) && from.Parent != null
                    && from.Parent.Name == XName.Get("issue"))
                {
                    return Get(from.Parent);
                }
                return null;
            }
            if (!inherit.HasValue)
            {
                // With inherit null, the marker Set wrote reads back as null, blanking the value
                // instead of inheriting it.
                if (q.Value == overrideempty)
                {
                    return null;
                }
            }
            return q.Value;
        }
        public bool NoEditHere(XElement s)
        {
            // Archived elements are read-only, and so is anything inside an issue when inherit is
            // true; Set returns true for these without writing.
            return s.Attributes("archived").Any(a => a.Value == "True")
                    || (inherit.GetValueOrDefault() && s.Ancestors("issue").Any());
        }
        public bool Set(XElement to, string value)
        {
            if (NoEditHere(to))
            {
                return true;
            }
            if (!inherit.HasValue)
            {
                bool hit = false;
                if (to.Ancestors("issue").Any())
                {
                    var z = to.Parent;
                    // because we're prepared to set, a null value means set null,
                    // other situations being already intercepted,
                    if (z != null)
                    {
                        // A value equal to what the parent resolves to is stored as no attribute,
                        // so the element keeps following its parent. For example, if the parent
                        // gives "5", setting "5" removes the local attribute.
                        var des=Get(z);
                        if (string.Equals(des, value))
                        {
                            // this could be a tautology against a nontrivial ambient value
                            // we don't mean to override the ambient value
                            value = null;
                            hit = true;
                        }
                    }
                }
                // Otherwise an empty value becomes the marker, so it overrides an inherited value
                // with a blank.
                if (!hit && string.IsNullOrEmpty(value))
                    value = overrideempty;
            }

            XAttribute xa = to.Attribute(AttributeName);
            // The result says whether the element changed. Nothing to remove, or a value that
            // already matches, returns false.
            if (xa == null && value == null)
            {
                return false;
            }
            if (xa != null && string.Equals(xa.Value, value))
            {
                return false;
            }
            to.SetAttributeValue(AttributeName, value);
            return true;
        }
        public virtual string overrideempty
        {
            // Any stored value equal to this marker reads back from Get as null when inherit is
            // null, so subclasses must choose one that never appears as a real value.
            get { return "?"; }
        }

    }
}
