using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

// The pieces a loaded grammar is made of, and the matcher that runs them over text.
// Matching is ordered: alternatives are tried left to right and the first that matches wins;
// repeats are greedy. Whitespace before each token, charset or literal is skipped and kept in
// the tree as text.
namespace Grammar
{
  /// <summary>
  /// A named regex fragment; inside tokens its text is spliced in, in a rule it matches once.
  /// </summary>
  public class CharSet
  {
    public string src;
    public Regex r;
  }

  /// <summary>
  /// A named regex (after charset and token names in it are expanded); gives one tree element.
  /// </summary>
  public class LangToken
  {
    public string src;
    public Regex r;
    public bool excludeFromTree;
    public bool asAttribute;
  }

  /// <summary>
  /// A rule: its definition text and the alternatives parsed from it.
  /// </summary>
  public class Rule
  {
    public string definition;
    public bool excludeFromTree;
    public bool asAttribute;
    public List<Part> options = new List<Part>();

    /// <summary>
    /// Ties every name in the rule to its component; gives the first unknown name, or null.
    /// </summary>
    public string ResolveRefs( Dictionary<string, object> components )
    {
      foreach ( var o in options )
        {
          var missing = o.ResolveRefs( components );
          if ( missing != null )
            return missing;
        }
      return null;
    }
  }

  public class ScanResult
  {
    public bool IsFail;
    public XElement ret;
    public int matched;
  }

  /// <summary>
  /// What one parse has seen: the furthest place a terminal failed and what was expected there,
  /// and the rules being entered at each offset (a rule entered again at the same offset fails,
  /// so left recursion cannot loop).
  /// </summary>
  public class ScanState
  {
    public int far = -1;
    public SortedSet<string> expected = new SortedSet<string>();
    internal HashSet<KeyValuePair<Rule, int>> active = new HashSet<KeyValuePair<Rule, int>>();

    internal void Fail( int at, string what )
    {
      if ( at > far )
        {
          far = at;
          expected.Clear();
        }
      if ( at == far )
        expected.Add( what );
    }
  }

  /// <summary>
  /// One item of a rule, repeated min to max times (max below 0: no limit). into is the element
  /// the matched tree goes into, null when no tree is wanted; nothing is added on failure.
  /// </summary>
  public abstract class Part
  {
    public int min = 1, max = 1;

    public virtual string ResolveRefs( Dictionary<string, object> components )
    {
      return null;
    }

    internal abstract bool MatchOnce( ScanState st, string data, ref int pos, XElement into );

    internal bool Match( ScanState st, string data, ref int pos, XElement into )
    {
      int n = 0;
      while ( max < 0 || n < max )
        {
          int p = pos;
          if ( !MatchOnce( st, data, ref p, into ) )
            break;
          n++;
          bool moved = p != pos;
          pos = p;
          if ( !moved )
            break;
        }
      return n >= min;
    }

    internal static void Move( XElement from, XElement to )
    {
      if ( from == null || to == null )
        return;
      foreach ( var a in from.Attributes() )
        to.SetAttributeValue( a.Name, a.Value );
      to.Add( from.Nodes() );
    }

    /// <summary>
    /// Skips whitespace at pos and gives it (or null when there is none).
    /// </summary>
    internal static string SkipWhite( string data, ref int pos )
    {
      int p = pos;
      while ( pos < data.Length && char.IsWhiteSpace( data[ pos ] ) )
        pos++;
      return pos > p ? data.Substring( p, pos - p ) : null;
    }

    internal static Regex Anchored( Regex r )
    {
      return new Regex( "\\G(?:" + r.ToString() + ")", r.Options );
    }
  }

  public class Literal : Part
  {
    public string text;

    internal override bool MatchOnce( ScanState st, string data, ref int pos, XElement into )
    {
      int p = pos;
      var ws = SkipWhite( data, ref p );
      if ( p + text.Length > data.Length || string.CompareOrdinal( data, p, text, 0, text.Length ) != 0 )
        {
          st.Fail( p, "\"" + text + "\"" );
          return false;
        }
      if ( into != null )
        into.Add( ws, text );
      pos = p + text.Length;
      return true;
    }
  }

  public class Seq : Part
  {
    public List<Part> items = new List<Part>();

    public override string ResolveRefs( Dictionary<string, object> components )
    {
      return items.Select( i => i.ResolveRefs( components ) ).FirstOrDefault( m => m != null );
    }

