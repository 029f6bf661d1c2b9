/*
 * Wraps another CTDataProviderBase to answer path queries in special data spaces, and each
 * provider is built by a static mkit factory tagged with DataSpaceAttribute. The vis and enable
 * providers turn a conceal or disable lookup into "1" or null, and the click provider runs a
 * button's Click script. The opin provider returns a contextualized copy of an element from the
 * form's Opinions XML. The prompt provider fetches a form's prompt scripts once into a shared,
 * locked PromptScripts store, with a OneShotEvent marking the pending fetch, then runs the script
 * asynchronously. The potent provider walks a parsed path and can end in a PotentialData.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using CT;
using BriveRex;
using DictManager;
using Store = System.Collections.Generic.Dictionary<string, object>;
using Deadlock;
using System.Xml.XPath;
using Newtonsoft.Json;
using DoScript;

namespace ExtendedDataSpace {
#region Vis space
  [Provider]
  public class VisDS : OutputDS {
    /// <summary>
    /// Returned to mean visible; null means hidden.
    /// </summary>
    const string Show  = "1";

    public VisDS(BriveRex.CTDataProviderBase b) : base(b)  {}

    // The logic is reversed
    [DataSpaceAttribute("vis")]
    public static BriveRex.CTDataProviderBase mkit(BriveRex.CTDataProviderBase from, BriveRex.CTDataProviderBase orig) {
      // The from argument is ignored and only orig is wrapped, so a null orig yields no provider.
      return orig == null ? null : new VisDS(orig);
    }

#region IDataProvider
    /// <summary>
    /// Every case it cannot resolve counts as visible: no wrapped provider, or an empty, special or
    /// metadata path, or no actual context. Null comes back only when something reports the element
    /// concealed or the symbol lookup fails.
    /// </summary>
    public override object GetValueOf(IHandle cb, string path) {
      if (wrapped == null)  return Show;

      AboutPath ap = new AboutPath(path, cb);

      if (ap.Empty) return Show;
      else if (ap.Special) return Show;
      else if (ap.IsMetaData) {
        return Show;
      } else {
        BriveRex.CTDataProviderBase cxt = ap.ActualContext(wrapped);
        if (cxt == null) {
          return Show;
        }

        // The live approach is answered from the ConcealMe aspect before any symbol lookup; true
        // means concealed, which is returned as null.
        if (ap.Approach == Strategy.UseLive) {
          if (LiveGenAspect<bool>(cb, ap, cxt, "ConcealMe")) return null;
          return Show;
        }

        // Unlike the defaults above, a failed or missing symbol hides the element.
        ISymbol symbol = GetSym(cb, ap , (ILookupTran) wrapped);
        if (symbol is SymbolError) return null;
        else if (symbol is NoSymbol) return null;
        // Kept on ap so that the GetStep case can hand it to the context.
        ap.MySymbol = symbol;

        switch (ap.Approach) {
          case Strategy.XDict: {
            // A ConcealClass result means concealed, so it returns null; any other result,
            // including null, means visible.
            ConcealClass result = base.GetValueOf(cb, path) as ConcealClass;
            return result == null ? Show : null;
          }

          case Strategy.UseLive:
            if (LiveGenAspect<bool>(cb, ap, cxt, "ConcealMe")) return null;
            return Show;

          case Strategy.GetStep: {
            ConcealClass result = cxt.GetStep(cb, ap.MySymbol) as ConcealClass;
            return result == null ? Show : null;
          }

          default:
            return Show;
        }
      }
    }
#endregion
  }
#endregion

#region Enable Space
  [Provider]
  public class EnabDS : OutputDS {

    public EnabDS(BriveRex.CTDataProviderBase b) : base(b)  {}

    // The logic is reversed
    [DataSpaceAttribute("enable")]
    public static BriveRex.CTDataProviderBase mkit(BriveRex.CTDataProviderBase from, BriveRex.CTDataProviderBase orig) {
      return orig == null ? null : new EnabDS(orig);
    }

#region IDataProvider
    public override object GetValueOf(IHandle cb, string path) {
      // Same reversal as VisDS: a DisableClass result means disabled (null), anything else gives
      // "1".
      DisableClass result = base.GetValueOf(cb, path) as BriveRex.DisableClass;
      return result == null ? "1" : null;
    }
#endregion
  }
#endregion

#region Click Space
  [Provider]
  public class ClickDS : OutputDS {

    public ClickDS(BriveRex.CTDataProviderBase b) : base(b)  {}

    [DataSpaceAttribute("click")]
    public static BriveRex.CTDataProviderBase mkit(BriveRex.CTDataProviderBase from, BriveRex.CTDataProviderBase orig) {
      return orig == null ? null : new ClickDS(orig);
    }

#region IDataProvider
    /// <summary>
    /// An empty string means no click action: only a CTButton symbol with a string Click property
    /// runs a script.
    /// </summary>
    public override object GetValueOf(IHandle cb, string path) {
      if (wrapped == null) return String.Empty;

      FormPageOrd ap = new FormPageOrd(path, 0, 0);
      if (ap.Empty) return String.Empty;
      else if (ap.IsMetaData) return String.Empty;
      else if (ap.BlockBased) return String.Empty;
      else if (ap.ord != null &&  ap.ord.Contains('.')) {
        return String.Empty; // no click handlers allowed
      }

      BriveRex.CTDataProviderBase cxt = wrapped;
      ISymbol symbol = GetSym(cb, ap , (ILookupTran) wrapped);
      if (symbol == null) return String.Empty;
      else if (symbol is SymbolInfo == false) return String.Empty;
      SymbolInfo si = (SymbolInfo) symbol;

      if (si.Property(cb, "controltype") as string != "CTButton") return String.Empty;

      string cs = null;

      cs = si.Property(cb, "Click") as string;

      if (cs == null)  return String.Empty;
      // The Click script is contextualized with form, page and ord, then run under the name
      // "clickds:" plus the path's string form.
      cs = Walker.Contextualize(cs, ap.f, ap.p, ap.ord, null);
      try {
        return cxt.ExecuteScript("clickds:" + ap, cs);
      } catch (System.Exception  ex) {
        return ex;
      }
    }
#endregion
  }
#endregion

  [Provider]
  public class OpinionDS : BriveRex.CTDataProviderWrapper {

    [DataSpaceAttribute("opin")]
    public static BriveRex.CTDataProviderBase mkit(BriveRex.CTDataProviderBase from, BriveRex.CTDataProviderBase orig) {
      // Unlike the other factories, this one prefers from and falls back to orig.
      var cxt = from ?? orig;
      return cxt == null ? null : new OpinionDS(cxt);
    }

    public OpinionDS(BriveRex.CTDataProviderBase b) : base(b)  {}

#region IDataProvider
    /// <summary>
    /// The lookup chain is: the form's repository, its Opinions XML, the pg element whose p
    /// attribute equals the page, then the c element whose ord attribute equals the ord. For
    /// example, page 3 and ord "2" select the matching pg p="3" and then its c ord="2". Null is
    /// returned if any link is missing.
    /// </summary>
    public override object GetValueOf(IHandle cb, string path) {
      if (wrapped == null)  return null;

      FormPageOrd fpo = new FormPageOrd(path, 0, 0);
      if (fpo.Empty) return null;

      var repo  = OutputDS.RequestForm(wrapped, cb, fpo.f);
      if (repo == null) return null;
      var op = repo.Pull(cb, "Opinions") as XElement;
      if (op == null) return null;

      var pg = op.Elements("pg").Attributes("p").Where( pa => pa.Value == fpo.p.ToString() ).Select( pa => pa.Parent).FirstOrDefault();
      if (pg == null) return null;
      var c = pg.Elements("c").Attributes("ord").Where( ord => ord.Value == fpo.ord ).Select( pa => pa.Parent).FirstOrDefault();
      if (c == null) return null;

      // A deep copy, so that contextualizing the script leaves the stored Opinions element
      // unchanged.
      XElement clone = new XElement(c);

      var script = clone.Elements("script").FirstOrDefault();
      if (script != null) {
        string hstr = script.Value;

        try {
          // If contextualizing throws, the script keeps its raw text.
          script.Value = Walker.Contextualize(hstr, fpo.f, fpo.p, fpo.ord, null);
        } catch { }
      }
      // now return the new form to patch

      return clone;
    }
#endregion
  }

  [Provider]
  public class PromptDS : BriveRex.CTDataProviderWrapper {

    public PromptDS(BriveRex.CTDataProviderBase b) : base(b)  {}

    [DataSpaceAttribute("prompt")]
    public static BriveRex.CTDataProviderBase mkit(BriveRex.CTDataProviderBase from, BriveRex.CTDataProviderBase orig) {
      if (orig == null)  return null;
      return new PromptDS(orig);
    }

#region IDataProvider
    /// <summary>
    /// The first request for a form stores a OneShotEvent under the form key, starts the fetch and
    /// returns "getting...". Requests made while that key still holds the event also return
    /// "getting...". After StoreResults runs, each prompt's script is looked up under its own key
    /// and run asynchronously.
    /// </summary>
    public override object GetValueOf(IHandle h, string path) {
      var ap = new FormPageOrd(path, 0, 0);
      if (ap.Empty)
        return new Exception("Bad F/P/O"); 

      if (wrapped == null) return new Exception("No context for prompt script");
      if (wrapped.Session == null) return new Exception("No session for prompt script");
      Repository Target = wrapped.Session.Get<Repository>(h, "TargetInfo");
      if (Target == null) return new Exception("No target repository found");

      var scripts = Target.GetOrCreate<PromptScripts>(h, "promptScripts", () => new PromptScripts());
      if (scripts == null) return new Exception("Unable to find or create prompt script store.");

      // Form keys and per-prompt keys (ap.ToString()) share the same store.
      var form = ap.f.ToString(); // format as string, just used for lookup
      object obj = null;
      bool fresh = false;

      // Under the lock exactly one caller finds the key missing, so only that caller sets fresh
      // and starts the fetch.
      lock(scripts) {
        if (scripts.TryGetValue(form, out obj) == false) {
          fresh = true;
          scripts[form] = obj = new OneShotEvent();
        }
      }
      var wait = obj as OneShotEvent;
      if (wait != null) {
        // The handle is added to the pending event, which StoreResults fires once results arrive.
        wait.Add(h);
        if (fresh) {
          CT.Net.WebManager wm = new CT.Net.WebManager("Fetching output prompt scripts for form " + form);

          // Fetches the static resource "output/<form>.xml" relative to wrapped.Target.
          wm.Url = CT.Values.StaticResource(wrapped.Target, "output/" + ap.f + ".xml");
          wm.OnError = (Exception ex) => scripts.StoreResults(form, ex);
          // Parsable XML is split into prompts; text that fails to parse is stored raw, and fetch
          // errors are stored as the exception.
          wm.Fetch((string str) => {
            try {
              XElement loaded = XElement.Parse(str);
              scripts.StoreResults(form, loaded);
            } catch {
              scripts.StoreResults(form, str);
            }
          });
        }
        // Once results are stored, the form key holds true, the raw text or an exception, so later
        // calls fall through to the script lookup.
        return "getting...";
      }
      string script = null;
      obj = null;
      var key = ap.ToString();
      lock(scripts) {
        // A missing, null or empty script yields an Exception value.
        if (scripts.TryGetValue(key, out obj) == false || obj == null || string.IsNullOrEmpty(obj.ToString())) {
          return new Exception("No prompt script for " + ap);
        }
        script = obj.ToString();
      }
      return wrapped.ExecuteScriptAsync("GetV(promptds:" + ap + ")", h, script);
    }
#endregion
  }

  /// <summary>
  /// A shared dictionary that holds a OneShotEvent per pending form, true per loaded form, and the
  /// script text per prompt key; every mutation locks on the instance.
  /// </summary>
  public class PromptScripts : Store, IRestartableResource {
    public string Source { get; }

    /// <summary>
    /// Drops every entry, pending events included.
    /// </summary>
    public bool Restart() {
      lock(this) {
        Clear();

      }
      return true;
    }

    public string Inspect() {
      // Renders each entry as an item element; pending fetches show as "In lookup".
      var x = new Store(this); // just a copy
      var repo = new XElement("promptscripts");
      foreach (var kv in x) {
        var rx = new XElement("item");
        rx.SetAttributeValue("key", kv.Key);

        if (kv.Value is OneShotEvent) rx.Value = "In lookup";
        else if (kv.Value != null) rx.Value = kv.Value.ToString();
        repo.Add(rx);
      }
      return repo.ToString();
    }

    public bool Refresh(string subcomponent) {
      if (String.IsNullOrEmpty(subcomponent)) return false;

      lock(this) {
        // Removes keys whose first '/'-separated segment equals subcomponent; for example "12"
        // removes "12/1/3" but not "121/1". Returns false when nothing matches.
        var drop = Keys.Where( ky  => ky.Split('/')[0] == subcomponent).ToList();
        if (drop.Any() == false) return false;
        foreach (var x in drop) Remove(x);
        return true;
      }
    }

    public string InspectItem(string subcomponent) {
      if (String.IsNullOrEmpty(subcomponent)) return null;
      object di = null;
      lock(this) {
        if (TryGetValue(subcomponent, out di) == false || di == null) return "not found";
      }
      if (di is OneShotEvent) return "in lookup";

      return di.ToString();
    }

    /// <summary>
    /// It acts only while key still maps to a OneShotEvent, so results arriving after the entry was
    /// cleared or replaced are dropped.
    /// </summary>
    internal void StoreResults(string key, object r) {
      if (key == null) return;

      OneShotEvent wait = null;

      lock(this) {
        object known = null;

        if (TryGetValue(key, out known) == false || known == null) return;

        wait = known as OneShotEvent;
        if (wait == null) return;
      }

      var xel = r as XElement;
      if (xel != null) {
        // Collects the key attribute of every element that has a prompt child.
        var fv = xel.Descendants("prompt").Select( j => j.Parent ).Attributes("key").ToList();

        lock(this) {
          foreach (var av in fv) {
            // Only the part after the first ':' becomes the store key, so "a:b:c" gives "b:c"; a
            // key with no colon is used whole.
            var last = av.Value.Split(new char[]{':'}, 2).Last();
            this[last] = av.Parent.Element("prompt").Value;
          }
          // Marks the form as loaded, which ends the "getting..." phase.
          this[key] = true;
        }
      } else {
        lock(this) {
          this[key] = r; // in some failure condition, we return something else
        }
      }
      // Fired outside the lock, after the results are visible in the store.
      wait.Fire();
    }
  }

  [Provider]
  public partial class PotentDS : BriveRex.CTDataProviderWrapper {

    public PotentDS(BriveRex.CTDataProviderBase b) : base(b)  {}

    [DataSpaceAttribute("potent")]
    public static BriveRex.CTDataProviderBase mkit(BriveRex.CTDataProviderBase from, BriveRex.CTDataProviderBase orig) {
      if (orig == null)  return null;
      return new PotentDS(orig);
    }

#region IDataProvider
    public override object GetValueOf(IHandle cb, string path) {

      // An empty path returns the wrapped provider itself.
      if (String.IsNullOrEmpty(path)) return wrapped;

      var parser = new PathParser(this);
      parser.Parse(path);

      if (parser.errors != null)  return new Exception(parser.errors);

      var gstep = parser.gstep.First();
      string 
      namesp = gstep.namesp;
      // A namespace on the first step sends the whole path to the wrapped provider.
      if (namesp != null) {
        return wrapped.GetValueOf(cb, path);
      }

      var endstep = parser.gstep.Last();
      namesp = endstep.namesp;
      int n = parser.gstep.Count;
      // A namespace on the last step is left out of the walk and resolved after it.
      if (namesp != null) n--;

      if (parser.aggregate) return new Exception("Aggregate queries are not valid in the Potential namespace");
      if (cb != null) {
        if (cb.Anticipate) return new Exception("Anticipate queries are not valid in the Potential namespace");
      }


      var expr = parser.gstep;
      BriveRex.CTDataProviderBase cxt = this.wrapped;
      List<BriveRex.CTDataProviderBase> rs = null;
      try {
        int k = 0;

        // Walks the steps through real data, keeping the first item of each result. A step that
        // yields nothing breaks out with k less than n.
        for (k=0; k<n; k++) {
          var gvoStep = expr[k];
          cb.RecordVisit(cxt, gvoStep.pathafter);

          if (gvoStep.lex != null) {
            rs = gvoStep.lex.Eval(cb, cxt).ToList();
            if (rs.Any() == false) break;
            var ncxt = rs.First();
            if (ncxt == null) break;
            cxt = ncxt;
          } else {
            var result = cxt.GetStep(cb, gvoStep.s);
            if (result == null) break;
            if (result is Exception || result is IndeterminateValue)  return result;
            rs = cxt.ConvertToList(result).ToList<BriveRex.CTDataProviderBase>();
            if (rs == null) break;
            var ncxt = rs.FirstOrDefault();
            if (ncxt == null) break;
            cxt = ncxt;
          }
        }
        // Every step resolved to real data: return that context, or hand the last step's remainder
        // to its namespace.
        if (k == n) {
          if (namesp == null) return new BriveRex.CTDataProviderBase[]{cxt};

          BriveRex.CTDataProviderBase cx = null;

          if (this.NamespaceResolver != null) {
            cx = this.NamespaceResolver.FindNamespace(namesp, cxt);
          }
          if (cx == null)  return new Exception("Unknown namespace: '" + namesp + "'"); 
          return cx.GetValueOf(cb, endstep.pathafter);
        }

        IListExpr ile = null;
        // reminder this might not be a full match; upon failure see what is remaining as unresolved

        for (; k<n; k++) {
          var gvoStep = expr[k];

          IListExpr ab = null;
          if (gvoStep.lex != null) ab = gvoStep.lex;
          else {
            var ary = gvoStep.s.GetResultPaths(this.MyResolver);
            if (ary == null || ary.Length != 1 || ary[0] == null || ary[0] is IListExpr == false) break;
            ab = ary[0] as IListExpr;
          }

          IListExpr kd = null;
          var nle = ab.NonLinearExpr(this.MyResolver, out kd);
          if (nle != null) {
            if (ile != null) break; // non-linear does not support more than one period at a time
            if (kd == null)  // non-linear only valid at end of stream
              break;
            nle = nle.SetThisExpr(cxt); // contextualize
            var lnl = nle.Eval(cb, cxt);
            var rs2 = cxt.ConvertToList(lnl);
            if (rs2 == null) break;
            var ncxt = rs2.FirstOrDefault();
            if (ncxt == null) break;
            cxt = ncxt;
          } 
          if (kd == null) break; // we can't process pure non-linear at all
          if (ile != null) {
            // Appended parts must start from "this" to chain onto the expression built so far.
            if (kd.StartsWithThis == false) break;
            ile = ile.AppendExpr(kd);
          } else ile = kd;
        }

        if (k < n)  {// a finish or a fail
          // A step that cannot become a list expression sends the whole path to the wrapped
          // provider.
          return this.wrapped.GetValueOf(cb,path); // let the wrapped provider handle it
        }

        // Pairs the last real context with the unresolved expression.
        var rp = new PotentialData(cxt, ile);
        if (namesp == null) return new BriveRex.CTDataProviderBase[]{rp};
        BriveRex.CTDataProviderBase gg = null;

        if (this.NamespaceResolver != null) {
          gg = this.NamespaceResolver.FindNamespace(namesp, rp);
        }
        if (gg == null)  return new Exception("Unknown namespace: '" + namesp + "'"); 
        return gg.GetValueOf(cb, endstep.pathafter);

      } catch (Exception ex) {
        // Exceptions are returned as the value, as elsewhere in this file.
        return ex;
      }
    }
#endregion
  }
}
