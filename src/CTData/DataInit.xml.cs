/*
 * Loads an XML list of init cases, each with a path and title, indexes them by path and by title,
 * and links each case to a platform symbol lookup and to smart data to find its item type and
 * source schematic ids. ProcessDoc checks for duplicates, builds both dictionaries and calls
 * Integrate, which fills in the cases and fires OnIntegrated once sources are applied. The path
 * and company pull fields feed compute_currentgroup, whose result in turn feeds
 * compute_currentitems, so the current items depend on both through the chain that Pulls wires up
 * in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using Deadlock;
using Policy;
using CT;
using TorraVio;
using BriveRex;
using CTData;

namespace CTData
{
    public class DataInit : LoadableXML
    {
        public PullField<string> pullf_currentpath = new PullField<string>();
        public PullField<string> pullf_currentcompany = new PullField<string>();
        public PullProperty<InitCase> pull_currentgroup = new PullProperty<InitCase>();

        public PullCollection<SmartItems.i> pull_currentitems = new PullCollection<SmartItems.i>();
        /// <summary>
        /// Tries the path as a path key first, then as a title key, so callers may give either. A
        /// blank path or a value matching neither key yields null.
        /// </summary>
        InitCase compute_currentgroup(CT.IMarkDirty m)
        {
            string path = pullf_currentpath.Get(m);
            if (string.IsNullOrWhiteSpace(path)) return null;
            InitCase gi;
            if (bypath.TryGetValue(path, out gi) == false && bytitle.TryGetValue(path, out gi) == false) return null;
            return gi;
        }
        /// <summary>
        /// Returns null when there is no group, no company or no sources. Otherwise it looks up
        /// items for the company, groups them by scheme, then rebuilds the list in source order so
        /// every source is present. A source with no found items gets one placeholder item with an
        /// empty uuid. For example, sources [A, B] with items found only for B give [placeholder
        /// for A, then B's items].
        /// </summary>
        IEnumerable<SmartItems.i> compute_currentitems(CT.IMarkDirty m)
        {
            InitCase gi = pull_currentgroup.Get(m);
            if (gi == null) return null;
            string comp = pullf_currentcompany.Get(m);
            if (string.IsNullOrWhiteSpace(comp)) return null;
            var lss = gi.SafeSources(m);
            if (!lss.Any()) return null;

            var lresult = SmartItems.LookupShallow(CT.MarkDirty.GetHandle(m), lss, comp, true);
            if (lresult == null) lresult = new List<SmartItems.i>();
            var dictlist = lresult.GroupBy(li => li.scheme).ToDictionary(j => j.Key, j => j.ToList());
            lresult = lss.SelectMany(ss =>
                {
                    List<SmartItems.i> lg;
                    if (dictlist.TryGetValue(ss, out lg) == false)
                        lg = new SmartItems.i[] {
                            new SmartItems.i() { scheme = ss, uuid = Guid.Empty}
                            }.ToList();
                    return lg;
                }
            ).ToList();
            return lresult;
        }
        /// <summary>
        /// Sets each pull's main-thread notification to a no-op and attaches the two generators.
        /// This must run before any pull is read, since the item generator reads the group pull,
        /// which reads the path pull.
        /// </summary>
        void Pulls()
        {
            pullf_currentpath.MainThreadNotify = new Action(MarkDirty.DoNothing);
            pullf_currentcompany.MainThreadNotify = new Action(MarkDirty.DoNothing);
            pull_currentgroup.generate = compute_currentgroup;
            pull_currentgroup.MainThreadNotify = new Action(MarkDirty.DoNothing);
            pull_currentitems.generate = compute_currentitems;
            pull_currentitems.MainThreadNotify = new Action(MarkDirty.DoNothing);
        }



        /// <summary>
        /// One entry of the init document; Title falls back to Path when no title attribute exists.
        /// Sources can only be set from outside, and are read through SafeSources, which returns an
        /// empty list while unset.
        /// </summary>
        public class InitCase
        {
            PullField<List<Guid>> pullf_sources = new PullField<List<Guid>>() { MainThreadNotify = new Action(MarkDirty.DoNothing) };
            public List<Guid> sources { set { pullf_sources.Set(value); } }
            public List<Guid> SafeSources(IMarkDirty m) { return pullf_sources.Get(m) ?? new List<Guid>(); }
            public string Title { get; private set; }
            public string Path { get; private set; }
            public ITran itemtype { get; private set; }
            public bool overlay { get; private set; }
            public InitCase(XElement i)
            {
                Path = i.Attribute("path")?.Value;
                Title = i.Attribute("title")?.Value ?? Path;
            }
            internal void ApplyLookup(ILookupSymbol il)
            {
                if (itemtype != null) return;
                if (il == null) return;
                var basename = Path.Split(new char[] { '/' }).Last();
                var shortname = basename.TrimStart(new char[] { '*' });
                var sym = ILookupHelper.LookupSymbol(il, shortname);
                if (sym == null) { ErrorManagement.WriteToLog("DataInit.XML: No symbol found in path expression: " + shortname + " from Init Case '"+Title + "'.\r\n"); return; }
                if (sym.islist == false) { ErrorManagement.WriteToLog("DataInit.XML: Symbol '" + shortname + "', Init Case '" + Title + "': Not a list symbol.\r\n"); return; }
                if (sym.CanEdit == false)
                {
                    if (basename != "MF1") { ErrorManagement.WriteToLog("DataInit.XML: Symbol '" + shortname + "', Init Case '" + Title + "': Not an editable symbol.\r\n"); return; }
                    overlay = true;
                }
                if (shortname != basename) itemtype = sym.Owner; else itemtype = sym.Property(null, "Tags") as ITran;
                if (itemtype == null) { ErrorManagement.WriteToLog("DataInit.XML: Symbol '" + basename + "', Init Case '" + Title + "': Unable to determine the target type.\r\n"); return; }
            }
            /// <summary>
            /// Sources are filled only when the smart data is loaded and the item type was resolved
            /// by ApplyLookup.
            /// </summary>
            internal void ApplySmart(smartdata sd, ILookupTran ltran)
            {
                if ((sd != null) && (sd.Loaded) && (itemtype != null))
                    sources = sd.SchematicsOfType(itemtype, ltran);
            }
        }
        public const string atom = "datainit";
        public override string asrepositoryitem { get { return atom; } }
        public Dictionary<string, InitCase> bytitle, bypath;
        /// <summary>
        /// A missing root or a repeated path or title leaves both dictionaries as one shared empty
        /// dictionary. Duplicates also set loadingerr and skip Integrate. Cases without a path are
        /// dropped before checking, and the checks come first because ToDictionary throws on
        /// duplicate keys.
        /// </summary>
        protected override void ProcessDoc()
        {
            loadingerr = null;
            var root = Doc?.Root;
            if (root == null)
            {
                bypath = bytitle = new Dictionary<string, InitCase>();
                return;
            }
            var icases = root.Elements().Select(c => new InitCase(c)).Where(ic => string.IsNullOrWhiteSpace(ic.Path) == false).ToList();
            var pathdups = icases.GroupBy(c => c.Path).Where(j => j.Count() > 1).ToList();
            if (pathdups.Any())
            {
                bypath = bytitle = new Dictionary<string, InitCase>();
                loadingerr = new Exception("Path repeated in distinct init items: " + pathdups.First().Key);
                NotifyError();
                return;
            }
            var titledups = icases.GroupBy(c => c.Title).Where(j => j.Count() > 1).ToList();
            if (titledups.Any())
            {
                bypath = bytitle = new Dictionary<string, InitCase>();
                loadingerr = new Exception("Title repeated in distinct init items: " + titledups.First().Key);
                NotifyError();
                return;
            }

            bypath = icases.ToDictionary(ci => ci.Path);
            bytitle = icases.ToDictionary(ci => ci.Title);

            Integrate();
        }
        /// <summary>
        /// Each stage stops early when what it needs is missing. It adds itself to the smart data's
        /// OnLoaded before checking Loaded, so when the data is not yet loaded the call ends there
        /// and the sources are applied when Integrate runs again.
        /// </summary>
        void Integrate()
        {
            // Lookups
            var look = TargetRepository?.Get<ILookupSymbol>("Platform");
            if (look == null) return;
            bypath.Values.ToList().ForEach(ci => ci.ApplyLookup(look));

            // Smarts
            smartdata sm = smartdata.FindSmart(null, TargetRepository);
            if (sm == null) return;
            sm.OnLoaded.Add(Integrate);
            if (!sm.Loaded) return;

            var tlook = look as ILookupTran;
            if (tlook == null) return;
            bypath.Values.ToList().ForEach(ci => ci.ApplySmart(sm, tlook));
            OnIntegrated.Fire();
        }
        public OneShotEvent OnIntegrated = new OneShotEvent();

        public DataInit(Repository init)
        {
            TargetRepository = init;
            Pulls();
            Refresh();
        }

        /// <summary>
        /// Returns null when the provider, its session or the TargetInfo repository is missing;
        /// otherwise it reuses or creates the DataInit stored under atom in that repository.
        /// </summary>
        static public DataInit FindOrCreateDataInit(IHandle h, CTDataProviderBase b)
        {
            if (b == null) return null;
            Repository sr = b.Session; if (sr == null) return null;
            var targrepos = sr.Get<Repository>(h, "TargetInfo"); if (targrepos == null) return null;
            return targrepos.GetOrCreate<DataInit>(h, atom, () => new DataInit(targrepos));
        }
    }
}
