/*
 * Compares the values the live form definition would produce, read through OutputDS, with those in
 * the saved image, read through ImageDS, under the "diff" data space. For a form/page/ordinal
 * path, GetValueOf gives empty when both agree; when they differ it gives "yes" for non-numeric
 * symbols and the numeric difference otherwise. A bare form number instead runs FormChanged, which
 * checks the signature, the data capture, the page set and then each control, returning "0", "1"
 * or "?" with a reason. An indeterminate read on either side propagates to the caller's handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BriveRex;
using DoScript;
using CT;
using Policy;
using System.Xml.Linq;

namespace ExtendedDataSpace
{
	using Math = System.Math;
  ///<summary> 
  ///This dataprovider highlights differences between page (data entry) authority and
  ///the current (live) database. 
  ///</summary>
  [Provider]
  public class DiffDS : CTDataProviderWrapper, ILookupSymbol
  {
    public DiffDS(CTDataProviderBase around) : base(around) { }


    [DataSpace("diff")]
    public static CTDataProviderBase mkdiff(CTDataProviderBase mainf, CTDataProviderBase specif)
    {
      if (specif == null)
        return null;
      return new DiffDS(specif);
    }

    public override ISymbol SymbolFor(IHandle cb, string path)
    {
      return ExtendedDataSpace.OutputDS.GetPrettySymbol(cb,"DIFF", path, this.wrapped);
    }
    public override ISymbol LookupSymbol(IHandle h, string path)
    {
      return this.SymbolFor(h,path);
    }

    /// <summary>
    /// Null and whitespace-only text both normalize to empty, so a missing value equals a blank
    /// one.
    /// </summary>
    private static string normalizedtext(object obj)
    {
      if (obj == null)
        return string.Empty;
      var ret = obj.ToString();
      if (ret.Trim().Length == 0)
        return string.Empty;
      return ret;
    }

    public override object GetValueOf(IHandle cb, string path)
    {
      if (this.wrapped == null)
        return null;

      FormPageOrd fpo = new FormPageOrd(path, 0, 0, null);
      string reason = null;

      // When FormPageOrd finds the path empty, the path is accepted only as a plain form number:
      // "12" runs FormChanged for form 12, and anything else reads as null.
      if (fpo.Empty)
      {
        int n = 0;
        if (int.TryParse(path, out n))
        {
          return FormChanged(cb,n,this.wrapped, ref reason);
        }

        return null;
      }
      else
      {
        var sym = OutputDS.GetSym(cb, fpo, this.wrapped);
        var dsym = (sym != null && sym.isnumeric) ? true : false;
        var od = new OutputDS(this.wrapped);
        // Each side reads through its own child handle, so an indeterminate state on either one
        // can be detected and copied to cb.
        var ch = cb != null ? new Handle(cb) : null;
        var authorityval = od.GetValueOf(ch, path);
        var imd = new ImageDS(this.wrapped);
        var dch = cb != null ? new Handle(cb) : null;
        var diskval = imd.GetValueOf(dch, path);
        if (cb != null)
        {
          if (ch != null)
          {
            if (ch.Indeterminate)
            {
              cb.Indeterminate = true;
              return null;
            }
          }
          if (dch != null)
          {
            if (dch.Indeterminate)
            {
              cb.Indeterminate = true;
              return null;
            }
          }
        }

        var ast = normalizedtext(authorityval);
        var inst = normalizedtext(diskval);
        if (string.Equals(ast, inst))
        {
          return string.Empty;
        }
        else
        {
          if (!dsym)
            return "yes";

          decimal v1 = DoScript.Environment.GetDecimal(authorityval);
          decimal v2 = DoScript.Environment.GetDecimal(diskval);
          
          // With a locked handle the difference is a percentage of the image value: authority 110
          // and image 100 give 100 * 10 / 100 = 10. A zero image value is replaced by 1e-10 so the
          // division cannot be by zero.
          if (cb != null && cb.Locked)
          {
            var dabs2 = Math.Abs(v2);
            if (dabs2 < 0.0000000001M)
              dabs2 = 0.0000000001M;
            return 100M * (v1 - v2) / dabs2;
          }
          return v1 - v2;
        }
      }

    }

    /// <summary>
    /// Compute a simple (tri-state) answer (0/1/?) to the question at hand: Has the stuff I drew changed?
    /// 
    /// We can compile the question as:
    ///   Are there new fields in the form?
    ///   Are there new pages in the form?
    ///   Has a datacheck changed?
    ///   Has the definition changed ( <image background_signature = "foo" /> in places count)
    ///   Does the form even have xml? (Return 1 if not.)
    /// </summary>
    /// <param name="cb"></param>
    /// <param name="form"></param>
    /// <param name="b"></param>
    /// <returns></returns>
    public static object FormChanged(IHandle cb, int form, CTDataProviderBase b, ref string reason)
    {
      reason = null;
      if (form <= 0 || b == null)
        return "0";
      // A do-nothing handle lets the checks below read Indeterminate even when the caller passes
      // no handle.
      if (cb == null)
        cb = new Handle(MarkDirty.DoNothing, MarkDirty.DoNothing);

      // is (has) (the form signature changed)?
      string path = form.ToString() + "/1/background_signature";

      var od = new OutputDS(b);
      var ret1 = od.GetValueOf(cb, path);
      if (cb.Indeterminate)
      {
        reason = "Getting live form definition...";
        return "?";
      }
      var imd = new ImageDS(b);
      var diskval = imd.GetValueOf(cb, path);

      if (cb.Indeterminate)
      {
        reason = "Getting image form definition...";
        return "?";
      }

      // A changed signature counts only when both sides are present and non-empty.
      if (ret1 != null && diskval != null && !string.Equals(ret1.ToString(), diskval.ToString()) && ret1.ToString().Length > 0 && diskval.ToString().Length > 0)
      {
        reason = "Correction possible: the form definition would change from " + diskval + " to " + ret1;
        return "1";
      }
      // The image's page-0 "ignored" value must be an XElement holding the data capture; anything
      // else counts as no data capture.
      var ignored = imd.GetValueOf(cb, form.ToString() + "/0/ignored");
      var dc = ignored as XElement;
      if (cb.Indeterminate)
      {
        reason = "Getting image data capture...";
        return "?";
      }

      if (dc == null)
      {
        reason = "Correction possible: no data capture found in prepared form.";
        return "1";
      }
      else
      {
        // which of the pages in the form contribute to the ordinals thing?
        var pages = dc.Elements("page").Where((pg) => pg.Attribute("number") != null).ToList();
        var rp = string.Empty;
        foreach (var pg in pages)
        {
          var n = 0;
          if (!int.TryParse(pg.Attribute("number").Value, out n))
            continue;
          // Builds a page map with '1' at each numbered page position and '0' in the gaps: pages 1
          // and 3 give "101". A page number not above the current length, such as a duplicate or a
          // page listed out of order, adds nothing.
          while (rp.Length < n - 1)
            rp += "0";
          if (rp.Length == n - 1)
            rp += "1";

          continue;
        }
        {
          // are all the pages in the form in the current definition?
          path = form.ToString() + "/1/" + "$pagespresent";
          var ret2 = od.GetValueOf(cb, path);
          if (cb.Indeterminate)
          {
            reason = "Obtaining the count of live pages...";
            return "?";
          }
          if (ret2 == null)
          {
            reason = "Correction possible: a newly-prepared form would have no pages.";
            return "1";
          }
          // Trailing zeros are trimmed on both sides, so maps that differ only in unused trailing
          // positions compare equal.
          var sr2 = ret2.ToString().TrimEnd('0');
          rp = rp.TrimEnd('0');
          if (!string.Equals(sr2, rp))
          {
            reason = "Correction possible: the prepared form does not have the same pages that a newly-prepared form would (prepared=" + rp + ", redone=" + sr2 + ")";
            return "1";
          }
        }
        // Each control on each numbered page is checked through a fresh DiffDS, and the first
        // difference ends the check with "1".
        var didb = new DiffDS(b);

        HashSet<string> fnd = new HashSet<string>();
        string reasonnotcomparable = null;
        foreach (var pg in pages)
        {
          var n = System.Convert.ToInt32(pg.Attribute("number").Value);
          var controls = pg.Elements("boxes").Attributes().ToList();
          foreach (var control in controls)
          {
            var ordstr = control.Name.LocalName;

            FormPageOrd fad = new FormPageOrd(null, form, n, ordstr);
            // Recording "page/ordinal" lets the special-ordinal pass skip controls that were
            // already compared.
            fnd.Add(n + "/" + ordstr);
            var h = new Handle(cb);
            var ret = Cast.GetBoolean(didb.GetValueOf(h, fad.ToString()));
            // An undecided comparison marks cb indeterminate and keeps only the first such reason.
            // Checking continues, so a definite difference elsewhere still returns "1".
            if (h != null && h.Indeterminate)
            {
              cb.Indeterminate = true;
              reasonnotcomparable = reasonnotcomparable ?? ("Comparing page " + n + " ordinal " + ordstr);
              continue;
            }

            if (ret)
            {
              reason = "Correction possible on page " + n + " control " + ordstr;
              return "1";
            }
          }
        }
        /// check for special ordinals
        foreach (var pg in pages)
        {
          var n = Convert.ToInt32(pg.Attribute("number").Value);
          var ords = SpecialLiveOrdinals(cb,form, n, b);
          foreach (var sout in ords)
          {
            var fac = n + "/" + sout;
            if (!fnd.Add(fac))
              continue; // no.
            var hand = new Handle(cb);
            var changed = Cast.GetBoolean(didb.GetValueOf(hand, form.ToString() + "/" + fac));
            if (hand.Indeterminate)
            {
              cb.Indeterminate = true;
              reasonnotcomparable = reasonnotcomparable ?? ("Comparing page " + n + " ordinal " + sout);
              continue;
            }
            if (changed)
            {
              reason = "Correction possible on page " + n + " control " + sout;
              return "1";
            }
          }
        }
        // "?" is returned only when no comparison found a difference but at least one stayed
        // undecided; the reason is the first undecided comparison.
        if (cb.Indeterminate)
        {
          reason = reasonnotcomparable;
          return "?";
        }
      }
      return "0";
    }

    /// <summary>
    /// Hook that returns extra ordinals to compare for a given form and page. The default returns
    /// an empty list, so the special pass does nothing until the hook is replaced.
    /// </summary>
    public static Func<IMarkDirty, int, int, CTDataProviderBase, List<string>> SpecialLiveOrdinals = (md, f, p, cx) => new List<string>();
  }
}
