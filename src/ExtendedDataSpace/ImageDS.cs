/*
 * Serves the "image" data space: it resolves paths against the wrapped provider's "Prepare" event
 * records and picks one event by index after sorting by the $$148 date. It then returns event
 * metadata, or XML parts (datasnapshot, certs, audit) fetched for the event's $$137 GUID through
 * the session's CTWebClient. Fetched parts live in a static, lock-protected cache keyed by GUID,
 * which drops the entries with the oldest access time once it grows too large. A first request
 * stores a "getting" placeholder, starts an async RetrievePart call, marks the caller's handle
 * indeterminate and returns null. When the reply or an error arrives, the waiting handles are
 * fired so callers evaluate again. Pub/sub subscriptions per cached GUID clear a part on modify or
 * signature messages, which fires the waiters once more.
 */
using CT;
using BriveRex;
using MeldeTro;
using CommonExtensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Linq;
using CT.Net;

namespace ExtendedDataSpace
{
	using Math = System.Math;
    [Provider]
    public class ImageDS : CTDataProviderWrapper, ILookupSymbol
    {
        /// <summary>
        /// A null provider, a null value or an Exception value all give DateTime.MinValue, so such
        /// events sort first under by148.
        /// </summary>
        public static DateTime my148(CTDataProviderBase b)
        {
            if (b == null) return DateTime.MinValue;
            object o = b.GetValueOf("$$148");
            if ((o == null) || (o is Exception)) return DateTime.MinValue;
            return Convert.ToDateTime(o);
        }
        /// <summary>
        /// Comparison used by _GetEvent to order events oldest first by their $$148 date.
        /// </summary>
        public static int by148(CTDataProviderBase a, CTDataProviderBase b)
        {
            DateTime da = my148(a);
            DateTime db = my148(b);
            return DateTime.Compare(da,db);
        }

        public ImageDS (CTDataProviderBase around)
            : base(around)
        {
        }

