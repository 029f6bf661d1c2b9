/*
 * Imports an XML description of groups of objects into a data context, matching existing records
 * or creating new ones and then linking them. Import drives the whole path: TestClan, TestObj and
 * TestQ validate each <clan>, <obj> and <q> and attach annotations (Tran, SymbolInfo, TagData,
 * ScalarData) that every later step reads. Labels are then resolved into TagData.resolved and into
 * TaggedBy back-references. Reachability, FindClan and FinishClan work clan by clan, attaching the
 * chosen CTDataProviderBase to each <obj> as an annotation, and cross-clan links are set last.
 * Failures are recorded through E and Fail, and the first one ends the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CT;
using BriveRex;

namespace DataImport {
	public class Importer {
		/// <summary>
		/// Data context that every lookup, record load and creation goes through; Import refuses to
		/// run when it is null.
		/// </summary>
		CTDataProviderBase target;
		public Importer (CTDataProviderBase bi)
		{
			target = bi;
		}
		
		/// <summary>
		/// Set by E on each failure, together with the XML node that caused it; Import clears both
		/// before it starts.
		/// </summary>
		public Exception LastError {get;set;}
		public XObject ErrorLocus {get;set;}		
		public int ObjectsCreated {get;set;}
		public int Modifications {get;set;}
		
		/// <summary>
		/// Records a failure and returns the exception, so Import can return it directly as its
		/// result; Fail is the bool form that the validation methods use.
		/// </summary>
		public Exception E (XObject xo, string s)
		{
			ErrorLocus = xo;	
			LastError = new Exception(s);
			return LastError;	
		}
		
		/// <summary>
		/// Checks that every &lt;obj&gt; a list tag resolved to carries a Tran derived from the
		/// tag's own type; qtype appears only in the message. A null resolved array passes, and a
		/// resolved &lt;obj&gt; with no Tran annotation fails.
		/// </summary>
		public bool TypeCheck (TagData td, string qtype)
		{
			XElement[] l = td.resolved;
			ITran targettype = td.tagtype;
			
			if (l == null)
				return true;	//why not?
			else foreach (var one in l) {
				Tran thistype = one.Annotation<Tran>();
				if ((thistype == null) || !thistype.DerivedFrom (targettype))
					return Fail (one, "<obj> element with label '" + one.Attribute ("label").Value + "' is of wrong type to be selected by question with id '" + qtype + "'");
			}
			return true;
		}
		
		public bool Fail (XObject xo, string s)
		{
			E (xo, s);
			return false;	
		}
		
		string ApplyFilt (string filtname, string tovalue)
		{
			return tovalue;
		}
		
		bool TestFilt (XAttribute a)
		{
			return Fail (a, "Invalid 'filter' attribute specified: '" + a.Value + "'");
		}
		
		/// <summary>
		/// True when the first character is T, t, Y, y or 1, so "yes", "True" and "1" pass, while
		/// "no", "0" and an empty or null string do not.
		/// </summary>
		public static bool IsTruth (string s) {
			if (string.IsNullOrEmpty(s)) return false;
			return "TtYy1".Contains(s[0]);
		}
		
		/// <summary>
		/// Validates one &lt;q&gt; against the symbol named by its id and attaches a SymbolInfo
		/// plus either a TagData (list-valued symbols that refer to other &lt;obj&gt; elements) or
		/// a ScalarData (single values to match or write). Its parent &lt;obj&gt; must already
		/// carry its Tran, which TestObj attaches before calling this.
		/// </summary>
		bool TestQ (XElement q)
		{
			XAttribute idatt = q.Attribute ("id");
			if (idatt == null)
				return Fail (q, "<q> element is missing required attribute 'id'");
			ISymbol idsym = ILookupHelper.LookupSymbol(target, idatt.Value);
			if (idsym == null)
				return Fail (idatt, "<q> element has unknown id '" + idatt.Value + "'");
				
			SymbolInfo si = idsym as SymbolInfo;
			if (si == null)
				return Fail (idatt, "<q> element's id value is not symbolinfo");
			
			// Stale annotations are removed first because Annotation<T>() returns the first
			// annotation of a type, so a second Import over the same XML would otherwise keep
			// reading old data.
			q.RemoveAnnotations<SymbolInfo>();
			q.AddAnnotation (si);
			
			Tran obtype = q.Parent.Annotation<Tran>();
			if (!obtype.MayContain(si))
					return Fail (q, "<q> element with id '" + idatt.Value + "' not allowed in <obj> element of type " + obtype);
			
			if (si.islist) {
				if (!idsym.CanEdit)
					return Fail (q, "<q> element with id '" + idatt.Value + "' is a calculated tag and cannot participate in searching or setting data.");
				
				XAttribute xrefatt = q.Attribute ("xref");
				if ((xrefatt == null) || string.IsNullOrEmpty (xrefatt.Value.Trim()))
					return Fail (q, "<q> element with id '" + idatt.Value + "' is not scalar, and requires a non-empty 'xref' attribute.");
				// xref is kept raw here; Import later splits or prefix-matches it to fill resolved
				// and inclan and to set back-tags.
				TagData td = new TagData() {
					sym = si,
					xref = xrefatt.Value,
					tagtype = si.tags.tags,
				};
				
				// An element cannot repeat an attribute name, so each of these reads at most one
				// attribute; an 's' or 'S' anywhere in the flag makes the tag take part in
				// searching.
				td.multi = q.Attributes("multi").Any(m=>IsTruth(m.Value));
				td.insearch = q.Attributes("flag").Any(m=>m.Value.ToUpper().Contains('S'));
				
				q.RemoveAnnotations<TagData>();
				q.AddAnnotation (td);
			}
			else {
				XAttribute vatt = q.Attribute ("v");
				if (vatt == null)
					return Fail (q, "<q> element with id '" + idatt.Value + "' is scalar and requires a 'v' attribute.");
				ScalarData vd = new ScalarData() { v = vatt.Value, sym = si };
				
				XAttribute filtatt = q.Attribute ("filter");
				if (filtatt != null) {
					if (!TestFilt (filtatt))
						return false;
					vd.v = ApplyFilt (filtatt.Value, vd.v);
					vd.filt = filtatt.Value;
				}
				
				XAttribute flagsatt = q.Attribute ("flag");
				if ((flagsatt != null) && (flagsatt.Value.Length > 0))
					vd.flags = flagsatt.Value;
				
				// The flag letters decide CanCreate, CanModify, PrefixMatch and IgnoreCase. Asking
				// to write a value needs an editable symbol, and string-style comparison needs a
				// string symbol.
				if ((vd.CanCreate || vd.CanModify) && !idsym.CanEdit)
					return Fail (q, "<q> element with id '" + idatt.Value + "' is not editable but 'flags' attribute requires data entry.");
				
				if ((vd.PrefixMatch || vd.IgnoreCase) && !idsym.isstring)
					return Fail (q, "<q> element with id '" + idatt.Value + "' is not a string type but 'flags' attributes indicate string comparison.");
					
				q.RemoveAnnotations<ScalarData>();
				q.AddAnnotation (vd);
			}
			return true;
		}
		
		/// <summary>
		/// Resolves the type to a concrete (FinalDerivation) Tran and attaches it before testing
		/// the &lt;q&gt; children, since TestQ reads it from the parent. Any stops at the first
		/// failing &lt;q&gt;.
		/// </summary>
		bool TestObj (XElement obj)
		{
			XAttribute typeatt = obj.Attribute ("type");
			if (typeatt == null)
				return Fail (obj, "<obj> element missing required 'type' attribute.");
			ITran obtype = target.LookupTran (typeatt.Value);
			if (obtype == null)
				return Fail (typeatt, "<obj> element has unknown type '" + typeatt.Value + "'");
			Tran one = obtype as Tran;
			if (one == null) 
				return Fail (typeatt, "<obj> element's type did not yield a Tran structure");
			if (!one.FinalDerivation)
				return Fail (typeatt, "<obj> element's type cannot be abstract.");
			
			obj.RemoveAnnotations<Tran>();
			obj.AddAnnotation(one);
			
			List<XElement> el = obj.Elements ("q").ToList();
			if (el.Any (qi => !TestQ (qi)))
				return false;
			return true;
		}
		
		/// <summary>
		/// A clan must hold at least one &lt;obj&gt;; later steps rely on Element("obj") being
		/// non-null.
		/// </summary>
		bool TestClan (XElement c)
		{
			List<XElement> ol = c.Elements ("obj").ToList();
			if (!ol.Any())
				return Fail (c, "<clan> element has no <obj> child elements.");
			if (ol.Any (oi => !TestObj (oi)))
				return false;
			return true;
		}
		
		/// <summary>
		/// Labels are used as space-separated xref tokens, so a label containing a space could
		/// never be referenced.
		/// </summary>
		bool CheckLabels (Dictionary<string, XElement> d)
		{
			foreach (string label in d.Keys) {
				if (string.IsNullOrEmpty (label) || label.Contains(' '))
					return Fail (d[label], "<obj> element's 'label' must be non-empty and must not contain space characters");
			}
			return true;
		}
		
		/// <summary>
		/// Adds the referring &lt;q&gt;, not its &lt;obj&gt;, to a TaggedBy list on each referenced
		/// &lt;obj&gt;; readers take .Parent to reach the referring &lt;obj&gt;. Import clears
		/// these lists before resolution so they do not pile up.
		/// </summary>
		void SetBackTags (XElement[] on, XElement by)
		{
			foreach (var one in on) {
				TaggedBy ltag = one.Annotation<TaggedBy>();
				if (ltag == null) {
					ltag = new TaggedBy();
					one.AddAnnotation (ltag);
				}
				ltag.sources.Add (by);
			}
		}
		
		/// <summary>
		/// Breadth-first walk from the first &lt;obj&gt; over links in both directions (resolved
		/// tags forward, TaggedBy backward), staying inside this clan; obs serves as both visited
		/// list and queue. Example: with A referring to B and C linked to neither, obs ends at 2
		/// &lt; 3 and the clan fails.
		/// </summary>
		internal bool Reachability (XElement c) { 
			List<XElement> obs = c.Elements ("obj").ToList();
			int oblen = obs.Count;
			if (oblen == 1)	//special case: single obj
				return true;
			
			//Start with any single object in the collection
			obs.RemoveRange(1, obs.Count - 1);
			
			for (int i = 0; i < obs.Count; i++) {
				XElement sob = obs [i];
				
				//Gather all the member objects that this object references either directly or through backrefs
				List<TagData> tags = sob.Elements ("q").Select (q => q.Annotation<TagData>()).Where (td => td != null).ToList ();
				
				foreach (var t in tags) {
					//Which are in our clan collection
					foreach (var tob in t.resolved) {
						if (tob.Parent != c)
							continue;
						if (obs.Contains (tob))
							continue;
						obs.Add (tob);
						// Stops early once every <obj> has been reached.
						if (obs.Count == oblen)
							return true;
					}
				}
				
				//same for all the objects that reference this one.
				TaggedBy lby = sob.Annotation<TaggedBy>();
				if (lby == null)
					continue;
				
				foreach (var ref1 in lby.sources.Select (s => s.Parent)) {
					if (ref1.Parent != c)
						continue;
					if (obs.Contains (ref1))
						continue;
					obs.Add (ref1);
					if (obs.Count == oblen)
						return true;
				}
			}
			if (obs.Count < oblen)
				return Fail (c, "One or more <obj> elements in a <clan> definition is isolated (i.e. not linked to the others)");
			return true;
		}
		
		/// <summary>
		/// Collects the &lt;obj&gt; and every &lt;obj&gt; of its clan reachable through
		/// search-flagged tags in either direction, in breadth-first order with aroundob first;
		/// this group must be matched to existing records together. A null input gives an empty
		/// list, and an &lt;obj&gt; without a parent gives only itself.
		/// </summary>
		internal List<XElement> IdentitySet (XElement aroundob)
		{
			List<XElement> ret = new List<XElement>();
			
			if (aroundob == null)
				return ret;
			
			ret.Add (aroundob);
			XElement selfclan = aroundob.Parent;
			if (selfclan == null)
				return ret;
				
			HashSet<XElement> had = new HashSet<XElement> (ret);
			for (int i = 0; i < ret.Count; i++) {
				XElement sob = ret [i];
				
				//Gather all the member objects that this object references either directly or through backrefs
				List<XElement> tags = sob.Elements ("q").Select (q => q.Annotation<TagData>()).Where (td => ((td != null) && td.SearchSpec)).SelectMany (td => td.resolved).ToList ();
				
				//Which are in our clan collection
				foreach (var tob in tags) {
					if (tob.Parent != selfclan)
						continue;
					// HashSet.Add returns false for an element already collected, which stops
					// cycles.
					if (had.Add (tob))
						ret.Add (tob);
				}
				
				//same for all the objects that reference this one.
				TaggedBy lby = sob.Annotation<TaggedBy>();
				if (lby == null)
					continue;
				
				var refs = lby.sources.Where (q => (q.Annotation<TagData>() != null) && q.Annotation<TagData>().SearchSpec).Select (p => p.Parent).ToList ();
				foreach (var ref1 in refs) {
					if (ref1.Parent != selfclan)
						continue;
					if (had.Add (ref1))
						ret.Add (ref1);
				}
			}
			return ret;
		}
		
		/// <summary>
		/// Existing records of the obj's type that pass every scalar test on its &lt;q&gt;
		/// elements; with no scalar tests every record of the type is a candidate. A value only
		/// to be changed on the matched record (flag 'm') is no test.
		/// </summary>
		List<CTDataProviderBase> FindScalarMatches (XElement firstob)
		{
			var specs = target.LoadAllOfType (null, firstob.Annotation<Tran>(), 'b').ToList();
			if (!specs.Any())
				return new List<CTDataProviderBase>();
			
			List<ScalarData> oqs = firstob.Elements ("q").Select (q => q.Annotation<ScalarData>()).Where (qd => qd != null && (qd.CanCreate || !qd.CanModify)).ToList();
			if (!oqs.Any())
				return specs;
			
			foreach (ScalarData oq in oqs) {
				specs.RemoveAll (cand => !oq.Applies (cand));
				if (!specs.Any())
					break;
			}
			return specs;
		}
		
		/// <summary>
		/// Tests whether trial, a list of records parallel to idset (trial[i] belongs to idset[i]),
		/// agrees with the in-clan tags the selector accepts. For each such tag, the record's value
		/// for the tag's symbol must list records in the same count and order whose SafeSerial
		/// matches that of the record annotated on each resolved &lt;obj&gt;. A resolved
		/// &lt;obj&gt; with no annotation fails the test.
		/// </summary>
		internal bool TagSatisfy (List<XElement> idset, List<CTDataProviderBase> trial, Predicate<TagData> selector)
		{
			if ((idset == null) || (trial == null) || (idset.Count != trial.Count))
				return false;
				
			if (!idset.Any())
				return true;
			
			for (int i = 0; i < idset.Count; i++) {
				XElement ob1 = idset [i];
				CTDataProviderBase trip = trial [i];
				
				List<TagData> otags = ob1.Elements ("q").Select(q=>q.Annotation<TagData>()).Where (td => (td != null)).ToList ();
				
				foreach (TagData test in otags) {
					if (!test.inclan)
						continue;
						
					if ((selector != null) && !selector (test))
						continue;
					
					// Except yields resolved objects outside idset. Example: resolved [A,B] with
					// idset [A,C] leaves [B] and fails; with no selector, a tag whose targets all
					// lie outside idset is skipped instead.
					List<XElement> unexpected = test.resolved.Except (idset).ToList ();
					if (unexpected.Any()) {
						if (selector == null)
							if (unexpected.Count == test.resolved.Length)
								continue;
						return false;
					}
						
					// the idset object should know of this test member				
					CTDataProviderBase[] memb = trip.ConvertToList (trip.GetValueOf (test.sym.ToString ()));
					if (memb == null || !memb.Any ())
						return false;
					if (memb.Count() != test.resolved.Length)
						return false;
					for (int k = 0; k < test.resolved.Length; k++) {
						CTDataProviderBase m1 = memb [k];
						XElement r1 = test.resolved [k];
						CTDataProviderBase s1 = r1.Annotation<CTDataProviderBase>();
						if ((m1 == null) || (s1 == null) || (m1.SafeSerial != s1.SafeSerial))
							return false;
					}
				}
			}
			return true;
		}
		
		/// <summary>
		/// First matching pass for a clan: clears earlier record annotations, then looks for
		/// existing records for the first &lt;obj&gt; and its search-linked group. Finding nothing
		/// is not an error; it returns true and leaves the clan unannotated so that FinishClan will
		/// create it.
		/// </summary>
		internal bool FindClan (XElement c)
		{
			c.RemoveAnnotations<CTDataProviderBase>();
			foreach (var o in c.Elements("obj"))
				o.RemoveAnnotations<CTDataProviderBase>();
			
			XElement firstob = c.Element ("obj");
			
			var xspecs = target.LoadAllOfType (null, firstob.Annotation<Tran>(), 'b').ToList();
			if (!xspecs.Any())
				return true;	//will be created later
			
			//Just look for a uuid attribute
			XAttribute ga = firstob.Attribute ("uuid");
			if (ga != null) {
				// A uuid attribute short-cuts the search. The Guid is formatted as 32 hex digits
				// without hyphens and compared case-insensitively with each record's value under
				// "$$137". Only the first <obj> is matched this way.
				Guid? g = ga.Value.ToGuid (true);
				if (!g.HasValue)
					return Fail (ga, "uuid attribute value is invalid: '" + ga.Value + "'");
				string lookfor = g.Value.ToString ("N");
				CTDataProviderBase gb = xspecs.FirstOrDefault (a => (string.Compare (Convert.ToString (a.GetValueOf ("$$137")), lookfor, true) == 0));
				if (gb != null) {
					c.AddAnnotation (gb);
					firstob.AddAnnotation (gb);
				}
				return true;
			}
			
			
			//Create a single collection of the identified group of all unpaired sub-objects
			var idset = IdentitySet (c.Element ("obj"));
		
			//Introduce them to all the ways that they could match base candidates
			var possibles = idset.Select (sub => FindScalarMatches (sub)).ToList ();
			
			//have all combinations
			var combinations = Combinatoric<CTDataProviderBase>.GetCombinatoric (possibles);
			
			//for each combination, test to be sure the matches (now in possibles lists) are the matches we wanted
			var goodstart = combinations.FirstOrDefault (onecombin => TagSatisfy (idset, onecombin, k => k.SearchSpec));
			
			// With no satisfying combination the clan stays unmatched. Otherwise each <obj> in the
			// group gets its record, and the clan gets the first one's record, which Import
			// finally returns.
			if (goodstart == null)
				return true;	//later
			
			for (int i = 0; i < idset.Count; i++) {
				idset [i].AddAnnotation (goodstart [i]);
			}
			
			c.AddAnnotation (goodstart.First());
			return true;
		}
		
		/// <summary>
		/// Creates a new record of the &lt;obj&gt;'s Tran through the target's container, attaches
		/// it, and writes only the values flagged for creation.
		/// </summary>
		private bool FirstPassCreate (XElement obj)
		{
			Tran td = obj.Annotation<Tran>();
			
			if (td == null)
				return Fail (obj, "Don't know what type of object to create");
			
			CTDataProviderBase dp = target.MyContainer.CreateOne(td);
			if (dp == null)
				return Fail (obj, "Could not create an object of type " + td);
			
			obj.RemoveAnnotations<CTDataProviderBase>();
			obj.AddAnnotation(dp);
			
			List<ScalarData> lds = obj.Elements ("q").Select (qi => qi.Annotation<ScalarData>()).Where (sd => (sd != null) && sd.CanCreate).ToList ();
			//fill in scalar values
			foreach (XElement q in obj.Elements ("q")) {
				ScalarData sd = q.Annotation<ScalarData>();
				if ((sd == null) || !sd.CanCreate)
					continue;
				Exception ex = sd.Modify (dp);
				if (ex != null)
					return Fail (q, "Unable to initialize data in new object: " + ex.Message);
			}
			return true;
		}
		
		/// <summary>
		/// Writes the values flagged for modification onto the record already attached to a matched
		/// &lt;obj&gt;.
		/// </summary>
		private bool ApplyModifies (XElement obj)
		{
			//get the data object for the element
			CTDataProviderBase dp = obj.Annotation<CTDataProviderBase>();
			if (dp == null)
				return Fail (obj, "Unable to retrieve context for modifications");
			
			foreach (XElement q in obj.Elements ("q")) {
				ScalarData sd = q.Annotation<ScalarData>();
				if ((sd == null) || !sd.CanModify)
					continue;
				Exception ex = sd.Modify (dp);
				if (ex != null)
					return Fail (q, "Unable to modify data: " + ex.Message);
			}
			return true;
		}
		
		/// <summary>
		/// Sets relationship tags on the attached record, handling only tags whose inclan equals
		/// the argument. FinishClan sets in-clan tags, and Import sets cross-clan ones once every
		/// clan has records.
		/// </summary>
		internal bool SecondPassLink (XElement obj, bool inclan)
		{
			CTDataProviderBase dp = obj.Annotation<CTDataProviderBase>();
			if (dp == null)
				return Fail (obj, "Unable to determine context for tag settings.");
			foreach (XElement q in obj.Elements ("q")) {
				TagData sd = q.Annotation<TagData>();
				if (sd == null)
					continue;
				if (sd.inclan != inclan)
					continue;
				Exception ex = sd.Modify (dp);
				if (ex != null)
					return Fail (q, "Unable to initialize relationships in new object: " + ex.Message);
			}
			return true;
		}
		
		/// <summary>
		/// Second pass for a clan. When FindClan found no record, every &lt;obj&gt; is created, the
		/// clan takes the first &lt;obj&gt;'s record, and in-clan links are set. Otherwise each
		/// group of still-unmatched &lt;obj&gt; elements is matched only if a combination also
		/// satisfies all in-clan tags together with the objects already matched; leftovers are then
		/// created, matched objects modified, and links set.
		/// </summary>
		private bool FinishClan (XElement c)
		{
			var dp = c.Annotation<CTDataProviderBase>();
			if (dp == null) {
				if (!c.Elements ("obj").All (o => FirstPassCreate (o)))
					return false;
				c.AddAnnotation (c.Element ("obj").Annotation<CTDataProviderBase>());
				return c.Elements ("obj").All (o => SecondPassLink (o, true));
			}
			
			//otherwise, we need to formulate identifying information out of any single prexisting object.
			
			//Create a single collection of the identified group of all unpaired sub-objects
			List<XElement> newbie = c.Elements ("obj").Where (o => o.Annotation<CTDataProviderBase>() == null).ToList ();
			// Each pass removes the whole group from newbie, so the loop ends even when a group
			// finds no match.
			while (newbie.Any ()) {
				XElement extra = newbie.First ();
				var idset = IdentitySet (extra);
				foreach (var elem in idset)
					newbie.Remove(elem);
			
				//Introduce them to all the ways that they could match base candidates
				var possibles = idset.Select (sub => FindScalarMatches (sub)).ToList ();
				
				//have all combinations
				var combinations = Combinatoric<CTDataProviderBase>.GetCombinatoric (possibles);
				
				//for each combination, test to be sure the matches (now in possibles lists) are the matches we wanted
				var goodstart = combinations.Where (onecombin => TagSatisfy (idset, onecombin, k => k.SearchSpec)).ToList ();
				
				//'old' has annotations, 'expandedset' does not need annotations and includes old and new
				var old = c.Elements ("obj").Where (o => o.Annotation<CTDataProviderBase>() != null).ToList();
				var knownas = old.Select (a => a.Annotation<CTDataProviderBase>()).ToList();
				var expandedset = idset.Concat (old).ToList ();
				
				// Appends the known records in the same order as old, so each candidate list stays
				// parallel to expandedset for TagSatisfy.
				var folded = goodstart.Select (l => l.Concat (knownas).ToList ()).ToList ();
				
				var goodset = folded.FirstOrDefault (onecan => TagSatisfy (expandedset, onecan, null));
				
				if (goodset == null) {
					continue;
				}
				
				for (int i = 0; i < idset.Count; i++) {
					idset [i].AddAnnotation (goodset [i]);
				}
				
			}
			
			// Recomputed because the loop above may have matched some of these objects.
			newbie = c.Elements ("obj").Where (o => o.Annotation<CTDataProviderBase>() == null).ToList ();
			var oldies = c.Elements ("obj").Where (o => o.Annotation<CTDataProviderBase>() != null).ToList ();
			
			//For this to work, we need the set of items to create to have full annotations for backlinks
			if (!newbie.All (a => FirstPassCreate (a)))
				return false;
			if (!oldies.All (o => ApplyModifies (o)))
				return false;
			
			return c.Elements ("obj").All (o => SecondPassLink (o, true));
		}
		
		/// <summary>
		/// Returns the Exception also stored in LastError on failure, or on success a list holding
		/// each clan's record in clan order.
		/// </summary>
		public object Import (XElement x)
		{
			LastError = null;
			ErrorLocus = null;
			ObjectsCreated = 0;
			Modifications = 0;
			
			if (x == null)
				return E (null, "No xml data provided");
			
			if (x.Name != XName.Get ("logical"))
				return E (x, "Top level element name is '" + x.Name + ": should be 'logical'");
			
			if (target == null)
				return E (null, "The target data context is null.");
			
			var clans = x.Elements ("clan").ToList ();
			if (!clans.Any ())
				return new List<CTDataProviderBase> ();	//no clans means nothing to do
				
			if (clans.Any (c => !TestClan (c)))
				return LastError;
			
			List<XElement> alllogicalobs = clans.Elements ("obj").ToList ();
			// Labels are compared across all clans, so the same label in two clans is rejected;
			// the duplicate's attribute becomes the reported locus.
			var lol = alllogicalobs.Attributes ("label").GroupBy (gr => gr.Value).Where (gr => gr.Count () > 1).FirstOrDefault ();
			if (lol != null)
				return E (lol.First (), "Duplicate <obj> element label: '" + lol.Key + "'");
			
			// a mapping from a logical's id to the prototype logical
			Dictionary<string, XElement> obrefs = alllogicalobs.Attributes ("label").ToDictionary (lb => lb.Value, lb => lb.Parent);
			if (!CheckLabels (obrefs))
				return LastError;
			
			alllogicalobs.ForEach (o => o.RemoveAnnotations<TaggedBy> ());
			// Every <q> has a SymbolInfo here, since TestClan passed for all clans.
			var alllogicals = clans.Elements ("obj").Elements ("q").
				Where (q => q.Annotation<SymbolInfo>().islist).ToList ();
								
			foreach (XElement q in alllogicals) {
				TagData lx = q.Annotation<TagData>();
				SymbolInfo si = q.Annotation<SymbolInfo>();
				string key = lx.xref;
				if (!lx.multi) {
					// A plain xref is a space-separated list of labels, each of which must exist,
					// resolved in the order written; "a b" gives [obj a, obj b]. inclan is true
					// only when every target sits in the referring <q>'s own clan.
					string[] spl = key.Split (new char[] {' '}, StringSplitOptions.RemoveEmptyEntries);
					string mis = spl.FirstOrDefault (r => !(obrefs.ContainsKey (r)));
					if (mis != null)
						return E (q, "Unable to resolve a cross-reference to a label of '" + mis + "'");
					lx.resolved = spl.Select (j => obrefs [j]).ToArray ();
					XElement ownclan = q.Ancestors ("clan").FirstOrDefault ();
					lx.inclan = lx.resolved.All (r => r.Ancestors ("clan").FirstOrDefault () == ownclan);
					if (!TypeCheck (lx, si.ToString ()))
						return LastError;
					SetBackTags (lx.resolved, q);
				} else {
					// A multi xref is a label prefix: "item" matches "item1" and "item2", sorted
					// into document order. Targets in the referrer's own clan take precedence;
					// only when there are none are other clans used, and such a tag may not be a
					// search tag.
					List<XElement> allrefs = obrefs.Keys.Where (k => k.StartsWith (key)).Select (k => obrefs [k]).ToList ();
					if (!allrefs.Any ())
						return E (q, "Unable to resolve any cross-references to labels with a prefix of '" + key + "'");
					allrefs.Sort ((i1, i2) => (((i1.IsAfter (i2)) ? 1 : ((i1.IsBefore (i2)) ? -1 : 0))));
					XElement referrerclan = q.Ancestors ("clan").FirstOrDefault ();
					var same = allrefs.Where (fpi => fpi.Ancestors ("clan").FirstOrDefault () == referrerclan).ToList ();
					if (same.Any ()) {
						lx.resolved = same.ToArray ();
						lx.inclan = true;
					} else {
						if (lx.insearch)
							return E (q, "A tag that matches objects outside its own clan cannot specify the search flag 's'");
						lx.resolved = allrefs.ToArray ();
						lx.inclan = false;
					}
					if (!TypeCheck (lx, si.ToString ()))
						return LastError;
					SetBackTags (lx.resolved, q);
				}
			}

			// Order matters: back-tags from resolution feed Reachability and IdentitySet, FindClan
			// must match before FinishClan creates, and cross-clan links come last so every target
			// <obj> already has a record.
			if (!clans.All (c => Reachability (c)))
				return LastError;

			if (!clans.All (c => FindClan (c)))
				return LastError;

			if (!clans.All (c => FinishClan (c)))
				return LastError;
			
			if (!clans.Elements ("obj").All (obj => SecondPassLink (obj, false)))
				return LastError;
			
			return clans.Select (c => c.Annotation<CTDataProviderBase>()).ToList ();
		}
	}
}
