/*
 * Pairs a state abbreviation with a full name pulled through a pull property, and adds a helper
 * that wraps one value as a one-item sequence. The constructor wires compute_full and CheckFull
 * into the pull property before its first Get, and equality and hashing use only the abbreviation.
 */
namespace BriveRex
{
  using System; using System.Collections; using System.Collections.Generic; using System.IO;
  using System.Linq; using System.Text; using System.Xml; using System.Xml.Linq;
  using CT; using Geo;
  
  public static class EnumerationHelp
  {
    public static IEnumerable<T> OneOf<T>(this T arg) 
    {
      yield return arg;
    }
  }

  public class TwoPartState : PropertyNotifier
  {
    string st; public string Abbrev { get { return st; } }
    public override string ToString() { return st; }

    /// <summary>
    /// Falls back to the abbreviation when the lookup returns null.
    /// </summary>
    string compute_full(IMarkDirty m) { return GeoInfo.GetFullStateName(MarkDirty.GetHandle(m), st) ?? st; }
    void CheckFull() { raiseall(); }
    PullProperty<string> pull_full = new PullProperty<string>(); 
    public string Full { get { return pull_full.Get(null); } }
    
    public TwoPartState(string s) 
    {
      st = s;  
      pull_full.generate = compute_full;
      pull_full.MainThreadNotify = CheckFull;
      pull_full.Get(null);
    }
    
    /// <summary>
    /// Instances with equal abbreviations are equal, whatever their full names.
    /// </summary>
    public override bool Equals(object obj) { var l=obj as TwoPartState; if ((object)l==null) return false;
      return l.st == st; } 
    public override int GetHashCode()
      { if (st==null) return 0;
        return st.GetHashCode(); 
      }
    public string InStream { get { return Full+"|"+Abbrev; } }
  }
}
