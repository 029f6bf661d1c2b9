/*
 * Loads the smartdata XML document into lookup tables keyed by schematic id and by node number,
 * and answers queries from them. ProcessDoc reads every Scope/scheme element that has an id into
 * usedict and groups those schemes by node into anchored. It then builds the preset, issue and
 * search tables through the Find methods of PresetSpec, IssueSpec and Searchable, and adds the
 * document as a DHCSet layer used for evaluation. A missing root leaves the tables empty, while an
 * exception leaves them null and records loadingerr, so the query methods check for null before
 * reading. Static FindSmart gets the instance stored under atom in the target repository, creating
 * and starting it on first use, and reports an indeterminate result through the handle while it
 * loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using CT;
using CTData;
using BriveRex;

namespace TorraVio
{
public class smartdata : LoadableXML
{
 public override string asrepositoryitem
 {
  // The key is the atom constant, the same key FindSmart passes to GetOrCreate.
  get { return atom; }
 }

 public const string atom = nameof(smartdata);
 /// <summary>
 /// Maps a schematic id to its scheme element; it is null after a load that threw.
 /// </summary>
 Dictionary<Guid, XElement> usedict = null;
 /// <summary>
 /// Maps a node number to the schemes anchored on it; node 0 is never kept.
 /// </summary>
 Dictionary<int, List<XElement>> anchored = null;
 Dictionary<int, List<PresetSpec>> nodespresettable = null;
 List<IssueSpec> schematicissues = null;
 Dictionary<int, List<Searchable>> forsearch = null;
 DHCSet dhstack = null;
 /// <summary>
 /// Lists the schematics anchored on the given node.
 /// </summary>
 public List<XElement> Candidates(int pivotnode)
 {
  // Gives an empty list for a node of zero or less, or before a successful load; otherwise gives
  // the list held in the table itself.
  if ((pivotnode <= 0) || (anchored == null))
   return new List<XElement>();
  List<XElement> nokay;
  if (!anchored.TryGetValue(pivotnode, out nokay))
   return new List<XElement>();
  return nokay;
 }

 /// <param name="nodepath">A sequence of node IDs starting at pivotnode, which lead to some desired node where the evaluation result is wanted</param>
 public Outcome Activated(IMarkDirty m, CTDataProviderBase cx, int pivotnode, string nodepath)
 {
  FlatSheet fs = dhstack?.FrameSet("") ?? new FlatSheet();
  string[] spath = null;
  // The path is split on '/', so "12/40/7" becomes ["12","40","7"].
  if (nodepath != null)
   spath = nodepath.Split('/');
  DHCSet.PrepareInput(m.GetHandle(), fs, cx, spath);
  if (dhstack == null)
   return null;
  var alloutcomes = dhstack.Evaluate("", fs, null, DHCSet.DefaultOutcome.Omit);
  Outcome oo;
  // Outcomes are keyed by the node number as text, so pivotnode 12 is looked up as "12"; a node
  // with no outcome gives null.
  if (alloutcomes.TryGetValue(pivotnode.ToString(), out oo))
   return oo;
  return null;
 }

 public string scopeResults(IHandle h, CTDataProviderBase cx, string nodepath)
 {
  FlatSheet fs = dhstack?.FrameSet("") ?? new FlatSheet();
  string[] spath = null;
  if (nodepath != null)
   spath = nodepath.Split('/');
  DHCSet.PrepareInput(h, fs, cx, spath);
  StringBuilder sb = new StringBuilder();
  foreach (var kvp in fs)
  {
   // Entries are joined with no separator, giving for example "{ a : 1}{ b : 2}".
   sb.Append("{ " + kvp.Key + " : " + kvp.Value.v + "}");
  }
  return sb.ToString();
 }
 protected override void ProcessDoc()
 {
  XElement doccy = Doc?.Root;
  if (doccy == null)
  {
   // With no root, the tables are set empty rather than null, so lookups return empty results, but
   // dhstack stays null.
   loadingerr = new Exception("No document or root available in smartdata.xml");
   usedict = new Dictionary<Guid, XElement>();
   anchored = new Dictionary<int, List<XElement>>();
   nodespresettable = new Dictionary<int, List<PresetSpec>>();
   schematicissues = new List<IssueSpec>();
   forsearch = new Dictionary<int, List<Searchable>>();
   dhstack = null;
   NotifyError();
   return;
  }
  try
  {
   // Find all the schematics declared in this file.
   usedict = doccy.Elements("Scope").Elements("scheme").Attributes("id").Select(k => k.Parent).ToDictionary(ki => new Guid(ki.Attribute("id").Value));

   // Find all the nodes in those schematics. Then build a dictionary of lists of schematics to work on.
   anchored = usedict.Values.GroupBy(k => k.Attribute("node").AsInteger()).ToDictionary(k => k.Key, k => k.ToList());
   anchored.Remove(0); // Just in case someone did this themselves.

   // Now find out if this is a mistake...
   List<KeyValuePair<int, List<XElement>>> komplain = anchored.Where(a => AttributeExt.SameScoped(a.Value)).ToList();
   if (komplain.Any())
    throw new Exception("Schematics on the following nodes appear more than once in the same scope: " + string.Join(", ", komplain.Select(o => o.Key)));

   // Now find all the nodes which offer sensVar presets.
   nodespresettable = usedict.SelectMany(t => PresetSpec.Find(t.Key, t.Value)).GroupBy(ps => ps.onnode).ToDictionary(kv => kv.Key, kv => kv.ToList());

   schematicissues = usedict.SelectMany(t => IssueSpec.Find(t.Key, t.Value)).ToList();

   // Grouped by Searchable.Id, which is the node number parsed from the element name.
   forsearch = usedict.SelectMany(t => Searchable.Find(t.Key, t.Value)).GroupBy(sr => sr.Id).ToDictionary(t => t.Key, t => t.ToList());

   dhstack = new DHCSet("scheme", "node", false, DHCSet.SmartStyle.Dumb) { label = "SmartData" };
   dhstack.AddLayerLowToHigh(doccy, "smartdata.xml");
   // A 'required' attribute sets loadingerr but keeps the tables already built, because no
   // exception is thrown.
   if (doccy.Descendants().Attributes().Any(x => x.Name == "required"))
   {
    loadingerr = new Exception("smartdata.xml: The attribute 'required' is not recognized. Use 'require' instead.");
    NotifyError();
   }
   else
    loadingerr = null;
  }
  catch (Exception e)
  {
   // After any failure every table is null, which the query methods treat as "no data".
   loadingerr = e;
   usedict = null;
   anchored = null;
   nodespresettable = null;
   schematicissues = null;
   forsearch = null;
   dhstack = null;
   NotifyError();
  }
 }

 public XElement FindScheme(Guid g)
 {
  if (usedict == null)
   return null;
  XElement schemex;
  if (!usedict.TryGetValue(g, out schemex))
   return null;
  return schemex;
 }

 /// <summary>
 /// Collects the ids of schemes whose itemtype resolves through ilt to a tran derived from bass;
 /// schemes with an empty or unresolved itemtype are skipped.
 /// </summary>
 public List<Guid> SchematicsOfType(ITran bass, ILookupTran ilt)
 {
  List<Guid> outlist = new List<Guid>();
  if ((bass == null) || (ilt == null) || (usedict == null))
   return outlist;
  foreach (var skvp in usedict)
  {
   string ixp = skvp.Value.Attribute("itemtype")?.Value;
   if (string.IsNullOrEmpty(ixp))
   { continue; }
   var ix = ilt.LookupTran(ixp);
   if (ix == null)
   {
    continue;
   }
   if (ix.DerivedFrom(bass))
    outlist.Add(skvp.Key);
  }
  return outlist;
 }

 public List<PresetSpec> PSDefined(int node)
 {
  if (nodespresettable == null)
   return new List<PresetSpec>();
  List<PresetSpec> rv = null;
  if (!nodespresettable.TryGetValue(node, out rv))
   return new List<PresetSpec>();
  // A copy is returned, so callers cannot change the stored list.
  return rv.ToList();
 }

 public HashSet<int> SearchTerms(IHandle h)
 {
  // Before loading finishes, the handle is registered in OnLoaded and an indeterminate result is
  // returned.
  if (!Loaded)
  {
   OnLoaded.Add(h);
   return h.Indet((HashSet<int>)null);
  }
  if (forsearch == null)
   return null;
  // The keys are the node numbers that carry a search marker in any schematic.
  return new HashSet<int>(forsearch.Keys);
 }

 public List<Searchable> SearchTerms(IHandle h, Guid g)
 {
  if (!Loaded)
  {
   OnLoaded.Add(h);
   return h.Indet((List<Searchable>)null);
  }
  if (forsearch == null)
   return null;
  // Gathers the searchables of schematic g from every node group.
  return forsearch.Values.SelectMany(t => t.Where(k => k.fromschematic == g)).ToList();
 }
 public List<IssueSpec> IssuesSpecified()
 {
  var x = schematicissues;
  if (x == null)
   return new List<IssueSpec>();
  // A copy is returned, so callers cannot change the stored list.
  return new List<IssueSpec>(x);
 }
 public override string InspectItem(string subcomponent)
 {
  Guid g;
  // The subcomponent must parse as a Guid; an unloaded or empty table gives "no data" before the
  // lookup.
  if (!Guid.TryParse(subcomponent, out g))
   return "not found";
  if ((usedict == null) || (!usedict.Any()))
   return "no data";
  XElement schemex = FindScheme(g);
  if (schemex == null)
   return "not found";
  return schemex.ToString();
 }
 public static smartdata FindSmart(IHandle h, CTDataProviderBase b)
 {
  if (b == null) return null;
  Repository rpx = b.Session;
  if (rpx == null) return null;
  // The chain is provider, then its Session repository, then the "TargetInfo" repository inside
  // it; a null anywhere gives null.
  Repository targrepos = rpx.Get<Repository>(h, "TargetInfo");
  if (targrepos == null) return null;
  return FindSmart(h, targrepos);
 }
 public static smartdata FindSmart(IHandle h, Repository targrepos)
 {
  smartdata rv = targrepos.GetOrCreate(h, atom,
       delegate ()
        {
         return new smartdata() { TargetRepository = targrepos }.Start();
        });
  // null while another thread's creator is still running: not yet known, as while it loads
  if (rv == null)
   return h.Indet(rv);
  // Loaded is tested again after registering, so a load that finishes between the two checks
  // returns the ready instance instead of an indeterminate one.
  if (!rv.Loaded)
  {
   rv.OnLoaded.Add(h);
   if (!rv.Loaded)
    return h.Indet(rv);
  }
  return rv;
 }

 public static ITran FindSchematicItemType (CTDataProviderBase b, Guid g)
 {
  // The cast picks the IHandle overload of FindSmart.
  smartdata s = FindSmart((IHandle)null, b);
  if (s == null)
   return null;
  XElement schemex = s.FindScheme(g);
  return ItemTypeFrom(schemex, b);
 }
 /// <summary>
 /// For the purposes of finding anything about a scheme, this is shorthand, returning the declared itemtype tran.
 /// </summary>
 public static ITran ItemTypeFrom(XElement schemex, CTDataProviderBase b)
 {
  if ((schemex == null) || (b == null))
   return null;
  string itname = schemex.Attribute("itemtype")?.Value;
  if (string.IsNullOrWhiteSpace(itname))
   return null;
  return b.LookupTran(itname);
 }

 /// <summary>
 /// Schemes no longer use when-elements with single nodes in the attribute q. Instead they use a simplified tree with implicit
 /// and-statements in a tree of and/or statements.
 /// </summary>
 static bool PreQuals(XAttribute qa)
 {
  if (qa == null)
   return false;
  if (qa.Value == null)
   return false;
  // A q that contains ':' or '/' is rejected; a plain value such as "12" is accepted.
  if (qa.Value.Contains(':') || qa.Value.Contains('/'))
   return false;
  return true;
 }

 static bool NotEmptyAttrib(XAttribute va)
 {
  if (va == null) return false;
  if (va.Value == null) return false;
  return !string.IsNullOrEmpty(va.Value);
 }
 /// <summary>
 /// DnaConditions, the logically grouped conditions, can and do use dna: operators in the attributes.
 /// But they can't be 'value' and 'push' attributes.
 /// </summary>
 static bool DnaCondition(XAttribute qa)
 {
  string qv = qa?.Value;
  if (qv == null)
   return false;
  if (qv.Contains('/'))
   return false;
  // Only a leading "dna:" is removed, so "dna:ancestor12" passes while "dna:a:b" and "a/b" fail.
  if (qv.StartsWith("dna:"))
   qv = qv.Substring(4);
  return !qv.Contains(':');
 }

 public static List<XElement> PreQualifiers(XElement schematicbody, bool forinit = false)
 {
  if (schematicbody == null)
   return new List<XElement>();
  // The when elements are siblings of the schematic body, read from its parent; with forinit, only
  // those with a non-empty v are kept.
  IEnumerable<XElement> outy = schematicbody.Parent?.Elements("when")?.Attributes("q")?.Where(PreQuals)?.Select(qa => qa.Parent);
  if (forinit)
   outy = outy.Attributes("v").Where(NotEmptyAttrib).Select(pr => pr.Parent);
  return outy.ToList();
 }

 /// <summary>
 /// These conditions have to match all the others to be relevant. Any don't, the schematic is ignored for this branch of the target tree.
 /// </summary>
 public static List<XElement> LogicalConditions(XElement schematicbody)
 {
  if (schematicbody == null)
   return new List<XElement>();
  IEnumerable<XElement> outy = schematicbody.Parent?.Elements("when")?.Attributes("q")?.Where(DnaCondition)?.Select(qa => qa.Parent);
  List<XElement> rv = outy.ToList();
  string swn = schematicbody.Attribute("node")?.Value;
  if (!string.IsNullOrWhiteSpace(swn))
   rv.Add(new XElement("when", new XAttribute("q", "dna:ancestor" + swn), new XAttribute("v", "1")));
  return rv;
 }

 public static Dictionary<string, Object> FindSchematicPreQuals(IHandle h, CTDataProviderBase b, Guid schematicid)
 {
  smartdata sdp = FindSmart(h, b);
  if (sdp == null)
   return null;
  XElement sx = sdp.FindScheme(schematicid);
  if (sx == null)
   return null;
  List<XElement> pq = LogicalConditions(sx);
  if ((pq == null) || (!pq.Any()))
   return null;
  // Where two conditions share the same q, the first one is kept.
  return pq.GroupBy(w => w.Attribute("q").Value).ToDictionary(gq => gq.Key, gq => (Object)gq.First().Attribute("v")?.Value);
 }
}

public class PreQualified
{
 public List<XElement> prewhen;

 /// <summary>
 /// Returns true if there is no provider, false if there are no pre-qualifiers, and otherwise true
 /// at the first when whose q value fails its test.
 /// </summary>
 public bool FailsPreWhen(Handle h, CTDataProviderBase b)
 {
  if (b == null)
   return true;
  if (prewhen == null)
   return false;
  foreach (var x in prewhen)
  {
   StateItem svx = StateItem.From(h, x.Attribute("q")?.Value, b, null);
   WhenTest wtx = new WhenTest(x);
   if (!wtx.MetBy(svx.v))
    return true;
  }
  return false;
 }
}
public class IssueSpec : PreQualified
{
 public Guid fromschematic { get; set; }
 public int onnode = 0;
 public string nodepath = null;
 public Guid issueid;
 public bool allfolders = false;
 public IssueSpec(XElement rfrom)
 {
  ReadFrom(rfrom);
 }
 void ReadFrom(XElement Nfound)
 {
  if (Nfound == null)
   return;
  // Parses the node from the element name, so "N42" gives 42; TrimStart removes every leading N.
  // An onnode of 0 marks the spec invalid, and Find drops it.
  string n = Nfound.Name.LocalName.TrimStart('N');
  if (!int.TryParse(n, out onnode))
  {
   onnode = 0;
   return;
  }
  string require = Nfound.Attribute("require")?.Value;
  if (string.IsNullOrWhiteSpace(require))
  {
   onnode = 0;
   return;
  }
  // A require of "True" gets a fresh random id on each load; any other value must be a non-empty
  // Guid.
  if (require == bool.TrueString)
   issueid = Guid.NewGuid();
  else if (!Guid.TryParse(require, out issueid) || (issueid == Guid.Empty))
  {
   onnode = 0;
   return;
  }
  // Joins the chain of N-named elements from the outermost one down to this one, keeping the N
  // prefix, so N3 inside N1 gives "N1/N3".
  nodepath = String.Join("/",Nfound.AncestorsAndSelf().TakeWhile(ans => ans.Name.LocalName.StartsWith("N")).Reverse().Select(nd => nd.Name.LocalName).ToList());
  allfolders = Nfound.Attribute("folders")?.Value == "all";
 }

 /// <summary>
 /// Applies only to an entire schematic, the bod is the XElement of an outermost Scope that is a schematic.
 /// </summary>
 public static List<IssueSpec> Find(Guid g, XElement bod)
 {
  // Every descendant that has a require attribute is taken, and the ones that do not parse are
  // removed later by the onnode filter; all specs from one schematic share the same prewhen list.
  List<XElement> fs = bod.Descendants().Attributes("require").Select(ps => ps.Parent).ToList();
  if (!fs.Any())
   return new List<IssueSpec>();
  List<XElement> prewhen = smartdata.PreQualifiers(bod);
  return fs.Select(nnode => new IssueSpec(nnode) { fromschematic = g, prewhen = prewhen }).Where(k => k.onnode > 0).ToList();
 }
}

public class PresetSpec : PreQualified
{
 public Guid fromschematic { get; set; }
 public int onnode = 0;
 public List<XElement> when;
 public PresetSpec(XElement rfrom)
 {
  ReadFrom(rfrom);
 }
 void ReadFrom(XElement Nfound)
 {
  if (Nfound == null)
   return;
  string n = Nfound.Name.LocalName.TrimStart('N');
  if (!int.TryParse(n, out onnode))
  {
   onnode = 0;
   return;
  }
  // Keeps the when children of the node element itself.
  when = Nfound.Elements("when").ToList();
 }
 public static List<PresetSpec> Find(Guid g, XElement bod)
 {
  // The match is exact and case-sensitive against "True", so "true" is ignored.
  List<XElement> fs = bod.Descendants().Attributes("preset").Where(ps => ps.Value == bool.TrueString).Select(ps => ps.Parent).ToList();
  if (!fs.Any())
   return new List<PresetSpec>();
  List<XElement> prewhen = smartdata.PreQualifiers(bod);
  return fs.Select(nnode => new PresetSpec(nnode) { fromschematic = g, prewhen = prewhen }).Where(k => k.onnode > 0).ToList();
 }
}
public class Searchable
{
 public Guid fromschematic;
 public int position;
 public int Id;
 public Searchable(XElement n, Guid from)
 {
  if (n == null)
   return;
  string nn = n.Name.LocalName.TrimStart('N');
  // An Id of 0 marks the entry invalid; fromschematic is set only when the name parses.
  if (!int.TryParse(nn, out Id))
   Id = 0;
  else
   fromschematic = from;
 }
 public static List<Searchable> Find(Guid g, XElement bod)
 {
  // position is the index among the valid searchables of this schematic, in document order.
  List<Searchable> found = bod.Descendants().Attributes("search").Where(ps => ps.Value == bool.TrueString).Select(ps => new Searchable(ps.Parent, g)).Where(sr => sr.Id > 0).Select((k, i) => { k.position = i; return k; }).ToList();
  return found;
 }
}
}