        /// <summary>
        /// Only the specifying provider is wrapped; mainf is not used, and a null specif gives no
        /// provider at all.
        /// </summary>
        [DataSpace("image")]
        public static CTDataProviderBase mkimage(CTDataProviderBase mainf, CTDataProviderBase specif)
        {
            if (specif == null) return null;
            return new ImageDS(specif);
        }
        /// <summary>
        /// True only for a value whose string parses as a GUID other than Guid.Empty and
        /// Values.SkippedFormGuid; events failing this have no part data to look up.
        /// </summary>
        public static bool ValidGuid(object o)
        {
            if (o == null) return false;
            Guid g;
            if (!Guid.TryParse(o.ToString(), out g)) return false;
            return (g != Guid.Empty) && (g != Values.SkippedFormGuid);
        }
        internal CTDataProviderBase[] _GetEvents(CT.IHandle cb, int fn)
        {
            CT.Handle h = null;
            // fn < 1 selects every Prepare event, otherwise only those whose $$149 equals fn; for
            // example fn 3 gives "*$$151[$$149='3'][$$150='Prepare']".
            string path = (fn < 1) ? "*$$151[$$150='Prepare']" : ("*$$151[$$149='" + fn + "'][$$150='Prepare']");
            if (cb != null) h = new CT.Handle(cb);
            CTDataProviderBase[] c = wrapped.ConvertToList(wrapped.GetValueOf(h, path));
            // A pending lookup is passed on to the caller as indeterminate, and null is returned
            // rather than a partial list.
            if ((h != null) && h.Indeterminate) { ((IMarkDirty)cb).Indeterminate = true; return null; }
            if (c == null) return null;
            if (!c.Any()) return null;
            c = c.Where(li => ValidGuid(li.GetValueOf(h,"$$137"))).ToArray();
            // Callers can rely on null for "no events"; an empty array is never returned.
            if (!c.Any()) return null;
            return c;
        }
        /// <summary>
        /// The sorted array is written back through ref, so the caller's list (returned later for
        /// $events) is in date order too. dex -1 picks the newest event; a dex at or past the end
        /// gives null.
        /// </summary>
        internal static CTDataProviderBase _GetEvent(ref CTDataProviderBase[] listo, int dex)
        {
            if (listo == null) return null;
            if (dex >= listo.Length) return null;
            var rl = listo.ToList();
            rl.Sort(new Comparison<CTDataProviderBase>(by148));
            listo = rl.ToArray();
            if (dex == -1) return listo.LastOrDefault();
            return listo[dex];
        }
        public override object GetValueOf(IHandle cb, string path)
        {
            if (wrapped == null) return string.Empty;
            // The path is parsed into a form number f, page p, event index, ord name and flags; a
            // form number of zero or less gives an empty string.
            FormPageOrd fpo = new FormPageOrd(path, 0, 0, null);
            int fn = fpo.f;
            if (fn <= 0) return string.Empty;
            CT.Handle h = null;
            if (cb != null) h = new CT.Handle(cb);
            CTWebClient cpipe = null;
            if (wrapped.Session!=null) 
            {
                // The client may stay null without a session, in which case Lookup returns empty
                // part elements instead of fetching.
                cpipe = wrapped.Session.Get<CTWebClient>(h, "AgentDataClient");
                if ((h != null) && h.Indeterminate) ((IMarkDirty)cb).Indeterminate = true;
            }
            // Proto paths load the events of every form number and filter them below; other paths
            // ask only for form f.
            CTDataProviderBase[] events = _GetEvents (cb, fpo.IsProto ? 0 : fpo.f);
            if (events == null) return string.Empty;
            if (fpo.IsProto)
            {
                // Groups events by their positive integer $$149 number; events with a missing or
                // unparsable number are skipped.
                var keep = new Dictionary<int,List<CTDataProviderBase>>();
                foreach (var e in events)
                {
                    object o149 = e.GetValueOf("$$149");
                    if (o149 == null) continue;
                    int f149 = 0;
                    if (!int.TryParse(o149.ToString(),out f149)) continue;
                    if (f149 <= 0) continue;
                    if (keep.ContainsKey(f149))
                        keep[f149].Add(e);
                    else
                        keep[f149] = new List<CTDataProviderBase>(new CTDataProviderBase[] { e });
                }
                // Events are rebuilt in the order of the numbers returned for forms of the same
                // type; a null answer is passed back as null.
                var m = FormClass.FormSource.OfSameType(cb, wrapped.Target, fn, keep.Keys.ToList());
                if (m == null) return null;
                events = m.SelectMany(i => keep[i]).ToArray();
                if (!events.Any()) return string.Empty;
            }
            CTDataProviderBase li1 = _GetEvent(ref events, fpo.index);
            if (li1 == null) return string.Empty;
            // Most metadata names are answered from the event alone; $pagespresent and
            // $discloselist break out because they need the fetched parts.
            if (fpo.IsMetaData)
            {
                switch(fpo.ord)
                {
                    case "$creationdate": return li1.GetValueOf(cb, "$$148");
                    case "$creator": return li1.GetValueOf(cb, "$$146");
                    case "$createdfor": return li1.GetValueOf(cb, "$$147");
                    case "$uuid": return li1.GetValueOf(cb, "$$137");
                    case "$exists": return "X";
                    case "$number": return li1.GetValueOf(cb, "$$149");
                    case "$event": return li1;
                    case "$events": return events.ToArray();
                    case "$eventcount": return events.Count();
                    case "$pagespresent": break;     // must go deeper ... somewhat
                    case "$discloselist": break;     // must go deeper
                    default: return string.Empty;
                }
            }
            // A fresh handle per dependent read lets each read's indeterminate flag be checked
            // separately.
            if (cb != null) h = new CT.Handle(cb);
            object o = li1.GetValueOf(h, "$$137");
            bool ind = false;
            if ((h != null) && h.Indeterminate) ind = true;

            string[] altords = null;
            // For proto paths with an ord, the symbol's Global property names a global symbol
            // whose Content is a comma list of alternative attribute names; Content "a,b" gives
            // altords ["a","b"].
            if (fpo.IsProto && !string.IsNullOrEmpty(fpo.ord))
            {
                if (cb != null) h = new CT.Handle(cb);
                var si = OutputDS.GetSym(h, fpo, wrapped) as SymbolInfo;
                if ((h != null) && h.Indeterminate) ind = true;
                else if (si != null)
                {
                    object gl = si.Property((IMarkDirty)cb, "Global");
                    if ((gl != null) && (gl is string)
                    && (!string.IsNullOrEmpty(gl.ToString())))
                    {
                        int p149 = Convert.ToInt32(li1.GetValueOf("$$149"));
                        // The global is looked up on the event's own $$149 form number, the same
                        // page and ord "g(<Global>)".
                        var fp2 = new FormPageOrd(null, p149, fpo.p, "g(" + gl + ")");
                        if (cb != null) h = new CT.Handle(cb);
                        si = OutputDS.GetSym(h, fp2, wrapped) as SymbolInfo;
                        if ((h != null) && h.Indeterminate) ind = true;
                        else if (si != null)
                        {
                            gl = si.Property((IMarkDirty)cb, "Content");
                            if ((gl != null) && (gl is string)
                                && !string.IsNullOrEmpty(gl.ToString()))
                            {
                                altords = gl.ToString().Split(',');
                            }
                        }
                    }
                }
            }
            // Checked after every read has been started, so all pending fetches are triggered in
            // one pass before the caller is marked indeterminate.
            if (ind)
            {
                ((IMarkDirty)cb).Indeterminate = true;
                return null;
            }
            // An Exception from the GUID read is passed back as the value.
            if (o == null || o is Exception) return o;
            Guid og = Guid.Empty;
            if (o is Guid) og = (Guid)o;
            else og = GuidParsing.ToGuidOrEmpty(o.ToString());
            // Reads the audit part and returns the username attributes of its view elements; a
            // pending fetch (null) gives an empty list.
            if (fpo.IsMetaData && (fpo.ord == "$discloselist"))
            {
                var x = Lookup(cb, og, cpipe, PartsResult.Part.audit);
                if (x == null) return new List<string>();
                else return new AnyOf(x.Elements("view").Attributes("username").Select(c => c.Value).ToList());
            }
            var xt = Lookup(cb, og, cpipe, PartsResult.Part.datasnapshot);
            // Null here means the snapshot fetch is pending and the handle is already marked
            // indeterminate.
            if (xt == null) return null;
            if (fpo.Redirected)
            {
                return xt.AttributeVal("background");
            }
            // Builds a 0/1 string where position n-1 is "1" if page n exists. Pages 1 and 3 give
            // "1", then "10" padded and "101". A page number lower than the current length, such
            // as a duplicate or an out-of-order page, is skipped.
            if (fpo.ord == "$pagespresent")
            {
                string sb = string.Empty;
                foreach (var x in xt.Elements("page").Attributes("number").Select(k => k.Value))
                {
                    int npn = 0;
                    if (!int.TryParse(x, out npn)) continue;
                    while (sb.Length < npn - 1) sb += "0";
                    if (sb.Length == npn - 1)
                        sb += "1";
                }
                return sb;
            }
            int pn = fpo.p;
            // Whole snapshot, missing page and page-without-ord results are new XElements, so
            // callers never hold the cached element itself.
            if (pn <= 0) return new XElement(xt);
            var xc = xt.Elements("page").FirstOrDefault(p => p.AttributeVal("number") == pn.ToString());
            if (xc == null) return new XElement("page");
            if (string.IsNullOrEmpty(fpo.ord)) return new XElement(xc);
            // When alternative names exist they replace ord, and the first page attribute matching
            // any of them is returned.
            if ((altords != null) && (altords.Length > 0))
            {
                var xa = xc.Attributes().Where(a => altords.Contains(a.Name.LocalName)).FirstOrDefault();
                if (xa == null) return string.Empty;
                else return xa.Value;
            }
            // ord is tried first as a page attribute, then as a child element in the "big"
            // namespace, then as a signature.
            var a_x = xc.Attribute(fpo.ord);
            if (a_x != null) return a_x.Value;
            var e_x = xc.Element(XName.Get(fpo.ord, "big"));
            if (e_x != null) return e_x.Value;
            // A signature ord must be listed on the page's sign elements. The certs part is then
            // searched for a key with that ord whose pg child has an attribute equal to the page
            // number; xsig is that key's parent element.
            if (!xc.Elements("sign").Attributes("ord").Any(o3 => o3.Value == fpo.ord)) return null;
            var xdcap = Lookup(cb, og, cpipe, PartsResult.Part.certs);
            if (xdcap == null) return null;
            var xsig = xdcap.Descendants("key").Attributes("ord").Where(o3 => o3.Value == fpo.ord).Select(t => t.Parent).Elements("pg").Attributes().Where(o3 => o3.Value == fpo.p.ToString()).Select(t => t.Parent.Parent).FirstOrDefault();
            if (xsig == null) return null;
            string ssdt = xsig.AttributeVal("date");
            if (string.IsNullOrEmpty(ssdt)) return null;
            // A signature that is not an e-signature yields its date string; an e-signature yields
            // a CapturedIdentity built from "by", or an empty string when "by" is blank.
            if (xsig.Attribute("esign")?.Value != "True") return ssdt;
            string cif = xsig.Attribute("by")?.Value;
            if (string.IsNullOrWhiteSpace(cif)) return string.Empty;
            return new CapturedIdentity (cif);
        }
        internal static int maxcache
        {
            // Never below 64 entries; RaiseCacheSize can only raise the limit.
            get { return Math.Max(RaiseCacheSize,64); }
        }

