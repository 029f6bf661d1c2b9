/*
 * Builds rule tables from layered XML presets and evaluates them against answer sheets to decide
 * which value each destination receives. AddLayerLowToHigh splits each Scope into its "when" tests
 * and its target outcomes, and files them under a startspace key taken from the scope's location
 * test. FrameSet and PrepareAnswers build and fill sheets for the general startspace and for each
 * object instance. Evaluate picks one outcome per destination by layer priority, then by test
 * count, then by degraded inputs. EvaluateEffective repeats evaluation while FeedbackExists writes
 * outcomes back into the answers, and NotifyError raises a single user notice per reference
 * container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using CT;
using Deadlock;
using BriveRex;

namespace CTData
{
    /// <summary>
    /// Maps each startspace key to its tables of tests and outcomes; the empty key holds scopes
    /// that have no location test.
    /// </summary>
    public class DHCSet : Dictionary<string, DHC>
    {
        /// <summary>
        /// Chooses which scopes a layer keeps: Dumb keeps only general scopes, Smart keeps only
        /// scopes with a location, and Both keeps all of them.
        /// </summary>
        public enum SmartStyle { Both, Dumb, Smart }
        /// <summary>
        /// Key of the general startspace; NormalizeStartSpace maps any blank location to it.
        /// </summary>
        public const string GeneralFrameSet = "";

        public SmartStyle MyStyle { get; private set; }

        /// <summary>
        /// Marks the reference container with "dherror" so that the user sees at most one notice
        /// per container; with no container it returns without doing anything, and the caller has
        /// already written the details to the log.
        /// </summary>
        public void NotifyError()
        {
            if (this.referenceContainer == null) return;
            if (referenceContainer.Get<string>("dherror") != null) return;
            referenceContainer.SetAssoc("dherror", "yes");
            ErrorManagement.DoMessageNotification(this.label + " had some errors. See MelneFenLog.txt");
        }

        public string label = "PRESETS";
        /// <summary>
        /// Issue elements keyed by uuid, gathered from every layer added with andIssues set.
        /// </summary>
        public Dictionary<Guid, XElement> SharedIssues = new Dictionary<Guid, XElement>();
        string activateElem = "u";
        string activateKey = "q";
        bool andIssues = true;
        public IDataContainer referenceContainer = null;

        /// <summary>
        /// When andissues is true, style is ignored and MyStyle becomes Both, so issue collection
        /// always comes with all scopes.
        /// </summary>
        public DHCSet(string activateelem = "u", string activatekey = "q", bool andissues = true, SmartStyle style = SmartStyle.Dumb)
        {
            this.activateElem = activateelem;
            this.activateKey = activatekey;
            this.andIssues = andissues;
            if (this.andIssues)
                this.MyStyle = SmartStyle.Both;
            else
                this.MyStyle = style;
        }

        /// <summary>
        /// curprio goes up once per layer, and lasttestid numbers tests across all layers and
        /// startspaces, so an id never means two different tests.
        /// </summary>
        int curprio = 0, lasttestid = 0;
        /// <summary>
        /// Must be called from the lowest layer to the highest, because each call gets a higher
        /// priority and OverridePriority lets the higher one win. A null src adds nothing and does
        /// not use up a priority.
        /// </summary>
        public void AddLayerLowToHigh(XElement src, string describe = null)
        {
            if (src == null) return;
            this.curprio++;
            foreach (XElement scope in src.Elements("Scope"))
            {
                // Each activate element whose key attribute is non-blank names a destination that
                // this scope sets; a scope with no such destination is skipped entirely.
                var affecteds = scope.Elements(this.activateElem).Attributes(this.activateKey).Where(qa => !string.IsNullOrWhiteSpace(qa.Value)).ToList();
                if (!affecteds.Any()) 
                    continue;
                List<XAttribute> wheners = scope.Elements("when").Attributes("q").ToList();
                // The "location" test does not become a condition; its "v" value picks the
                // startspace, and a blank value falls back to the general one.
                XAttribute loca = wheners.FirstOrDefault(wq => wq.Value == "location");
                string frame = "";
                if (loca != null)
                {
                    wheners.Remove(loca);
                    var lvalue = loca.Parent.Attribute("v")?.Value;
                    frame = NormalizeStartSpace(lvalue);
                }
                if (this.MyStyle != SmartStyle.Both)
                {
                    // Example: with Dumb and frame "" the test is true != true, so the scope is
                    // kept; with Smart and frame "" it is false != true, so the scope is skipped.
                    if ((this.MyStyle == SmartStyle.Dumb) != (frame == GeneralFrameSet))
                        continue;
                }

                DHC dset = null;
                if (!this.TryGetValue(frame, out dset))
                    Add(frame, dset = new DHC());

                List<int> tests = new List<int>();
                foreach (XAttribute whenq in wheners)
                {
                    string path = whenq.Value;
                    if (string.IsNullOrWhiteSpace(path)) continue;
                    WhenTest test = new WhenTest(whenq.Parent);
                    WhenSymb ws = null;
                    if (!dset.frameset.TryGetValue(path, out ws))
                        dset.frameset[path] = ws = new WhenSymb(path);
                    // connected rejects a test equal to one already there, so the new one gets a
                    // fresh id; otherwise the equal, existing test is looked up so both scopes
                    // share its id.
                    if (ws.connected.Add(test))
                        test.id = ++this.lasttestid;
                    else
                        test = ws.connected.FirstOrDefault(k => k.Equals(test));
                    tests.Add(test.id);
                }
                // Ids of every condition of this scope, all of which must pass; an empty array
                // means the scope always applies.
                var andtests = tests.ToArray();

                foreach (XAttribute q in affecteds)
                {
                    string result = q.Value;
                    UseOut uses = null;
                    if (!dset.resultset.TryGetValue(result, out uses))
                        dset.resultset[result] = uses = new UseOut(result);
                    // Each destination of the scope gets its own case carrying the layer's
                    // priority and the shared condition ids.
                    ScopeCase usec = new ScopeCase(q.Parent, this.curprio, andtests);
                    uses.outcomes.Add(usec);
                }
            }

            if (!this.andIssues) return;
            // Snapshot of the ids from earlier layers: those are silently skipped here, while a
            // duplicate within this same layer reaches the repeated-id check below.
            var ignore = new HashSet<Guid>(SharedIssues.Keys);
            foreach (XElement issue in src.Elements("issue"))
            {
                string ms = issue.Attribute("uuid")?.Value;
                if (string.IsNullOrWhiteSpace(ms))
                    continue;
                Guid muuid;
                XElement existing;
                // A uuid that fails to parse is logged together with describe, and the element is
                // dropped.
                if (!Guid.TryParse(ms, out muuid))
                {
                    string msg = "Invalid issue id: '" + ms + "'";
                    if (describe != null)
                        msg += ", in " + describe;
                    msg += "\r\n";
                    ErrorManagement.WriteToLog(msg);
                    NotifyError();
                    continue;
                }
                if (ignore.Contains(muuid))
                    continue;
                if (SharedIssues.TryGetValue(muuid, out existing))
                {
                    string msg = "Repeated issue id: " + muuid;
                    if (describe != null)
                        msg += ", in " + describe;
                    msg += "\r\n";
                    ErrorManagement.WriteToLog(msg);
                    NotifyError();
                    continue;
                }
                SharedIssues[muuid] = issue;
            }
        }

        public List<string> StartSpaces()
        {
            return Keys.ToList();
        }

        public AnswerSheet StartFrame()
        {
            // The empty key gives the general startspace, for which FrameSet builds an
            // AnswerSheet.
            return FrameSet("") as AnswerSheet; 
        }

        public static string NormalizeStartSpace(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return DHCSet.GeneralFrameSet;
            return s;
        }

        /// <summary>
        /// The sheet's keys are the paths tested in that startspace, all with null values; an
        /// unknown startspace gives an empty sheet.
        /// </summary>
        public FlatSheet FrameSet(string startspace)
        {
            List<string> paths = new List<string>();
            startspace = NormalizeStartSpace(startspace);
            DHC dset;
            if (this.TryGetValue(startspace, out dset))
            {
                paths = dset.frameset.Keys.ToList();
            }
            
            // Only the general sheet gets an AnswerSheet, with an empty NSheets slot for each
            // other startspace, ready for PrepareAnswers to fill with instance sheets.
            if (startspace != DHCSet.GeneralFrameSet)
            {
                FlatSheet fsheet = new FlatSheet();
                paths.ForEach(t => fsheet.Add(t, null));
                return fsheet;
            }
            else
            {
                AnswerSheet asheet = new AnswerSheet();
                paths.ForEach(t => asheet.Add(t, null));
                foreach (string ns in this.Keys.Where( k => k != DHCSet.GeneralFrameSet))
                {
                    asheet.alts.Add(ns, new NSheets());
                }
                return asheet;
            }
        }

        /// <summary>
        /// Results are keyed by context: the general outcomes under "OB21" and the instance
        /// outcomes under each instance key.
        /// </summary>
        public AllOuts Evaluate(AnswerSheet fullframeset)
        {
            FlatOut generalcase = Evaluate(DHCSet.GeneralFrameSet, fullframeset, null, DefaultOutcome.Clear);
            AllOuts result = new AllOuts();
            result["OB21"] = generalcase;
            foreach (KeyValuePair<string, NSheets> obs in fullframeset.alts)
            {
                string obid = obs.Key;
                foreach (KeyValuePair<string, FlatSheet> combo in obs.Value)
                {
                    string contextn = combo.Key;
                    // Instance evaluation uses LeaveAlone, so a destination with no matching case
                    // is marked to be left as it is rather than cleared.
                    FlatOut combores = Evaluate(obid, combo.Value, contextn, DefaultOutcome.LeaveAlone);
                    FlatOut existing;
                    if (result.TryGetValue(contextn, out existing))
                    {
                        foreach (var og in combores)
                        {
                            Outcome exog;
                            // When two startspaces produce outcomes for the same instance and
                            // destination, they are merged with CombineWith; EvaluateEffective
                            // reports any contentions this leaves behind.
                            if (existing.TryGetValue(og.Key, out exog))
                                exog.CombineWith(og.Value);
                            else
                                existing[og.Key] = og.Value;
                        }
                    }
                    else
                        result[contextn] = combores;
                }
            }
            return result;
        }

        public enum DefaultOutcome { Omit, Clear, LeaveAlone }
        /// <summary>
        /// First marks every test whose path value in the sheet satisfies it, then for each
        /// destination keeps the cases whose conditions all passed and narrows them down to a
        /// single winner.
        /// </summary>
        public FlatOut Evaluate(string startspace, FlatSheet populatedFrameSet, string contextName = null, DefaultOutcome defaultoutcome = DefaultOutcome.Clear)
        {
            startspace = NormalizeStartSpace(startspace);
            populatedFrameSet = populatedFrameSet ?? new FlatSheet();
            DHC dset;
            // A startspace with no rules gives an empty result, whatever defaultoutcome is.
            if (!this.TryGetValue(startspace, out dset)) return new FlatOut();
            FlatOut result = new FlatOut();
            HashSet<int> testspassed = new HashSet<int>(), testdegraded = new HashSet<int>();
            foreach (WhenSymb ws in dset.frameset.Values)
            {
                StateItem sitem = null;
                if (!populatedFrameSet.TryGetValue(ws.path, out sitem))
                    sitem = new StateItem();  // a missing value is tested as an empty state
                foreach (WhenTest test in ws.connected)
                {
                    if (test.MetBy(sitem.v))
                    {
                        testspassed.Add(test.id);
                        // A passing test fed by a degraded input is also recorded, so that cases
                        // relying on it can lose ties below.
                        if (sitem.degraded)
                            testdegraded.Add(test.id);
                    }
                }
            } // End of evaluating the questions/variables
            foreach (KeyValuePair<string, UseOut> rset in dset.resultset)
            {
                string var = rset.Key;
                var allsucceeds = rset.Value.outcomes.Where(j => j.andExpressions.All(testspassed.Contains)).ToList();
                // With no matching case, Omit leaves the destination out, while Clear and
                // LeaveAlone store an empty Outcome whose leaveAlone flag is set only for
                // LeaveAlone.
                if (!allsucceeds.Any())
                {
                    if (defaultoutcome == DefaultOutcome.Omit)
                        continue;
                    result[var] = new Outcome() { leaveAlone = defaultoutcome == DefaultOutcome.LeaveAlone };
                    continue;
                }
                if (allsucceeds.Count == 1)
                {
                    result[var] = new Outcome(allsucceeds.First());
                    continue;
                }
                // After the sort, the highest layer comes first and, within a layer, the case with
                // the most conditions comes first.
                allsucceeds.Sort(OverridePriority); //override priority
                ScopeCase fir = allsucceeds[0];
                // Cases tied with the winner have the same layer and the same number of
                // conditions.
                List<ScopeCase> sims = allsucceeds.Where(f => OverridePriority(f, fir) == 0).ToList();
                if (sims.Count == 1)
                {
                    result[var] = new Outcome(fir);
                    continue;
                }
                // Among the tied cases, those that use no degraded test win; if none qualify, all
                // the tied cases stay in play.
                if (testdegraded.Any())  // Prefer the unconditionals 
                {
                    List<ScopeCase> coarser = sims.Where(j => !j.andExpressions.Any(testdegraded.Contains)).ToList();
                    if (coarser.Count == 1)
                    {
                        // The value stored is the one coarser case.
                        result[var] = new Outcome(coarser[0]);
                        continue;
                    }
                    if (coarser.Count > 1)
                        sims = coarser;
                }

                // Tied cases that agree on the value are not a conflict, and the first one is
                // used.
                var obscures = sims.GroupBy(agri => agri.outcome).ToList();
                if (obscures.Count == 1)
                {
                    result[var] = new Outcome(sims[0]);
                    continue;
                }
                // A real conflict is logged with the instance context in front of the destination
                // name, and no entry is stored for that destination.
                string qid = (contextName == null) ? var : contextName + "/" + var;
                string contra = string.Join(",", obscures.Select(t => DHCSet.Lformat(t.Key)));
                ErrorManagement.WriteToLog("Multiple, differing values activated for " + this.label + " on destination " + qid + ": " + contra + "\r\n");
                NotifyError();                
                
            }
            return result;
        }

        /// <summary>
        /// Evaluate the whole sheet to determine the effective outcomes.
        /// Re-evaluates as long as the outcomes feed back into the answers,
        /// giving up with a warning after a maximum number of cycles.
        /// Conflicts between outcomes of different startspaces are logged.
        /// </summary> 
        /// <param name="populatedFrameSet"></param>
        /// <returns></returns>
        public AllOuts EvaluateEffective (AnswerSheet populatedFrameSet)
        {
            AllOuts result = null;
            // Caps the passes: when feedback keeps appearing, Evaluate runs at most 16 times, and
            // a warning is logged on each of the last four passes that still found changes, when
            // bailout is 4 down to 1.
            int bailout = 15;
            while (true)
            {
                result = Evaluate(populatedFrameSet);
                if (bailout <= 0)
                {
                    ErrorManagement.WriteToLog(this.label + ": Excessive cycling halted.\r\n");
                    NotifyError();
                    break;
                }
                // CheckForFeedBack both detects and applies changes to the answers, so the next
                // Evaluate sees the updated inputs.
                if (!CheckForFeedBack(populatedFrameSet, result))
                    break;
                if (bailout < 5)
                {
                    ErrorManagement.WriteToLog(label + ": variable 'Unknown': Excessing cycling, thru value " + DHCSet.Lformat("unknown") + "\r\n");
                    NotifyError();
                }
                --bailout;
            }
            // Contentions left by merging startspaces in Evaluate are reported once, after the
            // loop settles, with the chosen outcome listed first.
            foreach (KeyValuePair<string, FlatOut> dho in result)
            {
                string obid = dho.Key;
                foreach (KeyValuePair<string, Outcome> outties in dho.Value)
                {
                    string path = outties.Key;
                    var confs = outties.Value.contentions;
                    if (confs != null)
                    {
                        var alls = confs.ToList();
                        alls.Insert(0, outties.Value.outcome);
                        ErrorManagement.WriteToLog("Preset Conflicts arising from differnt startspaces, object " +
                            obid + ", path " + path + ":" + string.Join(",", alls.Select(j => DHCSet.Lformat(j))) + "\r\n");
                        NotifyError();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Shortens values for log lines: up to 11 characters pass unchanged, and a 12-character
        /// value becomes its first 8 characters plus "...", 11 in all.
        /// </summary>
        private static string Lformat(string item)
        {
            if (item == null) return "(null)";
            if (item.Length <= 11) return item;
            return item.Substring(0,8) + "...";
        }

        /// <summary>
        /// Higher is more important
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        private static int OverridePriority (ScopeCase a, ScopeCase b)
        {
            // Used as a sort comparison, it puts a higher prio first: a.prio 2 against b.prio 3
            // gives 1, so a sorts after b. On equal prio, the case with more conditions comes
            // first.
            if (a == b) return 0;
            int x = b.prio - a.prio;
            if (x != 0) return x;
            return b.andExpressions.Length - a.andExpressions.Length;
        }

        /// <summary>
        /// Converts a preset outcome into the value to be stored as input for the given path.
        /// Only "forms:" paths may be fed back; for "forms:using/" paths a nonzero numeric
        /// outcome yields the id from the path and zero yields an empty value.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="changeto"></param>
        /// <param name="dflt"></param>
        /// <returns></returns>
        public string NormalizeAsInput(string path, string changeto, string dflt)
        {
            // Paths without a colon take the outcome as it is; other paths that are not "forms:"
            // paths count as an unexpected loop and keep their default.
            if (path == null || !path.Contains(":")) return changeto;
            if (! path.Contains("forms:") )
            {
                ErrorManagement.WriteToLog(this.label + ": unexpected feedback loop on variable: " + path + "\r\n");
                NotifyError();
                return dflt;
            }
            int w = path.IndexOf("forms:using/");
            if (w < 0) return changeto;
            if (string.IsNullOrWhiteSpace(changeto)) return dflt;
            if (! changeto.All(Char.IsDigit)) return dflt;
            // The 12 characters skipped are the length of "forms:using/". Example:
            // "forms:using/42" with outcome "3" gives "42", with "0" gives an empty value, and
            // with "x" gives dflt.
            string id = path.Substring(w + 12);
            if (string.IsNullOrWhiteSpace(id)) return dflt;
            if (! id.All(Char.IsDigit)) return dflt;
            int newn = Convert.ToInt32(changeto);
            if (newn == 0) return string.Empty; // count zero is legit.  
            return id;
        }

        /// <summary>
        /// Check whether the outcomes change any of the recorded answers,
        /// in the general sheet or in any of the object sheets.
        /// </summary>
        /// <param name="populatedFrameSet"></param>
        /// <param name="outcomes"></param>
        /// <returns></returns>
        public bool CheckForFeedBack(AnswerSheet populatedFrameSet, AllOuts outcomes)
        {
            // Passes over every sheet without stopping early, so each change is applied even after
            // the first one is found.
            if (populatedFrameSet == null) return false;
            if (outcomes == null) return false;
            // The local name hides the class constant here; the general outcomes are looked up
            // under "OB21", the key Evaluate uses.
            string GeneralFrameSet = "OB21";
            FlatOut FS;
            bool corrected = false;
            if (outcomes.TryGetValue(GeneralFrameSet, out FS))
            {
                corrected = FeedbackExists(populatedFrameSet, FS);
            }
            foreach (var pair in populatedFrameSet.alts)
            {
                foreach (var item in pair.Value)
                {
                    string ctx = item.Key;
                    if (outcomes.TryGetValue(ctx, out FS))
                    {
                        if (FeedbackExists(item.Value, FS))
                            corrected = true;
                    }
                }
            }

            return corrected;
        }

        /// <summary>
        /// Check if there are preset corrections that differ from recorded answers due to feedback
        /// and apply them to the answers.
        /// </summary>
        /// <param name="populatedFrameSet"></param>
        /// <param name="outcomes"></param>
        /// <returns></returns>
        public bool FeedbackExists(FlatSheet populatedFrameSet, FlatOut outcomes)
        {
            if (populatedFrameSet != null && outcomes != null && outcomes.Any())
            {
                bool corrected = false;
                foreach (var kvp in populatedFrameSet)
                {
                    if (!outcomes.TryGetValue(kvp.Key, out var outcome))
                        continue;
                    // Only outcomes explicitly marked not to be left alone are written back; null
                    // outcomes, LeaveAlone outcomes and contended outcomes are skipped.
                    if (outcome?.leaveAlone != false) continue;
                    if (outcome.contentions != null)
                        continue;
                    var val = kvp.Value;
                    if (val.human) continue; // Presets do not override the last input of a human
                    if (outcome.outcome == null) continue;
                    // The current answer is passed as the default, so a rejected conversion leaves
                    // the answer unchanged and does not count as a correction.
                    string expectedans = NormalizeAsInput(kvp.Key, outcome.outcome, val.v);
                    if (val.v != expectedans)
                    {
                        // Writes into the StateItem held by the sheet, which changes the caller's
                        // sheet in place.
                        val.v = expectedans;
                        corrected = true;
                    }
                }
                return corrected;
            }
            return false;
        }

        /// <summary>
        /// Replaces each path's value with the state read from the provider; the set of paths is
        /// the one already in the sheet.
        /// </summary>
        public static void PrepareInput(IHandle h, FlatSheet invars, CTDataProviderBase db, string[] nodepath = null)
        {
            if (invars == null)
                return;

            // The key list is copied before values are replaced while looping.
            var names = invars.Keys.ToList();
            foreach (string nm in names)
            {
                invars[nm] = StateItem.From(h, nm, db, nodepath);
            } //Feed the known answers into the sheet
        }

        /// <summary>
        /// Based on an input DB fetch the inputs
        /// for the general sheet and for each object instance of every startspace
        /// </summary>
        /// <param name="h"></param>
        /// <param name="invars"></param>
        /// <param name="db"></param>
        /// <param name="nodepath"></param>
        public void PrepareAnswers(IHandle h, AnswerSheet invars, CTDataProviderBase db, string[] nodepath = null)
        {
            // An AnswerSheet is also a FlatSheet, so the general answers are filled in first, from
            // db.
            PrepareInput(h, invars, db, nodepath);
            foreach (string dss in this.Keys.Where(t => t != DHCSet.GeneralFrameSet))
            {
                NSheets ctxt; 
                // Startspaces that have no slot in the sheet's alts are skipped, so the sheet must
                // come from FrameSet or StartFrame.
                if (! invars.alts.TryGetValue(dss, out ctxt)) continue;
                // The startspace key is read from db as a list of object instances; an empty or
                // missing list clears all instance sheets of that startspace.
                var instids = db.ConvertToList(db.GetValueOf(h, dss));
                if (instids == null || ! instids.Any())
                {
                    ctxt.Clear();// it was emptied
                    continue;
                }
                // Only serials starting with "OB" count as instances.
                HashSet<string> curinsts = new HashSet<string> (
                    instids.Select(obid => obid.SafeSerial).Where(c => c != null && c.StartsWith("OB")));
                foreach (string x in ctxt.Keys.ToList())
                {
                    // Remove returns true for instances that still exist, which takes them out of
                    // curinsts; sheets of instances that are gone are dropped, and what remains in
                    // curinsts is only the new instances.
                    if (! curinsts.Remove(x))
                        ctxt.Remove(x);
                }
                foreach (string y in curinsts)
                {
                    // A new instance starts with a blank sheet holding the startspace's paths.
                    ctxt[y] = this.FrameSet(dss);
                } // New instantiations are expected to have empty presets

                foreach (KeyValuePair<string, FlatSheet> kvp in ctxt)
                {
                    // Each instance key is turned into its own provider, so the instance sheet is
                    // filled from that object rather than from db; keys that resolve to nothing
                    // stay as they are.
                    var tgt = db.ConvertToList(kvp.Key)?.FirstOrDefault();
                    if (tgt == null) continue;
                    PrepareInput(h, kvp.Value, tgt, nodepath);
                }
            }
        }

        /// <summary>
        /// Thrown by PrepareStableAnswers when the answers cannot be collected consistently or when
        /// the quit check asks it to stop.
        /// </summary>
        public class UnstableException: Exception
        {
            public UnstableException(string msg) : base (msg) { }
        }

        /// <summary>
        /// Collect the answers repeatedly until they no longer change between two passes.
        /// Gives up if the handle is indeterminate or if quitting is requested.
        /// </summary>
        /// <param name="m"></param>
        /// <param name="db"></param>
        /// <param name="quit"></param>
        /// <returns></returns>
        public async Task<AnswerSheet> PrepareStableAnswers(IMarkDirty m, CTDataProviderBase db, System.Func<bool> quit)
        {
            // Reads the answers once, then reads them again every 500 ms into a copy until two
            // reads in a row are equal; the loop ends after the first equal comparison.
            var h = MarkDirty.GetResponsiveHandle(m);
            AnswerSheet inp = StartFrame();
            this.PrepareAnswers(h, inp, db);
            if (h.Indeterminate)
                throw new UnstableException("indeterminate first frameset");
            int stability = 0;
            while (stability < 1)
            {
                if (quit.Invoke())
                    throw new UnstableException("disabled while accumulating a frameset");
                // The quit check runs before each wait, so a request to stop is seen within about
                // one delay.
                await Task.Delay(500);
                var h2 = MarkDirty.GetResponsiveHandle(m);
                // Starts from a copy of the previous sheet, so that instance slots and paths carry
                // over and the two reads can be compared.
                AnswerSheet inp2 = new AnswerSheet(inp);
                this.PrepareAnswers(h2, inp2, db);
                if (h2.Indeterminate)
                    throw new UnstableException("indeterminate secondary frameset");
                if (!inp2.Equals(inp))
                {
                    inp = inp2;
                    stability = 0;
                    continue;
                }
                ++stability;
            }
            return inp;
        }
    }
}
