/*
 * Matches preset rules against a scope of known query values and merges the results of the rules
 * that fire. EffectivePresets wraps the caller's scope in a datah element and adds a ScopeSummary
 * of the raw presets. It then selects each raw Scope whose when clauses all pass against a working
 * state, ranks them by a specificity score, and keeps one result per key. GetComparer turns a when
 * clause's cmp attribute into one of the comparer functions used for those tests. When analyzing,
 * results for keys that presets test are written back into the state, and matching repeats until
 * nothing changes or the round budget runs out. Conflicts and suspected circularity then join the
 * scope as error elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using SD = System.Diagnostics;
using CT;

namespace BriveRex
{

    public static class DHServer
    {
        // given a matching XElement, generate a summary XML document:
        // <ScopeSummary target="{response-type}" company="{draw-company}">
        //   <when q="{scope-check-q}" />
        //   <u q="{result-q}" />
        // </ScopeSummary>
        public static XElement ScopeSummary(XElement match, string target, string company, string resultelem = "u",string resultkey="q")
        {
            // The summary element is built even when match is null, so the caller still gets
            // target and company with no child clauses.
            var r = new XElement("ScopeSummary");
            r.SetAttributeValue("target", target);
            r.SetAttributeValue("company", company);
            if (match != null)
            {
                var m = match;
                // Distinct with AttributeComparer.C drops repeats by value, so a key tested by
                // several presets appears once; two when elements with q="age" yield a single
                // <when q="age"/>.
                foreach (var x in m.Descendants("when").Attributes("q").Distinct(AttributeComparer.C))
                {
                    var e = new XElement("when");
                    e.SetAttributeValue("q", x.Value);
                    r.Add(e);
                }
                // Result keys are read from resultelem/resultkey here, and EffectivePresets
                // later reads the resultkey attribute of each result.
                foreach (var x in m.Descendants(resultelem).Attributes(resultkey).Distinct(AttributeComparer.C))
                {
                    var e = new XElement(resultelem);
                    e.SetAttributeValue(resultkey, x.Value);
                    r.Add(e);
                }
            }
            return r;
        }
        /// <summary>
        /// Compares attributes by value alone, ignoring their names and parent elements, so
        /// Distinct treats equal values from different elements as duplicates.
        /// </summary>
        public class AttributeComparer : IEqualityComparer<XAttribute>
        {
            public bool Equals(XAttribute x, XAttribute y)
            {
                // The reference check also makes two nulls equal.
                if (x == y) return true;
                if (x == null || y == null) return false;
                return string.Equals(x.Value, y.Value);
            }
            public int GetHashCode(XAttribute obj)
            {
                // A null attribute hashes to 0, matching Equals, which groups nulls together.
                if (obj == null || obj.Value == null) return 0;
                return obj.Value.GetHashCode();
            }
            /// <summary>
            /// One shared instance serves every Distinct call; the comparer holds no state.
            /// </summary>
            public static AttributeComparer C = new AttributeComparer();
        }
        // Check for presence of attribute
        public static bool HasKey(XElement x, string keyname)
        {
            var ww = x.Attribute(keyname);
            if (ww == null) return false;
            // An attribute that is present but empty counts as absent, so q="" fails HasQ.
            return !string.IsNullOrEmpty(ww.Value);
        }
        public static bool HasQ(XElement x)
        {
            return HasKey(x, "q");
        }
        public static bool HasV(XElement x)
        {
            return HasKey(x, "v");
        }
        public static bool IsWild(XElement w)
        {
            var a = w.Attribute("wild");
            if (a == null) return false;
            // Only the exact text "True" counts; "true" is not wild.
            return a.Value == "True";
        }
        internal static bool Validwhen(XElement i)
        {
            // A when clause takes part in matching only if it names a key and either gives a value
            // or is wild. EffectivePresets skips other clauses instead of letting them reject the
            // preset.
            return HasQ(i) && (HasV(i) || IsWild(i));
        }
        static string Lformat(string item)
        {
            // Shortens values for error details. Up to 11 characters are kept whole, while longer
            // values keep 8 characters plus "...". For example, "abcdefghijkl" becomes
            // "abcdefgh...".
            if (item == null) return "(null)";
            if (item.Length <= 11) return item;
            return item.Substring(0, 8) + "...";
        }
        // - default is direct string comparison.
        // - the "cmp" attribute of the when clause selects another comparison
        // Operators
        // - (numerically): LT, LE, NE, EQ, GE, GT, BT
        // - (dates, by day): LTD, LED, NED, EQD, GED, GTD, BTD
        // - (lexically): LTS, LES, NES, EQS, GES, GTS, BTS
        // - (case insensitive): LTI, LEI, NEI, EQI, GEI, GTI, BTI
        // - ANY: the value is a list whose first character is the delimiter
        // The BT operators take their upper bound from the v2 attribute.
        #region comparers
        static bool Directequality(string qstr, string vstr, XElement ig)
        {
            // Ordinal and case-sensitive, so "Yes" does not match "yes". Every comparer takes the
            // state value first, the clause's v second and the when clause itself third.
            return string.Equals(qstr, vstr);
        }
        static bool Ltnum(string qstr, string vstr, XElement ig)
        {
            // Both sides go through Policy.Cast.ToDecimal, so "10" against "9" compares as
            // numbers, not characters.
            decimal qval = Policy.Cast.ToDecimal(qstr);
            return qval < Policy.Cast.ToDecimal(vstr);
        }
        static bool Lenum(string qstr, string vstr, XElement ig)
        {
            decimal qval = Policy.Cast.ToDecimal(qstr);
            return qval <= Policy.Cast.ToDecimal(vstr);
        }
        static bool Nenum(string qstr, string vstr, XElement ig)
        {
            decimal qval = Policy.Cast.ToDecimal(qstr);
            return qval != Policy.Cast.ToDecimal(vstr);
        }
        static bool Eqnum(string qstr, string vstr, XElement ig)
        {
            decimal qval = Policy.Cast.ToDecimal(qstr);
            return qval == Policy.Cast.ToDecimal(vstr);
        }
        static bool Genum(string qstr, string vstr, XElement ig)
        {
            decimal qval = Policy.Cast.ToDecimal(qstr);
            return qval >= Policy.Cast.ToDecimal(vstr);
        }
        static bool Gtnum(string qstr, string vstr, XElement ig)
        {
            decimal qval = Policy.Cast.ToDecimal(qstr);
            return qval > Policy.Cast.ToDecimal(vstr);
        }
        static bool Btnum(string qstr, string vstr, XElement more)
        {
            // Inclusive range: with v=5 and v2=10, both 5 and 10 pass while 4 and 11 fail. Without
            // a v2 attribute, BT behaves like GE.
            if (Ltnum(qstr, vstr, more)) return false;
            XAttribute uu = null;
            if (more != null)
                uu = more.Attribute("v2");
            if (uu == null) return true;
            return !Gtnum(qstr, uu.Value, more);
        }
        // day begin and day end taken as first/last millisecond of the day.
        static DateTime DayBegNorm(DateTime d)
        {
            // Subtracting the time of day gives midnight of the same date; for example,
            // 14:30:15.250 becomes 00:00:00.000. Ticks finer than a millisecond are not removed.
            return d - new TimeSpan(0, d.Hour, d.Minute, d.Second, d.Millisecond);
        }
        static DateTime DayEndNorm(DateTime d)
        {
            // Adds the time left until 23:59:59.999 of the same date; for example, 14:30:15.250
            // gains 9:29:44.749.
            return d + new TimeSpan(0, 23 - d.Hour, 59 - d.Minute, 59 - d.Second, 999 - d.Millisecond);
        }
        static bool Ltdat(string qstr, string vstr, XElement ig) // compare day start
        {
            // The state value keeps its time of day while v widens to its whole day, so any time
            // on v's own day fails LTD.
            return Policy.Cast.ToDate(qstr) < DayBegNorm(Policy.Cast.ToDate(vstr));
        }
        static bool Ledat(string qstr, string vstr, XElement ig) // compare day end
        {
            // A time late on v's day still passes, because the bound is that day's last
            // millisecond.
            return Policy.Cast.ToDate(qstr) <= DayEndNorm(Policy.Cast.ToDate(vstr));
        }
        static bool Nedat(string qstr, string vstr, XElement ig) // compare day start
        {
            // True exactly when the two values fall on different calendar days.
            return !Eqdat(qstr, vstr, ig);
        }
        static bool Eqdat(string qstr, string vstr, XElement ig) // compare day start
        {
            // Both sides are cut to midnight, so 08:00 and 23:00 on the same date are equal.
            return DayBegNorm(Policy.Cast.ToDate(qstr)) == DayBegNorm(Policy.Cast.ToDate(vstr));
        }
        static bool Gedat(string qstr, string vstr, XElement ig) // compare day start
        {
            // Any time on v's own day passes, since the bound is that day's first moment.
            return Policy.Cast.ToDate(qstr) >= DayBegNorm(Policy.Cast.ToDate(vstr));
        }
        static bool Gtdat(string qstr, string vstr, XElement ig) // compare day end
        {
            // Passes only after v's day has fully ended.
            return Policy.Cast.ToDate(qstr) > DayEndNorm(Policy.Cast.ToDate(vstr));
        }
        static bool Btdat(string qstr, string vstr, XElement more)
        {
            // Covers whole days at both ends, from the start of v's day through the end of v2's
            // day.
            if (Ltdat(qstr, vstr, more)) return false;
            XAttribute uu = null;
            if (more != null)
                uu = more.Attribute("v2");
            if (uu == null) return true;
            return !Gtdat(qstr, uu.Value, more);
        }


        static bool Ltstr(string qstr, string vstr, XElement ig)
        {
            // string.Compare without options uses the current culture, so the order follows that
            // culture rather than character codes.
            return string.Compare(qstr, vstr) < 0;
        }
        static bool Lestr(string qstr, string vstr, XElement ig)
        {
            return string.Compare(qstr, vstr) <= 0;
        }
        static bool Nestr(string qstr, string vstr, XElement ig)
        {
            return string.Compare(qstr, vstr) != 0;
        }
        static bool Eqstr(string qstr, string vstr, XElement ig)
        {
            return string.Compare(qstr, vstr) == 0;
        }
        static bool Gestr(string qstr, string vstr, XElement ig)
        {
            return string.Compare(qstr, vstr) >= 0;
        }
        static bool Gtstr(string qstr, string vstr, XElement ig)
        {
            return string.Compare(qstr, vstr) > 0;
        }
        static bool Btstr(string qstr, string vstr, XElement more)
        {
            if (Ltstr(qstr, vstr, more)) return false;
            XAttribute uu = null;
            if (more != null)
                uu = more.Attribute("v2");
            if (uu == null) return true;
            return !Gtstr(qstr, uu.Value, more);
        }
        // ignore cases
        static bool Ltign(string qstr, string vstr, XElement ig)
        {
            // The true argument ignores case under the current culture, so "abc" EQI "ABC" holds.
            return string.Compare(qstr, vstr, true) < 0;
        }
        static bool Leign(string qstr, string vstr, XElement ig)
        {
            return string.Compare(qstr, vstr, true) <= 0;
        }
        static bool Neign(string qstr, string vstr, XElement ig)
        {
            return string.Compare(qstr, vstr, true) != 0;
        }
        static bool Eqign(string qstr, string vstr, XElement ig)
        {
            return string.Compare(qstr, vstr, true) == 0;
        }
        static bool Geign(string qstr, string vstr, XElement ig)
        {
            return string.Compare(qstr, vstr, true) >= 0;
        }
        static bool Gtign(string qstr, string vstr, XElement ig)
        {
            return string.Compare(qstr, vstr, true) > 0;
        }
        static bool Btign(string qstr, string vstr, XElement more)
        {
            // Same inclusive range as BTS, but case is ignored at both bounds.
            if (Ltign(qstr, vstr, more)) return false;
            XAttribute uu = null;
            if (more != null)
                uu = more.Attribute("v2");
            if (uu == null) return true;
            return !Gtign(qstr, uu.Value, more);
        }



        static bool Any(string qstr, string vstr, XElement ign)
        {
            // An empty or missing v never matches. A null state value is looked up as the empty
            // string, which matches only if the list holds an empty entry, such as ",a,,b".
            if (string.IsNullOrEmpty(vstr)) return false;
            if (qstr == null) qstr = string.Empty;
            // The first character is the delimiter for the rest: v=",red,blue" gives {red, blue},
            // so the state value "blue" matches and "Blue" does not.
            var usv = vstr.Substring(1).Split(vstr[0]).Distinct().ToList();
            return usv.Contains(qstr);
        }

        static Func<string, string, XElement, bool> GetComparer(XElement whenclause)
        {
            // With no clause, no cmp attribute, or an unrecognized operator name, the comparison
            // is exact string equality.
            if (whenclause == null) return Directequality;
            var cat = whenclause.Attribute("cmp");
            if (cat == null) return Directequality;

            // Upper-casing makes operator names case-insensitive, so "lt" works like "LT".
            switch (cat.Value.ToUpper())
            {
                case "ANY": return Any;

                case "LT": return Ltnum;
                case "LE": return Lenum;
                case "NE": return Nenum;
                case "EQ": return Eqnum;
                case "GE": return Genum;
                case "GT": return Gtnum;
                case "BT": return Btnum;

                case "LTD": return Ltdat;
                case "LED": return Ledat;
                case "NED": return Nedat;
                case "EQD": return Eqdat;
                case "GED": return Gedat;
                case "GTD": return Gtdat;
                case "BTD": return Btdat;

                case "LTS": return Ltstr;
                case "LES": return Lestr;
                case "NES": return Nestr;
                case "EQS": return Eqstr;
                case "GES": return Gestr;
                case "GTS": return Gtstr;
                case "BTS": return Btstr;

                case "LTI": return Ltign;
                case "LEI": return Leign;
                case "NEI": return Neign;
                case "EQI": return Eqign;
                case "GEI": return Geign;
                case "GTI": return Gtign;
                case "BTI": return Btign;
            }
            return Directequality;
        }

        #endregion //comparers

        // Thus far, this never returns null.
        // The return value is a "datah" wrapper holding the scope and the summary of raw.
        // When raw is non-null, the scope also receives the solved results
        //   and any errors found while analyzing.
        // With includeissues, raw issues cited in the scope as
        //    <u q="issueref:uuid-string">1</u>
        //  are attached (matched by uuid) to the wrapper.

        public static XElement EffectivePresets(XElement raw, string target, string company, XElement scope, bool analyze = false, string resultelem = "u", string resultkey="q", bool includeissues=true)
        {
            // A null or empty company throws before anything is built.
            if (string.IsNullOrEmpty(company))
                throw new Exception("company cannot be blank");

            var xr = new XElement("datah", new XAttribute("company", company), new XAttribute("target", target));
            if (scope == null)
                scope = new XElement("Scope");
            xr.Add(scope);
            // Re-reading the child picks up the element that xr actually holds. Adding an element
            // that already has a parent stores a copy, so later additions go to the returned tree
            // rather than the caller's parented element.
            scope = xr.Elements().First();
            // now our return value is xr, and scope is the scope determined thus far

            HashSet<string> frameset = new HashSet<string>();
            // add the summary of the raw presets
            var rep = ScopeSummary(raw, target, company, "u", "q");
            if (rep != null)
            {
                xr.Add(rep);
                // frameset holds every key that some preset tests, that is, the keys whose results
                // can change which presets fire.
                frameset = new HashSet<string>(from q in rep.Elements("when").Attributes("q") select q.Value);
            }
            if (raw == null)
            {
                // Without raw presets, the wrapper holds only the scope and a summary with no
                // clauses.
                return xr;
            }

            // Keys in when clauses marked human="True" are real data. Results for them are never
            // collected below, so presets cannot override them.
            var allframeset = new HashSet<string>(from w in scope.Elements("when") where HasQ(w) && w.Attributes("human").Any(c => c.Value == "True") select w.Attribute("q").Value);

            var ags = from w in scope.Elements("when") where HasQ(w) && HasV(w) select w;
            // The working state maps each scope key that has a non-empty v to that value.
            // ToDictionary throws if two such when clauses share a q.
            var state = ags.ToDictionary(w => w.Attribute("q").Value, w => w.Attribute("v").Value);


            bool didany = false;
            Dictionary<string, XElement> comp = new Dictionary<string, XElement>(), outersect = new Dictionary<string, XElement>();
            // Unlike comp and outersect, circularityset is never cleared, so a key flagged once
            // stays excluded for the rest of the call.
            Dictionary<string, XElement> circularityset = new Dictionary<string, XElement>();

            // At most 11 matching passes run when analyzing: ten that may feed results back, and a
            // last one at xround 0 where the circularity check applies.
            int xround = 10; // rounds allowed before further changes are taken as scope circularity


            // It's necessary to establish a mutable working set: evolve the scope as you go
            // when analyzing, results for framed queries are fed back into the working state
            // and the presets are matched again.
            do
            {
                didany = false;
                comp.Clear();
                // Each pass rebuilds its results from scratch, so only the last pass's comp and
                // outersect reach the scope.
                outersect.Clear();

                // collect those whose preset criteria are fulfilled
                List<XElement> choices = new List<XElement>();
                foreach (var r in raw.Elements("Scope"))
                {
                    bool nixit = false;
                    int counter = 0;
                    foreach (var wc in from x in r.Elements("when")
                                       where Validwhen(x)
                                       select x)
                    {
                        var qstr = wc.Attribute("q").Value;
                        // A valid clause whose key is missing from the state rejects the preset,
                        // wild clauses included, so a wild clause requires the key to be present
                        // with a value.
                        if (!state.ContainsKey(qstr))
                        {
                            nixit = true;
                            break;
                        }
                        var c = GetComparer(wc);
                        if (HasV(wc))
                        {
                            var vstr = wc.Attribute("v").Value;
                            if (!c(state[qstr], vstr, wc))
                            {
                                nixit = true;
                                break;
                            }
                            // Each valued clause scores 1000 and each wild clause 1, so two valued
                            // clauses (2000) outrank one valued and five wild (1005). A preset
                            // with no valid clauses scores 0 and always fires.
                            counter += 1000;
                        }
                        else
                        {
                            // it's a wild requirement for presence. Everything counts
                            counter++;
                        }
                    }
                    if (nixit) continue;


                    choices.Add(r);
                    // The score is stored as an int annotation on the raw Scope element; removing
                    // the old one first keeps a single score per element across passes.
                    r.RemoveAnnotations(typeof(int));
                    r.AddAnnotation(counter);
                }

                // comp was cleared above, so ending here adds no results from this pass.
                if (!choices.Any()) break;

                // Comparing b to a sorts by descending score. List.Sort is not stable, so presets
                // with equal scores have no fixed order.
                choices.Sort((a, b) => ((int)b.Annotation(typeof(int))).CompareTo(a.Annotation(typeof(int))));

                // feed the values out, most specific presets first.
                foreach (var r in choices)
                {
                    int counter = (int)r.Annotation(typeof(int));
                    foreach (var u in from x in r.Elements(resultelem)
                                      where HasKey(x, resultkey)
                                      select x)
                    {
                        // The key is read from the attribute that resultkey names.
                        var qstr = u.Attribute(resultkey).Value;
                        if (allframeset.Contains(qstr))
                        {
                            // we're looking at actual data, NOT an override. 
                            continue;
                        }
                        u.RemoveAnnotations(typeof(int));
                        // Each result takes its preset's score so that a later result for the same
                        // key can be ranked against it.
                        u.AddAnnotation(counter);

                        if (comp.ContainsKey(qstr)) // a result for this query is already set
                        {
                            // Without analyze, the first result met wins, which is the one from a
                            // highest-scoring preset.
                            if (!analyze)
                                continue;
                            var w = comp[qstr];
                            var wc = (int)w.Annotation(typeof(int));
                            // A lower-scoring duplicate is dropped, and a higher-scoring one
                            // replaces the kept result without any error.
                            if (wc > counter) continue;
                            if (wc < counter)
                                comp[qstr] = u;
                            else
                            {
                                // only identical as strings are really exempt now
                                int p = string.Compare(w.Value, u.Value);
                                if (p == 0) continue;
                                var errors = Lformat(w.Value) + "," + Lformat(u.Value);
                                bool good = p > 0;
                                if (good)
                                {
                                    comp[qstr] = u;
                                    errors = Lformat(u.Value) + "," + Lformat(w.Value);
                                }
                                
                                // Each key gets one error element. Later conflicts put a new
                                // winner at the front of detail or add a loser at the end, so
                                // detail always begins with the kept value.
                                if (!outersect.ContainsKey(qstr))
                                    outersect[qstr] = new XElement("error"
                                        , new XAttribute("errorq", qstr)
                                        , new XAttribute("msg", "Multiple values fired.")
                                        , new XAttribute("detail", errors));
                                else
                                {
                                    var a = outersect[qstr];
                                    if (good)
                                        a.SetAttributeValue("detail", Lformat(u.Value) + "," + a.Attribute("detail").Value);
                                    else
                                        a.SetAttributeValue("detail", a.Attribute("detail").Value + "," + Lformat(u.Value));
                                    
                                }
                            }
                            continue;
                        }
                        // Keys flagged as circular in an earlier pass are skipped.
                        if (circularityset.ContainsKey(qstr))
                            continue;
                        // Only in the last pass (xround 0) is a result that disagrees with the
                        // state's value for its key dropped and flagged instead of kept.
                        if (state.ContainsKey(qstr) & analyze)
                        {
                            if (!string.Equals(u.Value, state[qstr]))
                            {
                                if (xround <= 0)
                                {
                                    // marking suspected scope circularity, and dropping the supposed conflicting information
                                    circularityset[qstr] = new XElement("error"
                                        , new XAttribute("errorq", qstr)
                                        , new XAttribute("msg", "Suspicion of scope circularity"));
                                    continue;
                                }
                            }
                        }
                        comp[qstr] = u;
                    }
                }

                // The last pass ends here before any feedback, so its comp is the final result.
                if (xround <= 0)
                {
                    break;
                }
                // Without analyze there is a single pass and no feedback.
                if (!analyze)
                {
                    break;
                }
                xround--;   // only if we're analyzing and haven't run out of rounds

                // carry the results for framed queries into the working state
                var xcomp = comp.Keys.Where(key => frameset.Contains(key) && state.ContainsKey(key)).ToList();
                foreach (var o in xcomp)
                {
                    var v = comp[o].Value;
                    if (string.Equals(state[o], v)) continue;
                    else
                    {
                        state[o] = v;
                        didany = true;
                    }
                }
                // Tested keys that gain a result for the first time enter the state, which can let
                // presets fire that were blocked on them before.
                var xoutersect = comp.Keys.Where(key => frameset.Contains(key) && !state.ContainsKey(key)).ToList();
                foreach (var o in xoutersect)
                {
                    state[o] = comp[o].Value;
                    didany = true;
                }
            } while (didany);

            // The result elements still belong to raw, so adding them stores copies. Results come
            // first, then conflict errors, then circularity errors.
            scope.Add(comp.Values);
            scope.Add(outersect.Values);
            scope.Add(circularityset.Values);   

            // the effectiveness calcs are finished. What's left is to add the cited issues
            if (includeissues)
            {
                // ToDictionary throws if two raw issues share a uuid.
                var byuuid = raw.Elements("issue").Attributes("uuid").ToDictionary(uu=>uu.Value, uu=>uu.Parent);
                if (byuuid.Any())
                {
                    // Only u elements whose value is exactly "1" and whose q starts with
                    // "issueref:" cite an issue; cutting the 9-character prefix leaves the uuid.
                    // Both the caller's scope entries and the collected results are searched.
                    var xinc = scope.Elements("u").Where(u => u.Value == "1").Attributes("q").Where(q=>q.Value.StartsWith("issueref:")).Select(q=>q.Value.Substring(9)).Distinct().ToList();
                    foreach(var xix in xinc)
                    {
                        if (byuuid.ContainsKey(xix))
                            xr.Add(byuuid[xix]);
                    }
                }
            }

            return xr;
        }
    }
}