        public static void Subscribe(Guid g)
        {
            // Unsubscribing first keeps repeated calls from registering the handler twice. If no
            // IPubSub is available, cached parts are never invalidated by messages.
            Unsubscribe(g);
            if (ips == null) ips = Repository.InProcess.Get<IPubSub>("IPubSub");
            if (ips == null) return;
            // Channels use the GUID as 32 lowercase hex digits without dashes, matching the text
            // NotifyGuid parses back after the '#'.
            string uuid = g.ToString("N").ToLower();
            ips.Subscribe<package_part_modify>("package-part-modify#" + uuid, NotifyGuid);
            ips.Subscribe<package_part_modify>("signature#" + uuid, NotifyGuid);
        }
        public static void Unsubscribe(Guid g)
        {
            if (ips == null) return;
            string uuid = g.ToString("N").ToLower();
            ips.UnSubscribe<package_part_modify>("package-part-modify#" + uuid, NotifyGuid);
            ips.UnSubscribe<package_part_modify>("signature#" + uuid, NotifyGuid);
        }
        public class package_part_modify
        {
            public string URI {  get; set; }
        }
        static void NotifyGuid(package_part_modify ppm, string channel,long tmstmp)
        {
            if (ppm == null) return;
            if (string.IsNullOrEmpty(channel)) return;

            Uri u1 = null;
            // Modify messages carry the changed part as a relative URI, while any signature
            // message clears the certs part.
            if (channel.StartsWith("package-part-modify#"))
            {
                if (string.IsNullOrEmpty(ppm.URI)) return;
                u1 = new Uri (ppm.URI,UriKind.Relative);
            }
            else if (channel.StartsWith("signature#"))
            {
                u1 = Values.CertificationsUri;
            }
            else return;
            var g = GuidParsing.ToGuid(channel.Split('#')[1], true);
            if (!g.HasValue) return;
            Invalidate(g.Value, u1);
        }
        /// <summary>
        /// Returns an empty element named after the part when no GUID or client is available, or
        /// the cached element, which may be an "error" element. A pending fetch gives an empty
        /// element, and a newly started fetch gives null; both mark h indeterminate.
        /// </summary>
        public static XElement Lookup(IHandle h, Guid g, CTWebClient cpipe, PartsResult.Part part)
        {
            if ((g == Guid.Empty) || (g == Values.SkippedFormGuid) || (cpipe == null)) 
                return new XElement(part.ToString());

            PartsResult px = null;
            OneShotEvent notifydeath = new OneShotEvent();
            bool defer = false;
            lock (cachedcaptures)
            {
                if (cachedcaptures.TryGetValue(g, out px))
                {
                    // The handle is registered to be fired when this GUID's parts change.
                    px.handles.Add(h);
                    px.lastaccess = DateTime.Now;
                    var x = px.myparts[(int)part];
                    if (x != null)
                    {
                        if (x.Name.LocalName == "getting")
                        {
                            if (h != null) ((IMarkDirty)h).Indeterminate = true;
                            return new XElement(part.ToString());
                        }
                        return x;
                    }
                }
                // An existing entry whose part is null falls through and starts a fetch without a
                // placeholder or a new subscription.
                if (px == null)
                {
                    cachedcaptures[g] = px = new PartsResult();
                    defer = true;
                    px.myparts[(int)part] = new XElement("getting");
                    px.handles.Add(h);
                    // Evicted entries' handles are gathered into notifydeath so they can be fired
                    // outside the lock.
                    TrimExcess(notifydeath);
                }
            }
            // Fired after the lock is released, so handlers that re-enter Lookup cannot deadlock
            // on cachedcaptures.
            notifydeath.Fire();
            if (defer)
                Subscribe(g);
            string sOrd = null;
            if (part == PartsResult.Part.datasnapshot) sOrd = Values.SnapShotUri.ToString();
            else if (part == PartsResult.Part.certs) sOrd = Values.CertificationsUri.ToString();
            else sOrd = Values.AuditUri.ToString();
            
            // A successful reply is parsed by OnGotPart; a failure, after one retry, is stored as
            // an error element.
            cpipe.CallMethodAsync(new AsyncScope<byte[]>(bray => OnGotPart(g, bray, part))
            {
                RetryCount = 1,
                InMainThread = TrackedJob.InMainThread,
                OnException = exx => OnDonePart(g, exx, part)
            }, "RetrievePart", g, sOrd);
            if (h != null) ((IMarkDirty)h).Indeterminate = true;
            return null;
        }

