/*
 * Turns DNA markers into display-ready Wrap lists. CollectDNA asks the bindings web call for DNA
 * covering the form/page ordinals keyed in issue activations, and attaches deserialized Markers to
 * each matching activation. CombineAllDNA merges markers, either given directly or taken from
 * those annotations, and waits for Loaded. It then deserializes them and runs a fixed pipeline:
 * buddy merging, showable includes, symbol-based type enrichment, sort keys, then headers and
 * flattening or partial flattening, and a final sort. AutoBuddies and QuickDNA run script
 * dependency passes along same-context paths and merge what they find back into the Wraps.
 */
using CT;
using CT.Net;
using CTData;
using BriveRex;
using DictManager;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace TorraVio
{
    public partial class DnaDocument : PropertyNotifier, IRestartableResource
    {
        /// <summary>
        /// Does nothing for a null collection, or when no activation key is a FormPageOrd, so no
        /// request is sent in those cases.
        /// </summary>
        public async Task CollectDNA(string target, IEnumerable<IssuesManager.DNAIssueActivation> collection)
        {
            if (collection == null)
                return;
            // Distinct and the later ContainsKey lookup both rely on FormPageOrd equality.
            var allfpos = collection.SelectMany(c => c.Keys.OfType<FormPageOrd>()).Distinct().ToList();
            var nforms = allfpos.Select(f => f.f).Distinct().ToList();
            if (!nforms.Any()) return;
            var url = Values.PublicWebCall("bindings.aspx");
            var wm = new WebManager("fetching bindings for activated inputs") { Url = url };
            wm.SetParam("method", "GetDNA");
            // The request scope narrows with the input. Keys on forms 3 and 5 append a bracketed
            // list of quoted 'target:ordinal' strings to the body. Keys on form 3 only, over pages
            // 1 and 2, send spec=target:3. Keys on form 3 page 2 only send spec=target:3/2.
            if (nforms.Count > 1)
            {
                wm.AppendData("spec=[");
                wm.AppendData(string.Join(",", allfpos.Select(t => string.Format("'{0}:{1}'", target, t)).ToArray()));
                wm.AppendData("]");
            }
            else
            {
                var npages = allfpos.Select(f => f.p).Distinct().ToList();
                if (npages.Count > 1)
                    wm.SetParam("spec", target + ":" + nforms.First());
                else
                    wm.SetParam("spec", target + ":" + nforms.First() + "/" + npages.First());
            }
            var sx = await wm.FetchXmlTaskAsync();
            // Only dna elements that carry a key attribute are processed; the attribute's Parent
            // is the dna element itself.
            var dds = sx.nsElements("dna").Attributes("key").Select(j => j.Parent).ToList();
            foreach (var ddsi in dds)
            {
                var ddsif = ddsi.Attributes("form").Select(fa => fa.Value).FirstOrDefault();
                var ddsipg = ddsi.Attributes("page").Select(fa => fa.Value).FirstOrDefault();
                //identify the fpo of this one, compare that to the fpos of the input descriptors.
                int iddsif = 0;
                // A dna element whose form or page attribute is missing or not an integer is
                // skipped.
                if (!int.TryParse(ddsif, out iddsif))
                    continue;
                int iddsipg = 0;
                if (!int.TryParse(ddsipg, out iddsipg))
                    continue;
                // The ordinal is rebuilt from the response's form, page and key, so it can be
                // matched against the keys of the activations.
                var myfpo = new FormPageOrd(null, iddsif, iddsipg, ddsi.Attribute("key").Value);
                var matchfpo = collection.Where(j => j.ContainsKey(myfpo)).SelectMany(j => j[myfpo]).ToList();
                // Deserialization runs again for each match, and an empty marker list ends the
                // loop for this dna element.
                foreach (var imatch in matchfpo)
                {
                    var mrk = DeserializeList(ddsi);
                    if (!mrk.Any())
                        break;
                    // The leaf source is marked with this activation's ActivatorString before the
                    // markers are attached as its annotation.
                    MarkLeafSource(mrk, imatch.ActivatorString);
                    imatch.Annotate<Markers>(mrk);
                }
            }
        }

        /// <summary>
        /// Polls Loaded once a second. With k starting at 10, Loaded is checked 11 times with 10
        /// delays, so the method throws after roughly ten seconds without loading.
        /// </summary>
        public async Task AssureLoaded()
        {
            int k = 10;
            while (true)
            {
                if (Loaded)
                    break;
                if (k <= 0)
                    throw new Exception("Timeout waiting for dna.xml to be loaded");
                await Task.Delay(1000);
                k--;
            }
        }

        #region condense a template hierarchy going posssibly all the way back to context mode: outermost to target mode: innermost; serve up in the dynamic dom tree

        /// <summary>
        /// A null Wrap counts as a change. Template and "o" wraps never change context. An "i" wrap
        /// changes it only when its DataPoint contains '/'. Any other wrap changes it when More is
        /// non-empty.
        /// </summary>
        static bool NoContextChange(Wrap w)
        {
            if (w == null)
                return false;
            if (w.ElemType == "template" || w.ElemType == "o")
                return true;
            if (w.ElemType == "i")
                return !(w.DataPoint ?? string.Empty).Contains('/');
            return string.IsNullOrEmpty(w.More);
        }

        /// <summary>
        /// Marked up to perserve the structure from this node downward to a terminal node.
        /// </summary>
        static Wrap FindPath(Wrap begin, Func<Wrap, bool> transition, Func<Wrap, bool> terminal)
        {
            // Depth-first search that follows only children passing transition. It returns the
            // first terminal found as is, wrapped in clones of each ancestor on the path, and each
            // clone gets only the successful child added to its FilteredChildren. It returns null
            // when no terminal can be reached.
            if (begin == null)
                return null;
            if (terminal(begin))
                return begin;
            if (begin.Children == null)
                return null;
            foreach (var j in begin.Children.Where(transition))
            {
                var k = FindPath(j, transition, terminal);
                if (k != null)
                {
                    var clone = begin.Clone();
                    clone.FilteredChildren.Add(k);
                    return clone;
                }
            }
            return null;
        }

        public void GetShowableIncludes(IEnumerable<Wrap> ws)
        {
            if (ws == null)
                return;
            foreach (var j in ws)
            {
                // Children are handled first, so a showable wrap's old filtered children are
                // visited before they are replaced, and the fresh clones are not walked again.
                GetShowableIncludes(j.FilteredChildren);
                if (j.IsShowable)
                {
                    // Replaces the filtered view with a full clone of the real Children, 20 levels
                    // deep, with a new showlimits for each showable wrap.
                    j.FilteredChildren = CloneDescendants(j?.Children, 20, new showlimits());
                }
            }
        }

        public static List<Wrap> CloneDescendants(List<Wrap> a, int maxdepth, showlimits lim)
        {
            // A null or empty list returns null, not an empty list. The depth check stops once
            // maxdepth drops below zero, so a start of 20 clones up to 21 levels.
            if (a == null || a.Count < 1)
                return null;
            if (maxdepth < 0)
                return null;
            // The limits object is told the size of each sibling list before that list is cloned.
            if (lim != null)
                lim.Process(a.Count);
            var x = (
                from j in a
                select j.Clone(CloneDescendants(j.Children, maxdepth - 1, lim))
                ).ToList();
            return x;
        }

        /// <summary>
        /// We need this shortcut to be able to inhale the type attribute into the ultimate view.
        /// </summary>
        private void AssignTypeAttributes(XElement inode, string type, string itemstream)
        {
            // A blank item stream is treated as none. Every type that clears it also ends with no
            // choices attribute.
            if (string.IsNullOrWhiteSpace(itemstream))
                itemstream = null;
            string a = "alpha";
            string b = null;
            string c = null;
            // Maps the symbol type to the view's type, places, maxlength and choices. Null values
            // remove the attribute through SetAttributeValue. For example, "Percent" gives decimal
            // with places 3, maxlength 7 and no choices.
            switch (type)
            {
                case "MultiLine":
                    a = "bigalpha";
                    itemstream = null;
                    break;
                case "Numeric":
                    a = "decimal";
                    itemstream = null;
                    break;
                case "Dollar":
                    a = "decimal";
                    itemstream = null;
                    b = "2";
                    break;
                case "Percent":
                    a = "decimal";
                    itemstream = null;
                    b = "3";
                    c = "7";
                    break;
                case "YesNo":
                    a = "checkbox";
                    // A yes/no field with no item stream gets a default choice stream.
                    if (itemstream == null)
                        itemstream = "||yes";
                    break;
                case "Date":
                    a = "date";
                    break;
                case "Phone":
                    a = "phone";
                    break;
                case "Pick":
                    // A pick list becomes a combo only when choices exist; otherwise it stays
                    // plain alpha.
                    if (itemstream != null)
                        a = "combo";
                    else
                        a = "alpha";
                    break;
                case "CompanyTaxId":
                    a = "taxid";
                    break;
                case "PersonalTaxId":
                    a = "social";
                    break;
                case "DateNoYear":
                    a = "monthday";
                    break;
                case null:
                    itemstream = null;
                    break;
                default:
                    itemstream = null;
                    // Digits are trimmed to detect numbered Float types. "Float4" trims to
                    // "Float", so it becomes decimal with places "4" from Substring(5). Other
                    // unknown types stay alpha.
                    if (type.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9') == "Float")
                    {
                        a = "decimal";
                        b = type.Substring(5);
                    }
                    break;
            }
            inode.SetAttributeValue("type", a);
            inode.SetAttributeValue("places", b);
            inode.SetAttributeValue("maxlength", c);
            inode.SetAttributeValue("choices", itemstream);
        }

        /// <summary>
        /// Because the dna provides only minimally better information than a traditional definition
        /// I look it up again to further translate.
        /// </summary>
        private bool EnhanceBlue(IHandle h, IEnumerable<Wrap> ws)
        {
            // Works depth first through FilteredChildren. Each "i" wrap whose OrigId, or else Id,
            // is at least begindynamicid, and whose DataPoint starts with "forms:", gets a prompt
            // and type attributes from the resolved symbol. A wrap with no id counts as 0. Any
            // missing link skips that wrap silently. The method returns true whenever ws is
            // non-null.
            if (ws == null)
                return false;
            foreach (var j in ws)
            {
                EnhanceBlue(h, j.FilteredChildren);
                if (j.ElemType != "i")
                    continue;
                if ((j.OrigId ?? j.Id).GetValueOrDefault() < begindynamicid)
                    continue;
                var dp = j.DataPoint;
                if (dp == null || !dp.StartsWith("forms:"))
                    continue;
                var node = j.X;
                if (node == null)
                    continue;
                // Substring(6) removes the six-character "forms:" prefix before the ordinal is
                // parsed.
                var fpo = new FormPageOrd(dp.Substring(6), 0, 0, null);
                if (fpo.Empty)
                    continue;
                if (TargetRepository == null)
                    continue;
                var platform = TargetRepository.Get<Platform>("Platform");
                if (platform == null)
                    continue;
                var repo = Repository.InProcess;
                // The symbol lookup goes through the in-process repository, using the handle and
                // platform passed in.
                var sym = repo.Call<IHandle, FormPageOrd, ILookupTran, ISymbol>("GetFPOSym", h, fpo, platform);
                if (sym == null)
                    continue;
                node.SetAttributeValue("prompt", sym.SName);

                // Missing properties become empty strings. An empty type then falls to the default
                // alpha branch, and an empty item stream becomes no choices.
                var itype = (sym.Property(null, "MyType") ?? string.Empty).ToString();
                var itemstream = (sym.Property(null, "ItemStream") ?? string.Empty).ToString();
                AssignTypeAttributes(node, itype, itemstream);
            }
            return true;
        }

        public async Task<bool> EnhanceBlueTaskAsync(IEnumerable<Wrap> ws)
        {
            bool b = false;
            // EnhanceBlue runs through SyncEval, which supplies the handle, with a five-second
            // limit.
            b = await new SyncEval<bool>(ih => EnhanceBlue(ih, ws)).Get(TimeSpan.FromSeconds(5));
            return b;
        }

        /// <summary>
        /// Works depth first. A "struct" marked use="buddy" has a new Wrap over the same element
        /// merged into it. That Wrap's filtered children are the struct's direct Children that are
        /// inputs, outputs or showable.
        /// </summary>
        public void IncludeBuddies(IEnumerable<Wrap> ws)
        {
            if (ws == null)
                return;
            foreach (var j in ws)
            {
                IncludeBuddies(j.FilteredChildren);
                if (j.ElemType == "struct" && j.X?.Attributes("use").FirstOrDefault(c => c.Value == "buddy") != null)
                {
                    var z = new Wrap(j.X);
                    foreach (var k in j.Children.Where(c => c.ElemType == "i" || c.ElemType == "o" || c.IsShowable))
                        z.FilteredChildren.Add(k);
                    j.Merge(z);
                }
            }
        }

        /// <summary>
        /// Runs the dependency analysis on script scr with no transaction handle.
        /// </summary>
        public List<Wrap> QuickDNA(string scr, Wrap context, bool trimends = true)
        {
            var ins = new InputDeps();
            var hndl = (ITran)null;
            var platform = MyPlatform;
            ins.Init(scr, platform, hndl, Symbols, Replacements, InspectItem);
            // At most 16 passes run. The loop stops early when DoPass returns false or throws, and
            // whatever was gathered by then is still simplified and used.
            for (int i = 0; i < 16; i++)
            {
                try
                {
                    if (!ins.DoPass(ins.quitafter))
                        break;
                }
                catch
                {
                    break;
                }
            }
            ins.Simplify(platform);
            var ss = ins.Result.Keys.ToList();
            if (!ss.Any())
                return new List<Wrap>();
            // The found keys are filtered against context to produce the Wraps; an empty result
            // skips this step.
            var leaf = ApplyFilter(ss, context, null, trimends);
            return leaf.ToList();
        }

        /// <summary>
        /// Find the sequence of steps leading upwards without any abrupt context change, these can be quickDNA'd (if they already arent).
        /// </summary>
        public IEnumerable<Wrap> SameContextPrePath(Wrap begin)
        {
            // Walks down FilteredChildren. A template or a struct with empty More is included and
            // the walk continues through it. A struct with non-empty More is included but ends
            // that branch. Any other type contributes nothing. Union drops duplicates.
            if (begin == null)
                return new Wrap[0];
            if (begin.ElemType == "struct")
            {
                if (!string.IsNullOrEmpty(begin.More))
                    return new[] { begin };
            }
            else if (begin.ElemType != "template")
                return new Wrap[0];
            return new[] { begin }.Union(begin.FilteredChildren.SelectMany(j => SameContextPrePath(j)));
        }

        /// <summary>
        /// Find the sequence of steps leading downwards without any abrupt context change, these can be quickDNA'd (if they already arent).
        /// This method as given may be ill suited to the postpath.  Consider: where x is a context change 'struct' and : is later generation
        /// and not later generation:
        /// A
        /// x:B
        ///  C
        /// D:G
        /// E:H
        ///  F
        /// ":" marks the attachment of C, which should go with D and E, then A goes before the X at the next level.  G is the critical exception, it goes
        /// w/E not only with D because its continuation was different.  Equality arises when the continuation is in fact the same provable by trimming
        /// parents (which you will have to do after computing these paths.)
        /// </summary>
        public IEnumerable<Wrap> SameContextPostPath(Wrap begin)
        {
            // Lazy. It yields begin only if it is a struct or template, then the filtered
            // descendants that are templates or structs with empty More.
            if (begin == null)
                yield break;
            if (begin.ElemType != "struct" && begin.ElemType != "template")
                yield break;
            yield return begin;
            foreach (var j in begin.FilteredDescendants(k => k.ElemType == "template" || (k.ElemType == "struct" && string.IsNullOrEmpty(k.More))))
                yield return j;
        }

        XElement ConditionalScript(Wrap w)
        {
            return w.X?.Element("header");
        }
        XElement ConditionalPrompt(Wrap w)
        {
            return w.X?.Element("prompt");
        }
        /// <summary>
        /// Text that is only whitespace is not worth a QuickDNA run.
        /// </summary>
        static bool WorthWhile(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return false;
            return true;
        }

        public void AutoBuddies(Wrap w1, HashSet<XElement> already = null)
        {
            // The set is seeded with null, so already.Add returns false for wraps with no header
            // or prompt element. This filters them out before .Value is read.
            already = already ?? new HashSet<XElement>(new[] { (XElement)null });
            var prepath = SameContextPrePath(w1).ToList();
            List<string> headq = new List<string>();
            // Uses header text from the upward same-context path. Each header element is used at
            // most once along this branch.
            if (prepath.Any())
                headq.AddRange(prepath.Select(ConditionalScript).Where(k => already.Add(k)).Select(t => t.Value).Where(WorthWhile));
            var down = SameContextPostPath(w1).ToList();
            if (down.Any())
                headq.AddRange(down.SelectMany(j => j.FilteredChildren).Select(ConditionalPrompt).Where(k => already.Add(k)).Select(t => t.Value).Where(WorthWhile));
            foreach (var j in headq)
            {
                // Each collected script is analysed with w1 as context, and every resulting Wrap
                // is merged into w1.
                var annotatedqlist = QuickDNA(j, w1);
                if (annotatedqlist != null && annotatedqlist.Any())
                {
                    foreach (var acr in annotatedqlist)
                    {
                        w1.Merge(acr);
                    }
                }
            }
            // The same set is handed on, so descendants do not reuse elements their ancestors
            // already consumed.
            AutoBuddies(w1.FilteredChildren, already);
        }
        public void AutoBuddies(IEnumerable<Wrap> wr, HashSet<XElement> already = null)
        {
            if (wr == null)
                return;
            foreach (var j in wr)
            {
                // Each child gets its own copy of the set, so siblings do not suppress each
                // other's elements. A null set lets the child start a fresh seeded one.
                AutoBuddies(j, already == null ? null : new HashSet<XElement>(already));
            }
        }

        public async Task<List<Wrap>> CombineAllDNA(bool frommain, List<Markers> markers, dnaHelper helper = null, bool fortree = false)
        {
            var tot = new Markers();
            tot.Ver = Version;
            // Null entries are skipped. An empty combined total returns an empty list before
            // waiting for the document to load.
            foreach (var more in markers)
            {
                if (more != null)
                    Markers.Combine(tot, more, this);
            }
            var li = new List<Wrap>();
            if (!tot.Any())
                return li;
            await AssureLoaded();
            // Ver is set again after loading, so deserialization uses the Version current once
            // loading has finished.
            tot.Ver = Version;
            var ldna = Deserialize(tot);
            if (ldna == null || !ldna.Any())
                throw new Exception("Deserialization of combined dna failed.");
            // The order matters. Buddy merging and showable includes add filtered children before
            // enrichment, so that later steps see them. Sort keys are assigned before headers and
            // flattening.
            IncludeBuddies(ldna);
            GetShowableIncludes(ldna);
            await EnhanceBlueTaskAsync(ldna);
            AssignSortKeys(null, ldna);
            List<Wrap> flatter;
            // Tree mode skips headers and uses partial flattening. Otherwise an empty Flatten or
            // SuperFlatten result throws.
            if (!fortree)
            {
                AssignHeaders(frommain, ldna, null, null, helper);
                var flatenum = Flatten(ldna, frommain);
                if (flatenum == null || !flatenum.Any())
                {
                    throw new Exception("Attempting to flatten " + ldna.Count + " dna wrappers failed.");
                }
                flatter = flatenum.SelectMany(fl => SuperFlatten(fl)).ToList();
                if (!flatter.Any())
                {
                    throw new Exception("Attempting to super-flatten " + flatenum.Count + " items failed.");
                }

            }
            else
                flatter = PartialFlatten(ldna, frommain);
            SortKeySort(flatter);
            return flatter;
        }
        /// <summary>
        /// Combines the Markers that CollectDNA attached as annotations to the activation values,
        /// then always runs the flattening path with headers.
        /// </summary>
        public async Task<List<Wrap>> CombineAllDNA(bool frommain, IssuesManager.DNAIssueActivation activated, dnaHelper helper = null)
        {
            var tot = new Markers();
            tot.Ver = Version;
            foreach (var j in activated.Values.SelectMany(v => v))
            {
                var more = j.GetAnnotation<Markers>();
                if (more != null)
                    Markers.Combine(tot, more, this);
            }
            var li = new List<Wrap>();
            if (!tot.Any())
                return li;
            await AssureLoaded();
            tot.Ver = Version;
            var ldna = Deserialize(tot);
            if (ldna == null || !ldna.Any())
                throw new Exception("Deserialization of combined dna failed.");
            IncludeBuddies(ldna);
            GetShowableIncludes(ldna);
            await EnhanceBlueTaskAsync(ldna);
            AssignSortKeys(null, ldna);
            AssignHeaders(frommain, ldna, null, null, helper);
            var flatenum = Flatten(ldna, frommain);
            if (flatenum == null || !flatenum.Any())
            {
                throw new Exception("Attempting to flatten " + ldna.Count + " dna wrappers failed.");
            }
            var flatter = flatenum.SelectMany(fl => SuperFlatten(fl)).ToList();
            if (!flatter.Any())
            {
                throw new Exception("Attempting to super-flatten " + flatenum.Count + " items failed.");
            }
            SortKeySort(flatter);
            return flatter;
        }
        #endregion
    }
}
