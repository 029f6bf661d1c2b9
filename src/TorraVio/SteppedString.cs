using System;
using System.Linq;

namespace TorraVio
{
  /// <summary>
  /// A path of steps separated by '/'.
  /// When the path holds a ':' symbol, everything after the ':' stays with the last step.
  /// </summary>
  public class SteppedString : Object
  {
    /// <summary>
    /// Kept verbatim from the constructor argument, so Equals, GetHashCode and ToString all work on
    /// the unsplit text, never on the parsed steps.
    /// </summary>
    public string Path;
    public Step[] mysteps;

    public SteppedString(string s)
    {
      Path = s;
      // Only the first ':' splits; the path before it is cut on '/', and the remainder, slashes
      // included, is glued back onto the last step. "a/b/forms:x/y" gives steps "a", "b" and
      // "forms:x/y".
      if (s.Contains(':'))
      {
        var parts = s.Split(new char[] { ':' }, 2);
        var steps = parts[0].Split(new char[] { '/' }).ToList();
        int last = steps.Count - 1;
        steps[last] = steps[last] + ":" + parts[1];
        mysteps = steps.Select(j => new Step(j)).ToArray();
      }
      else
        mysteps = s.Split(new char[] { '/' }).Select(j => new Step(j)).ToArray();
    }

    public override string ToString() { return Path; }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(obj, this)) return true;
      var other = obj as SteppedString;
      if (other == null) return false;
      return string.Equals(other.Path, Path);
    }

    public override int GetHashCode() { return Path.GetHashCode(); }

    public class Step
    {
      // in a ':' symbol, to return its lead and filters, split on ':', and on '/'. The rest of the path, gets reassembled after the ':'.  In that fork, the filters are part of the .prev
      // otherwise, in the plain case, use the first split for the symbols, and the rest of the parts are the filters
      public static readonly string[] NoFilters = new string[] { };

      public string orig;
      public string mainsymb;

      string[] _filt = null;
      public string[] filters
      {
        get { return _filt; }
        // A null assignment becomes the shared empty array, and orig is rebuilt each time, so orig
        // only tracks mainsymb plus the current filters once a filter is set.
        set { _filt = value ?? NoFilters; if (!_filt.Any()) orig = mainsymb; else orig = mainsymb + "[" + string.Join("[", _filt); }
      }

      public Step(string s)
      {
        mainsymb = orig = s;
        string[] splits;
        // A ':' step never gets filters, even when it also holds '['.
        if (s.Contains(':')) // no filters
        {
          _filt = NoFilters;
          splits = mainsymb.Split(new char[] { ':' }, 2);
          if (splits[0] == "forms" || splits[0] == "output" || splits[0] == "diff")
          {
            var pgnum = new CT.FormPageOrd(splits[1], 0, 0, null);
            if (!pgnum.Empty)
            {
              var str = pgnum.ToString();
              // mainsymb is rewritten only when the page parse is non-empty and its text differs;
              // orig keeps the text as given.
              if (!string.Equals(str, splits[1])) // if conversion changes it
              {
                mainsymb = splits[0] + ":" + str;
              }
            }
          }
        }
        else if (s.Contains('['))
        {
          splits = s.Split(new char[] { '[' });
          mainsymb = splits[0];
          // trim off initial [, then sort the result array
          _filt = splits.Skip(1).Select(j => j.TrimStart()).OrderBy(j => j).ToArray();
        }
        else
          _filt = NoFilters;
      }

      public override string ToString() { return orig; }

      /// <summary>
      /// if there are filters applied, remove the last one
      /// ... that way, it may match a less-focused variant
      /// </summary>
      public void RemoveLastFilter() // remove the last filter
      {
        if (!filters.Any()) return; // do nothing ... 
        // Filters are sorted at parse time, so the last one is the alphabetically greatest rather
        // than the last written.
        filters = filters.Take(filters.Length - 1).ToArray();
      }

      public void AppendFilter(string f) // append a filter
      {
        if (string.IsNullOrEmpty(f)) return;
        if (f.StartsWith("[")) f = f.TrimStart(new char[] { '[' });
        // Appended filters take the same "name]" form the parser produces; the new filter goes at
        // the end without re-sorting.
        if (!f.EndsWith("]")) f += "]";
        var fl = filters.ToList();
        fl.Add(f);
        filters = fl.ToArray();
      }

      /// <summary>
      /// mostly, this is just a simple startswith - but it also has to account for subset arrays, where the start-with ignores them
      /// In specific, it should start with them, if they are present at the same level; otherwise they are right-appended
      /// if we ask for wages[$][hritype = $] then we need to be able to find the wages[hrityp = survey]... sub-tree
      /// asking whether the string 'seems to be the same question' or 'contextually the same'
      /// </summary>
      public bool StartsWith(Step s)
      {
        // A prefix test on the symbol, so "wages2" counts as starting with "wages".
        if (!mainsymb.StartsWith(s.mainsymb)) return false;
        var f2 = s.filters;
        if (f2.Length > filters.Length)
          return false;
        // Matches only when the other step's filters equal this step's leading filters in order;
        // more filters on the other side never match.
        return filters.Take(f2.Length).SequenceEqual(f2);
      }
    }
  }
}
