/*
 * Builds input lists from a loaded dna and keeps a cache of dna bindings that are fetched over the
 * web. GetInputs runs analysis passes over an InputDeps and turns the results into a sorted list
 * of Wraps. All binding methods share the dnabindings dictionary and lock it around each lookup or
 * change. The dictionary is keyed by form, page, key and level, and each entry is a PullField
 * holding Markers, an Exception, or nothing yet. PreloadDnabinding fills a whole page through a
 * "$$all" entry, which GetDnaBinding checks before fetching a single level-0 key. The Doubt
 * methods drop entries and FakeSet them so that readers notice the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Net.Cache;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DoScript;
using CT;
using CT.Net;

namespace TorraVio
{
    public partial class DnaDocument : PropertyNotifier, IRestartableResource
	{
        /// <summary>
        /// Returns an empty list when outputscripts is empty, when loadeddna or its platform is
        /// null, or when the passes find no results. Otherwise it filters the pass results from a
        /// chosen start Wrap, then adds buddies, sort keys and headers. It may then apply KeepGuest
        /// or Flatten, and it sorts last.
        /// </summary>
        public static List<Wrap> GetInputs(String outputscripts, ITran startfromType, DnaDocument loadeddna, Action<String, bool> progressnotify = null, bool all = true, bool flatten = false, bool detailed = false, int maxtimeseconds = InputDeps.standardLimitSeconds)
        {
            // A null callback is replaced with NoNotify, so later calls need no null checks.
            progressnotify = progressnotify ?? NoNotify;
            if (String.IsNullOrEmpty(outputscripts))
            {
                progressnotify("No output provided for analysis.", true);
                return new List<Wrap>();
            }
            if (loadeddna == null)
            {
                progressnotify("No dna dictionary provided.", true);
                return new List<Wrap>();
            }
            Platform platform = loadeddna.MyPlatform;
            if (platform == null)
            {
                progressnotify("No Platform provided.", true);
                return new List<Wrap>();
            }
            // Detail lines go to NoDetail unless detailed is set. In that case they go to
            // WriteDetail, which is first called once with null before any real lines.
            Action<IEnumerable<string>> donotify = NoDetail;
            if (detailed) {
                donotify = WriteDetail;
                donotify(null);
            }
            InputDeps deps = new InputDeps();
            deps.Init(outputscripts, platform, startfromType, loadeddna.Symbols, loadeddna.Replacements, loadeddna.InspectItem);
            // At the standard limit (the default) the quitafter preset by Init is kept; any other positive
            // value replaces it, and zero or negative values are ignored.
            if (maxtimeseconds!= InputDeps.standardLimitSeconds && maxtimeseconds > 0) deps.quitafter = DateTime.Now + TimeSpan.FromSeconds(maxtimeseconds);

            progressnotify("Computing inputs...", false);
            donotify(SingleString("Computing inputs..."));
            IEnumerable<string> divider = SingleString("-----------------------------------------------");

            // DoPass gets the deadline on each pass and stops the loop by returning false. The cap
            // of 16 bounds the loop even if DoPass keeps returning true.
            for (int limits = 0; limits < 16; limits++)
            {
                if (!deps.DoPass(deps.quitafter)) {
                    break;
                }
                // For example, a second pass that leaves 5 results reports "Pass 2: 5 results.",
                // and the detail copy gets two extra dots.
                String m = "Pass " + (limits + 1) + ": " + (deps.Result.Count) + " results.";
                progressnotify(m, false);
                donotify(divider);
                donotify(SingleString(m + ".."));
                donotify(deps.Result.Keys.Select((ky) => ky.ToString()));
            }

            progressnotify("Removing incompatible paths...", false);
            deps.RemoveStupid(startfromType);
            progressnotify("Simplifying...", false);
            deps.Simplify(platform);

            donotify(divider);
            donotify(SingleString("Removed incompatible paths and simplified..."));

            progressnotify("Activating inputs...", false);
            Wrap wstart = null;
            bool usemain = true;
            // Main is used unless a start type is given, a type is found under the fixed lookup
            // key, and the start type does not derive from it. If the lookup finds nothing, Main
            // is kept.
            if(startfromType != null)
            {
                ITran crwit = platform.LookupTran("51.$$");
                if (crwit != null)
                {
                    if (!startfromType.DerivedFrom(crwit))
                        usemain = false;
                }
            }
            if (usemain)
                wstart = loadeddna.Main;
            else
            {
                // Matching compares TemplateFor with the start type's string form. When nothing
                // matches, the failure is logged and the last path start is used instead.
                wstart = loadeddna.PathStarts.FirstOrDefault((ps) => ps.TemplateFor == startfromType.ToString());
                if (wstart == null)
                {
                    ErrorManagement.WriteToLog("-----------DNA unable to generate a binding from form context type " + startfromType + ": no such template in dna.--------------\r\n");
                    wstart = loadeddna.PathStarts.Last();
                }
            }
            // This check runs after the start is chosen, so a missing template is still logged
            // even when there are no results.
            if (!deps.Result.Any()) return new List<Wrap>() { };
            // Only the keys of the pass results are passed to ApplyFilter, together with the start
            // Wrap and the detail callback.
            var active = loadeddna.ApplyFilter(deps.Result.Keys.ToList(), wstart, donotify, true);
            List<Wrap> wraps = active.ToList();
            loadeddna.AutoBuddies(wraps, null);
            AssignSortKeys(null, wraps);

            // usemain is passed on so that headers and flattening can follow the same choice of
            // start.
            AssignHeaders(usemain, wraps, null, null, null);
            // With all set to false, the list is narrowed by KeepGuest before any flattening.
            if (!all)
                wraps = KeepGuest(wraps, null);
            if (flatten)
            {
                progressnotify("Organizing " + deps.Result.Count + " activated inputs...", false);
                wraps = Flatten(wraps, usemain, null);
            }
            // Sorting comes last so that the order follows the sort keys even after Flatten has
            // rebuilt the list.
            SortKeySort(wraps);
            return wraps;

        }

        /// <summary>
        /// Drops every cached binding of one form, across all pages, keys and levels. Form numbers
        /// of zero or below are ignored. The FakeSet callbacks are gathered while the lock is held
        /// and fired only after it is released, so handlers run without holding dnabindings.
        /// </summary>
        public void DoubtDnaBinding(int form)
        {
            if (form <= 0) return;

            OneShotEvent bunchoftrouble = new OneShotEvent();
            lock (dnabindings)
            {
                // The matching keys are copied to a list first, because the loop removes entries
                // from the dictionary it would otherwise be enumerating.
                List<FormPageOrdLevel> form_keys = dnabindings.Keys.Where((ky) => ky.f == form).ToList();
                foreach (FormPageOrdLevel fk in form_keys)
                {
                    PullField<Object> l = dnabindings[fk];
                    if (l != null) bunchoftrouble.Add(l.FakeSet);
                    dnabindings.Remove(fk);
                }
            }
            bunchoftrouble.Fire();
        }

        /// <summary>
        /// Stores a new value for one key and level. A null or childless wi gives a null value. If
        /// deserializing wi throws, the exception itself is stored as the value, so readers see the
        /// failure.
        /// </summary>
        public void UpdateDnaBinding(byte level, int form, int pg, string key, XElement wi)
        {
            FormPageOrdLevel fpol = new FormPageOrdLevel(null, form, pg, key);
            if (fpol.Empty) return;
            fpol.level = level;
            Object r = null;
            if (wi != null && wi.HasElements)
            {
                Markers m = null;
                try
                {
                    m = DeserializeList(wi);
                    r = m;
                }
                catch(Exception e)
                {
                    r = e;
                }
            }
            PullField<Object> l = null;
            lock (dnabindings)
            {
                // With no entry yet, one is created only for a non-null value. An existing entry
                // is Set outside the lock, and this can set it to null.
                if (!dnabindings.TryGetValue(fpol, out l) || l == null)
                {
                    if (r == null) return;
                    dnabindings[fpol] = new PullField<object>(r) { MainThreadNotify = MarkDirty.DoNothing };
                    return;
                }
            }
            l.Set(r);
        }
        /// <summary>
        /// Removes the entry for one form, page and key at each of levels 0, 1 and 2. Each removed
        /// entry is FakeSet outside the lock.
        /// </summary>
        public void DoubtDnaBinding(int form, int pg, string key)
        {
            FormPageOrdLevel fpol = new FormPageOrdLevel(null, form, pg, key);
            if (fpol.Empty) return;
            for (byte level = 0; level < 3; level ++)
            {
                fpol.level = level;
                PullField<Object> l = null;
                lock (dnabindings)
                {
                    if (!dnabindings.TryGetValue(fpol, out l)) continue;
                    dnabindings.Remove(fpol);
                }
                if (l != null)
                    l.FakeSet();
            }
        }

        /// <summary>
        /// Keys that FormPageOrdLevel reports as Empty give null. Otherwise the level is attached
        /// and the lookup goes through the FormPageOrdLevel overload.
        /// </summary>
        public Markers GetDnaBinding(IMarkDirty h, byte level, int form, int pg, string key)
        {
            FormPageOrdLevel fpol = new FormPageOrdLevel(null, form, pg, key);
            if (fpol.Empty) return null;
            fpol.level = level;
            return GetDnaBinding(h, fpol);
        }


        /// <summary>
        /// Only the first call for a form and page sends a request. Later calls return at once,
        /// even while it is pending or after it has failed. For example, target "T", form 3 and
        /// page 2 send the spec "T:3/2".
        /// </summary>
        public async Task PreloadDnabinding(int fm, int pg)
        {
            FormPageOrdLevel part = new FormPageOrdLevel(null, fm, pg, "$$all");
            PullField<object> obx;
            lock (dnabindings)
            {
                // The placeholder is added under the lock before any awaiting, so two concurrent
                // callers cannot both fetch the same page.
                if (dnabindings.ContainsKey(part)) return;
                dnabindings[part] = obx = new PullField<object>() { MainThreadNotify = MarkDirty.DoNothing };
            }
            if (TargetRepository == null)
            {
                obx.Set(new Exception("No target repository defined."));
                return;
            }
            string targ = TargetRepository.Get<string>("Target");
            if (String.IsNullOrEmpty(targ))
            {
                obx.Set(new Exception("Target is unknown."));
                return;
            }
            WebManager wm = new WebManager("Fetching dna input bindings for form " + fm + ", pg " + pg) {
                Url = Values.PublicWebCall("bindings.aspx"),
                CacheLevel = RequestCacheLevel.BypassCache,
                RetryCount = 1
            };
            wm.SetParam("method", "GetDNA");
            wm.SetParam("spec", targ + ":" + fm + "/" + pg);
            // Errors reported through OnError and errors thrown by the fetch both go to
            // OnFetchError, which sets the exception on every entry of this form and page. A
            // thrown error is also rethrown to the caller.
            wm.OnError = (xx) => OnFetchError(xx, part);
            try
            {
                string r = await wm.FetchTaskAsync();
                ParseReplyBindings(r, part);
            }
            catch (Exception ex)
            {
                OnFetchError(ex, part);
                throw;
            }
        }


        /// <summary>
        /// The "$$all" page entry is never returned as a binding. An existing entry is just read. A
        /// new entry at level 1 or 2 is always fetched. A new level-0 entry first consults the
        /// page's "$$all" entry, if there is one.
        /// </summary>
        public Markers GetDnaBinding(IMarkDirty m, FormPageOrdLevel lord)
        {
            if (lord.Empty || lord.ord == "$$all") return null;
            PullField<Object> l = null;
            bool fetch = false;
            bool nodata = false;
            lock (dnabindings)
            {
                if (!dnabindings.TryGetValue(lord, out l) || l == null)
                {
                    dnabindings[lord] = l = new PullField<object>() { MainThreadNotify = MarkDirty.DoNothing };

                    if (lord.level > 0)
                    {
                        fetch = true;
                    }
                    else
                    {
                        FormPageOrdLevel all = new FormPageOrdLevel(null, lord.f, lord.p, "$$all");
                        PullField<Object> pfo;
                        // If the preload entry already holds a value, the page reply has been
                        // handled and had nothing for this key, so the binding is set to empty
                        // Markers. If the preload entry is still empty, no request is sent,
                        // because the page reply will fill the new entry.
                        if (dnabindings.TryGetValue(all, out pfo) && pfo != null)
                        {
                            if (pfo.Look != null) l.Set(new Markers());
                            else nodata = true;
                        }
                        else
                            fetch = true;
                    }
                }
            }
            if (!fetch)
            {
                Object i = l.Get(m);
                // A null value, which means nothing has arrived yet, is reported through m.Indet
                // instead of null.
                return i == null ? m.Indet<Markers>(null) : i as Markers;
            }
            if (TargetRepository == null)
            {
                l.Set(new Exception("No target repository defined."));
                return null;
            }
            // When a handle is given, the target is read for that handle. Otherwise the
            // repository-wide value is used.
            string targ = m == null ? TargetRepository.Get<string>("Target") : TargetRepository.Get<string>(m.GetHandle(), "Target");
            if (String.IsNullOrEmpty(targ))
            {
                l.Set(new Exception("Target is unknown."));
                return null;
            }
            WebManager wm = new WebManager("Fetching dna input bindings for " + lord) { RetryCount = 1 , Url = Values.PublicWebCall("bindings.aspx")};
            wm.CacheLevel = RequestCacheLevel.BypassCache;
            // Levels 1 and 2 ask GetLevel with the level sent as "-1" or "-2". Any other level
            // uses GetDNA with "target:" followed by the key's string form.
            if (lord.level == 1 || lord.level == 2)
            {
                wm.SetParam("method", "GetLevel");
                wm.SetParam("target", targ);
                wm.SetParam("level", lord.level == 1 ? "-1" : "-2");
                wm.SetParam("form", lord.f + "");
                wm.SetParam("page", lord.p + "");
                wm.SetParam("key", lord.ord);
                wm.SetParam("elem", "dna");
            }
            else
            {
                wm.SetParam("method", "GetDNA");
                wm.SetParam("spec", targ + ":" + lord);
            }
            // A WebServerHandle is served synchronously, and its OnError hears about both fetch
            // and parse failures. A null or non-async handle is also served synchronously. An
            // async handle starts a callback fetch and gets whatever is cached now.
            WebServerHandle wsh = m as WebServerHandle;
            if (wsh != null)
            {
                Exception ev = null;
                string res = wm.Fetch(ref ev);
                if (ev != null)
                {
                    OnException(ev, lord);
                    wsh.OnError(ev);
                }
                else ProcessReply(res, lord, wsh.OnError);
                return l.Get(m) as Markers;
            }
            if (m == null || !m.Async)
            {
                Exception ev = null;
                string res = wm.Fetch(ref ev);
                if (ev != null) OnException(ev, lord);
                else ProcessReply(res, lord, null);
                return l.Get(m) as Markers;
            }
            if (!nodata)
            {
                wm.OnError = (xx) => OnException(xx, lord);
                wm.Fetch((str) => ProcessReply(str, lord, null));
            }
            Object o = l.Get(m);
            return o == null ? m.Indet<Markers>(null) : o as Markers;
        }
        /// <summary>
        /// Sets the exception on this one entry only. Nothing happens if the entry has already been
        /// removed, for example by a Doubt call.
        /// </summary>
        private void OnException(Exception ex, FormPageOrdLevel fpo)
        {
            if (fpo.Empty) return;

            if (ex == null) return;
            PullField<Object> l = null;
            lock (dnabindings)
            {
                if (!dnabindings.TryGetValue(fpo, out l) || l == null) return;
            }
            l.Set(ex);
        }
        /// <summary>
        /// Sets the exception on every entry with the same form and page, at any key or level. This
        /// happens only while the entry that failed is still cached.
        /// </summary>
        private void OnFetchError(Exception ex, FormPageOrdLevel fpo)
        {
            if (fpo.Empty) return;

            if (ex == null) return;
            PullField<Object> l = null;
            lock (dnabindings)
            {
                if (!dnabindings.TryGetValue(fpo, out l) || l == null) return;
                foreach (var dnab in dnabindings.Where((dnab) => dnab.Key.f == fpo.f && dnab.Key.p == fpo.p && dnab.Value != null))
                {
                    dnab.Value.Set(ex);
                }
            }
        }

        /// <summary>
        /// Each dna element needs a key attribute and must deserialize, or it is skipped without
        /// notice. Results are always stored at level 0. Any failure to parse the reply as a whole
        /// goes to OnFetchError.
        /// </summary>
        private void ParseReplyBindings(string s, FormPageOrdLevel fpo)
        {
            if (fpo.Empty) return;

            try
            {
                XElement xx = XElement.Parse(s);
                List<XElement> dnaxx = xx.nsElements("dna").ToList();
                Dictionary<FormPageOrdLevel, Markers> results = new Dictionary<FormPageOrdLevel, Markers>();
                PullField<Object> l;
                foreach (XElement dd in dnaxx)
                {
                    string k = dd.Attributes("key").Select((at) => at.Value).FirstOrDefault();
                    if (String.IsNullOrEmpty(k)) continue;
                    Markers r = null;
                    bool fail = true;
                    try
                    {
                        r = DeserializeList(dd);
                        fail = false;
                    }
                    catch
                    {
                    }
                    if (fail)
                    {
                        continue;
                    }
                    FormPageOrdLevel fpol = new FormPageOrdLevel { level = 0, f = fpo.f, p = fpo.p, ord = k };
                    results[fpol] = r;
                }
                lock (dnabindings)
                {
                    // If the page entry was doubted while the request was pending, the reply is
                    // dropped.
                    if (!dnabindings.TryGetValue(fpo, out l) || l == null) return;
                    // Level-0 entries of this page that the reply does not cover get empty
                    // Markers. Readers waiting on keys with no binding then stop waiting, and the
                    // page entry itself is settled the same way.
                    foreach (var dnab in dnabindings.Where((dnab) => dnab.Key.f == fpo.f && dnab.Key.p == fpo.p && dnab.Key.level == 0 && dnab.Value != null))
                    {
                        if (results.ContainsKey(dnab.Key)) continue;
                        dnab.Value.Set(new Markers());
                    }
                    foreach (var k in results)
                    {
                        // Keys in the reply that nobody has asked for yet get new entries, so
                        // later reads find them without a fetch.
                        if (!dnabindings.TryGetValue(k.Key, out l))
                            dnabindings[k.Key] = new PullField<object>(k.Value) { MainThreadNotify = MarkDirty.DoNothing };
                        else l.Set(k.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                OnFetchError(ex, fpo);
            }
        }

        /// <summary>
        /// A deserialization failure is stored on the entry and also handed to moreerror when one
        /// is given. A success is stored only if the entry still exists, and null is returned when
        /// it does not.
        /// </summary>
        private Markers ProcessReply(string s, FormPageOrdLevel fpo, Action<Exception> moreerror)
        {
            if (fpo.Empty) return null;

            Markers m = null;
            PullField<Object> l;
            try
            {
                m = DeserializeList(s);
            }
            catch (Exception e)
            {
                OnException(e, fpo);
                moreerror?.Invoke(e);
                return null;
            }
            lock (dnabindings)
            {
                if (!dnabindings.TryGetValue(fpo, out l) || l == null) return null;
            }
            l.Set(m);
            return m;
        }


        /// <summary>
        /// The recursive call returns false for a null or empty child list. That marks the marker
        /// as a leaf, and only leaves receive src. For example, a root with one childless child
        /// sets activators on the child and leaves the root unchanged.
        /// </summary>
        private static bool MarkLeafSource(List<Marker> m, string src)
        {
            if (m == null || !m.Any()) return false;
            foreach (Marker u in m)
            {
                if (!MarkLeafSource(u.children, src))
                    u.activators = src;
            }
            return true;
        }


        public static List<MyGrouping<BreadCrumb, InputSpec>> BuildGroups(IEnumerable<InputSpec> ili)
        {
            // Grouping is done by each spec's breadcrumb.
            List<MyGrouping<BreadCrumb, InputSpec>> ig = MyGrouping<BreadCrumb, InputSpec>.LinearGroupBy(ili, (g) => g.breadcrumb);
            return ig;

        }
        public static List<MyBranch<BreadCrumb, InputSpec>> BuildTree(IEnumerable<InputSpec> ili)
        {
            List<MyGrouping<BreadCrumb, InputSpec>> ig = MyGrouping<BreadCrumb, InputSpec>.LinearGroupBy(ili, (g) => g.breadcrumb);
            // The same breadcrumb groups are then arranged into branches.
            return MyBranch<BreadCrumb, InputSpec>.Arrange(ig);

        }

        public static List<IVisualElement> BuildVisModel(IEnumerable<Wrap> flatter, dnaHelper helper = null)
        {
            // BuildVisModel passes itself into each InputSpec, so nested models can be built the
            // same way. It keeps only the specs that are IVisualElement.
            return BuildModel(flatter, helper)?.OfType<IVisualElement>()?.ToList();
        }
        public static List<InputSpec> BuildModel(IEnumerable<Wrap> flatter, dnaHelper helper = null)
        {
            int i = 0;
            // The counter is shared by every InputSpec made in one call, so it hands out 0, 1, 2
            // and so on. Specs whose FieldType is null are dropped after they are numbered, which
            // leaves gaps.
            Func<int> numberer = () => {
                var r = i;
                i++;
                return r;
            };
            return flatter.Select((t) => new InputSpec(t,numberer,helper,BuildVisModel)).Where((n)=>n.FieldType != null).ToList();
        }

        /// <summary>
        /// Joins marker ids into "/" paths and records source against each leaf path. For example,
        /// marker "a" with children "b" and "c" adds source under "a/b" and "a/c". Repeated calls
        /// can add the same source to a path more than once.
        /// </summary>
        private void MapSource(Dictionary<string, List<string>> sourcemap, List<Marker> m, string source, string par = null)
        {
            if (sourcemap == null || m == null || String.IsNullOrEmpty(source)) return;
            foreach (Marker u in m)
            {
                string fid = par;
                if (fid != null) fid += "/";
                fid += u.id;
                if (u.children == null || !u.children.Any())
                {
                    List<string> recipients = null;
                    if (sourcemap.TryGetValue(fid, out recipients))
                        recipients.Add(source);
                    else
                        sourcemap[fid] = new string[] { source }.ToList();
                }
                else
                    MapSource(sourcemap, u.children, source, fid);
            }
        }

        /// <summary>
        /// Sends one GetDNA request for all distinct entries and returns the reply's bindings in
        /// reply order. Each kept binding needs a non-blank key and numeric form and page
        /// attributes, at least one marker, and a passing QualityCheck. A DeserializeList failure
        /// is not caught and faults the task.
        /// </summary>
        public async Task<List<Markers>> CollectDNA(String target, List<FormPageOrd> over, Dictionary<string, List<string>> sourcemap = null)
        {
            List<Markers> limark = new List<Markers>();
            if (over == null || String.IsNullOrEmpty(target)) return limark;
            List<FormPageOrd> allfpos = over.Distinct().ToList();
            if (!allfpos.Any()) return limark; // none
            // If no entry has a positive form, nothing is requested.
            if (!allfpos.Select((fpo) => fpo.f).Distinct().Where((j) => j > 0).Any()) return limark; // none
            String url = Values.PublicWebCall("bindings.aspx");
            WebManager wm = new WebManager("fetching bindings for activated inputs") { Url = url };
            wm.SetParam("method", "GetDNA");
            // For example, target "T" with entries (4,2) and (5,0), neither carrying a key, sends
            // spec=['T:4/2','T:5'].
            wm.AppendData("spec=[");
            string separator = string.Empty;
            foreach(FormPageOrd fpo in allfpos)
            {
                if (fpo.f <= 0) continue;
                // Entries with a page and key are sent as "target:fpo", with only a page as
                // "target:f/p", and with no page as "target:f"; all are quoted in one bracketed,
                // comma-separated list.
                wm.AppendData(separator);
                // The separator is switched only after a kept entry, so skipped forms add no stray
                // commas.
                separator = ",";
                if(fpo.p > 0)
                {
                    if(!String.IsNullOrEmpty(fpo.ord))
                        wm.AppendData(string.Format("'{0}:{1}'", target, fpo.ToString()));
                    else
                        wm.AppendData(string.Format("'{0}:{1}/{2}'", target, fpo.f,fpo.p));
                }
                else wm.AppendData(string.Format("'{0}:{1}'", target, fpo.f));
            }
            wm.AppendData("]");

            XElement fff = await wm.FetchXmlTaskAsync();
            // Going from key attributes back to their parent elements keeps only the dna elements
            // that carry a key.
            List<XElement> dds = fff.nsElements("dna").Attributes("key").Select((j) => j.Parent).ToList();
            foreach (XElement ddsi in dds)
            {
                String ddsif = ddsi.Attributes("form").Select((fa) => fa.Value).FirstOrDefault();
                String ddsipg = ddsi.Attributes("page").Select((fa) => fa.Value).FirstOrDefault();
                String ddsio = ddsi.Attributes("key").Select((fa) => fa.Value).FirstOrDefault();
                if (String.IsNullOrWhiteSpace(ddsio)) continue;

                int iddsif = 0;
                if (!Int32.TryParse(ddsif, out iddsif)) continue;
                int iddsipg = 0;
                if (!Int32.TryParse(ddsipg, out iddsipg)) continue;
                Markers mrk = DeserializeList(ddsi);
                Marker fl = mrk?.FirstOrDefault();
                if (fl == null) continue;

                // Bindings that fail the quality check are logged and left out of both the result
                // and sourcemap.
                Exception thr = QualityCheck(mrk);
                if (thr != null)
                {
                    FormPageOrd ddfpo = new FormPageOrd { f = iddsif, p = iddsipg, ord = ddsio };
                    ErrorManagement.WriteToLog("DNA quality problem in binding for " + ddfpo + ": " + thr.Message + "\r\n");
                    continue;
                }
                if(sourcemap != null)
                {
                    FormPageOrd ddfpo = new FormPageOrd { f = iddsif, p = iddsipg, ord = ddsio };
                    string sddfpo = ddfpo.ToString();

                    // Leaf paths are recorded against the binding's FormPageOrd string, built from
                    // the reply's own form, page and key.
                    MapSource(sourcemap, mrk, sddfpo);
                }
                limark.Add(mrk);
            }
            return limark;
        }



    }
}
