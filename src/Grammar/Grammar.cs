/*
 * Loads a grammar written as XML into one shared dictionary of named character sets, tokens and
 * rules, then parses input text against the main rule into an XML tree that can be queried with
 * XPath. LoadFrom clears all state and then, in a fixed order, reads character sets, reads tokens,
 * expands token references into compiled regexes, reads rules, and compiles each rule's text with
 * Scanner and Parser before resolving its references against the dictionary. _Parse works only
 * after a load that left Error null and set mainrule. Scan failures and leftover input come back
 * as elements carrying an error attribute, and ParseTree and ParseNode wrap the result for path
 * lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;


namespace Grammar
{
  [global::DoScript.CreateManagedAttribute( "Grammar" )]
  public class Grammar
  {
    /// <summary>
    /// Set by LoadGrammar, LoadFrom and badname. While it is non-null, _Parse returns an error
    /// element instead of parsing.
    /// </summary>
    public string Error { get; internal set; }

    /// <summary>
    /// Returns null on success and the error text otherwise. The catch also covers exceptions
    /// thrown inside LoadFrom, such as an invalid regex pattern in a charset or token, so those are
    /// reported as a bad XML definition.
    /// </summary>
    public string LoadGrammar( string s )
    {
      try
      {
        var x = XElement.Parse( s );
        if ( LoadFrom( x ) )
          return null;
        else
          return Error;
      }
      catch ( Exception x )
      {
        Error = "Bad xml definition: " + x.Message;
        return Error;
      }
    }

    /// <summary>
    /// The "meta" namespace marks wrapper elements; Collect and CollectErr splice the children of
    /// such elements into their parent.
    /// </summary>
    public static XName container = XName.Get( "container", "meta" );

    /// <summary>
    /// Taken from the grammar's mainrule attribute, or else from the first rule element in document
    /// order.
    /// </summary>
    public string mainrule { get; internal set; }

    /// <summary>
    /// Charsets are written into the "charset" namespace, tokens into "token", and rules with no
    /// namespace, in dictionary order. Token text is the expanded src produced by TokenSubs, and
    /// rule text is the flattened definition, so the output can differ from the loaded XML.
    /// </summary>
    public XElement AsXml
    {
      get
      {
        if ( !string.IsNullOrEmpty( Error ) )
          return errorel( Error );

        var top = new XElement( "grammar" );
        if ( !string.IsNullOrEmpty( mainrule ) )
          top.SetAttributeValue( "mainrule", mainrule );

        foreach ( var kv in components )
          {
            string x = kv.Key;
            var cs = kv.Value as CharSet;
            if ( cs != null )
              {
                top.Add( new XElement( XName.Get( x, "charset" ), cs.src ) );
                continue;
              }
            var tok = kv.Value as LangToken;
            if ( tok != null )
              {
                var velx = new XElement( XName.Get( x, "token" ), tok.src );
                if ( tok.excludeFromTree )
                  velx.SetAttributeValue( "exclude", "True" );
                if ( tok.asAttribute )
                  velx.SetAttributeValue( "asAttribute", "True" );
                top.Add( velx );
                continue;
              }
            var rule = kv.Value as Rule;
            if ( rule == null )
              continue;
            var vel2 = new XElement( x, rule.definition );
            if ( rule.excludeFromTree )
              vel2.SetAttributeValue( "exclude", "True" );
            if ( rule.asAttribute )
              vel2.SetAttributeValue( "asAttribute", "True" );
            top.Add( vel2 );
          }

        return top;
      }
    }

    /// <summary>
    /// Only the first character is checked, so "true", "Yes" and "1" count as yes, while "no",
    /// "false" and an empty string do not.
    /// </summary>
    bool SaysYes( string s )
    {
      if ( string.IsNullOrEmpty( s ) )
        return false;
      char c = s.First();
      return "TtYy1".Contains( c );
    }
    /// <summary>
    /// The order matters: charsets must already be in components before tokens are expanded, and
    /// tokens are expanded before rules are added. Every kind shares one name space, so a token and
    /// a rule with the same name is an error.
    /// </summary>
    public bool LoadFrom( XElement x )
    {
      components.Clear();
      mainrule = null;
      Error = null;

      if ( x == null )
        {
          Error = "No grammar spec";
          return false;
        }

      if ( x.Name != XName.Get( "grammar" ) )
        {
          Error = "Top element must be 'grammar'";
          return false;
        }

      // FirstOrDefault yields null when the attribute is missing; that null is replaced further
      // down.
      mainrule = x.Attributes( "mainrule" ).Select( c => c.Value ).FirstOrDefault();
      
      /* all constant-define character sets */
      var charsets = x.Descendants().Where( n => n.Name.NamespaceName == "charset" && !n.HasElements && !string.IsNullOrEmpty( n.Value ) ).ToList();
      // Charsets may sit anywhere below the root. Elements that have child elements or empty text
      // are skipped without any error, and the rest are compiled at once with Multiline.
      foreach ( var ch in charsets )
        {
          string name = ch.Name.LocalName;

          if ( components.ContainsKey( name ) )
            {
              Error = "Repeated component name '" + name + "'";
              return false;
            }

          components[ name ] = new CharSet { src = ch.Value,
                                             r = new Regex( ch.Value, RegexOptions.Multiline ) };
        }

      /* all tokens */
      var toks = x.Descendants().Where( n => n.Name.NamespaceName == "token" && !n.HasElements && !string.IsNullOrEmpty( n.Value ) ).ToList();
      foreach ( var tokel in toks )
        {
          string name = tokel.Name.LocalName;

          if ( components.ContainsKey( name ) )
            {
              Error = "Repeated component name '" + name + "'";
              return false;
            }

          // XML allows an attribute name only once per element, so Any looks at zero or one value.
          bool excl = tokel.Attributes( "exclude" ).Any( ex => SaysYes( ex.Value ) );
          bool aatt = tokel.Attributes( "asAttribute" ).Any( ex => SaysYes( ex.Value ) );
          if ( excl && aatt )
            {
              Error = "The token definition for " + name + " indicates both exclusion from the parse tree, and inclusion as an attribute.";
              return false;
            }

          components[ name ] = new LangToken {
                src = tokel.Value, 
                excludeFromTree = excl,
                asAttribute = aatt
          };
        }

      /* token substitution */
      foreach ( var kv in components )
        if ( kv.Value is LangToken )
          {
            // A token that was already compiled through a recursive TokenSubs call from an earlier
            // token has r set and is skipped.
            LangToken tok = kv.Value as LangToken;
            if ( tok.r != null )
              continue;
            if ( !TokenSubs( tok ) )
              {
                Error = "Circular token substitution involving '" + kv.Key + "'";
                return false;
              }
          }

      /* rules */
      var rules = x.Descendants()
                   .Where( n => string.IsNullOrEmpty( n.Name.NamespaceName ) && ( n.Parent == x || !string.IsNullOrEmpty( n.Value ) ) )
                   .ToList();
      // Rules are elements with no namespace that are either direct children of the grammar or
      // have non-empty text. A nested element with text inside a rule therefore becomes a rule of
      // its own, and an empty top-level element is kept so that its emptiness can be reported.
      if ( !rules.Any() )
        {
          Error = "No rules were defined";
          return false;
        }
      // Descendants returns elements in document order, so the first rule written becomes the main
      // rule.
      if ( string.IsNullOrEmpty( mainrule ) )
        mainrule = rules.First().Name.LocalName;

      foreach ( var rl in rules )
        /* it's a definition for a rule */
        {
          string name = rl.Name.LocalName;
          if ( components.ContainsKey( name ) )
            {
              Error = "Repeated component name '" + name + "'";
              return false;
            }
          if ( string.IsNullOrEmpty( rl.Value ) )
            {
              Error = "Rule for " + name + " contains no text in its definition.";
              return false;
            }
          bool excl = rl.Attributes( "exclude" ).Any( ex => SaysYes( ex.Value ) );
          bool aatt = rl.Attributes( "asAttribute" ).Any( ex => SaysYes( ex.Value ) );

          if ( excl && aatt )
            {
              Error = "The rule definition for " + name + " indicates both exclusion from the parse tree, and inclusion as an attribute.";
              return false;
            }

          // The flag is true when subdefsonly is absent or not yes. In that case each child
          // element is replaced by its name: <a>x <b>y</b></a> gives the text "x  b", so a refers
          // to b, and b is registered separately with the text "y". With subdefsonly set, child
          // elements are dropped and only define rules.
          bool subsonly = !( rl.Attributes( "subdefsonly" ).Any( s => SaysYes( s.Value ) ) );

          // Works on a copy so that ReplaceWith and Remove leave the source tree untouched while
          // the rules list still refers to it.
          var charr = new XElement( rl );
          if ( subsonly )
            {
              var charrlist = charr.Elements().ToList();
              foreach ( var ch in charrlist )
                {
                  // On a bad child name, badname has already set Error.
                  if ( badname( ch.Name.LocalName ) )
                    return false;
                  // The leading space stops the name from running into the text before it.
                  ch.ReplaceWith( " " + ch.Name.LocalName );
                }
            }
          else
            charr.Elements().Remove();
          // Value joins the text of all remaining descendants.
          string text = charr.Value;

          components[ name ] = new Rule { definition = text,
                                          excludeFromTree = excl,
                                          asAttribute = aatt };
        }

      /* resolve subreferences and compile */
      foreach ( var kv in components )
        {
          // Encoding.ASCII replaces each non-ASCII character with '?', so the rule text is read in
          // that form. Parse errors go to a StringWriter so they can be copied into Error.
          if ( kv.Value is Rule )
            {
              Rule ru = kv.Value as Rule;
              string s = ru.definition;

              var barr = System.Text.Encoding.ASCII.GetBytes( s );
              var ew = new System.IO.StringWriter();
              using ( var strm = new System.IO.MemoryStream( barr ) )
                {
                  var scan = new Scanner( strm );
                  var parse = new Parser( scan );
                  parse.errors.errorStream = ew;
                  parse.Parse();
                  ew.Close();
                  if ( parse.errors.count > 0 )
                    {
                      Error = "Error(s) parsing rule '" + kv.Key + "': " + ew.ToString();
                      return false;
                    }

                  // options holds whatever the rule parser collected. ResolveRefs returns the name
                  // of an unknown component, or null when every reference is found.
                  ru.options = parse.options;

                  var missing = ru.ResolveRefs( components );
                  if ( missing != null )
                    {
                      Error = "Rule for '" + kv.Key + "' refers to unknown component: " + missing;
                      return false;
                    }
                }
            }
          // Checked on each pass of the loop; the main rule must name a Rule, so a name that
          // belongs to a token or charset also fails.
          if ( !components.ContainsKey( mainrule ) )
            {
              Error = "Main rule name " + mainrule + " does not match any declared component.";
              return false;
            }
          var target = components[ mainrule ];
          if ( ! ( target is Rule ) )
            {
              Error = "Main rule name resolves to a " + target.GetType() + ", not a Rule";
              return false;
            }
        }
      return true;
    }

    /// <summary>
    /// The whole string must be one wordlike match: "expr_1" passes, "1expr" fails because the
    /// match starts at index 1, and "a-b" fails because the match length 1 is not 3.
    /// </summary>
    public static bool isbadname( string n )
    {
      if ( string.IsNullOrEmpty( n ) )
        return true;
      var m = wordlike.Match( n );
      return !m.Success || m.Index > 0 || m.Length != n.Length;
    }
    /// <summary>
    /// Same test as isbadname, but also records the reason in Error for LoadFrom to report.
    /// </summary>
    internal bool badname( string n )
    {
      if ( string.IsNullOrEmpty( n ) )
        {
          Error = "Blank or null is not a valid rule name";
          return true;
        }
      else if ( isbadname( n ) )
        {
          Error = "Not a valid rule name: '" + n + "'";
          return true;
        }
      return false;
    }
             

    /// <summary>
    /// Splits the text into alternating pieces, with names at odd indexes. "[0-9]+digit" gives
    /// ["[0-9]+", "digit", ""]. Regex escapes are split too, so "\d" yields the name "d", which is
    /// replaced only if a component named d exists. Text with no name comes back as a single
    /// element.
    /// </summary>
    string[] FindNames( string instring )
    {
      if ( string.IsNullOrEmpty( instring ) )
        return new string[] { string.Empty };

      var strings = new List<string>();

      var m = wordlike.Match( instring );
      if ( !m.Success )
        {
          strings.Add( instring );
        }
      else
        {
          int n = 0;
          while ( true )
            {
              strings.Add( instring.Substring( n, m.Index - n ) );
              strings.Add( instring.Substring( m.Index, m.Length ) );
              n = m.Index + m.Length;

              m = m.NextMatch();
              if ( !m.Success )
                {
                  strings.Add( instring.Substring( n ) );
                  break;
                }
            }
        }
      return strings.ToArray();
    }

    /// <summary>
    /// Expands in place and recursively. Charset names become their source text and token names
    /// become the token's expanded text, so with charset digit="[0-9]" the token "digit+" becomes
    /// "[0-9]+".
    /// </summary>
    bool TokenSubs( LangToken tok )
    {
      if ( tok == null )
        return false;

      if ( tok.r != null )
        return true;

      // Cycle guard: for tokens a="b" and b="a", expanding a enters b, b tries to enter a again,
      // Add fails, and each level removes itself before returning false.
      if ( !tokensInProgress.Add( tok ) )
        return false;

      string unexp = tok.src;
      string[] tries = FindNames( unexp );
      // Names with no component, such as literal words inside the regex, are left as they are.
      for ( int i = 1; i < tries.Length; i += 2 )
        {
          string target = tries[ i ];
          if ( !components.ContainsKey( target ) )
            continue;
          object c = components[ target ];
          if ( c is CharSet )
            tries[ i ] = ( ( CharSet ) c ).src;
          else
            {
              LangToken instok = c as LangToken;
              if ( !TokenSubs( instok ) )
                {
                  tokensInProgress.Remove( tok );
                  return false;
                }
              tries[ i ] = instok.src;
            }
        }
      tokensInProgress.Remove( tok );
      // src is replaced by the expanded text, which AsXml later writes out.
      tok.src = string.Join( string.Empty, tries );
      tok.r = new Regex( tok.src, RegexOptions.Multiline );
      return true;
    }
                

    /// <summary>
    /// Holds CharSet, LangToken and Rule objects keyed by name; it is filled by LoadFrom and read
    /// by ResolveRefs and AsXml.
    /// </summary>
    internal Dictionary<string,object> components = new Dictionary<string,object>();

    /// <summary>
    /// Holds only the tokens currently being expanded; each path out of TokenSubs that added a
    /// token removes it again.
    /// </summary>
    private HashSet<LangToken> tokensInProgress = new HashSet<LangToken>();


    public static XElement errorel( string say )
    {
      return new XElement( "grammar", new XAttribute( "error", say ) );
    }

    /// <summary>
    /// Wraps the raw result, including any error element, for XPath access.
    /// </summary>
    public ParseTree Parse( string data )
    {
      return new ParseTree( _Parse( data ) );
    }

    /// <summary>
    /// Marks the result root with xml:space="preserve" so whitespace in the matched text is kept.
    /// </summary>
    static public XAttribute preservespace =
      new XAttribute( XName.Get( "space", "http://www.w3.org/XML/1998/namespace" ),
                      "preserve" );
    public XElement _Parse( string data )
    {
      if ( Error != null )
        return errorel( "Grammar definition error: " + Error );

      if ( mainrule == null )
        return errorel( "Grammar definition error: Main rule could not be determined" );

      // A new reference to the main rule is resolved on every call, so a broken dictionary is
      // reported instead of scanned.
      var reference = new Ref( mainrule );
      var hopefulyalways = reference.ResolveRefs( components );
      if ( hopefulyalways != null )
        return errorel( hopefulyalways );

      if ( reference.resolvesto is Rule )
        { }
      else
        return errorel( "Grammar definition error: Main rule name '" + mainrule + "' does not refer to a rule definition" );

      // Scans from offset 0. The result's matched count and ret tree decide which of the cases
      // below applies.
      var rettree = reference.ScanFor( null, data, 0, false );

      if ( rettree.IsFail )
        {
          // didn't recognize hardly anything
          if ( rettree.ret == null )
            return errorel( "The text did not match the grammar" );
          return rettree.ret;
        }

      if ( rettree.matched < data.Length )
        // recognized the whole thing, but only because it applied
        // scanning until another match was found. Some half-way measurable
        // amount of text is left over, which is a fail.
        {
          var xx = new XElement( "grammar", preservespace );
          CollectErr( xx, rettree.ret );
          xx.Add( data.Substring( rettree.matched ) );
          ApplyError( xx, "{End of Data} expected.", data, rettree.matched );
          return xx;
        }

      // The result is wrapped in an element named for the main rule unless it already has that
      // name. If nothing was collected into the wrapper, the whole input becomes its text.
      var treetop = rettree.ret;
      if ( treetop == null || treetop.Name != XName.Get( mainrule ) )
        {
          treetop = NamedElement( mainrule, "rule" );
          Collect( treetop, rettree.ret );
          if ( !treetop.HasElements )
            treetop.Value = data;
        }
      treetop.Add( preservespace );
      return treetop;
    }

    private static Regex wordlike = new Regex( "[a-zA-Z_][a-zA-Z0-9_]*", RegexOptions.Multiline );


    /// <summary>
    /// Gives a 1-based line and column for an offset. For "ab\ncd" at offset 4, the substring
    /// "ab\nc" has one newline, so the line is 2, and the column is 4 minus the last newline index
    /// 2, which is 2. Offsets out of range give an empty string.
    /// </summary>
    public static string LineCol( string s, int many )
    {
      if ( s == null || many < 0 || many > s.Length )
        return string.Empty;
      string sub = s.Substring( 0, many );
      int nlines = sub.Count( m => m == '\n' ) + 1;
      int prevn = sub.LastIndexOf( '\n' );
      int coln = many - prevn;
      return string.Format( "Line {0} Col {1}", nlines, coln );
    }
    /// <summary>
    /// An element in the "meta" namespace is dissolved and its child nodes are added in its place,
    /// while any other element is added as a whole.
    /// </summary>
    public static void Collect( XElement into, XElement from )
    {
      if ( into == null )
        return;
      if ( from == null )
        return;
      if ( from.Name.NamespaceName == "meta" )
        into.Add( from.Nodes() );
      else
        into.Add( from );
    }
    /// <summary>
    /// Like Collect, but a meta wrapper that has attributes is kept whole, so its error or spec
    /// attribute is not lost.
    /// </summary>
    public static void CollectErr( XElement into, XElement from )
    {
      if ( into == null )
        return;
      if ( from == null )
        return;
      if ( from.Name.NamespaceName == "meta" && !from.Attributes().Any() )
        into.Add( from.Nodes() );
      else
        into.Add( from );
    }
    /// <summary>
    /// SetAttributeValue replaces any error already on the element. The position prefix is left off
    /// when LineCol returns an empty string.
    /// </summary>
    public static void ApplyError( XElement tox, string s, string i, int offset )
    {
      string sum = LineCol( i, offset );
      if ( !string.IsNullOrEmpty( sum ) )
        sum += ": ";
      else
        sum = string.Empty;
      sum += s;
      tox.SetAttributeValue( "error", sum );
    }
    /// <summary>
    /// A valid identifier gives a plain element. Otherwise the result is meta:unnamed_&lt;type&gt;
    /// with the raw name in spec, so ("a b", "rule") gives unnamed_rule in the "meta" namespace
    /// with spec="a b".
    /// </summary>
    public static XElement NamedElement( string tryname, string type )
    {
      XName xn = null;
      if ( tryname != null )
        {
          if ( !isbadname( tryname ) )
            xn = XName.Get( tryname );
        }
      if ( xn == ( XName ) null )
        {
          xn = XName.Get( "unnamed_" + type, "meta" );
          var xx = new XElement( xn );
          if ( !string.IsNullOrEmpty( tryname ) )
            xx.SetAttributeValue( "spec", tryname );
          return xx;
        }
      return new XElement( xn );
    }
  }

  /// <summary>
  /// Each accessor works on a clone of n, so the navigator stored in a node never changes position.
  /// </summary>
  public class ParseNode
  {
    internal System.Xml.XPath.XPathNavigator n;

    public string Value
    {
      get { return n.Value; }
    }

    public override string ToString()
    {
      return n.OuterXml;
    }

    public string symbol
    {
      get { return n.Name; }
    }

    public ParseNode parent
    {
      get
      {
        var c = n.Clone();
        if ( !c.MoveToParent() )
          return null;
        return new ParseNode( c );
      }
    }
    /// <summary>
    /// A node with no parent returns itself; otherwise it climbs to the topmost node, which for a
    /// ParseTree is the document node.
    /// </summary>
    public ParseNode Root
    {
      get
      {
        var c = n.Clone();
        if ( !c.MoveToParent() )
          return this;
        while ( c.MoveToParent() ) { }
        return new ParseNode( c );
      }
    }

    /// <summary>
    /// Lists every child node, text nodes included, each with its own cloned navigator.
    /// </summary>
    public List<ParseNode> children
    {
      get {
        var c = n.Clone();
        var lst = new List<ParseNode>();
        if ( !c.MoveToFirstChild() )
          return lst;
        lst.Add( new ParseNode( c.Clone() ) );
        while ( c.MoveToNext() )
          lst.Add( new ParseNode( c.Clone() ) );
        return lst;
      }
    }

    /// <summary>
    /// An empty path means this node alone. Any exception from compiling or selecting an XPath
    /// gives null, which GetCount turns into 0 and GetSubTree turns into null.
    /// </summary>
    private List<ParseNode> _Sub( string pathway )
    {
      List<ParseNode> lst;
      if ( string.IsNullOrEmpty( pathway ) )
        lst = new List<ParseNode>(new ParseNode[] { this });
      else
        {
          try
            {
              var xp = System.Xml.XPath.XPathExpression.Compile( pathway );
              var xp2 = n.Compile( pathway );
              lst = n.Select( pathway ).OfType<System.Xml.XPath.XPathNavigator>().Select(nd => new ParseNode(nd)).ToList();
            }
          catch
            {
              lst = null;
            }
        }
      return lst;
    }

    public int GetCount( string pathway )
    {
      var lst = _Sub( pathway );
      if ( lst == null )
        return 0;
      return lst.Count;
    }

    public ParseNode GetSubTree( string pathway, int index )
    {
      var lst = _Sub( pathway );
      // An index outside 0 to Count-1 gives null rather than throwing.
      if ( ( lst == null ) || ( lst.Count <= index ) || index < 0 )
        return null;
      return lst[ index ];
    }
    public ParseNode GetSubTree( string pathway )
    {
      return GetSubTree( pathway, 0 );
    }
    public string GetValue( string pathway, int index )
    {
      var x = GetSubTree( pathway, index );
      if ( x == null )
        return null;
      return x.Value;
    }
    public string GetValue( string pathway )
    {
      return GetValue( pathway, 0 );
    }
    /// <summary>
    /// Joins the names up to the top. The document node's name is empty, so an element expr under
    /// grammar gives "//grammar/expr".
    /// </summary>
    public string Path
    {
      get
      {
        var bits = "/" + n.Name;
        var c = n.Clone();
        while ( c.MoveToParent() )
          {
            bits = "/" + c.Name + bits;
          }
        return bits;
      }
    }
    public ParseNode( System.Xml.XPath.XPathNavigator ni )
    {
      n = ni;
    }
  }

  public class ParseTree : ParseNode
  {
    /// <summary>
    /// Returns the strings "yes" or "no", and says "no" when any element carries a non-empty error
    /// attribute.
    /// </summary>
    public string IsValid
    {
      get
      {
        if ( GetCount( "//*[@error!='']" ) > 0 )
          return "no";
        return "yes";
      }
    }
    /// <summary>
    /// A null tree is replaced by an error element, so IsValid reports "no". The XML is loaded into
    /// an XPathDocument, and n is set here after the base constructor receives null.
    /// </summary>
    public ParseTree( XElement xi )
      : base( null )
    {
      if ( xi == null )
        xi = new XElement( "grammar", new XAttribute( "error", "no parse tree defined" ) );
      var doc = new System.Xml.XPath.XPathDocument( xi.CreateReader() );
      n = doc.CreateNavigator();
    }
  }
}