    internal override bool MatchOnce( ScanState st, string data, ref int pos, XElement into )
    {
      var tmp = into == null ? null : new XElement( Grammar.container );
      int p = pos;
      foreach ( var item in items )
        if ( !item.Match( st, data, ref p, tmp ) )
          return false;
      Move( tmp, into );
      pos = p;
      return true;
    }
  }

  public class Choice : Part
  {
    public List<Part> options = new List<Part>();

    public override string ResolveRefs( Dictionary<string, object> components )
    {
      return options.Select( i => i.ResolveRefs( components ) ).FirstOrDefault( m => m != null );
    }

    internal override bool MatchOnce( ScanState st, string data, ref int pos, XElement into )
    {
      foreach ( var o in options )
        {
          int p = pos;
          if ( o.Match( st, data, ref p, into ) )
            {
              pos = p;
              return true;
            }
        }
      return false;
    }
  }

  /// <summary>
  /// A name in a rule: a rule gives an element holding what it matched, a token an element
  /// holding its text, a charset plain text. Excluded parts add nothing (a token's leading
  /// whitespace stays); asAttribute parts set an attribute, named after them, on the enclosing
  /// element.
  /// </summary>
  public class Ref : Part
  {
    public string name;
    public object resolvesto;
    Regex anchored;

    public Ref( string n )
    {
      name = n;
    }

    public override string ResolveRefs( Dictionary<string, object> components )
    {
      if ( !components.TryGetValue( name, out resolvesto ) )
        return name;
      return null;
    }

    /// <summary>
    /// Matches this reference at offset at. With st null a new parse starts: trailing whitespace
    /// is taken in too, and on failure ret carries the furthest error. quiet builds no tree.
    /// </summary>
    public ScanResult ScanFor( ScanState st, string data, int at, bool quiet )
    {
      bool top = st == null;
      if ( top )
        st = new ScanState();
      data = data ?? string.Empty;
      var into = quiet ? null : new XElement( Grammar.container );
      int p = at;
      if ( !Match( st, data, ref p, into ) )
        {
          XElement err = null;
          if ( st.far >= 0 )
            {
              err = new XElement( "grammar" );
              Grammar.ApplyError( err, string.Join( " or ", st.expected ) + " expected.", data, st.far );
            }
          return new ScanResult { IsFail = true, ret = err, matched = at };
        }
      XElement ret = into;
      if ( into != null && into.Nodes().Count() == 1 && into.FirstNode is XElement )
        {
          ret = ( XElement ) into.FirstNode;
          ret.Remove();
        }
      if ( top )
        {
          var ws = SkipWhite( data, ref p );
          if ( ret != null )
            ret.Add( ws );
        }
      return new ScanResult { ret = ret, matched = p };
    }

    internal override bool MatchOnce( ScanState st, string data, ref int pos, XElement into )
    {
      var rule = resolvesto as Rule;
      if ( rule != null )
        return MatchRule( rule, st, data, ref pos, into );

      Regex r = resolvesto is LangToken ? ( ( LangToken ) resolvesto ).r : ( ( CharSet ) resolvesto ).r;
      if ( anchored == null )
        anchored = Anchored( r );
      int p = pos;
      var ws = SkipWhite( data, ref p );
      var m = anchored.Match( data, p );
      if ( !m.Success )
        {
          st.Fail( p, name );
          return false;
        }
      pos = p + m.Length;
      var tok = resolvesto as LangToken;
      if ( into == null )
        return true;
      into.Add( ws );
      if ( tok == null )
        into.Add( m.Value );
      else if ( tok.asAttribute )
        into.SetAttributeValue( name, m.Value );
      else if ( !tok.excludeFromTree )
        {
          var el = Grammar.NamedElement( name, "token" );
          el.Value = m.Value;
          into.Add( el );
        }
      return true;
    }

    bool MatchRule( Rule rule, ScanState st, string data, ref int pos, XElement into )
    {
      var key = new KeyValuePair<Rule, int>( rule, pos );
      if ( !st.active.Add( key ) )
        return false;
      try
        {
          var el = ( into == null || rule.excludeFromTree ) ? null : new XElement( Grammar.container );
          foreach ( var o in rule.options )
            {
              int p = pos;
              if ( !o.Match( st, data, ref p, el ) )
                continue;
              pos = p;
              if ( el == null )
                return true;
              if ( rule.asAttribute )
                into.SetAttributeValue( name, el.Value );
              else
                {
                  var named = Grammar.NamedElement( name, "rule" );
                  Move( el, named );
                  into.Add( named );
                }
              return true;
            }
          return false;
        }
      finally
        {
          st.active.Remove( key );
        }
    }
  }
}
