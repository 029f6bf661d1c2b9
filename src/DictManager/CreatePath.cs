namespace DictManager
{
	using Math = System.Math;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using CT;
    using BriveRex;
    using CommonExtensions;

    public static class CreatePath
    {
        /// <summary>
        /// Builds the lock key for a record; null when the record, its serial, container or
        /// container key is missing.
        /// </summary>
        public static string PathExpansionKey(CTDataProviderBase b)
        {
            if (b == null) return null;
            string s = b.SafeSerial;
            if (string.IsNullOrEmpty(s)) return null;
            IDataContainer c = b.MyContainer;
            if (c == null) return null;
            // The key combines the serial with the container's Guid, so equal serials in different
            // containers do not share a lock.
            Guid g = c.GetKey<Guid>();
            // An empty key cannot tell records apart, so such records get no key.
            if (g == Guid.Empty) return null;
            return s + "/" + g;

        }
        /// <summary>
        /// One segment of a linear path: how it starts or follows, its filters, an optional index,
        /// and the type to create when missing.
        /// </summary>
        public class Step : IStep
        {
            private const SetFlags CommitFlags = (SetFlags)2051;
            /// <summary>
            /// Dry runs use different flags from commits; their bit meanings belong to SetFlags.
            /// </summary>
            private const SetFlags DryRunFlags = SetFlags.Probe;

            public Steps Within = null;
            public ListExpr Incoming = null;
            public ListExpr Outgoing = null;
            public List<Tran> Impliedtypes = null;
            public List<ListExpr> Othercriteria = null;
            public int Dex = -1; // default is no subsetting
            public Tran Tocreate = null;
            public bool LoadRoot = false;
            public bool LoadType = false;
            public bool ChainContext = true;

            #region IStep Members

            public IListExpr In
            {
                get { return Incoming; }
            }

            public List<IListExpr> Other
            {
                get 
                {
                    if (Othercriteria == null) return null;
                    return Othercriteria.OfType<IListExpr>().ToList();
                }
            }

            public int Position
            {
                get { return Dex; }
            }

            #endregion

            public bool Chains { get { return ChainContext; } }

            public Step(Steps w)
            {
                Within = w;
            }
            public void ImplyType(Tran t)
            {
                if (t == null) return;
                if (Impliedtypes == null) Impliedtypes = new List<Tran>();
                Impliedtypes.Add(t);
            }
            public void AddCriteria(ListExpr lex)
            {
                if (lex == null) return;
                if (Othercriteria == null) Othercriteria = new List<ListExpr>();
                Othercriteria.Add(lex);
            }
            /// <summary>
            /// Finds the single object this step leads to; nd stays null when nothing matches.
            /// </summary>
            public bool Find(CTDataProviderBase st, out CTDataProviderBase nd)
            {
                nd = null;
                CTDataProviderBase[] many = null;
                if (!FindMany(true, st, out many)) return false; // error state reached
                if (many == null || many.Length == 0) return true; // nothing found
                if (many.Length > 1)
                {
                    // A step must resolve to at most one object to be walked through.
                    return HandleError("Expression diverges");
                }
                nd = many[0];
                return true;
            }
            /// <summary>
            /// Evaluates this step alone from st; true with a null or empty result means nothing
            /// matched, and false means an error is set.
            /// </summary>
            public bool FindMany(bool applyindex, CTDataProviderBase st, out CTDataProviderBase[] many)
            {
                many = null;
                ListExpr.Builder b = new ListExpr.Builder();
                b.startobj = st;
                if (LoadRoot)
                {
                    // Having no root means nothing is found, which is not an error.
                    if (st == null || st.MyContainer == null) return true;
                    b.startobj = st.MyContainer.Root;
                    if (b.startobj == null) return true;
                }
                else if (LoadType)
                {
                    // LoadType only happens for the first step, where Fill has just implied the
                    // load type, so Impliedtypes[0] is that type.
                    b.Append(Impliedtypes[0], 'b', "Load");
                }
                else if (ChainContext)
                    b.Append("LoadThis");
                if (Incoming != null) b.Append(Incoming.Clone());
                if (Othercriteria != null)
                {
                    // do not expand or union any criteria yet...
                    // filters should be all ...and'd ok (other binary ops should have failed in the fill() method
                    // so no need to try to dice the criteria...
                    // (We will use the criteria to try to specialize the creation target a little, though... e.g. guid when attribute is guid, 
                    // or type when primary memebers must be members of a specific subtype...
                    b._Append(Othercriteria.ToArray());
                }
                // applyindex false lets Change see the list without the index applied.
                if (Dex >= 0 && applyindex) b.Append(Dex, 1, "Subset");
                try
                {
                    ListExpr built = b.Get();
                    // The search is bounded to 3 seconds so a slow expression cannot hold the
                    // caller or its lock.
                    var marry = CTDataProviderBase.GetSynchronousAndDeterminate<IEnumerable<CTDataProviderBase>>(hh => built.Eval(hh, st), TimeSpan.FromSeconds(3), "CreatePath");
                    if (marry == null) return true; // nothing found
                    many = marry.ToArray();
                    return true;
                }
                catch (Exception ex)
                {
                    return HandleException(ex);
                }
            }
            /// <summary>
            /// Any filter or type criterion on a step makes its list a filtered view, which changes
            /// how Change and FinishCreate edit it.
            /// </summary>
            public bool Restricted // "special" criteria - not a full expansion of natural members but a restriction on members 
            {
                get { return Othercriteria != null; }
            }
            /// <summary>
            /// Appends a short description of where this step starts, follows and filters, so
            /// chained errors show where each failure arose.
            /// </summary>
            protected void ErrorLocus()
            {
                if (Within == null) return;
                string place = "";
                if (LoadRoot) place = "LoadRoot,";
                else if (LoadType)
                {
                    place = "LoadType ";
                    if (Impliedtypes == null || Impliedtypes.Count < 1)
                        place += "?,";
                    else
                        place += Impliedtypes[0] + ",";
                }
                else if (ChainContext)
                    place = "LoadThis,";
                else
                    place = "Unspecified start,";
                if (Incoming != null)
                {
                    if (Incoming.type == ListExpr.NodeType.Follow)
                    {
                        place += "Follow ";
                        SymbolInfo si = Incoming.args as SymbolInfo;
                        if (si == null) place += "?,";
                        else place += si + ",";
                    }
                    else if (Incoming.type == ListExpr.NodeType.FollowBack)
                    {
                        place += "FollowBack ";
                        SymbolInfo si = Incoming.args as SymbolInfo;
                        if (si == null) place += "?,";
                        else place += si + ",";
                    }
                    else place += "Unknown Follow,";
                }
                if (Othercriteria != null) place += Othercriteria.Count + " Criteria,";
                // Shown 1-based, matching the positions in the messages from CreateAble.
                if (Dex >= 0) place += "Position " + (Dex + 1);
                if (string.IsNullOrEmpty(Within.Error))
                    Within.Error = place;
                else
                    Within.Error += "\n" + place;
            }
            /// <summary>
            /// Returns null, not an empty map, when there is nothing to report.
            /// </summary>
            public Dictionary<ISymbol, object> GetAllImpliedProperties()
            {
                // extends common metadata such as subtype requirements due to explicit tagging or subsetting on
                // subset operations
                Dictionary<ISymbol, object> rv = null;
                if (Othercriteria == null) return rv;
                foreach (ListExpr lex in Othercriteria)
                {
                    // Only case-sensitive equality filters on editable symbols with constant logic
                    // values are collected; a later filter on the same symbol replaces an earlier
                    // one.
                    if (lex.type != ListExpr.NodeType.Filter) continue;
                    ListExpr.FilterArgs fa = lex.args as ListExpr.FilterArgs;
                    if (fa == null || fa.symb == null) continue;
                    if (!fa.symb.editable) continue;
                    if (fa.ignorecase || fa.compare != "=") continue;
                    if (!fa.comparewith.constant) continue;
                    if (fa.comparewith.logic)
                    {
                        if (rv == null) rv = new Dictionary<ISymbol, object>();
                        rv[fa.symb] = fa.comparewith;
                    }
                }
                return rv;
            }
            public Tran[] GetAllImpliedTypes()
            {
                // extends common metadata such as subtype requirements due to explicit tagging or subsetting on
                // subset operations
                List<Tran> typs = new List<Tran>();
                if (Impliedtypes != null) typs.AddRange(Impliedtypes);
                Tran[] dummy = new Tran[0];
                if (Othercriteria != null)
                {
                    foreach (ListExpr lex in Othercriteria)
                    {
                        if (lex.type == ListExpr.NodeType.Filter)
                        {
                            ListExpr.FilterArgs fa = lex.args as ListExpr.FilterArgs;
                            if (fa == null || fa.symb == null) continue;
                            if (!fa.symb.editable) continue;
                            if (fa.ignorecase) continue;
                            // Unlike GetAllImpliedProperties, "<=>" also implies the owner type
                            // here.
                            if (fa.compare != "=" && fa.compare != "<=>") continue;
                            if (!fa.comparewith.constant) continue;
                            if (!fa.comparewith.logic) continue;
                            typs.Add(fa.symb.owner);
                        }
                        else if (lex.type == ListExpr.NodeType.FilterType)
                        {
                            Tran t = lex.args as Tran;
                            if (t != null)
                                typs.Add(t);
                        }
                    }
                }
                if (typs.Count < 1) return dummy;
                TranSet ts = new TranSet(typs[0]);
                foreach (Tran t in typs.Skip(1))
                    ts.Intersect(t);
                // An empty intersection means no type fits; an empty array is returned, not null.
                if (ts.EndCount < 1) return dummy;
                else if (ts.EndCount == 1)
                {
                    Tran ret = ts.GetFinal(0);
                    return new Tran[] { ret };
                }
                int n = ts.EndCount;
                // The CT pruning mirrors CreateAble so both agree on the type that would be
                // created.
                if (n < 4)
                {
                    // still too large to work with : remove CT ones for creation
                    Tran t = ts.GetFinal(0);
                    if (t.ext.x1 == 'C' && t.ext.x2 == 'T' && (t.id == 42 || t.id == 61))
                    {
                        // parent is also CT : remove...
                        TDict dd = t.within;
                        ts.Remove((Tran)dd[339]);
                        ts.Remove((Tran)dd[488]);
                        ts.Remove((Tran)dd[489]);
                        if (ts.EndCount == 1)
                        {
                            return new Tran[] { ts.GetFinal(0) };
                        }
                    }
                }
                // This returns every candidate that remains after any pruning.
                return Enumerable.Range(0, ts.EndCount).Select(ts.GetFinal).ToArray();

            }
            /// <summary>
            /// Returns false for comparison operators and true for all others.
            /// </summary>
            public static bool IgnoreCompareOnExpansion(string cmp)
            {
                switch (cmp)
                {
                    case "<":
                    case ">":
                    case "=":
                    case "<=>":
                    case "<=":
                    case ">=":
                    case "<>":
                    case "|":
                        return false;
                    default:
                        return true;
                }
            }
            /// <summary>
            /// Checks whether this step's object could be created from context st and settles
            /// Tocreate; errors go to the owning Steps.
            /// </summary>
            public bool CreateAble(CTDataProviderBase st)
            {
                // Only a follow or a typed load gives a place to attach the new object; LoadThis
                // or LoadRoot with no follow cannot be created.
                if (Incoming == null && !LoadType) return HandleError("First step in linear chain does not exist nor can it be created");
                // if we have subsequent criteria we want to work backwards now - i.e. if the incoming step hasnt been created,
                // we want to use it to form one (as this will often be a tag backref which can be validated against).
                // apply all overt criteria first.  fortunately they're certain constraints...
                // everything here considered a type implier not necessarily a constraint
                List<Tran> typs = new List<Tran>();
                if (Impliedtypes != null) typs.AddRange(Impliedtypes);
                if (Othercriteria != null)
                {
                    // filtertypes are certain types
                    List<Tran> ft = Othercriteria.Where(c => c.type == ListExpr.NodeType.FilterType).Select(j => j.args as Tran).Where(k => k != null).ToList();
                    if (ft.Any()) typs.AddRange(ft);
                    // establish possibilities beyond filtertypes are not assigned a type or derived from one and yet are criterified
                    // on symbols.  If more then one criteria group per symbol, verify they imply the same thing...e.g.
                    //     MEMBERS_GUID.Entry('GUID') =convert== MEMBERS_GUID.Entry('GUID') =test== T
                    // we might choose to expand this meaning down the road, but right now it isnt necessary to creation...
                    // This boils down to the very limited case where editable symbols always imply logic values if they
                    // use constants...
                    List<IGrouping<SymbolInfo, ListExpr.FilterArgs>> g = Othercriteria.Where(c => c.type == ListExpr.NodeType.Filter).Select(j => j.args as ListExpr.FilterArgs).GroupBy(c => c == null ? null : c.symb).ToList();
                    // A filter whose args are not FilterArgs groups under a null key and stops
                    // creation.
                    if (g.Any(j => j.Key == null)) return HandleError("Unknown filter arguments");// forward compat with ListExpr
                    // Groups made only of comparison operators are dropped; other operators must
                    // be expandable.
                    g.RemoveAll(t=>t.All(ti => IgnoreCompareOnExpansion(ti.compare))); // used to expand path fwd... the best way...
                    var bad = g.FirstOrDefault(j => !j.Key.editable);
                    if (bad != null) return HandleError("Criteria on non-editable symbol cannot be expanded: " + bad.Key);
                    var badd = g.FirstOrDefault(j => j.Any(c => !c.comparewith.constant));
                    if (badd != null) return HandleError("Criteria using non-constant value cannot be expanded: " + badd.Key);
                    foreach (var tag in g)
                    {
                        SymbolInfo si = tag.Key;
                        // every tag-criteria group must have a default assignment or strict test
                        List<ListExpr.FilterArgs> gg = tag.Where(j => j.compare == "=" && !j.ignorecase || j.compare == "<=>").ToList();
                        if (!gg.Any()) return HandleError("Criteria for editable symbol does not include a strict equality or a default assignment clause: " + si);
                        Op toset = gg.First().comparewith;
                        if (gg.Count > 1 && gg.Skip(1).Any(j => j.comparewith.CompareTo(toset) != 0))
                            return HandleError("Criteria for editable symbol includes conflicting values for strict equalities/default assignments: " + si);
                        // Other comparisons on the same symbol must hold for the value that will
                        // be set.
                        if (tag.Except(gg).Any(k => !(k.SatisfiedWithValue(toset))))
                            return HandleError("Criteria group on symbol " + si + " are not all satsified by implied setting '" + toset.AsString() + "'");
                        // passed guard conditions : its within the letter, now check the spirit...
                        // for now, we'll require an intermediate be created unless we have a special logic position operator
                        if (toset.logic) typs.Add(si.owner); // figure out criteres can be used to deduct a constructive type!
                    }
                }
                // Cleared first so a failed check never leaves a stale type for Create.
                Tocreate = null;
                if (typs.Count < 1)
                {
                    return HandleError("No type specification for expansion");
                }
                // The created type must satisfy every implied type at once, so all are intersected
                // and only the end types remaining count.
                TranSet ts = new TranSet(typs[0]);
                foreach (Tran t in typs.Skip(1))
                    ts.Intersect(t);
                if (ts.EndCount < 1)
                {
                    return HandleError("Path expansion overspecified: no end type can satisfy all criteria");
                }
                if (ts.EndCount == 1)
                    Tocreate = ts.GetFinal(0);
                else
                {
                    int n = ts.EndCount;
                    string list = n + " types";
                    // With 2 or 3 candidates they are named in the message; more are only counted.
                    if (n < 4)
                    {
                        list = "{ " + ts.GetFinal(0) + " " + ts.GetFinal(1);
                        if (n == 3) list += " " + ts.GetFinal(2);
                        list += "}";
                        // parent is also CT : remove...
                        Tran t = ts.GetFinal(0);
                        // Tran 42 or 61 in the CT extension means dropping types 339, 488 and 489
                        // from the same dictionary; if one type remains it is chosen.
                        if (t.ext.x1 == 'C' && t.ext.x2 == 'T' && (t.id == 42 || t.id == 61))
                        {
                            TDict dd = t.within;
                            ts.Remove((Tran)dd[339]);
                            ts.Remove((Tran)dd[488]);
                            ts.Remove((Tran)dd[489]);
                            if (ts.EndCount == 1)
                                Tocreate = ts.GetFinal(0);
                        }

                    }
                    if (Tocreate == null)
                    {
                        Within.Ambigs = new List<ITran>();
                        for (int x = 0; x < ts.EndCount; x++)
                            Within.Ambigs.Add(ts.GetFinal(x));
                        return HandleError("Ambiguous creation type in linear expansion, possibilities = " + list);
                    }

                }
                // we need to ensure that the context object is even viable
                if (st != null && Incoming != null)
                {
                    if (Incoming.type == ListExpr.NodeType.Follow)
                    {
                        // Incoming has to be a valid symbol for the object
                        SymbolInfo si = Incoming.args as SymbolInfo;
                        if (si != null)
                        {
                            // The new object will go into st's tag, so st's type must allow the
                            // symbol.
                            if (!st.MyType.MayContain(si)) return HandleError("Symbol path not available in object of type " + st.MyType);
                            // and for us - the last one - it must not be saturated in the host object
                            if (si.len < 8000)
                            {
                                CTDataProviderBase[] xx = st.ConvertToList(st.GetValueOf(si.ToString()));
                                if (xx != null && xx.Length >= si.len)
                                    return HandleError("Tag " + si + " in object " + st + " is saturated.");
                            }
                        }
                    }
                    else if (Incoming.type == ListExpr.NodeType.FollowBack)
                    {
                        // the target user type must be valid
                        SymbolInfo si = Incoming.args as SymbolInfo;
                        if (si != null)
                        {
                            // The context must derive from the tag's target type to be pointed at
                            // by it.
                            if (!st.MyType.DerivedFrom(si.tags.tags)) return HandleError("Symbol path not available from object of type " + st.MyType);
                            if (si.prec != 0)
                            {
                                // if backptrs are limited, we need to not overwrite them.
                                CTDataProviderBase[] xx = st.ConvertToList(st.GetValueOf("*" + si));
                                // prec is the cap on how many objects may point back along this
                                // tag.
                                if (xx != null && xx.Length >= Convert.ToInt32(si.prec))
                                    return HandleError("Backtag on " + si + " from object " + st + " is saturated.");
                            }
                        }
                    }
                }
                // and that the user's other limits are not impossible to comply
                if (Dex <= 0) return true; // this is always possible - we'll use a placeholder or just accept a null...
                if (Incoming != null && Incoming.type != ListExpr.NodeType.FollowBack && !Restricted)
                {
                    SymbolInfo si = Incoming.args as SymbolInfo;
                    // A forward tag whose declared capacity exceeds the index allows the slot to
                    // be created at once.
                    if (si.len > Dex) return true; // valid as of declaration... 
                    return HandleError("Position " + (Dex + 1) + " exceeds maximum of " + si.len + " in " + si);
                }
                if (st == null) return HandleError("Indexed item cannot be created without a context");
                Dex--;
                // Looks up position Dex-1 by shifting Dex and restoring it; Find's false return
                // means an error, which is passed on.
                bool res = !Find(st, out st); // if we find something at Dex-1 OR if Find() errors out...
                Dex++;
                if (res) return false; // will not be able to specify Dex = Dex-1 in this step...
                // Positions must be filled in order: the preceding position must already exist.
                if (st == null) return HandleError("Position " + (Dex + 1) + " cannot be created until all preceding positions exist");
                return true; // ok : so long as Dex-1 exists...
            }
            /// <summary>
            /// Creates and links one record for this step; WhyCreated is told only after linking
            /// succeeds.
            /// </summary>
            internal CTDataProviderBase Create(CTDataProviderBase st)
            {
                // Tocreate is set only by a successful CreateAble, so Create must follow it on the
                // same step.
                if (Tocreate == null || (Incoming == null && !LoadType))
                {
                    HandleError("Insufficient information to create object in step expansion");
                    return null; // this shouldn't be... meaning bad expansion...
                }
                if (st == null || st.MyContainer == null) 
                {
                    HandleError("No context defined for object creation in step expansion");
                    return null;
                }
                // Created in the context record's container, not the root's.
                CTDataProviderBase dp = st.MyContainer.CreateOne(Tocreate);
                if (dp == null)
                {
                    HandleError("Unable to create object of type " + Tocreate);
                    return null;
                }
                if (FinishCreate(st, dp))
                {
                    IDataContainer cc = st.MyContainer;
                    if (cc != null)
                        cc.WhyCreated(st, dp, this);
                    return dp;
                }
                return null;
            }
            /// <summary>
            /// Links a newly created object into the chain and applies criteria-implied values; any
            /// failure sets the error and returns false.
            /// </summary>
            protected bool FinishCreate(CTDataProviderBase st, CTDataProviderBase cr)
            {
                // Initializes tag values the criteria pin down before the object is linked to its
                // context.
                if (Restricted)
                {
                    // we're allowed to interrupt workflow here
                    List<IGrouping<SymbolInfo, ListExpr.FilterArgs>> gg = Othercriteria.Where(lex => lex.type == ListExpr.NodeType.Filter).Select(lex => lex.args as ListExpr.FilterArgs).Where(k => (k == null ? null : k.symb) != null).GroupBy(arg => arg.symb).ToList();
                    foreach (var tag in gg)
                    {
                        ListExpr.FilterArgs restrict = tag.FirstOrDefault(arg => arg.compare == "=" && !arg.ignorecase || arg.compare == "<=>");
                        if (restrict != null && restrict.comparewith.logic)
                        {
                            // Writes the constant a strict equality or default requires, so the
                            // new object meets the criteria that should find it.
                            object eres = cr.SetStep(tag.Key, restrict.comparewith, CommitFlags); // thats um... just init to the value its restricted to

                            Exception ex = eres as Exception;
                            if (ex != null)
                            {
                                return HandleException(ex); // force rejection on exception
                            }
                        }
                    }
                } // else use incoming tag to establish linkage between objects
                if (Incoming == null)
                {
                    // With no incoming tag there is nothing to link; success only needs an object.
                    return cr != null; // pass!
                }
                if (st == null || cr == null) return HandleError("Unable to set tag to/from a null context");
                SymbolInfo si = Incoming.args as SymbolInfo;
                // if we don't have a list item in st yet we have to make it match...
                List<CTDataProviderBase> lst = new List<CTDataProviderBase>();
                CTDataProviderBase setin = cr;
                if (Incoming.type == ListExpr.NodeType.FollowBack)
                {
                    // For a back-link the tag lives on the created object and points back to the
                    // context.
                    lst.Add(st); // the created is not in the list...
                }
                else
                {
                    // For a forward follow, the tag lives on the context and the new object is
                    // placed in its list.
                    setin = st; // now we are adding cr to st's list...
                    object o = st.GetStep(null, si);
                    if (o is Exception)
                    {
                        return HandleError("Error accessing " + si + ": " + (o as Exception).Message);
                    }
                    CTDataProviderBase[] nw = st.ConvertToList(o);
                    if (nw == null) return HandleError("Unable to update " + si);
                    lst = new List<CTDataProviderBase>(nw);
                    // Without an index, or when criteria decide membership, the new object is
                    // appended.
                    if (Dex < 0 || Restricted)
                        lst.Add(cr);
                    else
                    {
                        if (lst.Count == Dex)
                            lst.Add(cr);
                        else if (lst.Count < Dex)
                        {
                            while (lst.Count < Dex) lst.Add(null);
                            lst.Add(cr);
                        }
                        else
                        {
                            // The occupied slot at Dex is overwritten, keeping the list length.
                            lst.RemoveAt(Dex);
                            lst.Insert(Dex, cr);
                        }
                    }
                }
                object eres3 = setin.SetStep(si, lst, CommitFlags);
                Exception ex3 = eres3 as Exception;
                if (ex3 != null)
                {
                    return HandleException(ex3);
                }
                return true;
            }
            /// <summary>
            /// Checks that an item about to be linked has the step's types and passes its filters;
            /// false comes with an error set.
            /// </summary>
            internal bool MeetsRestrictions(CTDataProviderBase b)
            {
                // assuming place has an incoming tag, but might not, must compare the placeholder to all of the criteria
                if (b == null) return true;
                if (Impliedtypes != null && Impliedtypes.Any())
                {
                    foreach (Tran t in Impliedtypes)
                    {
                        if (!b.MyType.DerivedFrom(t))
                            return HandleError("Data item of type '" + b.MyType.Description + "' not of required type '" + t.Description + "'");
                    }
                }
                if (Othercriteria != null && Othercriteria.Any())
                {
                    foreach (ListExpr lex in Othercriteria)
                    {
                        if (lex.type == ListExpr.NodeType.Filter)
                        {
                            ListExpr.FilterArgs fa = lex.args as ListExpr.FilterArgs;
                            if (fa == null) continue;
                            // Every filter must hold; FilterType and other criteria are not
                            // checked here.
                            if (!fa.Satisfies(b))
                                return HandleError("Data item does not satisfy requirement on value of '" + fa.symb.SName + "'");
                        }
                    }
                }
                return true;
            }
            internal List<CTDataProviderBase> RemoveTrailingPlaceHolders(IEnumerable<CTDataProviderBase> b)
            {
                if (b == null) return new List<CTDataProviderBase>();
                // Only trailing nulls are removed; nulls between items are kept as position
                // placeholders.
                return b.Reverse().SkipWhile(c => c == null).Reverse().ToList();
            }
            private void NormalizeList(ref CTDataProviderBase[] r)
            {
                // Null becomes an empty array so later LINQ calls need no null checks.
                if (r == null) { r = new CTDataProviderBase[0]; return; }
                if (r.Length == 0) return;
                // normalization means no intermediate nulls and no terminal nulls!
                if (r.Last() != null) return;
                r = RemoveTrailingPlaceHolders(r).ToArray();
            }
            private bool HandleException(Exception ex)
            {
                // A null exception counts as success, so SetStep results can be passed straight
                // in.
                if (ex == null) return true;
                return HandleError(ex.Message);
            }
            private bool HandleError(string s)
            {
                // The message replaces any earlier one; ErrorLocus then appends where in the chain
                // it arose.
                Within.Error = s;
                ErrorLocus();
                return false;
            }
            /// <summary>
            /// Replaces what this step, used as the final link, resolves to from 'from' with 'to';
            /// doit false runs the same checks with dry-run flags.
            /// </summary>
            public bool Change(CTDataProviderBase from, CTDataProviderBase[] to, bool doit)
            {
                if (Incoming == null) return HandleError("Cannot determine final step in linear chain");
                SymbolInfo si = Incoming.args as SymbolInfo;
                NormalizeList(ref to);
                CTDataProviderBase[] strt = null;
                if (!FindMany(true, from, out strt)) return false; // borked already...
                // Trailing nulls are cut so a stored [a,null] compares equal to a requested [a].
                NormalizeList(ref strt);
                // After both are normalized, identical lists mean nothing to do, and no flags or
                // locks are involved.
                if (strt.SequenceEqual(to)) return true; // no change needed!
                // Back-links, filtered lists and single-valued tags have no way to keep a
                // placeholder.
                if (Restricted || si.len == 1 || Incoming.type == ListExpr.NodeType.FollowBack)
                {
                    // nulls not allowed
                    if (to.Any(c => c == null)) 
                        return HandleError("Placeholders cannot be used in the item list value of this type of list expression");
                }
                // Each new value must have the step's implied types and pass its filters; a null
                // placeholder always passes.
                if (to.Any(c => !MeetsRestrictions(c))) return false; // return coherency failed...
                // Compared by reference: the caller signals compaction by passing that exact
                // shared array.
                bool pr = to == CTDataProviderBase.ReducedList;
                CTDataProviderBase[] cl = null;
                if (Dex >= 0)
                {
                    // An indexed expression addresses a single slot.
                    if (to.Length > 1)
                    {
                        return HandleError("Multiple data items cannot be set on an indexed expression");
                    }
                    // cl is the list without the index applied, used to see where the indexed
                    // position falls.
                    if (!FindMany(false, from, out cl)) return false; // borked already...
                    NormalizeList(ref cl);
                    if (pr) { } // no function, just select it!
                    else if (Incoming.type == ListExpr.NodeType.FollowBack || Restricted)
                    {
                        // the limit on these types is that they thus far have no capability to reduce the list
                        // or add holes in the list...
                        if (to.Length == 0)
                        {
                            // Removing an item that is not last would leave a hole, which these
                            // list types cannot hold.
                            if (cl.Length > Dex + 1)
                                return HandleError("List type cannot sustain a placeholder after deletion of item");
                        }
                        else
                        {
                            // A new item beyond the end would need holes in front of it, which
                            // these list types cannot hold.
                            if (cl.Length < Dex)
                                return HandleError("List type cannot sustain a placeholder after insertion of item");
                        }
                    }
                }
                CT.SetFlags flags = CommitFlags;
                // Dry-run flags make the same SetStep calls check the change without committing
                // it.
                if (!doit) flags = DryRunFlags;
                // A back-link cannot be set from this side: each holder in the old or new list has
                // its own forward tag edited to drop or add this object.
                if (Incoming.type == ListExpr.NodeType.FollowBack)
                {
                    // Back-links are compared by Context, not by wrapper reference, so two
                    // wrappers of the same record count as one.
                    HashSet<object> hsh = new HashSet<object>(to.Select(c => c.Context).Distinct());
                    HashSet<object> bkhsh = new HashSet<object>(strt.Select(c => c.Context).Distinct());
                    // the objects connected pointing to this are those in strt not in hsh...
                    List<CTDataProviderBase> remove = strt.Where(c => !hsh.Contains(c.Context)).ToList();
                    // objects connected pointed to are those in hsh not in bkhsh...
                    List<CTDataProviderBase> add = to.Where(c => !bkhsh.Contains(c.Context)).ToList();
                    // scan backref list for count increases as necessary
                    if (si.prec > 0)
                    {
                        // Why not just count the previous list?...
                        // Because we could be adding multiple new entries.  We must only deny it as the end result and not
                        // based on intermediate states of partial completion...
                        var x = from.LoadBackRef(null, si);
                        int oldcount = x == null ? 0 : x.Count();
                        // The limit applies to the end result, e.g. 2 existing, 1 removed, 2 added
                        // gives 3, compared against prec.
                        if (oldcount - remove.Count + add.Count > si.prec)
                            return HandleError("Change would require symbol " + si.SName + " to exceed backtag limit");
                    }
                    foreach (CTDataProviderBase b in remove)
                    {
                        object o = b.GetStep(null, si);
                        if (o != null && o is Exception) return HandleException(o as Exception);
                        CTDataProviderBase[] cll = b.ConvertToList(o);
                        if (cll == null)
                        {
                            continue; // ok, was null : didnt point to us yet, dont try to remove it...
                        }
                        List<CTDataProviderBase> lcl = new List<CTDataProviderBase>(cll);
                        // remove cl !
                        if (lcl.RemoveAll(f => f != null && f.Context == from.Context) == 0) continue; // no removes
                        List<CTDataProviderBase> adj = RemoveTrailingPlaceHolders(lcl);
                        Exception ex = b.SetStep(si, adj.ToArray(), flags) as Exception;
                        if (ex != null) return HandleException(ex);
                    }
                    foreach (CTDataProviderBase b in add)
                    {
                        object o = b.GetStep(null, si);
                        if (o != null && o is Exception) return HandleException(o as Exception);
                        CTDataProviderBase[] cll = b.ConvertToList(o);
                        // A holder with no value yet starts from an empty list.
                        if (cll == null) cll = new CTDataProviderBase[0]; // we are giving it an identity to hold - we're taking ownership of that type generator...
                        List<CTDataProviderBase> lcl = new List<CTDataProviderBase>(cll);
                        // Skips a holder that already points somewhere else, so an existing
                        // back-link is never overwritten; only empty holders or ones already
                        // pointing here take this object.
                        if (lcl.Any(f => f != null && f.Context != from.Context))
                            continue;
                        // add the list!
                        lcl.Add(from);
                        Exception ex = b.SetStep(si, lcl.ToArray(), flags) as Exception;
                        if (ex != null) return HandleException(ex);
                    }
                    return true;
                }
                else
                {
                    // y is the full tag value; strt holds only the entries the step's criteria and
                    // index select.
                    CTDataProviderBase[] y = from.ConvertToList(from.GetStep(null, si));
                    NormalizeList(ref y);
                    List<CTDataProviderBase> lst = new List<CTDataProviderBase>();
                    // An indexed set edits one position of the full tag value, not only the
                    // filtered view.
                    if (Dex >= 0)
                    {
                        if (strt.Length == 0)
                        {
                            // ref is List(a,b,c) and we're appending a new object d
                            // make it List(a,b,c, [ref=d])
                            lst = new List<CTDataProviderBase>(y);
                            // Nothing sits at the index, so the new item is appended at the end.
                            lst.Add(to.First());
                        }
                        else
                        {
                            lst = new List<CTDataProviderBase>(y);
                            // The current occupant of the indexed position is found by reference
                            // in the full tag value.
                            int dx = lst.IndexOf(strt.First());
                            if (dx >= 0)
                            {
                                if (to.Length == 0)
                                {
                                    // Deletion leaves a null placeholder so later positions keep
                                    // their index; trailing nulls are then trimmed.
                                    lst[dx] = null;
                                    lst = RemoveTrailingPlaceHolders(lst);
                                }
                                else
                                    lst[dx] = to.First();
                            }
                        }
                        // ReducedList means the list is compacted with no holes left after the
                        // change.
                        if (pr) lst.RemoveAll(jx => jx == null);
                        // An exception from SetStep becomes the step error; a null result passes
                        // as success.
                        return HandleException(from.SetStep(si, lst.ToArray(), flags) as Exception);
                    }
                    if (!Restricted)
                        return HandleException(from.SetStep(si, to, flags) as Exception);
                    // convert all nulls back to nulls for setting tags to non-list or full list
                    Dictionary<CTDataProviderBase, CTDataProviderBase> q = new Dictionary<CTDataProviderBase, CTDataProviderBase>();
                    // In a filtered list only the matching entries are replaced in their slots;
                    // entries the filter does not match are left as they are.
                    int pc = Math.Min(strt.Length, to.Length);
                    for (int d = 0; d < pc; d++)
                        q[strt[d]] = to[d]; // in strt, but not right, replace it...
                    for (int d = pc; d < strt.Length; d++)
                        q[strt[d]] = null; // in strt, but not right, make it null (e.g. user calls add a list with Get('c').Add(['0','-1'])
                    List<CTDataProviderBase> reslt = new List<CTDataProviderBase>();
                    foreach (CTDataProviderBase b in y)
                    {
                        // Existing placeholders stay in place, so positions of the other entries
                        // do not shift.
                        if (b == null) { reslt.Add(null); continue; }
                        if (q.ContainsKey(b))
                            reslt.Add(q[b]);
                        else
                            reslt.Add(b);
                    }
                    reslt = RemoveTrailingPlaceHolders(reslt);
                    // Values beyond the old ones are appended, after trailing nulls have been cut.
                    if (to.Length > pc)
                        reslt.AddRange(to.Skip(pc));
                    // For the reduced-list marker, placeholders are removed instead of kept.
                    if (pr) reslt.RemoveAll(jx => jx == null);
                    return HandleException(from.SetStep(si, reslt.ToArray(), flags) as Exception);
                }
            }
        }
        /// <summary>
        /// An ordered chain of steps that shares one error message and any ambiguous types found
        /// during the creation check.
        /// </summary>
        public class Steps : List<Step>
        {
            public string Error = "";
            public List<ITran> Ambigs = null;
            /// <summary>
            /// Returns null on an empty list; callers that dereference Last assume Fill succeeded.
            /// </summary>
            public Step Last
            {
                get
                {
                    if (Count == 0) return null;
                    return this[Count - 1];
                }
            }
            public CTDataProviderBase Final = null;
            public bool ImplyFinalType(Tran t)
            {
                // adds a final type to the path specification so it gets used best...
                if (t == null) return true;
                // With no steps there is nothing to attach the type to; a null type is simply
                // ignored.
                if (Count == 0) return false;
                Last.ImplyType(t);
                return true;
            }
            /// <summary>
            /// Turns a left-nested linear expression into one Step per load or follow; filters and
            /// a subset attach to the current step.
            /// </summary>
            public bool Fill(ListExpr linearexpr)
            {
                // Fill resets the list and Error, so one Steps object can be refilled.
                Clear();
                Error = "";
                if (linearexpr == null) { Error = "Null list"; return false; }
                // A right operand means a binary operator such as a union, which a single linear
                // path cannot hold.
                if (linearexpr.right != null) { Error = "Binary operator present"; return false; }
                // A node with no left operand is the start of the chain and must be one of the
                // three load kinds.
                if (linearexpr.left == null)
                {
                    Step n = new Step(this);
                    n.ChainContext = false;
                    if (linearexpr.type == ListExpr.NodeType.LoadThis)
                    {
                        // Only a plain LoadThis chains onto the context; the other loads switch
                        // chaining off.
                        n.ChainContext = true; // because otherwise the answer is ng
                    }
                    else if (linearexpr.type == ListExpr.NodeType.LoadRoot)
                        n.LoadRoot = true;
                    else if (linearexpr.type == ListExpr.NodeType.Load)
                    {
                        n.LoadType = true;
                        n.ImplyType((linearexpr.args as ListExpr.LoadArgs).t);
                    }
                    else
                    {
                        Error = "Initial load value invalid or missing";
                        return false;
                    }
                    Add(n); // its a well formed step...
                    return true;
                }
                // else...
                if (!Fill(linearexpr.left)) return false;
                Step prev = Last;
                if (linearexpr.type == ListExpr.NodeType.Follow)
                {
                    Step n = new Step(this);
                    SymbolInfo si = linearexpr.args as SymbolInfo;
                    // The same node is shared as the outgoing link of the previous step and the
                    // incoming link of the new one.
                    n.Incoming = prev.Outgoing = linearexpr;
                    // Follow fixes both ends: the current record must own the symbol, and the next
                    // record must match the tag's target type.
                    prev.ImplyType(si.owner);
                    n.ImplyType(si.tags.tags);
                    Add(n);
                    return true; // well formed...
                }
                if (linearexpr.type == ListExpr.NodeType.FollowBack)
                {
                    Step n = new Step(this);
                    SymbolInfo si = linearexpr.args as SymbolInfo;
                    n.Incoming = prev.Outgoing = linearexpr;
                    prev.ImplyType(si.tags.tags);
                    // FollowBack reverses the roles: the current record must carry the tag's
                    // target type, and the next one is of the owner type.
                    n.ImplyType(si.owner);
                    Add(n);
                    return true; // well formed...
                }
                if (linearexpr.type == ListExpr.NodeType.Subset)
                {
                    ListExpr.SubsetArgs sa = linearexpr.args as ListExpr.SubsetArgs;
                    if (sa == null || sa.NonLinear)
                    {
                        // not supported!
                        Error = "Non-linear subsetting was encountered";
                        return false;
                    }
                    // Dex holds a single position, so a second subset on the same segment cannot
                    // be represented.
                    if (Last.Dex >= 0) { Error = "Only one subset allowed in a segment"; return false; }
                    Last.Dex = sa.offset;
                    return true;
                }
                if (linearexpr.type == ListExpr.NodeType.Filter || linearexpr.type == ListExpr.NodeType.FilterType)
                {
                    // A filter after a subset would change what the index counts over, so the
                    // subset has to come last in a segment.
                    if (Last.Dex >= 0) { Error = "Subsetting must be last operation on a segment"; return false; }
                    Last.AddCriteria(linearexpr);
                    return true;
                }
                Error = "Non-linear operation encountered";
                return false;
            }
            /// <summary>
            /// Same walk as Expand but only checks CreateAble, so nothing is created or changed and
            /// Final is never set.
            /// </summary>
            public bool TestExpand(CTDataProviderBase start)
            {
                // Find/Create our way along the linear expression until we find our destination
                int c = 0, n = Count;
                while (c < n)
                {
                    CTDataProviderBase to = null;
                    if (!this[c].Find(start, out to)) return false;
                    // The first step that finds nothing is where creation would begin.
                    if (to == null) { break; }
                    start = to;
                    c++;
                }
                // now we've come to a destination that can't be Found...
                CTDataProviderBase nx = start;
                for (int i = c; i < n; i++)
                {
                    if (!this[i].CreateAble(nx)) return false;
                    // Later steps have no existing context, since their parents would be created
                    // too.
                    nx = null;
                }
                return true; // if we didn't hit a false return by now we must be able to create or actually create our destination
            }
            /// <summary>
            /// Finds each step in turn, creating records from the first missing one onward; on
            /// success Final holds the last object reached.
            /// </summary>
            public bool Expand(CTDataProviderBase start, int deferfinal)
            {
                object locker = null;
                // deferfinal steps at the end are skipped; SetFinal passes 1 so the last link is
                // changed separately.
                int c = 0, n = Count - deferfinal;
                Final = null;
                try
                {
                    while (c < n)
                    {
                        locker = null;
                        CTDataProviderBase to = null;
                        Step s = this[c];
                        string stepserial = CreatePath.PathExpansionKey(start);
                        if (stepserial != null)
                        {
                            // Locks the current record while checking for and possibly creating
                            // its successor; a record with no key is walked without a lock.
                            locker = new betterlock(stepserial,false);
                        }
                        if (!s.Find(start, out to)) return false;
                        if (to != null)
                        {
                            // The next record exists, so the lock on the current one is released
                            // before moving on.
                            if (locker != null) ((betterlock)locker).UnLock();
                            start = to;
                            c++;
                        }
                        else
                        {
                            // must create from here on up...
                            CTDataProviderBase nx = start;
                            for (int i = c; i < n; i++)
                            {
                                // Every remaining step is checked before anything is created, so a
                                // failure further on leaves no half-built chain; only the first
                                // step sees a real context, the later ones see null.
                                if (!this[i].CreateAble(nx)) return false;
                                nx = null;
                            }
                            start = s.Create(start);
                            // Unlocks only after the creation is linked, so another expander on
                            // the same record cannot create a duplicate in between.
                            if (locker != null) ((betterlock)locker).UnLock();
                            if ((object)start == null) return false;
                            c++;
                        }
                    }
                    Final = start;
                    return true;
                }
                finally
                {
                    // Releases the lock still held if a step returns early or throws; this relies
                    // on betterlock.UnLock being harmless after an earlier unlock in the same
                    // pass.
                    if (locker != null) ((betterlock)locker).UnLock();
                }
            }
        }
        /// <summary>
        /// Entry points for walking, creating, setting or dry-running a linear path; errors come
        /// back as a string or an Exception instead of being thrown.
        /// </summary>
        public class Path : IPathCreator
        {
            #region IPathCreator Members

            /// <summary>
            /// Adapts the interface types to the concrete ListExpr and Tran; any other
            /// implementation is rejected with a message in e.
            /// </summary>
            public CTDataProviderBase Expand(CTDataProviderBase b, IListExpr list, ITran finaltype, ref string e)
            {
                ListExpr lx = list as ListExpr;
                if (lx == null) { e = "Expression must be ListExpr"; return null; }
                Tran t = finaltype as Tran;
                if (t == null) { e = "ITran must be Tran"; return null; }
                return MyExpand(b, lx, t, ref e);
            }
            public static CTDataProviderBase MyExpand(CTDataProviderBase start, ListExpr list, Tran finaltype, ref string e)
            {
                e = "";
                if (start == null) { e = "No starting context"; return null; }
                if (list == null) { e = "No path given"; return null; }
                Steps s = new Steps();
                // Fill rejects any expression that is not a single linear chain of loads, follows,
                // filters and one subset.
                if (!s.Fill(list)) { e = s.Error; return null; }
                if (!s.ImplyFinalType(finaltype)) { e = "Unable to use final type info"; return null; }
                // deferfinal = 0 expands every step, so Final is the object reached or created by
                // the last step.
                if (!s.Expand(start, 0)) { e = s.Error; return null; }
                return s.Final;
            }
            public Exception SimulateExpand(CTDataProviderBase b, IListExpr list, ITran finaltype)
            {
                ListExpr lx = list as ListExpr;
                if (lx == null) return new Exception("Expression must be ListExpr");
                Tran t = null;
                if (finaltype != null)
                {
                    t = finaltype as Tran;
                    if (t == null) return new Exception("ITran must be Tran");
                }
                return SimulateExpand(b, lx, t);
            }
            public static Exception SimulateExpand(CTDataProviderBase start, ListExpr list, Tran finaltype)
            {
                if (start == null) return new Exception("No starting context");
                if (list == null) return new Exception("No path given");
                Steps s = new Steps();
                if (!s.Fill(list)) return new Exception(s.Error);
                // A null final type is allowed here, unlike MyExpand, which passes it on and gets
                // true back from ImplyFinalType.
                if (finaltype != null && !s.ImplyFinalType(finaltype)) return new Exception("Unable to use final type info");
                if (!s.TestExpand(start))
                {
                    // Ambigs is set only by CreateAble when several end types remain, so callers
                    // can offer the candidate types.
                    if (s.Ambigs != null) return new AmbiguousException(s.Error, s.Ambigs);
                    return new Exception(s.Error);
                }
                return null;
            }
            public bool SetFinal(ref CTDataProviderBase b, IListExpr list, CTDataProviderBase[] val, ref string e)
            {
                ListExpr lx = list as ListExpr;
                if (lx == null) { e = "Expression must be ListExpr"; return false; }
                return SetFinal(ref b, lx, val, ref e);
            }
            public static bool SetFinal(ref CTDataProviderBase start, ListExpr list, CTDataProviderBase[] val, ref string e)
            {
                e = "";
                if (start == null) { e = "No starting context"; return false; }
                if (list == null) { e = "No path given"; return false; }
                Steps s = new Steps();
                if (!s.Fill(list)) { e = s.Error; return false; }
                Step last = s.Last; // cant have more than one index creator per expr...
                // An empty or null value means clearing the final link: nothing is created and the
                // walk stops at the first missing record.
                if (val == null || !val.Any())
                {
                    // we move up from create-value to create-place mode!  difference is implied type instead of assigned type
                    CTDataProviderBase prev = null;
                    foreach (Step c in s)
                    {
                        // prev trails one step behind start, so after the loop it holds the object
                        // the last step begins from.
                        prev = start;
                        if (c == last) break;
                        if (!c.Find(prev, out start)) { e = s.Error; return false; }
                        // An intermediate record is absent, so the final link cannot exist and
                        // clearing it is already satisfied.
                        if (start == null) return true; // the type we're exploring isnt instantiated so all is well - nothing to do
                    }
                    CTDataProviderBase[] dwl = val == null ? new CTDataProviderBase[0] : val;
                    string key = CreatePath.PathExpansionKey(prev);
                    if (key == null)
                        key = Guid.NewGuid().ToString();
                    // Serializes the clear against other expansions on the same record; when no
                    // key can be derived a fresh Guid gives a lock no one else shares.
                    using (new betterlock(key,false))
                    {
                        // Commits the clear of the final link; prev is the object the last step
                        // starts from, or the original start if the chain has only one step.
                        if (last.Change(prev, dwl, true)) return true;
                    }
                    e = s.Error;
                    return false;
                }
                // Expands all but the last step (deferfinal = 1); Final then holds the
                // next-to-last record, which the last step changes.
                if (!s.Expand(start, 1)) { e = s.Error; return false; }
                start = s.Final;
                if (start == null) { e = "Next to last step not determined in SetFinal()"; return false; }
                string stepserial = CreatePath.PathExpansionKey(start);
                if (stepserial == null)
                    stepserial = Guid.NewGuid().ToString();
                // The final change runs under a lock keyed on the next-to-last record, so two
                // callers setting the same link do not interleave.
                using (new betterlock(stepserial, false))
                {
                    if (!s.Last.Change(start, val, true)) { e = s.Error; return false; }
                }
                return true;
            }
            public Exception SimulateSetFinal(ref CTDataProviderBase b, IListExpr list, CTDataProviderBase[] val)
            {
                ListExpr lx = list as ListExpr;
                if (lx == null) return new Exception("Expression must be ListExpr");
                return SimulateSetFinal(ref b, lx, val);
            }
            public static Exception SimulateSetFinal(ref CTDataProviderBase start, ListExpr list, CTDataProviderBase[] val)
            {
                if (start == null) return new Exception("No starting context");
                if (list == null) return new Exception("No path given");
                Steps s = new Steps();
                if (!s.Fill(list)) return new Exception(s.Error);
                Step last = s.Last; // cant have more than one index creator per expr...
                if (val == null || !val.Any())
                {
                    // we move up from create-value to create-place mode!  difference is implied type instead of assigned type
                    CTDataProviderBase prev = null;
                    foreach (Step c in s)
                    {
                        prev = start;
                        if (c == last) break;
                        if (!c.Find(prev, out start)) return new Exception(s.Error);
                        if (start == null) return null; // the type we're exploring isnt instantiated so all is well - nothing to do
                    }
                    CTDataProviderBase[] dwl = val == null ? new CTDataProviderBase[0] : val;
                    if (last.Change(prev, dwl, false)) return null;
                    return new Exception(s.Error);
                }
                // Dry run of the expansion: checks every step can be found or created without
                // creating anything.
                if (!s.TestExpand(start)) { return new Exception(s.Error); }
                // TestExpand never assigns Final, so the next-to-last record is found by walking
                // the steps before the last one.
                CTDataProviderBase nl = start;
                for (int i = 0; i < s.Count - 1; i++)
                {
                    if (!s[i].Find(nl, out nl)) return new Exception(s.Error);
                    // A missing record would be created, which TestExpand has already checked.
                    if (nl == null) return null;
                }
                s.Final = nl;
                start = s.Final;
                if (start == null) return new Exception("Next to last step not determined in SetFinal()");
                if (!s.Last.Change(start, val, false)) return new Exception(s.Error);
                return null;
            }
            #endregion
        }
    }
}
