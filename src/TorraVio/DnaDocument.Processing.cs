using System;
using System.Collections.Generic;
using System.Linq;
using CT;
using System.Xml.Linq;
using System.IO;

namespace TorraVio {
  /// <summary>
  /// Holds a DNA definition document and derives its lookup tables
  /// (ids, disabled ids, symbols, replacements) whenever the document is set.
  /// </summary>
  public partial class DnaDocument : PropertyNotifier , IRestartableResource {

    public XDocument Doc {
      get { return _doc; }
      set {
        // Assigning the same instance again, or null, is ignored, so the tables are never rebuilt
        // or cleared through this setter.
        if (_doc == value) return;
        if( value == null) return;
        bool firsttime = (_doc == null);
        _doc = value;
        // Tables are rebuilt before OnLoaded fires, so handlers see a processed document. OnLoaded
        // fires only when the first document is set.
        ProcessDoc();
        if (firsttime) OnLoaded.Fire();
      }
    }

    public static bool Usable(XElement x) {
      var dnu = x.Annotation<DoNotUse>();
      return dnu == null;
    }

    /// <summary>
    /// Inherit a pattern into either: an .item, a struct, a DNU template,
    /// a template (and more?)
    /// </summary>
    public static void InheritInto(XElement j, XElement xpat) {
      // The rename comes first so the struct test below sees the pattern's element name, not j's
      // old one.
      j.Name = xpat.Name;
      // Bring all kosher attributes over.
      // many pattern items might be restricted in one way or another.
      bool nopr = j.Attributes("prompt").Any();
      bool noh = j.Attributes("header").Any();
      // Attributes already on j always win; only names j lacks are copied from the pattern.
      foreach (XAttribute xpa in xpat.Attributes().Where(a => !j.Attributes(a.Name).Any()))
        j.SetAttributeValue(xpa.Name, xpa.Value);

      // bring all un-contradicting elements over.
      foreach (var x in xpat.Elements()) {
        if (j.Elements(x.Name).Any()) continue;
        var xname = x.Name.LocalName;
        if (nopr && xname == "prompt") continue;
        if (noh && xname == "header") continue;
        // A struct takes only header and itemheader elements from its pattern; other child
        // elements stay with the pattern.
        if (j.Name.LocalName == "struct") {
          if (xname != "header" && xname != "itemheader") continue;
        }
        j.Add(new XElement(x));
      }
    }
    static bool LegalIRef(string s) {
      switch (s) {
        case "i":
        case "o":
        case "struct":
          return true;
        default: return false;
      }
    }
    private void ProcessDoc() {
      // Compile the list of known ids, as well as the missing ids, duplicate ids, etc.
      // this only involves document checking.
      var root = Doc?.Root;
      if (root == null) {
        usedict = new Dictionary<int , XElement>();
        usedicterr = new Exception("No document or root available.");
        knownids = new HashSet<int>();
        disabledids.Clear();
        symbolMap.Clear();
        _repl.Clear();
        NotifyError();
      } else {
        try {
          // ToDictionary throws on a duplicate id or a non-integer id. The catch then leaves
          // usedict null and knownids empty, and iref resolution is skipped.
          usedict = root.Descendants().Attributes( "id" ).Select( k => k.Parent ).ToDictionary( ki => Convert.ToInt32( ki.Attribute( "id" ).Value ) );
          usedicterr = null;
          knownids = new HashSet<int>(usedict.Keys);
        } catch (Exception ex) {
          usedicterr = ex;
          usedict = null;
          knownids = new HashSet<int>();
        }
        if (usedicterr == null) {

          try {
            // Irefs are grouped by target id so each referenced element is looked up once for all
            // its irefs.
            var irefs = root.nsDescendants( "iref" ).Attributes( "ref" ).Select( k => k.Parent ).GroupBy( ki => Convert.ToInt32( ki.Attribute( "ref" ).Value ) ).ToList();
            foreach( var irg in irefs ) {
              XElement xp = null;
              // The first bad ref aborts the whole iref pass. Groups handled before it keep their
              // inherited content.
              if( !usedict.TryGetValue( irg.Key , out xp ) || !LegalIRef( xp.Name.LocalName ) ) throw new Exception( "<iref ref='" + irg.Key + "' > does not reference an <i>,<o>, or <struct> element as required. Instead, it references a <" + xp.Name.LocalName + "> element." );
              foreach( var iref in irg ) InheritInto( iref , xp );
            }
          } catch( Exception ez ) {
            usedicterr = new Exception( "Error resolving <idref> references" , ez );
          }
        }
        // a quirk of XML annotations is that children of annoted stuff cannot have annoations!
        // And also a quirk of donotuse silliness in particular is that anything can be donotuse except the root.
        // So we have to go check the annotations ourselves for do-not-use.
        // Also we should check the ids of do-not-users for our list.
        var dnu = DoNotUse.DNU;
        disabledids.Clear();
        // DescendantsAndSelf marks the DNU element and everything beneath it, so Usable returns
        // false for each of them directly.
        foreach (var x in root.nsDescendants( "DNU" ).DescendantsAndSelf()) {
          x.AddAnnotation(dnu);
          var idv = x.Attribute("id")?.Value; // 'id' is never namespaced.
          int id = 0;
          // Only integer ids are recorded as disabled; missing or non-numeric ids are skipped
          // silently.
          if (idv != null && Int32.TryParse(idv, out id)) disabledids.Add(id);
        }
        // now get the symbol table and the replacements.
        var symbolsnode = root.nsElement( "symbols" );
        List<XElement> symbols = symbolsnode?.nsElements( "symbol" )?.ToList() ?? new List<XElement>();
        symbolMap.Clear();
        foreach (var sym in symbols) {
          var pathatr = sym.Attribute("path"); if (pathatr == null) continue;
          // A later symbol with the same path overwrites the earlier one.
          symbolMap[pathatr.Value] = sym.Value;
        }
        // If there's already a replacement for a given match,
        // then the new one is appended to it.
        var replsnode = root.nsElement( "replacements" );
        var replaces = replsnode?.nsElements( "replace" )?.ToList() ?? new List<XElement>();
        _repl.Clear();
        foreach (var repel in replaces) {
          var matcher = repel.Attribute("match"); if (matcher == null) continue;
          var m = matcher.Value;
          string[] rpl = null;
          // Repeated matches collect their values in document order. For example, two replace
          // elements with match "x" give ["first", "second"].
          if (!_repl.TryGetValue(m, out rpl) || rpl == null) _repl.Add(m, new string[] { repel.Value });
          else _repl[m] = (rpl.Concat(new string[] { repel.Value })).ToArray();
        }
        // Check priorities while we're doing all this as well,
        // and assign priorities to those nodes which don't have any yet.
        int maxprio = 0;
        List<XElement> solos = new List<XElement>();
        // The maximum is taken over the whole tree before any assignment, so new priorities never
        // collide with declared ones.
        foreach (var ell in root.Descendants()) {
          var prio = ell.Attribute( "prio" );
          int pri = 0;
          if (prio == null) solos.Add(ell);
          else if (!Int32.TryParse( prio.Value , out pri )) solos.Add(ell);
          else if (pri > maxprio) maxprio = pri;
        }
        // Missing or unparseable priorities are numbered after the maximum in document order. For
        // example, with a maximum of 7, two such nodes get 8 and 9.
        foreach (var ell in solos) ell.SetAttributeValue(  "prio" , ++maxprio);
        // finally, we set the include attribute of every sibling of anything declared key="True"
        // to the ids of the keys, and mark the siblings without a key attribute as key="False".
        var keyhits = root.nsDescendants( "i" ).Attributes( "key" ).Where( ( k => k.Value == "True" ) ).Select( t => t.Parent.Parent ).Distinct().ToList();
        foreach( var kh in keyhits) {
          var keyids = String.Join(",", kh.nsElements("i").Attributes("key").Where( k => k.Value == "True").Select( kv => kv.Parent).Attributes("id").Select( id => id.Value ).ToArray() );
          // Every i sibling gets include, keys as well. For example, keys with ids 3 and 5 give
          // include="3,5".
          foreach (var ell in kh.nsElements("i")) ell.SetAttributeValue("include", keyids); // all of them.
          // Explicit key values other than "True" are left as they are.
          foreach (var ell in kh.nsElements("i").Where(ii => ii.Attribute("key") == null)) {
            ell.SetAttributeValue("key", "False"); // be convenient.
          }
        }
        NotifyError();
      }
    }

