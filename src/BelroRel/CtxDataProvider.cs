/*
 * Exposes a single XML element as a data provider, reading and writing its values as attributes of
 * that element. The owning container is found by walking up to the root element and reading its
 * XDataContainer annotation. Resolver, target, scripting and symbol lookups are delegated to that
 * container's Realstuff, and so are paths prefixed "MF1/". Readers register a callback in
 * GetValueOf, and any change to the element fires those callbacks through ichanged. Navigation,
 * stepping and back-reference operations are not supported and throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using BriveRex;
using CT;
using System.IO;
using Norbelor;
using DictManager;
using System.Collections;

namespace BelroRel
{
    public class CtxDataProvider : CTDataProviderBase
    {
        readonly XElement kern = null;
        /// <summary>
        /// Collects the callbacks passed to GetValueOf; KernChanged fires it.
        /// </summary>
        readonly OneShotEvent ichanged = new OneShotEvent();
        public CtxDataProvider(XElement k)
        {
            if (k == null) throw new InvalidDataException();
            kern = k;
            // XElement.Changed is also raised for changes made inside descendants, so edits
            // anywhere under this element fire ichanged.
            kern.Changed += KernChanged;
        }
        private void KernChanged(object sender, XObjectChangeEventArgs e)
        {
            ichanged.Fire();
        }

        public override IDataContainer MyContainer
        {
            get
            {
                // The container is attached as an annotation on the top-most element, so an
                // element whose root carries no such annotation yields null here and in every
                // member that depends on it.
                var scan = kern;
                while (scan.Parent != null) scan = scan.Parent;
                return scan.Annotation(typeof(XDataContainer)) as IDataContainer;
            }
        }
        internal XDataContainer MyXContainer { get { return MyContainer as XDataContainer; } }
        public override object MyResolver
        {
            get
            {
                var mc = MyXContainer;
                if (mc == null) return null;
                return mc.Realstuff.MyResolver;
            }
        }
        public override string Target 
        {
            get { var mc = MyXContainer; if (mc == null) return null; return mc.Realstuff.Target; }
        }
        public override IPathCreator PathCreator 
        {
            get { throw new NotSupportedException(); }
        }

        public override object SetStep(ISymbol s, object val, SetFlags flgs) { throw new NotSupportedException(); }



        /// <summary>
        /// No back references are recorded, so both calls report false.
        /// </summary>
        public override bool AddReferredToBy(CTDataProviderBase by, ISymbol via, OneShotEvent sig) { return false; }
        public override bool DropReferredToBy(CTDataProviderBase by, ISymbol via, OneShotEvent sig) { return false; }
        protected override object _GetStep(IHandle n, ISymbol s) { throw new NotSupportedException(); }
        public override IListExpr ExtendedStep(string instr, out string outstr) { throw new NotSupportedException(); }
        public override IEnumerable<CTDataProviderBase> LoadBackRef(IHandle notif, ISymbol symb) { throw new NotSupportedException(); }

        public override IEnumerable<CTDataProviderBase> LoadAllOfType(IHandle notif, ITran typ, char subtyp)
        {
            var ctr = MyXContainer;
            if (ctr == null) return new CTDataProviderBase[0];
            var look = typ.ToString();
            if (string.IsNullOrEmpty(look)) return new CTDataProviderBase[0];
            // Scans the whole Basis tree for elements whose DD40 attribute equals the type's
            // string form and maps each one to its provider; the query is lazy and only runs when
            // enumerated.
            return ctr.Basis.DescendantsAndSelf().Attributes("DD40").Where(a => a.Value == look).Select(a => ctr.ProviderFor(a.Parent));
        }
        public override ITran MyType
        {
            get
            {
                // The type comes from this element's own DD40 attribute and is resolved through
                // LookupTran; a missing attribute gives null.
                var t = kern.Attribute("DD40");
                if (t == null) return null;
                return LookupTran(t.Value);
            }
        }

        public override ISymbol LookupSymbol(IHandle h, string s) { var ctr = MyXContainer; if (ctr == null) return null; return ctr.Realstuff.LookupSymbol(h, s); }
        public override ITran LookupTran(string s) { var ctr = MyXContainer; if (ctr == null) return null; return ctr.Realstuff.LookupTran(s); }
        public override object SetValueOf(string path, object val, SetFlags flgsin)
        {
            if (path == null) return null;
            // Paths prefixed "MF1/" lose their four-character prefix and go to the container's
            // Realstuff, so "MF1/abc" sets "abc" there.
            if (path.StartsWith("MF1/"))
            {
                var ctr = MyXContainer;
                if (ctr == null) return null;
                return ctr.Realstuff.SetValueOf(path.Substring(4), val, flgsin);
            };
            // Any other path names an attribute of this element: a null value removes the
            // attribute, and an existing attribute is rewritten only when its string form differs,
            // so repeated writes of the same value raise no Changed event.
            if (kern.Attribute(path) == null)
            {
                if (val != null) kern.SetAttributeValue(path, val.ToString());
            }
            else if (val == null) kern.SetAttributeValue(path, null);
            else if (kern.Attribute(path).Value != val.ToString()) { kern.SetAttributeValue(path, val.ToString()); };
            // Local writes always report this provider as the result.
            return this;
        }
        public override void RemoveHandlers(params Action[] handlers) 
        {
            // Handlers are removed both from the local change event and from the container's
            // Realstuff.
            ichanged.Remove(handlers);
            var ctr = MyXContainer;
            if (ctr != null) ctr.Realstuff.RemoveHandlers(handlers);
        }

        public override object GetValueOf(IHandle cb, string path)
        {
            if (path == null) return null;
            if (path.Equals("MF1") || path.StartsWith("MF1/"))
            {
                var ctr = MyXContainer;
                if (ctr == null) return null;
                // Both "MF1" and "MF1/" are shorter than 5 characters and return the Realstuff
                // object itself, while "MF1/x" reads "x" from it.
                if (path.Length < 5) return ctr.Realstuff;
                var rr = ctr.Realstuff;
                return rr.GetValueOf(cb, path.Substring(4));
            };
            // The callback is registered before the lookup, so it is added even when the attribute
            // is currently missing and null is returned.
            ichanged.Add(cb);
            var x = kern.Attribute(path);
            if (x == null) return null;
            return x.Value;
        }

        public override IScriptHandler Scripter
        {
            get
            {
                var ctr = MyXContainer;
                if (ctr == null) return null;
                return ctr.Realstuff.Scripter;
            }
        }
    }
}
