/*
 * Collects value assignments against data providers, checks them for conflicts, and then applies
 * them in one pass. Callers run Begin, then See for each assignment, then Plan, then Execute.
 * Between those calls the seen, groups and fired lists hold the batch's state, and Errors gathers
 * problems instead of throwing. Plan groups assignments by provider, drops conflicting or repeated
 * ones, and folds CT14301, CT14302 and CT14304 entries under a sibling CT14303 entry as cosets.
 * Execute runs each surviving OneSet, then runs that set's cosets against the provider the set
 * returned.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using CT;
using BriveRex;
using ZipCodes;

namespace CTData
{
    public class BatchSet
    {
        bool assumenew = false;

        public BatchSet()
        {
        }
        public BatchSet(bool sumenew)
        {
            assumenew = sumenew;
        }

        /// <summary>
        /// Assignments captured by See, in call order; Plan empties it after grouping them.
        /// </summary>
        internal List<OneSet> seen = new List<OneSet>();

        public IEnumerable<OneSet> Seen
        {
            get
            {
                return seen;
            }
        }

        /// <summary>
        /// Built by Plan: each provider maps to its assignments sorted by path, with conflicts
        /// removed; Execute consumes and clears it.
        /// </summary>
        internal Dictionary<CTDataProviderBase, List<OneSet>> groups
            = new Dictionary<CTDataProviderBase, List<OneSet>>();

        public List<Exception> Errors = new List<Exception>();

        /// <summary>
        /// Resets all four collections so one BatchSet can be reused; otherwise leftover errors and
        /// fired sets from an earlier run would show up in ToString and AllErrors.
        /// </summary>
        public void Begin()
        {
            seen.Clear();
            groups.Clear();
            Errors.Clear();
            fired.Clear();
        }

        public void See(CTDataProviderBase b, string p, object v, CT.SetFlags f)
        {
            // An assignment without a provider is dropped without recording an error.
            if (b == null)
                return;
            seen.Add(new OneSet(b, p, v, f));
        }

        public IEnumerable<KeyValuePair<CTDataProviderBase, List<OneSet>>> Groups
        {
            get
            {
                // Returns a copy, so callers can enumerate it while Execute clears the dictionary.
                return groups.ToList();
            }
        }

        public void Plan()
        {
            if (!seen.Any())
                return;
            // Groups by the provider each set was captured with; sorting by path puts "a/b" ahead
            // of "a/b/c" within a provider.
            groups = seen.GroupBy(j => j.effective).ToDictionary(s => s.Key, s => s.OrderBy(n => n.path).ToList());
            seen.Clear();
            foreach (KeyValuePair<CTDataProviderBase, List<OneSet>> onegroup in groups)
            {
                List<OneSet> learnset = onegroup.Value;
                // Finds keys assigned more than once; orderingkey uses the resolved symbol, so two
                // paths whose last segments resolve to the same symbol under the same prefix count
                // as the same key.
                List<IGrouping<String, OneSet>> duplicates = learnset.GroupBy(li => li.orderingkey).Where(gr => gr.Skip(1).Any()).ToList();
                foreach (IGrouping<String, OneSet> dgroup in duplicates)
                {
                    // Example: three sets on one key with values 1, 1 and 2 form two value groups,
                    // so the error "2 different values specified..." is logged and all three are
                    // removed.
                    List<IGrouping<Object, OneSet>> differents = dgroup.GroupBy(m => m.value).ToList();
                    // With one value, the flags decide: all copies agreeing keeps only the first,
                    // while any flag difference logs an error and removes every copy.
                    if (differents.Count == 1)
                    {
                        IGrouping<CT.SetFlags, OneSet>[] dfgroups = dgroup.GroupBy(m => m.flags).ToArray();
                        if (dfgroups.Length > 1)
                        {
                            Errors.Add(new Exception(dfgroups.Length + " different flag settings specified for " + onegroup.Key + "+" + dgroup.Key));
                            foreach (OneSet d in dgroup)
                                learnset.Remove(d);
                        }
                        else
                            foreach (OneSet same in dgroup.Skip(1))
                                learnset.Remove(same);
                    }
                    else
                    {
                        Errors.Add(new Exception(differents.Count + " different values specified for " + onegroup.Key + "+" + dgroup.Key));
                        foreach (OneSet differs in dgroup)
                            learnset.Remove(differs);
                    }
                }

                // Sets sharing the prefix before their resolved last segment are examined
                // together; a set whose last segment did not resolve has a null transition and is
                // excluded.
                List<IGrouping<string, OneSet>> transitionGroups = learnset.GroupBy(li => li.transition).ToList();
                transitionGroups.RemoveAll(t => t.Key == null);
                foreach (IGrouping<string, OneSet> transition in transitionGroups)
                {
                    // Only the first CT14303 entry in the prefix group is used.
                    OneSet setState = transition.Where(i => i.last == "CT14303").FirstOrDefault(); //Issue state
                    if (setState != null)
                    {
                        // A CT14303 entry that already carries CTResetsGeoState is left as it is.
                        if ((setState.flags & CT.SetFlags.CTResetsGeoState) == 0)
                        {
                            List<OneSet> geoSet = transition.Where(i => i.last == "CT14301" || i.last == "CT14302" || i.last == "CT14304").ToList();  // city, state, county
                            if (geoSet.Any())
                            {
                                CT.SetFlags nozip = setState.flags & ~CT.SetFlags.CTAlsoSetParentsOfThisNode;  // After you set the state (by hand), don't zip in on whim, even if some optionsged the default
                                setState.flags |= CT.SetFlags.CTResetsGeoState;  // Turn off the auto behaviors (avoid bouncing)
                                // The entries moved here are disabled in the provider list, so
                                // they run only through BatchSet.Execute after this entry
                                // succeeds; a non-empty cosets list also makes OneSet.Execute add
                                // SetFlags.Default.
                                setState.cosets = new List<OneSet>();
                                CityCountyState shouldhave = null;
                                // The lookup on the CT14303 value runs only when one of the three
                                // is missing; it fills just the missing slots, and an empty field
                                // leaves that slot out.
                                if (geoSet.Count < 3)
                                    shouldhave = ZipCodes.ZipStore.Zip(null, setState.value) as CityCountyState;  
                                // An explicit entry takes priority over the lookup; cosets get a
                                // null provider, so their path stays literal and CoExecute
                                // supplies the provider later.
                                OneSet applycity = geoSet.Where(m => m.last == "CT14301").FirstOrDefault();
                                if (applycity != null)
                                {
                                    applycity.disable = true;
                                    setState.cosets.Add(new OneSet(null, "CT14301", applycity.value, nozip));
                                }
                                else if (shouldhave != null && !String.IsNullOrEmpty(shouldhave.City))
                                    setState.cosets.Add(new OneSet(null, "CT14301", shouldhave.City, nozip)); 

                                OneSet applystate = geoSet.Where(m => m.last == "CT14302").FirstOrDefault();
                                if (applystate != null)
                                {
                                    applystate.disable = true;
                                    setState.cosets.Add(new OneSet(null, "CT14302", applystate.value, nozip));
                                }
                                else if (shouldhave != null && !String.IsNullOrEmpty(shouldhave.State))
                                    setState.cosets.Add(new OneSet(null, "CT14302", shouldhave.State, nozip)); 

                                OneSet applycounty = geoSet.Where(m => m.last == "CT14304").FirstOrDefault();
                                if (applycounty != null)
                                {
                                    applycounty.disable = true;
                                    setState.cosets.Add(new OneSet(null, "CT14304", applycounty.value, nozip));
                                }
                                else if (shouldhave != null && !String.IsNullOrEmpty(shouldhave.County))
                                    setState.cosets.Add(new OneSet(null, "CT14304", shouldhave.County, nozip)); 
                            }
                        }
                    }
                }
            }
        }

        public string AnyErrors
        {
            get
            {
                // Gives "yes" when Errors holds any entry, otherwise "no"; IsError returns the
                // same string.
                return Errors.Any() ? "yes" : "no";
            }
        }
        public string IsError
        {
            get
            {
                return AnyErrors;
            }
        }
        public string AllErrors
        {
            get
            {
                // Joins the full ToString of each error with CRLF.
                return String.Join("\r\n", Errors.Select(c => c.ToString()).ToArray());
            }
        }

        /// <summary>
        /// Reports the batch's phase by checking errors, then captured, planned and fired sets;
        /// e.g. after Plan over two providers with no errors it returns "2 setting groups
        /// planned.".
        /// </summary>
        public override string ToString()
        {
            if (Errors.Any())
            {
                return AllErrors;
            }
            else if (seen.Any())
                return seen.Count + " SetValueOfs captured.";
            else if (groups.Any())
                return groups.Count + " setting groups planned.";
            else 
                return fired.Count + " sets executed.";
        }

        /// <summary>
        /// Each OneSet that Execute attempted, cosets included, whether or not it succeeded.
        /// </summary>
        private List<OneSet> fired = new List<OneSet>();

        public IEnumerable<OneSet> Fired
        {
            get
            {
                return fired;
            }
        }

        public void Execute()
        {
            // Snapshots and clears groups first, so afterwards ToString falls through to the fired
            // count and a second Execute finds nothing to run.
            KeyValuePair<CTDataProviderBase, List<OneSet>>[] allsets = groups.ToArray();
            groups.Clear();
            foreach (KeyValuePair<CTDataProviderBase, List<OneSet>> onegroup in allsets)
            {
                foreach (OneSet os in onegroup.Value)
                {
                    if (os.disable) continue;
                    fired.Add(os);
                    // Cosets run only when the main set returned no exception and its result was a
                    // provider.
                    Exception e = os.Execute();
                    if (e != null)
                        Errors.Add(e);
                    else if (os.cosets != null && os.endup != null)
                    {
                        foreach (OneSet co in os.cosets)
                        {
                            if (co.disable) continue;
                            fired.Add(co);
                            Exception ict = co.CoExecute(os.endup);
                            if (ict != null)
                                Errors.Add(ict);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One captured assignment; the constructor splits its path into a prefix (transition) and
        /// a last segment, which it resolves through the provider's SymbolFor.
        /// </summary>
        public class OneSet
        {
            public bool disable = false;
            public CTDataProviderBase effective = null, endup = null;
            public string path = null, transition = null, last = null;
            public object value = null;
            public CT.SetFlags flags;
            internal ISymbol final = null;
            public List<OneSet> cosets = null;
            /// <summary>
            /// Returns an exception rather than throwing, and null for a disabled set; when cosets
            /// exist, the provider's result is kept in endup for them.
            /// </summary>
            public Exception Execute()
            {
                if (disable)
                    return null;
                if (effective == null)
                    return new Exception("No context provided with path of '" + path + "'");
                if (String.IsNullOrEmpty(path))
                    return new Exception("No path in captured setting in " + effective);
                if (cosets != null && cosets.Any())
                {
                    Object o = effective.SetValueOf(this.executionpath, value, flags | CT.SetFlags.Default);  // currently that flag USED to have effect; might be dysfunctional now.
                    endup = o as CTDataProviderBase;
                    return o as Exception;
                }
                return effective.SetValueOf(this.executionpath, value, flags) as Exception;
            }

            public OneSet(CTDataProviderBase e, string p, object v, CT.SetFlags f)
            {
                effective = e; path = p; value = v; flags = f;
                if (effective != null && !String.IsNullOrEmpty(path))
                {
                    // Takes the text after the last '/', e.g. "a/b/c" gives "c"; a path with no
                    // '/' gives the whole path.
                    last = new String(path.Reverse().TakeWhile(j => j != '/').Reverse().ToArray());
                    final = effective.SymbolFor(last);
                    // Only a resolved symbol sets transition, here "a/b/" for "a/b/c"; otherwise
                    // transition stays null.
                    if (final != null)
                        transition = path.Remove(path.Length - last.Length);
                }
            }

            public string orderingkey
            {// for the purpose of calculating conflicting assignments, don't let symbol representative be the key; use concretized form
                get
                {
                    // An unresolved set keys on its raw path prefixed with "~".
                    if (final == null)
                        return "~" + path;
                    return transition + final;
                }
            }
            /// <summary>
            /// Sends the resolved symbol's string form in place of the raw last segment, keeping
            /// the prefix.
            /// </summary>
            public string executionpath
            {
                get
                {
                    if (final != null)
                        return transition + final;
                    return path;
                }
            }

            /// <summary>
            /// Points this coset at the parent's resulting provider before executing, replacing any
            /// earlier effective value.
            /// </summary>
            public Exception CoExecute(CTDataProviderBase b)
            {
                if(disable)
                    return null;
                if (b == null)
                    return new Exception("No context provided with co-setting of '" + path + "'");
                effective = b;
                return Execute();
            }
        }
    }
}