    private void NotifyError() {
      // This stays silent unless an id or iref error was recorded.
      if (usedicterr == null) return;
      ErrorManagement.ReportException(usedicterr); // corporate would catch at button events.
      ErrorManagement.DoMessageNotification(usedicterr.Message);
    }
    /// <summary>
    /// Get all items, searching in branches recursively, and only when their forguest bit is set.
    /// </summary>
    public static List<Wrap> KeepGuest(IEnumerable<Wrap> wr, Comparison<Wrap> sorter) {
      if (wr == null) return null;
      var wl = new List<Wrap>();
      foreach (var w in wr) {
        // Leaves survive only when ForGuest is set. Branches survive only when some descendant
        // survives, and their FilteredChildren are replaced in place.
        if (!w.FilteredChildren.Any()) {
          if (w.ForGuest) wl.Add(w);
        } else {
          w.FilteredChildren = KeepGuest(w.FilteredChildren, sorter);
          if (w.FilteredChildren.Any())
            wl.Add(w);
        }
      }
      if (wl.Count > 1 && sorter != null) wl.Sort(sorter);
      return wl;
    }

    /// <summary>
    /// Basically takes a branch and brings all it's innards (flattened) out, recursively,
    /// until the ultimate branching is reached.
    /// </summary>
    public static List<Wrap> SuperFlatten(Wrap w) {

      var wl = new List<Wrap>();
      if (w == null) return wl;
      if (!w.FilteredChildren.Any()) {
        // Leaves are cloned, so later PrefixMod calls do not alter the caller's tree.
        wl.Add(w.Clone());
        return wl;
      }
      wl = w.FilteredChildren.SelectMany(fc => SuperFlatten(fc)).ToList();
      if (!wl.Any()) return wl;
      // Lists and non-flattening branches keep their flattened leaves under one clone of
      // themselves. Otherwise each leaf is lifted out carrying the branch's More prefix.
      if (w.IsList || !w.Flatten) {
        var wc = w.Clone(wl);
        return new Wrap[] { wc }.ToList();
      }
      foreach (var wc in wl) {
        wc.PrefixMod(w.More);
      }
      return wl;
    }