        /// <summary>
        /// Must run under the cachedcaptures lock. It removes the entries with the oldest
        /// lastaccess until maxcache remain; with 70 entries and a limit of 64, six are removed.
        /// </summary>
        private static void TrimExcess(OneShotEvent notifydeath)
        {
            var l = cachedcaptures.ToList();
            if (l.Count <= maxcache) return;
            l.Sort((x1,x2) => DateTime.Compare(x1.Value.lastaccess, x2.Value.lastaccess));
            l = l.Take(l.Count - maxcache).ToList();
            foreach(var d in l)
            {
                if (notifydeath != null)
                {
                    notifydeath.Add(d.Value.handles);
                    d.Value.handles.Clear();
                }
                Unsubscribe(d.Key);
                cachedcaptures.Remove(d.Key);
            }
        }


        /// <summary>
        /// Cache entry for one GUID, where myparts is indexed by Part. A null slot means not
        /// fetched or invalidated, "getting" means pending and "error" means the fetch failed;
        /// handles are the callers waiting for changes.
        /// </summary>
        public class PartsResult
        {
            public enum Part { datasnapshot, certs, audit }
            public DateTime lastaccess = DateTime.Now;
            public OneShotEvent handles = new OneShotEvent();
            public XElement[] myparts = new XElement[3];
        }
        internal static Dictionary<Guid, PartsResult> cachedcaptures = new Dictionary<Guid, PartsResult>();
        public static int RaiseCacheSize = 0;

