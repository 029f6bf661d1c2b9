/*
 * Loads an XML definition for the current target, keeps it reloaded when it changes, and maps path
 * filters onto its element tree. Restart reads "Target" from TargetRepository and loads dna.xml,
 * either from a local alternate file that a FileSystemWatcher then follows, or over the web
 * followed by a pub/sub subscription; every successful load clears the binding cache. ApplyFilter
 * turns each SteppedString into a chain of Wraps: QualifySingleTags and CleanSegment adjust the
 * steps, MapFilter and Explore walk the tree, Activates and ActivateSegment match segments, and
 * GetBlue creates numbered dynamic nodes when nothing in the tree matches. Serialize and
 * Deserialize convert Wrap chains to Markers and back by node id, stamped with Version, and
 * QualityCheck validates marker ids against knownids and the dynamic id range.
 */
using CT;
using CT.Net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace TorraVio
{
    public partial class DnaDocument : PropertyNotifier, IRestartableResource
    {
        /// <summary>
        /// Pulls assigns CheckSource as this field's MainThreadNotify callback, and CheckSource
        /// raises the Source property notification.
        /// </summary>
        private PullField<string> pullf_source = new PullField<string>();
        /// <summary>
        /// Created at most once, by SensitizeFile; once it exists, later local files loaded by
        /// Restart get no watcher of their own.
        /// </summary>
        private FileSystemWatcher watcher = null;
        /// <summary>
        /// Set by watcher events and used only in the reload log message.
        /// </summary>
        private string lastlocalfile = null;
        /// <summary>
        /// Target name read by the last Restart that got past its checks; it builds the fetch URL
        /// and names the pub/sub channel.
        /// </summary>
        private string lasttarget = null;
        /// <summary>
        /// Target whose change channel is already subscribed, so Sensitize does not subscribe twice
        /// for the same target.
        /// </summary>
        private string sensitizedtarget = null;
        public OneShotEvent OnLoaded = new OneShotEvent();
        private XDocument _doc = null;
        /// <summary>
        /// Cache of bindings; ResetBindingCache empties it under a lock on the dictionary itself
        /// after each load.
        /// </summary>
        private Dictionary<DnaDocument.FormPageOrdLevel, PullField<object>> dnabindings = new Dictionary<DnaDocument.FormPageOrdLevel, PullField<object>>();
        private void CheckSource()
        {
            _Raise("Source");
        }
        public string Source
        {
            get { return pullf_source.Get(); }
            set { pullf_source.Set(value); }
        }
        public DnaDocument()
        {
            Pulls();
        }
        private void Pulls()
        {
            pullf_source.MainThreadNotify = CheckSource;
        }

        /// <summary>
        /// Builds a marker's key from its id. A node that wraps as a list always gets "id/?",
        /// whatever its filter; otherwise the filter is appended when present. For example, id 12
        /// with filter "[position()='2']" gives "12/[position()='2']", or "12/?" if node 12 is a
        /// list.
        /// </summary>
        public string MarkerKey(DnaDocument.Marker m)
        {
            var x = Lookup(m.id);
            if (x != null)
            {
                if (new DnaDocument.Wrap(x)._IsList)
                    return m.id.ToString() + "/?";
            }
            if (string.IsNullOrEmpty(m.filt)) return m.id.ToString();
            return m.id.ToString() + "/" + m.filt;
            
        }

        public bool Loaded { get { return Doc != null && Doc.Root != null; } }
        public void Refresh()
        {
            Restart();
        }
        /// <summary>
        /// Handles only "binding=" requests, parsing the rest (Substring(8) skips that prefix) as a
        /// FormPageOrd filled from the left. An empty result doubts the whole form when f is
        /// positive; otherwise it doubts the specific form, page and ord. Returns false for
        /// anything it did not handle.
        /// </summary>
        public bool Refresh(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            if (!s.StartsWith("binding=")) return false;
            var frm = new FormPageOrd(s.Substring(8), 0, 0, FormPageOrd.FillFromLeft);
            if (frm.Empty)
            {
                if (frm.f <= 0) return false;
                DoubtDnaBinding(frm.f);
                return true;
            }
            DoubtDnaBinding(frm.f, frm.p, frm.ord);
            return true;
        }
        /// <summary>
        /// Accepts "N" followed by a positive node id, such as "N42", and returns that node's
        /// dpoint attribute, falling back to path. It returns null for template nodes or nodes with
        /// neither attribute, and an error string for anything else.
        /// </summary>
        public string InspectItem(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "ERROR: request is emtpy.";
            if (s.StartsWith("N"))
            {
                int m = 0;
                if (int.TryParse(s.Substring(1), out m) && m > 0)
                {
                    var x = Lookup(m);
                    if (x == null) return "ERROR: No such node.";
                    if (x.Name.LocalName == "template") return null;
                    return x.Attribute("dpoint")?.Value ?? x.Attribute("path")?.Value;
                }
            }
            return "ERROR: No item available for that request";
        }
        public string Inspect()
        {
            var d = _doc;
            if (d == null) return "no content";
            return d.ToString();
        }
        /// <summary>
        /// Subscribes once per target to "change#dna#&lt;target&gt;". sensitizedtarget is recorded
        /// only when an IPubSub channel exists, so a missing channel is retried on the next load.
        /// An earlier target's subscription is left in place.
        /// </summary>
        private void Sensitize()
        {
            var x = lasttarget;
            if (string.IsNullOrWhiteSpace(x)) return;
            if (x == sensitizedtarget) return;
            var channel = CT.Repository.InProcess.Get<IPubSub>("IPubSub");
            channel?.Subscribe<string>("change#dna#" + x, OnPubSub);
            if (channel != null) sensitizedtarget = x;
            return;
        }
        private void SensitizeFile(string fi)
        {
            // Skips the file when a watcher already exists, when the path is empty or starts with
            // "//", or when the file does not exist.
            if (watcher != null) return;
            if (string.IsNullOrEmpty(fi) || fi.StartsWith("//")) return;
            if (!File.Exists(fi)) return;
            var dir = System.IO.Path.GetDirectoryName(fi);
            var file = System.IO.Path.GetFileName(fi);
            // The filter is the bare file name, so only that one file in its directory raises
            // events.
            watcher = new FileSystemWatcher(dir, file);
            watcher.IncludeSubdirectories = false;
            watcher.Changed += Watcher_Changed;
            watcher.Deleted += Watcher_Changed;
            watcher.EnableRaisingEvents = true;
        }
        /// <summary>
        /// Both changes and deletions land here. Unscheduling the pending DelayedRestart before
        /// dispatching another with a delay of 1000 keeps one queued reload per burst of events.
        /// </summary>
        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            lastlocalfile = e.FullPath;
            TrackedJob.UnschedBackground(DelayedRestart);
            TrackedJob.DispatchDelayed(DelayedRestart, 1000);
        }
        private void DelayedRestart()
        {
            ErrorManagement.WriteToLog("$$$$ notified of dna change, local file " + lastlocalfile + ".  Reloading...$$$$$\r\n");
            Restart();
        }
        /// <summary>
        /// The message content is ignored; any message on the channel triggers a full reload.
        /// </summary>
        private void OnPubSub(string recvd, string channel, long tmstamp)
        {
            ErrorManagement.WriteToLog("$$$$$ notified of release dna change, target " + lasttarget + ". Reloading...$$$$$\r\n");
            Restart();
        }

        /// <summary>
        /// Returns false only when a precondition fails or a local file fails to load. For a web
        /// fetch it returns true as soon as the fetch starts, before the document is parsed. Doc is
        /// assigned only after a successful parse, so a failed reload keeps the previous document.
        /// </summary>
        public bool Restart()
        {
            // Clearing Source first means Source stays null when either check below fails.
            Source = null;
            CT.Repository rep = TargetRepository;
            if(rep == null)
            {
                ErrorManagement.DoMessageNotification("DNA cannot be loaded without binding to a target repository.");
                return false;
            }
            var trg = rep.Get<string>("Target");
            if(string.IsNullOrEmpty(trg))
            {
                ErrorManagement.DoMessageNotification("DNA cannot be loaded without knowing the target.");
                return false;
            }
            lasttarget = trg;
            var webman = new WebManager("Fetching DNA...") { RetryCount = 2 };
            webman.Url = Values.StaticResource(lasttarget, "dna.xml");
            // A non-null result is loaded from disk as a file path instead of fetching the URL.
            string fil = TestSupport.TestAlternate(webman.Url);
            // The same handler reports local load failures from the catch blocks below.
            webman.OnError = err => ErrorManagement.DoMessageNotification("Failed to load DNA: " + err.Message);
            if (fil != null)
            {
                Source = fil;
                try
                {
                    Doc = XDocument.Load(fil);
                    ResetBindingCache();
                    // The watcher is attached only after the file has loaded successfully.
                    SensitizeFile(fil);
                    return true;
                }
                catch (Exception ex) { webman.OnError(ex); }
                return false;
            }
            Source = webman.Url;
            webman.Fetch((str) =>
            {
                try
                {
                    Doc = XDocument.Parse(str);
                    ResetBindingCache();
                    // The change-channel subscription is made only after a successful parse.
                    Sensitize();
                }
                catch (Exception ex)
                {
                    webman.OnError(ex);
                }
            });
            return true;
        }
        /// <summary>
        /// Events are gathered and the dictionary is cleared inside the lock, but they are fired
        /// after the lock is released, so their handlers run without it held.
        /// </summary>
        private void ResetBindingCache()
        {
            OneShotEvent notifier = new OneShotEvent();
            lock (dnabindings)
            {
                foreach (var ev in dnabindings.Values.OfType<OneShotEvent>()) notifier.Add(ev);
                dnabindings.Clear();
            }
            notifier.Fire();
        }

        /// <summary>
        /// Splits on CR and LF, trims, and drops blank and repeated lines. For example, "a\r\n b
        /// \r\n\r\na" gives ["a", "b"]. Null input gives null.
        /// </summary>
        public static List<string> GetItems(string s)
        {
            if (s == null) return null;
            return s.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(k => k.Trim()).Where(k => k.Length > 0).Distinct().ToList();
        }

        public DnaDocument.Wrap Main
        {
            get
            {
                var x = Doc?.Root?.nsElement("main");
                if (x != null) return new DnaDocument.Wrap(x);
                return null;
            }
        }
        /// <summary>
        /// Main comes first when present, followed by each usable child of the root's templates
        /// element. Returns null when nothing is loaded.
        /// </summary>
        public List<DnaDocument.Wrap> PathStarts
        {
            get
            {
                var r = Doc?.Root;
                if (r == null) return null;
                List<DnaDocument.Wrap> oth = new List<Wrap>();
                var a = Main;
                if (a != null) oth.Add(a);
                oth.AddRange(r.nsElement("templates").Elements().Where(Usable).Select(wr => new DnaDocument.Wrap(wr)));
                return oth;
            }
        }

        private Dictionary<string, string> symbolMap = new Dictionary<string, string>();
        public Dictionary<string, string> Symbols { get { return symbolMap; } }
        private Dictionary<string, string[]> _repl = new Dictionary<string, string[]>();
        public Dictionary<string, string[]> Replacements { get { return _repl; } }
        /// <summary>
        /// Registers this document under "dna" in the repository it is bound to, and removes it
        /// from the previous one. Assigning the same repository again does nothing.
        /// </summary>
        public CT.Repository TargetRepository
        {
            get { return trep; }
            set
            {
                if (trep == value) return;
                if (trep != null) trep.SetValue("dna", null);
                trep = value;
                if (trep != null) trep.SetValue("dna", this);
            }
        }
        private CT.Repository trep = null;
        /// <summary>
        /// A leading '*' selects the FractionLimit check instead of CharLimit; TrimStart removes
        /// every leading '*'. The result is true only for an editable list symbol whose limit is
        /// exactly 1. For example, "*ABC" looks up "ABC" and tests FractionLimit == 1. Any
        /// exception during the lookup counts as false.
        /// </summary>
        public bool TestSingleTag(string str, CT.ILookupSymbol pform)
        {
            if (pform == null) return false;
            if (string.IsNullOrEmpty(str)) return false;
            bool fraction = str.StartsWith("*");
            str = str.TrimStart('*');
            try
            {
                var symb = pform.LookupSymbol(str);
                if (symb == null) return false;
                if (!symb.islist || !symb.CanEdit) return false;
                return fraction ? (symb.FractionLimit == 1) : (symb.CharLimit == 1);
            }
            catch
            {
            }
            return false;
        }
        /// <summary>
        /// Changes the steps in place. Each step without an explicit position() filter whose main
        /// symbol is a single tag gets "position()='0']", which pins it to the first item.
        /// </summary>
        private void QualifySingleTags(SteppedString s, ILookupSymbol pf)
        {
            foreach (var x in s.mysteps)
            {
                if (x.filters.Any(fi => fi.StartsWith("position()=")))
                {
                    continue;//explicit takes priority
                }
                if (TestSingleTag(x.mainsymb, pf))
                {
                    x.AppendFilter("position()='0']");
                }
            }
        }
        /// <summary>
        /// Returns whether w should be kept. A node with filtered children is always kept, even if
        /// all of its children are pruned. A leaf survives only as an "i" or "o" element, or when
        /// IsShowable is true. Null counts as kept.
        /// </summary>
        private bool TrimEndStructs(Wrap w)
        {
            if (w == null) return true;
            if (w.FilteredChildren?.Any() == true)
            {
                // Iterating over a copy allows children to be removed from FilteredChildren inside
                // the loop.
                foreach (var fc in w.FilteredChildren.ToArray())
                {
                    if (!TrimEndStructs(fc)) w.FilteredChildren.Remove(fc);
                }
                return true;
            }
            if (w.ElemType == "i" || w.ElemType == "o") return true;
            return w.IsShowable;
        }
        /// <summary>
        /// f runs only when the sequence is enumerated, so a detailer that never reads it skips the
        /// ToString or IdChain work.
        /// </summary>
        private IEnumerable<string> PeelOne(Func<string> f)
        {
            yield return f();
        }
        public CT.Platform MyPlatform
        {
            get
            {
                var r = TargetRepository;
                return r?.Get<Platform>("Platform");
            }
        }
        /// <summary>
        /// Maps each line to a Wrap chain starting at startin, which defaults to Main. Wraps that
        /// Wrap.Cmp treats as equal are merged into one set member. Null or empty input gives a
        /// single placeholder struct. When trimends is set, top-level wraps that TrimEndStructs
        /// rejects are removed.
        /// </summary>
        public HashSet<DnaDocument.Wrap> ApplyFilter(List<SteppedString> lines, DnaDocument.Wrap startin = null, Action<IEnumerable<string>> detailer = null, bool trimends = true)
        {
            startin = startin ?? Main;
            var selin = new HashSet<Wrap>(DnaDocument.Wrap.Cmp);
            if (lines == null || !lines.Any())
            {
                var w = new Wrap(new XElement("struct",
                    new XAttribute("header", "Please supply a filter")));
                selin.Add(w);
                return selin;
            }

            CT.Platform pf = MyPlatform;
            detailer = detailer ?? NoDetail;
            foreach (var s in lines)
            {
                QualifySingleTags(s, pf);
                // The detailer sees the line text first, then either the mapped IdChain or the
                // failure marker.
                detailer(PeelOne(s.ToString));
                var w = MapFilter(startin, s);
                if (w != null)
                {
                    detailer(PeelOne(w.IdChain));
                    if (!selin.Add(w))
                    {
                        // Add returned false, so an equal member is already in the set; the new
                        // chain is merged into it.
                        var consolidate = selin.First(k => Wrap.SameWrap(k, w));
                        consolidate.Merge(w);
                    }
                }
                else detailer(SingleString("====FAILED======"));
            }
            if (trimends)
            {
                foreach (var w in selin.ToArray()) if (!TrimEndStructs(w)) selin.Remove(w);
            }
            return selin;
        }
        /// <summary>
        /// Only the exact, case-sensitive value "True" counts as protected.
        /// </summary>
        private static bool Protected(XElement x)
        {
            if (x == null) return false;
            var xa = x.Attribute("protect");
            if (xa == null) return false;
            return xa.Value == "True";
        }
        private static string VersionIn(XElement x)
        {
            if (x == null) return null;
            var xa = x.Attribute("version");
            if (xa == null) return null;
            return xa.Value;           
        }
        /// <summary>
        /// Versions stamp serialized markers; Deserialize rejects markers whose version differs.
        /// Setting null, empty or whitespace removes the attribute, and the setter does nothing
        /// when no document is loaded.
        /// </summary>
        public string Version
        {
            get
            {
                return VersionIn(Doc?.Root);
            }
            set
            {
                var e = Doc?.Root;
                if (e == null) return;
                if (string.IsNullOrEmpty(value) || value.Trim().Length == 0) value = null;
                e.SetAttributeValue("version", value);
            }
        }

        public DnaDocument.Marker Deserialize(XElement mk)
        {
            return DnaDocument.Marker.Deserialize(mk, this);
        }
        public DnaDocument.Markers DeserializeList(XElement mks)
        {
            DnaDocument.Markers ret = new Markers();
            ret.Deserialize(mks, this);
            return ret;
        }
        public DnaDocument.Markers DeserializeList(string mks)
        {
            var ret = new Markers();
            ret.Deserialize(mks, this);
            return ret;
        }

        /// <summary>
        /// Map from node id to element. While it is null, Lookup returns null and Deserialize
        /// returns an empty list.
        /// </summary>
        private Dictionary<int, XElement> usedict = null;
        /// <summary>
        /// Error kept from building the id map; QualityCheck returns it ahead of any marker check.
        /// </summary>
        private Exception usedicterr = null;
        /// <summary>
        /// Ids below begindynamicid that QualityCheck accepts.
        /// </summary>
        private HashSet<int> knownids = new HashSet<int>();
        /// <summary>
        /// Markers with these ids, and their whole subtrees, are silently dropped by SolveMarker.
        /// </summary>
        private HashSet<int> disabledids = new HashSet<int>();
        /// <summary>
        /// Synthesized "i" elements keyed by parsed form position; their ids run from
        /// begindynamicid upward in creation order.
        /// </summary>
        private Dictionary<FormPageOrd, XElement> dynamicnodes = new Dictionary<FormPageOrd, XElement>();

        /// <summary>
        /// Reverses ToSingleString: "A,B" gives {"A","B"}, AlwaysActive gives a set holding only
        /// it, and null or empty gives null.
        /// </summary>
        private static HashSet<string> FromSingleString(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            if (s == AlwaysActive) return new HashSet<string> { AlwaysActive };
            return new HashSet<string>(s.Split(','));
        }
        /// <summary>
        /// AlwaysActive absorbs every other entry, so {"A","ALWAYS"} gives "ALWAYS". An empty or
        /// null set gives null.
        /// </summary>
        private static string ToSingleString(HashSet<string> li)
        {
            if (li == null || !li.Any()) return null;
            if (li.Contains(AlwaysActive)) return AlwaysActive;
            return string.Join(",", li.ToArray());
        }
        public static bool NotNullMarker(Marker m) { return m != null; }
        /// <summary>
        /// Each Wrap and its filtered children become nested Markers carrying the filter,
        /// conditions, activators and mods. The list is stamped with the current Version.
        /// </summary>
        public Markers Serialize(IEnumerable<DnaDocument.Wrap> wrappers)
        {
            Markers ret = new Markers();
            ret.Ver = Version;
            if (wrappers != null)
            {
                Func<DnaDocument.Wrap, DnaDocument.Marker> solve = null;
                solve = k =>
                {
                    int? id = k.Id;
                    DnaDocument.Marker m = null;
                    // Serializing fails as a whole on any wrap without a positive id; nothing
                    // partial is returned.
                    if (id == null || id < 1) throw new Exception("Unable to serialize a dna Wrap with invalid or missing node id.");
                    m = new Marker
                    {
                        id = id.Value,
                        filt = k.FilterExpr,
                        conditionlist = k.ConditionList,
                        activators = ToSingleString(k.Sources),
                        mods = k.Mods,
                    };
                    // A dynamic node lives only in dynamicnodes and not in the definition, so the
                    // element itself travels with the marker; SolveMarker prefers mi.direct over a
                    // lookup by id.
                    if (id >= begindynamicid) m.direct = k.X;
                    // Children are converted recursively with the same function, so the marker
                    // tree mirrors FilteredChildren.
                    if (k.FilteredChildren.Any())
                    {
                        m.children = k.FilteredChildren.Select(solve).Where(NotNullMarker).ToList();
                    }
                    return m;
                };
                foreach (var w in wrappers)
                {
                    // The main node (the folder, GetInputs' start) has no id: its inputs stand at the top.
                    if (w.IsMain && w.Id == null) { ret.AddRange(w.FilteredChildren.Select(solve).Where(NotNullMarker)); continue; }
                    var m = solve(w);
                    if (m != null) ret.Add(m);
                }
            }
            return ret;
        }
        /// <summary>
        /// Returns the first invalid marker found depth-first, or null when every marker is valid.
        /// An id is valid when it is positive, below begindynamicid + dynamicnodes.Count, and, if
        /// static, in knownids. With three dynamic nodes, 100002 passes and 100003 fails. The
        /// version is not checked here.
        /// </summary>
        public System.Exception QualityCheck(DnaDocument.Markers m)
        {
            if (m == null) return new Exception("The markers list is null.");
            if (usedicterr != null) return usedicterr;
            Func<DnaDocument.Marker, System.Exception> solve = null;
            solve = mi =>
            {
                if ((mi.id <= 0 || mi.id >= begindynamicid + dynamicnodes.Count) || (mi.id < begindynamicid && !knownids.Contains(mi.id))) return new Exception("Unmapped marker " + mi.id);
                if (mi.children != null)
                {
                    // A marker's children are checked only after the marker itself has passed.
                    return mi.children.Select(solve).FirstOrDefault(g => g != null);
                }
                return null;
            };
            return m.Select(solve).FirstOrDefault(g => g != null);
        }
        public XElement Lookup(int id)
        {
            if (usedict == null) return null;
            XElement ret = null;
            if (!usedict.TryGetValue(id, out ret)) return null;
            return ret;
        }
        /// <summary>
        /// Null markers or an unbuilt id map give an empty list, but a version mismatch gives null,
        /// so callers can tell the two apart. An unknown id throws from SolveMarker.
        /// </summary>
        public List<DnaDocument.Wrap> Deserialize(DnaDocument.Markers m)
        {
            if (m == null) return new List<Wrap>();
            if (m.Ver != Version) return null;
            if (usedict == null) return new List<Wrap>();
            return m.Select(SolveMarker).Where(NotNull).ToList();
        }
        private static bool NotNull(Wrap w) { return w != null; }
        /// <summary>
        /// mi.direct takes precedence over the id map. An id found in neither throws, and the
        /// activators are added to the message unless they are AlwaysActive.
        /// </summary>
        private Wrap SolveMarker(DnaDocument.Marker mi)
        {
            if (disabledids.Contains(mi.id)) return null;
            XElement x = mi.direct;
            if (x == null && !usedict.TryGetValue(mi.id, out x))
            {
                var ret = ("Unable to deserialize a marker with id '" + mi.id + "': value invalid or not found in master dna.");
                if (!string.IsNullOrWhiteSpace(mi.activators) && mi.activators != AlwaysActive) ret += (" (Activated by " + mi.activators + ")");
                throw new Exception(ret);
            }
            Wrap w = new Wrap(x)
            {
                FilterExpr = mi.filt,
                ConditionList = mi.conditionlist,
                Sources = FromSingleString(mi.activators),
                Mods = mi.mods,
            };
            // Disabled children are dropped recursively in the same way as top-level markers.
            if (mi.children != null) w.FilteredChildren = mi.children.Select(SolveMarker).Where(NotNull).ToList();
            return w;
        }
        public const string AlwaysActive = "ALWAYS";
        public const int begindynamicid = 100000;
        /// <summary>
        /// Resolves "forms:&lt;key&gt;" to a dynamic node, creating one when the key is new. The
        /// second lookup under the lock makes racing callers share one node and keeps ids dense:
        /// the first node gets 100000, the next 100001. Strings that parse to the same key share a
        /// node that keeps the first string's dpoint.
        /// </summary>
        internal XElement _GetBlue(string s)
        {
            if (s == null || !s.StartsWith("forms:")) return null;
            var k = s.Substring(6);
            var fpk = new FormPageOrd(k, 0, 0, null);
            if (fpk.Empty) return null;
            lock(dynamicnodes)
            {
                if (dynamicnodes.TryGetValue(fpk, out XElement gk)) return gk;
            }
            var n = new XElement("i");
            n.SetAttributeValue("dpoint", s);
            lock (dynamicnodes)
            {
                if (dynamicnodes.TryGetValue(fpk, out XElement l)) return l;
                n.SetAttributeValue("id", (begindynamicid + dynamicnodes.Count).ToString());
                dynamicnodes[fpk] = n;
            }
            return n;
        }
        /// <summary>
        /// Each call wraps the same cached element in a new Wrap.
        /// </summary>
        internal Wrap GetBlue(string s)
        {
            XElement x = _GetBlue(s);
            return x == null ? null : new Wrap(x);
        }
        /// <summary>
        /// Returns a new Wrap over frm's element with exactly one filtered child: the first child
        /// chain that Explore matches. Failing that, a single remaining segment resolves to a
        /// dynamic node. It returns null when neither works.
        /// </summary>
        private Wrap MapFilter(Wrap startin, SteppedString s)
        {
            if (string.IsNullOrEmpty(s.Path) || startin == null) return null;
            if (s.Path.Contains("circular_")) return null;//clutters up and we don't want to see
            Wrap frm = startin;
            SteppedString.Step[] segs = null;
            // An "MF1/" path drops its first step and always starts from Main, whatever startin
            // is.
            if (s.Path.StartsWith("MF1/"))
            {
                segs = s.mysteps.Skip(1).ToArray();
                frm = Main;
            }
            else segs = s.mysteps;
            segs = segs.Select(si => CleanSegment(si)).ToArray();
            var oth = new Wrap(frm.X);
            Wrap exl = null;
            foreach (var fr in frm.Children)
            {
                exl = Explore(fr, segs);
                if (exl != null)
                {
                    oth.FilteredChildren.Add(exl);
                    return oth;
                }
            }
            if (segs.Length == 1 && (exl = GetBlue(segs[0].orig)) != null)
            {
                oth.FilteredChildren.Add(exl);
                return oth;
            }
            return null;
        }
        /// <summary>
        /// Matches input segment s1 against node segment s2 and resets modf first. An exact orig
        /// match succeeds. If s2 extends s1, the match needs the Partial flag. If s1 extends s2,
        /// the next extra filter must be a position filter that is allowed by the List flag or is
        /// exactly "position()='0']". Then modf holds the extra filters: s2 [A='1'] against s1
        /// [A='1', position()='2'] gives "[position()='2']".
        /// </summary>
        private static bool ActivateSegment(SteppedString.Step s1, SteppedString.Step s2, DnaDocument.ActivationFlags g, ref string modf)
        {
            modf = null;
            if (s1.orig == s2.orig) return true;
            if (s2.StartsWith(s1))
            {
                if ((g & DnaDocument.ActivationFlags.Partial) == 0) return false;
                return true;
            }
            if (s1.StartsWith(s2))
            {
                int flc = s2.filters.Length;
                if (s1.filters.Length > flc)
                {
                    var nextfilter = s1.filters[flc];
                    if (nextfilter.StartsWith("position()='"))
                    {
                        if ((g & DnaDocument.ActivationFlags.List) != 0 || nextfilter == "position()='0']")
                        {
                            modf = ("[" + string.Join("[", s1.filters.Skip(flc).ToArray()));
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Requires node segments cparts to match a prefix of parts, and needs at least one of
        /// them, since cparts[ln - 1] is read. Only the last segment may match partially. It
        /// returns the unconsumed rest, an empty array when parts is fully consumed, or null on
        /// mismatch. Because each call resets modf, only the last segment's modifier survives.
        /// Example: parts [a,b,c] against cparts [a,b] gives [c].
        /// </summary>
        private static SteppedString.Step[] Activates(SteppedString.Step[] parts, SteppedString.Step[] cparts, DnaDocument.ActivationFlags g, ref string modf)
        {
            int ln = cparts.Length;
            if (ln > parts.Length) return null;
            for (int i = 0; i < ln - 1; i++) if (!ActivateSegment(parts[i], cparts[i], g & ~ActivationFlags.Partial, ref modf)) return null;
            if (!ActivateSegment(parts[ln - 1], cparts[ln - 1], g, ref modf)) return null;
            if (ln == parts.Length) return new SteppedString.Step[] { };
            return parts.Skip(ln).ToArray();
        }
        /// <summary>
        /// Filters without '=' sort before those with '=', and string.Compare orders within each
        /// group. "x" against "a=1" gives -1.
        /// </summary>
        public static int FilterOrder(string a, string b)
        {            
            bool da = a.Contains('=');
            bool db = b.Contains('=');
            if (da != db)
            {
                if (da) return 1;
                return -1;
            }
            return string.Compare(a, b);
        }

        /// <summary>
        /// Changes the step in place and returns it.
        /// </summary>
        public SteppedString.Step CleanSegment(SteppedString.Step dirty)
        {
            if (!dirty.filters.Any()) return dirty;
            while (true)
            {
                var ff = dirty.filters;
                // Trailing "position()='0']" entries that follow another position filter are
                // removed repeatedly, so [position()='3', position()='0', position()='0'] becomes
                // [position()='3']. The loop always leaves at least one filter.
                if (ff.Last() == "position()='0']" && ff.Length > 1 && ff[ff.Length - 2].StartsWith("position()="))
                {
                    dirty.RemoveLastFilter();
                }
                else
                {
                    break;
                }
            }
            // After this removal the list may be empty, which the check below handles.
            if (dirty.filters.Last() == "sort()='$$155']")
            {
                dirty.RemoveLastFilter();
            }

            // The rest rewrites filters only for the *CT7576 step and needs both platform lookups.
            if (dirty.mainsymb != "*CT7576" || !dirty.filters.Any()) return dirty;
            var pf = TargetRepository?.Get<CT.ILookupSymbol>("Platform");
            var lu = TargetRepository?.Get<CT.ILookupTran>("Platform");
            if (pf == null || lu == null) return dirty;
            var sym = pf.LookupSymbol("CT7576");
            if (sym == null) return dirty;
            var top = sym.Owner;
            var newf = new List<string>();
            foreach (var f in dirty.filters)
            {
                char bracket = '=';
                // The key is the text before the first '='. The value has its closing brackets
                // trimmed, an optional leading non-quote marker character stored in bracket, and
                // its quotes removed. "K=D'x']" gives key K, bracket 'D', value x. Without '=',
                // the value is null.
                var key = f.Split('=')[0];
                var val = f.Split('=').Skip(1).Select(vv => vv.TrimEnd(']')).FirstOrDefault();
                if (val != null && val.Length > 0 && val[0] != '\'')
                {
                    bracket = val[0];
                    val = val.Substring(1);
                }
                if (val != null) val = val.Trim('\'');
                // $$40 filters are not copied; they only narrow top to a type derived from it. A
                // single $$40 filter naming top is inserted at the front afterwards.
                if (key == "$$40")
                {
                    if (val == null) continue;
                    var v = lu.LookupTran(val);
                    if (v == top) continue;
                    if (v.DerivedFrom(top)) top = v;
                    continue;
                }
                if (key == "position()")
                {
                    newf.Add(f);
                    continue;
                }
                var sym2 = pf.LookupSymbol(key);
                if (sym2 == null) continue;
                var owner = sym2.Owner;
                // A filter is kept when its symbol's owner is top, derives from top (which then
                // narrows top), or may be contained in top.
                if (owner == top)
                {
                    newf.Add(f);
                    continue;
                }
                if (owner.DerivedFrom(top))
                {
                    top = owner;
                    newf.Add(f);
                    continue;
                }
                if (top.MayContain(sym2))
                {
                    newf.Add(f);
                    continue;
                }
                // Filters with a 'D' marker and a value, or '=' with an empty value, are dropped
                // quietly.
                if ((bracket == 'D' && !string.IsNullOrEmpty(val)) || (bracket == '=' && string.IsNullOrEmpty(val)))
                {
                    continue;
                }
                // Any other filter that does not fit top replaces the whole list with a filter
                // that cannot match and stops the loop.
                newf.Clear();
                newf.Add("XY9999='impossible']");
                break;
            }
            newf.Insert(0, "$$40='" + top + "']");
            dirty.filters = newf.ToArray();
            return dirty;
        }
        /// <summary>
        /// Depth-first search from node j. Null segments reject the node. Empty segments make the
        /// node pass every segment down to its children. Otherwise the node consumes a prefix
        /// through Activates, taking its modifier as FilterExpr. The first matching child wins, and
        /// a single leftover segment can resolve to a dynamic node.
        /// </summary>
        private Wrap Explore(Wrap j, SteppedString.Step[] segs)
        {
            var jsegs = j.Segments(this);
            if (jsegs == null) return null;
            var ret = new Wrap(j.X);
            if (jsegs.Length > 0)
            {
                var actf = ActivationFlags.None;
                if (j.IsList) actf |= ActivationFlags.List;
                if (j.Partial) actf |= ActivationFlags.Partial;
                string modf = null;
                var ml = Activates(segs, jsegs, actf, ref modf);
                if (ml == null) return null;
                ret.FilterExpr = modf;
                // All segments consumed: this node ends the chain.
                if (ml.Length == 0) return ret;
                segs = ml;
            }

            var x = j.Children;
            Wrap oth = null;
            if (x != null)
            {
                foreach (var y in x)
                {
                    oth = Explore(y, segs);
                    if (oth != null)
                    {
                        ret.FilteredChildren.Add(oth);
                        return ret;
                    }
                }
            }
            if (segs.Length == 1 && (oth = GetBlue(segs[0].orig)) != null)
            {
                ret.FilteredChildren.Add(oth);
                return ret;
            }
            return null;
        }

        /// <summary>
        /// Returns a single placeholder Wrap when nothing is loaded, but an array holding one Wrap
        /// over the root otherwise, so callers get different types.
        /// </summary>
        public object Top
        {
            get
            {
                if (Doc == null || Doc.Root == null) return new Wrap(new XElement("struct", new XAttribute("header", "Nothing loaded")));
                return new Wrap[] { new Wrap(Doc.Root) };
            }
        }
    }

}