    /// <summary>
    /// Utility string joiner which only forms a join when necessary.
    /// </summary>
    public static string JoinPath(string a , string b) {
      if (String.IsNullOrEmpty(a)) return b;
      if (String.IsNullOrEmpty(b)) return a;
      // An index is appended without a separator. For example, JoinPath("a", "[2]") gives "a[2]",
      // while JoinPath("a", "b") gives "a/b".
      if (b.StartsWith("[")) return a + b;
      return a + "/" + b;
    }

    /// <summary>
    /// Alter an existing node so that it mentions a prefix --
    /// we do "more" prefixes to the front, and for a dpoint we also
    /// prefix the displacement of its prompt.
    /// </summary>
    public static void PrefixMod(XAttribute x , string withstr) {
      if (x == null) return;
      if (String.IsNullOrEmpty(withstr)) return;
      x.Value = JoinPath(withstr , x.Value);
      // A dpoint shift also moves the prompt's displacement, creating the attribute if it is
      // absent.
      if (x.Name == "dpoint" && x.Parent != null) {
        var calcprompt = x.Parent.nsElements("prompt").FirstOrDefault();
        PrefixMod(calcprompt, withstr);
      }
    }
    private static void PrefixMod(XElement calcprompt, string withstr) {
      if (calcprompt == null) return;
      var dis = calcprompt.Attribute("displacement");
      if (dis == null) calcprompt.SetAttributeValue("displacement", withstr);
      else dis.Value = JoinPath(withstr, dis.Value);
    }
    /// <summary>
    /// Walks the item headers of lists and non-flattened items recursively.
    /// </summary>
    public static void MissingItemHeaders(IEnumerable<Wrap> wr) {
      if (wr == null) return;
      foreach (var wl in wr) {
        MissingItemHeaders(wl.FilteredChildren);
      }
    }
    /// <summary>
    /// Common recursive flattener.
    /// </summary>
    public static List<Wrap> Flatten(IEnumerable<Wrap> wr, bool rootismain, Comparison<Wrap> sorter = null) {
      if (wr == null) return null;
      var wl = new List<Wrap>();
      foreach (var w in wr) {
        if (!w.FilteredChildren.Any()) {
          wl.Add(w);
          continue;
        }

        // Children are flattened first, so the checks below see an already flattened child list.
        w.FilteredChildren = Flatten(w.FilteredChildren, false, sorter);

        // Children of a nested main branch are lifted out as clones prefixed "MF1". At the root,
        // when rootismain is set, the main branch is treated like any other.
        if (w.IsMain && !rootismain) {
          foreach (var wmain in w.FilteredChildren) {
            var wn = wmain.Clone();
            wn.PrefixMod("MF1");
            wl.Add(wn);
          }
          continue;
        }

        if (!w.Flatten) {
          wl.Add(w);
          continue;
        }
        if (String.IsNullOrEmpty(w.More) || w.ElemType == "template") {
          // flatten it into the list ..
          wl.AddRange(w.FilteredChildren);
          continue;
        }
        // First see if we can reduce the top down
        if (w.FilteredChildren.Count < 2 && !w.IsList) {
          // better be a struct .. which we can flatten.
          var b = w.FilteredChildren.First().Clone();
          if (b.PrefixMod(w.More)) {
            wl.Add(b);
            continue;
          }
        }
        // otherwise, unmodified.
        wl.Add(w);
      }
      // Removal happens after sorting, so the first entry with a given DeepPath in sort order is
      // the one kept. Entries of type o and i are never removed.
      if (wl.Count > 1) {
        if (sorter != null) wl.Sort(sorter);
        var beenhere = new HashSet<string>();
        var ii = 0;
        while (ii < wl.Count) {
          var wk = wl[ii];

          // don't remove stuff that will never say anything.
          if (wk.ElemType == "o") { ii++; continue; }

          // don't remove stuff which is probably for reordering
          if (wk.ElemType == "i") { ii++; continue; }

          var kk = wk.DeepPath;
          if (!beenhere.Add(kk)) wl.RemoveAt(ii);  // RemoveAt is a relief here
          else ii++;
        }
      }
      return wl;
    }

