/*
 * Describes single field values and relationship links that are matched against, or written into,
 * a CTDataProviderBase record, keyed by the symbol's string form. ScalarData keeps a raw string
 * value and per-field flag letters. It converts that value to the symbol's date, numeric or string
 * type for comparison in Applies and for writing in Modify. TagData writes the records annotated
 * on its resolved XML elements as a relationship. Both Modify methods pass the SetValueOf result
 * through SetResult, which reduces it to null on success or to an Exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using CT;
using CTData;
using DoScript;
using BriveRex;
using Environment = DoScript.Environment;

namespace DataImport {
  public class QData {
    public SymbolInfo sym;

    public virtual bool SearchSpec { get { return false; } }

    /// <summary>
    /// Success is signalled only by a CTDataProviderBase result, which maps to null. A returned
    /// Exception is passed through unchanged, and a null or any other result becomes a new
    /// Exception.
    /// </summary>
    public Exception SetResult(object res) {
      if (res == null) return new Exception("Unable to confirm modification execution.");
      if (res is Exception) return res as Exception;
      if (res is CTDataProviderBase) return null;
      return new Exception("Unexpected modification result type: " + res.GetType().Name);
    }    
  }
  
  public class ScalarData : QData {
    public string v, filt, flags;
    /// <summary>
    /// With flags null, CanSearch is false, while CanCreate and CanModify are true. Only the search
    /// check uppercases, so "s" or "S" enables it. For example, flags "S" allows search but neither
    /// create nor modify.
    /// </summary>
    public bool CanSearch { get { return flags != null && flags.ToUpper().Contains('S'); } }
    public bool CanCreate { get { return flags==null || flags.IndexOfAny(new char[] { 's', 'u', 'o', 'c' })>=0; } }
    public bool CanModify { get { return flags == null || flags.IndexOfAny(new char[] { 'u', 'm' }) >= 0; } }
    public bool IgnoreCase { get { return flags != null && flags.Contains('i'); } }
    public bool PrefixMatch { get { return flags != null && flags.Contains('p'); } }
    public override bool SearchSpec { get { return CanSearch; } }
    
    /// <summary>
    /// An Exception read from the record, or a symbol that is not string, xml, date or numeric,
    /// counts as no match.
    /// </summary>
    public bool Applies(CTDataProviderBase b) {
      if (b == null) return false;
      object cur = b.GetValueOf(sym.ToString());
      if (cur != null && cur is Exception) return false;
      if (sym.isstring || sym.isxml) {
        string s = Environment.GetString(cur) ?? string.Empty;
        // For example, with flags "ip", a stored "Smith" and v "sm" become "SMITH" and "SM", so
        // StartsWith matches.
        if (IgnoreCase) s = s.ToUpper();
        string v2 = v;
        if (IgnoreCase) v2 = v2.ToUpper();
        if (PrefixMatch) return s.StartsWith(v2);
        return s==v2;
      } else if (sym.isdate) {
        DateTime dt2 = Environment.GetDate(cur);
        DateTime dt1 = Environment.GetDate(v);
        return dt2 == dt1;
      } else if (sym.isnumeric) {
        decimal d2 = Environment.GetDecimal(cur);
        decimal d1 = Environment.GetDecimal(v);
        return d2 == d1;
      }
      return false;
    }
    
    /// <summary>
    /// Each branch converts v to the symbol's type before writing, with the FromScript flag.
    /// </summary>
    public Exception Modify(CTDataProviderBase b) {
      if (b == null) return new Exception("no context for data modification");
      object res = null;
      if (sym.isdate) {
        DateTime d = Environment.GetDate(v);
        res = b.SetValueOf(sym.ToString(), d, SetFlags.FromScript);
      } else if (sym.isnumeric) {
        decimal d = Environment.GetDecimal(v);
        res = b.SetValueOf(sym.ToString(), d, SetFlags.FromScript);
      } else {
        string s = Environment.GetString(v);
        res = b.SetValueOf(sym.ToString(), s, SetFlags.FromScript);
      }
      return SetResult(res);
    }
  }

  public class TagData : QData {
    public string xref;
    public bool multi, insearch;
    public ITran tagtype;
    public XElement[] resolved;

    public override bool SearchSpec { get { return insearch; } }

    public bool inclan = true;

    public Exception Modify(CTDataProviderBase b) {
      if (b == null) return new Exception("No context for relationship modification");
      // Each target is the CTDataProviderBase annotated on a resolved element. If any annotation
      // is missing, nothing is written.
      List<CTDataProviderBase> targets = resolved.Select(r => r.Annotation<CTDataProviderBase>()).ToList();
      if (targets.Any(s => s==null)) return new Exception("Some of the relationship targets have not been resolved");
      object res = b.SetValueOf(sym.ToString(), targets, SetFlags.FromScript);      
      return SetResult(res);
      
    }
  }

  public class TaggedBy {
    public List<XElement> sources = new List<XElement>();
  }


}
