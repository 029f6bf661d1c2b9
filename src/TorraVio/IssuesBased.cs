/*
 * Builds grouped input specifications for a session from a set of issues. The two public entry
 * points fetch issues from the session container's IssuesManager and hand them to
 * GetInputGroupsFromIssues. One entry point takes the issues tied to a form page and the other
 * takes those returned by ConnectedToMe. GetInputGroupsFromIssues filters the issues and resolves
 * the target, DNA document and database component from the session. It then collects and generates
 * DNA per key and combines it into breadcrumb groups, adding an "Other Input" group of issue
 * records per key. GetSynced is called on the session after awaited steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CT;
using CTData;
using BriveRex;
using static TorraVio.DnaDocument;

namespace TorraVio
{
    public static class IssuesBased
    {

        /// <summary>
        /// Invokes the repository's Call with this method's name and false and discards the bool
        /// result; the methods below call it between awaited steps.
        /// </summary>
        public static void GetSynced(this Repository r) => r.Call<bool>(nameof(GetSynced), false);

        /// <summary>
        /// Returns one outer group per key of the split activation, in the order set by the
        /// comparison below, and each holds breadcrumb groups of input specs. Returns an empty list
        /// when the filter step yields nothing or throws a TimeoutException, and throws when a
        /// required session component is missing.
        /// </summary>
        public static async Task<List<MyGrouping<string, MyGrouping<BreadCrumb, InputSpec>>>> GetInputGroupsFromIssues(Repository session,
                                                                                List<Issue> myiss)
        {
            IssuesManager.DNAIssueActivation activation = null;
            // A TimeoutException from the 10-second filter step is caught, which leaves activation
            // null so the method returns an empty list instead of failing.
            try
            {
                activation = await new SyncEval<List<Issue>, IssuesManager.DNAIssueActivation>(IssuesManager.FilterForInput, myiss).Get(TimeSpan.FromSeconds(10.0));

            }
            catch(TimeoutException te)
            {

            }
            if (activation == null || !activation.Any()) return new List<MyGrouping<string, MyGrouping<BreadCrumb, InputSpec>>>();
            session.GetSynced();
            Repository targrepos = session.Get<Repository>("TargetInfo");
            if (targrepos == null) throw new Exception("Unable to locate the target repository for the session");
            string target = targrepos.Get<string>("Target");
            if (string.IsNullOrWhiteSpace(target)) throw new Exception("The target must not be blank.");
             DnaDocument mydna = targrepos.Get<DnaDocument>("dna");
            if (mydna == null) throw new Exception($"Unable to locate the dna component in session's target repository");
            CTDataProviderBase col = session.Get<CTDataProviderBase>("DB");
            if (col == null) throw new Exception("Unable to locate the database component in the session, for object type lookup.");
            OpinionClosure oc = new OpinionClosure(session);
            // These lookups sit outside the try block, so whatever Get throws here reaches the
            // caller.
            HashSet<int> opinions = await new SyncEval<HashSet<int>>(oc.Opinionated).Get(TimeSpan.FromSeconds(4.0));
            HashSet<int> scopedby = await new SyncEval<HashSet<int>>(oc.ScopedBy).Get(TimeSpan.FromSeconds(4.0));

            smartdata sdata =  await new SyncEval<smartdata>((IHandle han) => smartdata.FindSmart(han,targrepos)).Get(TimeSpan.FromSeconds(4.0));
            // Stays null when no smartdata is found for the target repository, and dnaHelper then
            // carries a null forsearch.
            HashSet<int> searchinginthatway = null;
            if (sdata != null)
            {
                searchinginthatway = await new SyncEval<HashSet<int>>(sdata.SearchTerms).Get(TimeSpan.FromSeconds(4.0));
            }
            
            dnaHelper dh = new dnaHelper() { opinionized = opinions, keyancestors = scopedby, forsearch = searchinginthatway };
            session.GetSynced();
            // A null container yields Guid.Empty and fails the check below, so past this point the
            // folder key used for issue records is a non-empty Guid.
            Guid fold = col.MyContainer == null ? Guid.Empty : BriveRex.IDataContainerHelper.GetKey<Guid>(col.MyContainer);
            if(fold == Guid.Empty) throw new Exception("Unable to determine the folder uuid for the session container.");
            long ifold = col.MyContainer == null ? 0L : BriveRex.IDataContainerHelper.GetKey<long>(col.MyContainer);
            // Entries with string keys in each spec drive DNA generation, and Issue keys become
            // issue records. All spec collections are passed to CollectDNA before any per-key
            // generation.
            var spect = activation.SplitSerial();
            await mydna.CollectDNA(target, spect.Values);
            session.GetSynced();
            List<string> keylist = spect.Keys.ToList();
            // Puts shorter keys first and breaks ties with String.Compare. For example, "OB3"
            // comes before "OB21", and "OB21" comes before "OB22". Both loops walk the keys in
            // this order.
            Comparison<string> co = new Comparison<string>((str1,str2) =>
            {
                int dif = str1.Length - str2.Length;
                if (dif != 0) return dif;
                return String.Compare(str1,str2);

            });
            keylist.Sort(co);
            foreach (string str in keylist)
            {
                var attspec = spect[str];
                // Only specs with at least one string-keyed entry trigger GenDNA. A key holding
                // only issues is skipped here but still gets a group in the second loop.
                var lone = attspec.Where((ai) => ai.Key is string).ToList();
                if (lone.Any())
                {
                    string reftype = string.Empty;
                    // The OB21 key is generated with an empty reference type. Every other key must
                    // resolve through the database to an object with a non-blank MyType, or the
                    // method throws.
                    if (str != "OB21")
                    {
                        var mine = col.ConvertToList(str)?.FirstOrDefault();
                        if(mine==null) throw new Exception($"The context is not a valid database context: {str}");
                        reftype = mine.MyType?.ToString();
                        if (String.IsNullOrWhiteSpace(reftype))
                        {
                            throw new Exception($"Unable to determine the type of data object reference {str}");
                        }
                        mine = null;
                    }
                    await  mydna.GenDNA(target, reftype, attspec);
                    session.GetSynced();
                }
            }

            List <MyGrouping<string, MyGrouping<BreadCrumb, InputSpec>>> model = new List<MyGrouping<string, MyGrouping<BreadCrumb, InputSpec>>>();
            // The user name and token are pulled once and reused for every issue record built
            // below.
            string user = await new SyncEval<string>((IHandle hi) => session.Pull<string>((IMarkDirty)hi, "LoginName")).Get(TimeSpan.FromSeconds(4.0));
            session.GetSynced();
            string token = await new SyncEval<string>((IHandle hi) => session.Pull<string>((IMarkDirty)hi, "AuthenticationToken")).Get(TimeSpan.FromSeconds(4.0));
            session.GetSynced();

                foreach (string reftype in keylist)
                {

                    var attspec = spect[reftype];
                // Only the OB21 key is combined in row-major mode.
                bool rowmajor = reftype == "OB21";
                List<DnaDocument.Wrap> wraps = await mydna.CombineAllDNA(rowmajor, attspec,dh);
                session.GetSynced();
                List<MyGrouping<BreadCrumb, InputSpec>> mygroupbc = new List<MyGrouping<BreadCrumb, InputSpec>>();
                // With no wraps or no built specs, the key's group list stays empty and may end up
                // holding only the Other Input group.
                if (wraps.Any())
                {
                    List<InputSpec> ins = DnaDocument.BuildModel(wraps,dh);
                    if (ins.Any())
                    {
                        mygroupbc = DnaDocument.BuildGroups(ins);
                    }
                    ins = null;
                }
                // Issues with NeedsAttach false sort before those with true. Null results from
                // IssueRec.From are dropped, and each remaining record becomes an InputSpec of
                // field type "issue" under a single Other Input breadcrumb.
                var theirissues = attspec.Keys.OfType<Issue>().OrderBy((t) => t.NeedsAttach).ToList();
                if (theirissues.Any())
                {
              
                    MyGrouping<BreadCrumb, InputSpec> myg = new MyGrouping<BreadCrumb, InputSpec>();
                    myg.Key = new BreadCrumb();
                    myg.Key.Add(new HeaderInfo() { Static = "Other Input" });
                    myg.AddRange(theirissues.Select((is1) =>  IssueRec.From(is1, user, token, fold, ifold)).Where((isr) => isr != null).Select((isr) =>   new InputSpec(string.Empty) { FieldType = "issue", otherinput = isr }));
                    mygroupbc.Add(myg);
                    myg = null;
                }
                // Every key adds one entry even when it has no groups, so the count check below
                // fails only when the split activation has no keys.
                MyGrouping<string, MyGrouping<BreadCrumb, InputSpec>> fin = new MyGrouping<string, MyGrouping<BreadCrumb, InputSpec>>() { Key = reftype };
                fin.AddRange(mygroupbc);
                model.Add(fin);
                attspec = null;
                wraps = null;
                mygroupbc = null;
                theirissues = null;
                fin = null;
            }
            if (model.Count < 1)
            {
                throw new Exception("No dna inputs could be made available."); 
            }


            return model;
        }

        /// <summary>
        /// Looks up the issues tied to the given form, page and ob value through the container's
        /// IssuesManager and builds their input groups. Throws for a null session, a non-positive
        /// form number, a missing component, or when no issues are connected. pg and ob are passed
        /// through without checks here.
        /// </summary>
        public static async Task<List<MyGrouping<string, MyGrouping<BreadCrumb, InputSpec>>>> GetInputGroups(Repository session,
                                                                                int formnumber, int pg, string ob)
        {
            if (session == null) throw new Exception("A session must be provided to determine inputs.");
            if (formnumber <= 0) throw new Exception($"The formnumber '{formnumber}' is not a positive number.");
            session.GetSynced();
            CTDataProviderBase cx = session.Get<CTDataProviderBase>("DB");
            if (cx == null) throw new Exception("Unable to identify the data context of the session.");
            IDataContainer cont = cx.MyContainer;
            if (cont == null) throw new Exception("Unable to determine the data container for the session.");
               // GetAssoc is called with a null IMarkDirty, and a result that is not an
               // IssuesManager is treated as missing.
               IssuesManager iman = cont.GetAssoc((IMarkDirty)null, nameof(IssuesManager)) as IssuesManager;

            if (iman == null) throw new Exception($"Unable to locate issue manager component in the session");
            List<Issue> myiss = await iman.ConnectedToForm(formnumber,pg,ob);
            if (!myiss.Any()) throw new Exception($"No issues were found to be connected to form {formnumber}");
            session.GetSynced();
            List<MyGrouping<string, MyGrouping<BreadCrumb, InputSpec>>> gots = await GetInputGroupsFromIssues(session, myiss);
  
            return gots;
            
        }

        /// <summary>
        /// Follows the same flow as GetInputGroups but starts from the issues ConnectedToMe
        /// returns. It checks the target repository, target and DNA component before fetching
        /// issues, so those failures surface before the issue lookup, and GetInputGroupsFromIssues
        /// checks them again.
        /// </summary>
        public static async Task<List<MyGrouping<string, MyGrouping<BreadCrumb, InputSpec>>>> GetMyInputGroups(Repository session)
        {
            if (session == null) throw new Exception("A session must be provided to determine inputs.");
            Repository targrepos = session.Get<Repository>("TargetInfo");
            if (targrepos == null) throw new Exception("Unable to locate the target repository for the session");
            string target = targrepos.Get<string>("Target");
            if (string.IsNullOrWhiteSpace(target)) throw new Exception("The target must not be blank.");
            DnaDocument mydna = targrepos.Get<DnaDocument>("dna");
            if (mydna == null) throw new Exception($"Unable to locate the dna component in session's target repository");
            CTDataProviderBase ob = session.Get<CTDataProviderBase>("DB");
            if (ob == null) throw new Exception("Unable to identify the data context of the session.");
            IDataContainer cont = ob.MyContainer;
            if (cont == null) throw new Exception("Unable to determine the data container for the session.");
            IssuesManager iman = cont.GetAssoc((IMarkDirty)null, nameof(IssuesManager)) as IssuesManager;

            if (iman == null) throw new Exception($"Unable to locate issue manager component in the session");
            session.GetSynced();
            List<Issue> myiss = await iman.ConnectedToMe();
            if (!myiss.Any()) throw new Exception("No issues were found.");
            session.GetSynced();
            List<MyGrouping<string, MyGrouping<BreadCrumb, InputSpec>>> combo = await GetInputGroupsFromIssues(session, myiss);
            return combo;

        }


    }
}