    /// <summary>
    /// A simple sorting function for Wrap's -- very basic, Sort of ordering list.
    /// </summary>
    public static int SKSort(Wrap w1, Wrap w2) {
      // Null sorts before any Wrap; equal references compare as 0.
      if (w1 == w2) return 0;
      if (w1 == null) return -1;
      if (w2 == null) return 1;
      return String.Compare(w1.sortkey, w2.sortkey);
    }
    /// <summary>
    /// Assign "NodePaths" Which are the paths through reality(id's) which take a user to the actual glyph id pos.
    /// </summary>
    public static void AssignNodePath(string parents, List<Wrap> wlist) {
      if (wlist == null || !wlist.Any()) return;
      foreach (var w in wlist) {
        var pname = parents ?? String.Empty;
        if (pname.Length > 0) pname += "/";
        // The id falls back to OrigId, then to 0. For example, parents "12", id 40 and FilterExpr
        // "[3]" give "12/40[3]".
        pname += (w.Id ?? w.OrigId ?? 0);
        if (w._IsList && !w.IsList) {
          var indstr = new string(w.FilterExpr.Where(Char.IsDigit).ToArray()); // num part only... plurals are elsewhere.
          if (indstr.Length > 0) {
            pname += "[" + indstr + "]";
          }
        }
        w.nodepath = pname;
        AssignNodePath(pname, w.FilteredChildren);
      }
    }
    /// <summary>
    /// Assign sortkey to a Wrap recursively -- hierarchical.
    /// Note that we ignore MANY attributes here, such as itemheader overrides and 
    /// even pattern overrides --- Those are always data items and never patterns.
    /// data item overrides might be soft things like notes or identification
    /// </summary>
    public static void AssignSortKeys(string parents, List<Wrap> wlist) {
      if (wlist == null || !wlist.Any()) return; // leaf node
      // (I admit, this is something I had to really think about to realize the trick).
      if (parents == null) AssignNodePath(parents, wlist); // we know the list is nonempty here.

      foreach (var w in wlist) {
        var pfn = parents ?? String.Empty;

        // Each level appends four hex digits of priority, four of id and one letter. For example,
        // priority 10, id 300 and index 2 give "000A012CC", which is appended to the parent's key.
        pfn += w.Priority.ToString("X4");
        pfn += (w.Id ?? 0).ToString("X4");
        if (w._IsList && !w.IsList) {
          var indy = Convert.ToInt32(new string(w.FilterExpr.Where(Char.IsDigit).ToArray())); // num part only... plurals are elsewhere.
          // The index is clamped so the letter stays within A to Z. Non-indexed nodes get "Z",
          // which also places them after indexes below 25.
          if (indy > 25) indy = 25;
          var zz = Convert.ToChar(65 + indy);

          pfn += (new string(zz, 1));
        } else pfn += "Z";
        w.sortkey = pfn;
        AssignSortKeys(pfn, w.FilteredChildren);
      }
    }

