/*
 * Registers data spaces that read signature data and initialisation groups through a wrapped
 * provider. SignDS parses a form/page/ord reference, takes the Guid the selected event reports,
 * fetches the stored snapshot for it and returns the matching sign element. With getall set, it
 * instead returns the certificate entry for the same ord and page. initDS reads a DataInit's
 * cases, groups, current group, schemes and items, maps a scheme Guid back to its path, and lets
 * the current group be set. Failures come back as empty strings, null or Exception objects rather
 * than throws, and data that isn't ready yet is reported by marking the handle indeterminate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CT;
using CTData;
using BriveRex;
using CommonExtensions;
using System.Xml.Linq;
using System.Linq;
using MeldeTro;

namespace ExtendedDataSpace
{
    [ExtendedDataSpace.Provider]
    public class SignDS : ImageDS
    {
        /// <summary>
        /// Left false for "signdef", which stops at the sign element in the snapshot. "sign" sets
        /// it so the certificate part is searched as well.
        /// </summary>
        internal bool getall = false;
        public SignDS(CTDataProviderBase around) : base(around) { }

        [ExtendedDataSpace.DataSpace("signdef")]
        public static CTDataProviderBase mkme(CTDataProviderBase mainf, CTDataProviderBase specif)
            => specif == null ? null : new SignDS(specif);

        [ExtendedDataSpace.DataSpace("sign")]
        public static CTDataProviderBase mkit(CTDataProviderBase mainf, CTDataProviderBase specif)
            => specif == null ? null : new SignDS(specif) { getall = true };

        /// <summary>
        /// The path must parse to a positive form and page with an ord, and must not be a proto or
        /// metadata reference; anything else gives an empty string. fpo.index picks which of the
        /// form's events is read.
        /// </summary>
        public override object GetValueOf(IHandle cb, string path)
        {
            if (wrapped == null) return string.Empty;
            FormPageOrd fpo = new FormPageOrd(path, 0, 0, null);
            int f = fpo.f;
            int pn = fpo.p;
            if (f <= 0 || pn <= 0 || string.IsNullOrEmpty(fpo.ord) || fpo.IsProto || fpo.IsMetaData)
                return string.Empty;

            CTDataProviderBase[] events = _GetEvents(cb, f) ;
            if (events == null) return string.Empty;
            CTDataProviderBase ev = _GetEvent(ref events, fpo.index);
            if (ev == null) return string.Empty;
            Handle hc = null;
            if (cb != null) hc = new Handle(cb);
            // A separate Handle wraps the caller's so that indeterminacy from this read can be
            // detected and copied onto cb, in which case null is returned.
            object y = ev.GetValueOf(hc, "$$137");

            if (hc != null && hc.Indeterminate) { ((IMarkDirty)cb).Indeterminate = true; return null; }
            else if (y == null || y is Exception) return y;
            // Accepts the value directly as a Guid or parses it from its text. Text that doesn't
            // parse becomes Guid.Empty and is still passed to the lookup.
            Guid g = Guid.Empty;
            if (y is Guid) g = (Guid)y;
            else g = CT.GuidParsing.ToGuidOrEmpty(y.ToString());

            // A fresh Handle is used so its indeterminate flag reflects only the session read. ctc
            // stays null when there is no session.
            if (cb != null) hc = new Handle(cb);
            CTWebClient ctc = null;
            if (wrapped.Session != null)
            {
                ctc = wrapped.Session.Get<CTWebClient>(hc, "AgentDataClient");
                if (hc != null && hc.Indeterminate) ((IMarkDirty)cb).Indeterminate = true;
            }
            
            // A missing snapshot gives null, while a missing page or sign gives an empty string,
            // so callers can tell the two cases apart.
            XElement q = ImageDS.Lookup(cb, g, ctc, PartsResult.Part.datasnapshot);
            if (q == null) return null;

            // The page's "number" attribute is compared as text with pn, so "03" would not match
            // page 3.
            XElement qp = q.Elements("page").FirstOrDefault((p) => p.AttributeVal("number") == pn.ToString());
            if (qp == null) return string.Empty;
            XElement z 
                = qp.Elements("sign")
                    .Attributes("ord")
                    .Where((o) => o.Value == fpo.ord)
                    .Select((c) => c.Parent).FirstOrDefault();
            if (z == null) return string.Empty;
            else if (getall == false) return z;

            // Finds key elements whose ord matches and whose pg equals the page, and returns the
            // parent element of the first one. The result is null when the certs part can't be
            // found.
            XElement qr = ImageDS.Lookup(cb, g, ctc, PartsResult.Part.certs);
            if (qr == null) return null;
            // we should ONLY have one, but whatever...
            return qr.Descendants("key")
                .Attributes("ord")
                .Where((o) => o.Value == fpo.ord)
                .Select((t) => t.Parent)
                .Attributes("pg")
                .Where((o) => o.Value == fpo.p.ToString())
                .Select((t) => t.Parent.Parent)
                .FirstOrDefault();

        }
    }

    [ExtendedDataSpace.Provider]
    public class initDS : CTDataProviderWrapper
    {
        public initDS(CTDataProviderBase b) : base(b) { }

        [ExtendedDataSpace.DataSpace("init")]
        public static CTDataProviderBase mkit(CTDataProviderBase from, CTDataProviderBase orig)
            => orig == null ? null : new initDS(orig);

        public class initspec
        {
            public string Path { get; set; }
            public string Title { get; set; }

            public initspec(string pth, string titl)
            {
                Path = pth; Title = titl;
            }
        }

        /// <summary>
        /// The handle is registered for load and integration notifications before readiness is
        /// checked. Until the DataInit is loaded and indexed, the result is an indeterminate null.
        /// </summary>
        public override object GetValueOf(IHandle cb, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            if (wrapped == null) return null;
            DataInit di = DataInit.FindOrCreateDataInit(cb, wrapped);
            if (di == null) return null;
            di.OnLoaded.Add(cb);
            di.OnIntegrated.Add(cb);
            if (!di.Loaded || di.bypath == null || di.bytitle == null) return ((IMarkDirty)cb).Indet<object>(null);

            // The path has the form name[.modifier...], and "tostream" is the only accepted
            // modifier. Example: "groups.tostream" streams the group list, while "groups.sorted"
            // returns an Exception naming "sorted".
            string[] pathbits = path.Split('.');
            HashSet<string> mods = new HashSet<string>(pathbits.Skip(1));
            bool tostream = mods.Remove("tostream");
            
            if (mods.Any())
                return new Exception("Unknown path modifier: " + mods.First());

            switch (pathbits[0])
            {
                case "all":
                    if (tostream) return new Exception("Illegal modifier: tostream");
                    return di.bypath.Values.ToList();
                case "currentgroup":
                    if (tostream) return new Exception("Illegal modifier:  tostream");
                    return di.pullf_currentpath.Get(cb);
                case "groups":
                    // Groups are sorted by title, each shown by its title with its path as the
                    // data value.
                    List<Shova> ar =
                        di.bytitle.OrderBy((t) => t.Key).Select((s) => new Shova
                        {
                            ShowValue = s.Key,
                            DataValue = s.Value.Path
                        }).ToList();
                    if (!tostream) return ar;
                    return Shova.BuildStream(ar);
                case "currentschemes":
                    // The stored current value is tried first as a path in bypath and then as a
                    // title in bytitle, so either form resolves.
                    string m = di.pullf_currentpath.Get(cb);
                    if (string.IsNullOrWhiteSpace(m)) return null;
                    DataInit.InitCase ic;
                    if (!(di.bypath.TryGetValue(m, out ic) || di.bytitle.TryGetValue(m, out ic)) || ic == null) return null;
                    List<Shova> asc = ic.SafeSources(cb)
                        .Select((g) => new Shova { ShowValue = g.ToString(), DataValue = g.ToString() }).ToList();
                    if (!tostream) return asc;
                    return Shova.BuildStream(asc);
                case "currentitems":
                    if (tostream) return new Exception("Illegal modifier: tostream");
                    // The company from the wrapped provider is set on the DataInit before the
                    // current items are read, and the collection is returned after that read.
                    string comp = wrapped?.getcompany(MarkDirty.GetAction(cb));
                    if (string.IsNullOrWhiteSpace(comp)) return null;
                    di.pullf_currentcompany.Set(comp);
                    di.pull_currentitems.Get(cb);
                    return di.pull_currentitems.collection;
                default:
                    // A Guid name works as a reverse lookup and returns the path of the first case
                    // whose sources contain that scheme. When none does, FirstOrDefault's default
                    // pair yields a null key.
                    Guid asscheme = Guid.Empty;
                    if (Guid.TryParse(pathbits[0], out asscheme))
                        return
                            di.bypath
                            .FirstOrDefault((c) => c.Value.SafeSources(cb).Contains(asscheme))
                            .Key;
                    return null;
            }
        }
        /// <summary>
        /// Only "currentgroup" has a symbol, named "init:currentgroup", and SymbolFor delegates
        /// here.
        /// </summary>
        public override ISymbol LookupSymbol(IHandle h, string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            if (string.Equals(s, "currentgroup")) return new ContainerDS.Sym(wrapped) { nm = "init:currentgroup" };
            return null;
        }
        public override ISymbol SymbolFor(IHandle cb, string path)
            => LookupSymbol(cb, path);

        /// <summary>
        /// Only "currentgroup" can be written. Flags outside the allowed mask, an empty path or an
        /// unloaded DataInit give null, and any other path gives an Exception. For an IShova value
        /// its DataValue is stored, matching the data values that "groups" produces. On success the
        /// wrapped provider is returned.
        /// </summary>
        public override object SetValueOf(string path, object val, SetFlags flgsin)
        {
            const SetFlags allow = (SetFlags)0x217;
            const SetFlags disallow = ~allow;
            if (string.IsNullOrWhiteSpace(path)) return null;
            if ((flgsin & disallow) != 0) return null;
            if (wrapped == null) return null;
            DataInit di = DataInit.FindOrCreateDataInit(null, wrapped);
            if (di == null) return null;
            if (!di.Loaded) return null;
            if (path == "currentgroup")
            {
                string c = Convert.ToString(val);
                IShova sh = val as IShova;
                if (sh != null) c = sh.DataValue;
                di.pullf_currentpath.Set(c);
                return wrapped;
            }
            return new Exception("Path cannot be assigned to: " + path);
        }
    }
}