        /// <summary>
        /// The element's root name must be datasnapshot, certs or audit for OnDonePart to store it.
        /// </summary>
        public static void PreCacheDataCapture (Guid g, XElement dcap)
        {
            if ((g == Guid.Empty) || (dcap == null)) return;
            OnDonePart(g, dcap);
        }
        /// <summary>
        /// Returns true only when a cached part was cleared; its waiters are fired so they re-read
        /// and start a new fetch.
        /// </summary>
        public static bool Invalidate(Guid g, Uri part)
        {
            if (part == null) return false;
            int pidx = 0;
            if (part == Values.CertificationsUri) pidx = (int)PartsResult.Part.certs;
            else if (part == Values.SnapShotUri) pidx = (int)PartsResult.Part.datasnapshot;
            else if (part == Values.AuditUri) pidx = (int)PartsResult.Part.audit;
            else return false;
            PartsResult px;
            OneShotEvent peep = new OneShotEvent();
            lock (cachedcaptures)
            {
                if (!cachedcaptures.TryGetValue(g, out px))
                    return false;
                if (px == null) return false;
                if (px.myparts[pidx] == null) return false;
                px.myparts[pidx] = null;
                peep.Add(px.handles);
                px.handles.Clear();
            }
            peep.Fire();
            return true;
        }
        /// <summary>
        /// The root element name chooses the slot, and other names are dropped. A new entry is
        /// stored, trimmed and subscribed, while an existing entry is updated and its waiters
        /// fired.
        /// </summary>
        static void OnDonePart(Guid g, XElement x)
        {
            if (x == null) return; 
            int pidx = 0;
            if (x.Name.LocalName == PartsResult.Part.audit.ToString()) pidx = (int)PartsResult.Part.audit;
            else if (x.Name.LocalName == PartsResult.Part.certs.ToString()) pidx = (int)PartsResult.Part.certs;
            else if (x.Name.LocalName == PartsResult.Part.datasnapshot.ToString()) pidx = (int)PartsResult.Part.datasnapshot;
            else return;
            OneShotEvent notifydeath = new OneShotEvent();
            bool defed = false;
            // The finally block fires and subscribes outside the lock, including after the early
            // return for new entries.
            try
            {
                lock(cachedcaptures)
                {
                    PartsResult p = null;
                    if (!cachedcaptures.TryGetValue(g, out p))
                    {
                        cachedcaptures[g] = p = new PartsResult();
                        p.myparts[pidx] = x;
                        defed = true;
                        TrimExcess(notifydeath);
                        return;
                    }
                    p.myparts[pidx] = x;
                    p.lastaccess = DateTime.Now;
                    notifydeath.Add(p.handles);
                    p.handles.Clear();
                }
            }
            finally
            {
                notifydeath.Fire();
                if (defed)
                    Subscribe(g);
            }
        }
        /// <summary>
        /// The error is kept only if the GUID is still cached; an entry evicted meanwhile is not
        /// recreated.
        /// </summary>
        static void OnDonePart(Guid g, Exception ex, PartsResult.Part part)
        {
            if (ex == null) return;
            XElement x = new XElement("error", ex.Message);
            OneShotEvent xvi = new OneShotEvent();
            lock (cachedcaptures)
            {
                PartsResult p=null;
                if (!cachedcaptures.TryGetValue(g, out p)) return;
                if (p == null) return;
                p.myparts[(int)part] = x;
                p.lastaccess = DateTime.Now;
                xvi.Add(p.handles);
                p.handles.Clear();
            }
            xvi.Fire();
        }
        /// <summary>
        /// The reply is decoded as UTF-8, honouring a byte order mark; if it is not XML, the raw
        /// bytes read as ASCII become the stored error message.
        /// </summary>
        static void OnGotPart(Guid g, byte[] bray, PartsResult.Part p)
        {
            XElement x = null;
            try
            {
                using (System.IO.MemoryStream m = new System.IO.MemoryStream(bray))
                {
                    using (System.IO.StreamReader sr = new System.IO.StreamReader(m, System.Text.Encoding.UTF8, true))
                    {
                        x = XElement.Load(sr);
                    }
                }
            }
            catch(Exception)
            {
                OnDonePart(g, new Exception(System.Text.Encoding.ASCII.GetString(bray)), p);
                return;
            }
            // A parsed reply whose root is not named after a part is dropped by OnDonePart.
            OnDonePart(g, x);
        }
        public override CT.ISymbol SymbolFor(CT.IHandle cb, string path)
        {
            // Symbols come from OutputDS under the "IMAGE" kind; LookupSymbol just delegates here.
            return OutputDS.GetPrettySymbol(cb, "IMAGE", path, wrapped);
        }

        // ILookupSymbol Members

        public override CT.ISymbol LookupSymbol(CT.IHandle h, string path)
        {
            return SymbolFor(h, path);
        }
        /// <summary>
        /// Shared pub/sub service, resolved on the first Subscribe call.
        /// </summary>
        internal static IPubSub ips = null;
    }
}