    /// <summary>
    /// Sorting a flattened/values-only list by sortkeys.
    /// </summary>
    public static void SortKeySort(List<Wrap> wlist) {
      if (wlist == null || !wlist.Any()) return;
      wlist.Sort(SKSort);
      foreach (var w in wlist) {
        SortKeySort(w.FilteredChildren);
      }
    }

    public static void AssignHeaders(bool frommain, List<Wrap> wlist, string currentdisplacement = null, BreadCrumb parents = null, dnaHelper helper = null) {
      if (wlist == null || !wlist.Any()) return; // leaf node

      // We do need to know the node path below here to get our opinionators, so we should 
      // be executing this after sorting -- we have nodepath.


      foreach (var w in wlist) {
        var parent = parents;
        var displacement = currentdisplacement;
        int id = w.Id ?? w.OrigId ?? 0;
        // Since w.X is a baseline only, we need to execute mods to get new attributes
        var x = w.X;
        if (w.Mods != null) {
          // The copy keeps the baseline w.X unchanged while the mods are applied.
          x = new XElement(x); // copy so we can get '.use' attributes etc.
          w.Mods.ApplyTo(x);
        }
        var isopinioned = helper?.opinionized != null && helper.opinionized.Contains(id);
        bool haselvis = (x.Attributes("role").Any() || isopinioned);
        var scriptuse = x.Attributes("use").Select(c => c.Value).FirstOrDefault();
        var headerstat = x.Attributes( "header" ).Select( c => c.Value ).FirstOrDefault(); // static forms only
        var headeritem = x.Attributes( "itemheader" ).Select( c => c.Value ).FirstOrDefault();
        // This is the first non-blank header element whose id is all digits; 0 means none was
        // found.
        var headerscript = x.nsElements( "header" ).Where( h => !String.IsNullOrWhiteSpace( h.Value ) ).Attributes( "id" ).Select( c => c.Value ).Where( idv => !String.IsNullOrWhiteSpace( idv ) && idv.All( Char.IsDigit ) ).Select( t => Convert.ToInt32( t ) ).FirstOrDefault();
        var headeritemscript = x.nsElements( "itemheader" ).Where( h => !String.IsNullOrWhiteSpace( h.Value ) ).Attributes( "id" ).Select( c => c.Value ).Where( idv => !String.IsNullOrWhiteSpace( idv ) && idv.All( Char.IsDigit ) ).Select( t => Convert.ToInt32( t ) ).FirstOrDefault();
        // If we're using elvis, and we don't even have any scripts which will help us collapse, then use the id as the headerscript.
        if (haselvis && (headerscript == 0 || (isopinioned && id > 0))) {
          headerscript = id;
        }


        string ancestry = null;
        if (isopinioned && id > 0 && helper?.keyancestors != null) {
          ancestry = helper.AncestorHits(w.nodepath);
        }
        BreadCrumb newparent = null;
        string newdisplace = null;
        // For templates, structs, or patterns,
        // which have defined headers and also have displacements,
        // we have work to do - namely, we've got a new breadcrumb.
        if ((w.ElemType == "template" || (w.ElemType == "struct" && !w.IsList)) &&  // none of this makes sense for multiple children.
          (!String.IsNullOrWhiteSpace(headerstat) || headerscript>0) && 
          !String.IsNullOrEmpty(scriptuse)
          ) {
          var bra = new HeaderInfo() { displacement = displacement , sourcenode=id , ancestry = ancestry};
          if (scriptuse == "collapse")
            bra.usage = HeaderUse.Collapsing;
          else if (scriptuse == "hide")
            bra.usage = HeaderUse.Hiding;
          bra.Static = headerstat;
          bra.scriptnode = headerscript;
          // headerscript is the node location of the id of the node for our purposes.
          

          // If we're only marking the elvis, we don't need the header to exist.
          // (It will be there of course)
          if(bra.Useful) {
            // Headers with no use attribute add no breadcrumb here.
            parent = BreadCrumb.Extend(parent, bra);
          // if this is a struct, we may have list integer/dotdot/array scripts, so know about them.
          if (w._IsList) {
            var index = Convert.ToInt32(new string(w.FilterExpr.Where(Char.IsDigit).ToArray())) ;
            // The breadcrumb shows the index 1-based: index 0 is labelled "1".
            parent = BreadCrumb.Extend(parent, new HeaderInfo() { Static = (index+1).ToString()});
          }
          }
        } else if (w.ElemType == "struct" && w.IsList) { // Ordinary lists of structs
          // for every 'struct' Wrap node we're here -- it has a header; we've moved all substantial
          // .header work at the top to here exploiting laziness.
          var bra = new HeaderInfo() { usage = HeaderUse.Collapsing, displacement = displacement , sourcenode = id , ancestry = ancestry} ;

          // In addition, if you explicitly request just grouping headers, we oblige.
          // this is useful only as a diagnostic tool, of course (coloring of such regions is possible)
          if (scriptuse == "group") bra.usage = HeaderUse.Grouping;
          else if (scriptuse == "hide") bra.usage = HeaderUse.Hiding;
          // Lists without a static header are labelled "List" and their items "Item".
          bra.Static = string.IsNullOrWhiteSpace(headerstat) ? "List" : headerstat;
          bra.scriptnode = headerscript;
          newparent = BreadCrumb.Extend(parent, bra );
          w.morebread = newparent;
          // Now come the item headers -- they are different.

          var itemizer = new HeaderInfo() { usage = HeaderUse.Itemizing, sourcenode = id , ancestry=ancestry, displacement = (newdisplace = String.Empty), Static = string.IsNullOrWhiteSpace(headeritem) ? "Item" : headeritem };
          itemizer.scriptnode = headeritemscript;

          // We can know our header script only if we have an id - that's only present where we need it.
          // do not give something a headerscript for any other purpose than the actual criteria of the item.
          newparent = BreadCrumb.Extend(newparent, itemizer );
        }
        // The node's own breadcrumb excludes its list and item headers; only its children receive
        // newparent.
        w.breadcrumb = parent; // not newparent.
        // Go up and around the enclosed elements of structs, and set displacement as needed.
        if (w.IsMain) {
          // reset the displacement to the displacement of main, which is basically:
          // stop displacing!
          if (frommain) displacement = null;
          else displacement = "MF1";
        } else if (w.ElemType == "struct") displacement = JoinPath(displacement, w.More);
        // in any case, continue assigning headers recursively through the structure.
        AssignHeaders(frommain, w.FilteredChildren, newdisplace ?? displacement, newparent ?? parent , helper);
      }
    }

    private static void NoNotify(string ign , bool ign2) { }

    private static void NoDetail(IEnumerable<string> ign) { }

    private static void WriteDetail(IEnumerable<string> i) {
      // a null list deletes the detail file, otherwise the lines are appended to it.
      if (i == null) {
        File.Delete("c:/test/dna.out");
      } else
        File.AppendAllLines("c:/test/dna.out", i);
    }

    public static IEnumerable<string> SingleString(string s) { yield return s; }

  }
}
