/*
 * Parses the text of one grammar rule into Part objects. Scanner reads the whole stream into a
 * string up front and hands out one Token per Scan call, tracking line and column. Parser keeps
 * one token of lookahead in la and builds a list of Seq alternatives by recursive descent, turning
 * names into Ref, quoted text into Literal and bracketed groups into Choice. Syntax errors are
 * written and counted in Errors, and parsing carries on after them. Parse must be called before
 * options is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

// Scanner and parser for the text of one grammar rule (read as ASCII):
//   Options = Seq { "|" Seq }
//   Seq     = { Item }
//   Item    = ( name | "text" | 'text' | "(" Options ")" | "[" Options "]" | "{" Options "}" ) [ "*" | "+" | "?" ]
// [ ] is optional, { } repeats zero or more times; in quoted text a backslash takes the next
// character literally.
namespace Grammar
{
  public class Token
  {
    public int kind;
    public int pos;
    public int col;
    public int line;
    public string val;
  }

  public class Errors
  {
    public int count = 0;
    public TextWriter errorStream = Console.Out;
    public string errMsgFormat = "-- line {0} col {1}: {2}";

    public void SynErr( int line, int col, string s )
    {
      errorStream.WriteLine( errMsgFormat, line, col, s );
      count++;
    }
  }

  public class Scanner
  {
    /// <summary>
    /// The kinds from _bar to _query follow the order of singles, and each closing bracket kind is
    /// one more than its opening kind.
    /// </summary>
    public const int _EOF = 0, _name = 1, _text = 2, _bar = 3, _lpar = 4, _rpar = 5, _lbrack = 6,
      _rbrack = 7, _lbrace = 8, _rbrace = 9, _star = 10, _plus = 11, _query = 12, noSym = 13;
    const string singles = "|()[]{}*+?";

    string src;
    int pos = 0, line = 1, col = 1;

    public Scanner( Stream s )
    {
      using ( var rd = new StreamReader( s, Encoding.ASCII ) )
        src = rd.ReadToEnd();
    }

    /// <summary>
    /// Must only be called while pos is inside src; after a newline col is set to 0 so that the
    /// increment below puts the next character in column 1.
    /// </summary>
    void Next()
    {
      if ( src[ pos ] == '\n' )
        {
          line++;
          col = 0;
        }
      pos++;
      col++;
    }

    public Token Scan()
    {
      while ( pos < src.Length && char.IsWhiteSpace( src[ pos ] ) )
        Next();
      var t = new Token { pos = pos, line = line, col = col };
      if ( pos >= src.Length )
        {
          t.kind = _EOF;
          t.val = string.Empty;
          return t;
        }
      char ch = src[ pos ];
      var sb = new StringBuilder();
      if ( ch == '_' || char.IsLetter( ch ) )
        {
          while ( pos < src.Length && ( src[ pos ] == '_' || char.IsLetterOrDigit( src[ pos ] ) ) )
            {
              sb.Append( src[ pos ] );
              Next();
            }
          t.kind = _name;
        }
      else if ( ch == '"' || ch == '\'' )
        {
          Next();
          // The kind stays noSym unless the closing quote is found, so text left unclosed at the
          // end of the source is reported as an error.
          t.kind = noSym;
          while ( pos < src.Length )
            {
              char c = src[ pos ];
              Next();
              if ( c == ch )
                {
                  t.kind = _text;
                  break;
                }
              // A backslash that is the last character of the source is kept as a literal
              // backslash.
              if ( c == '\\' && pos < src.Length )
                {
                  c = src[ pos ];
                  Next();
                }
              sb.Append( c );
            }
        }
      else
        {
          int i = singles.IndexOf( ch );
          // For example, '[' is at index 3 in singles, so its kind is _bar + 3 = 6, which is
          // _lbrack.
          t.kind = i < 0 ? noSym : _bar + i;
          sb.Append( ch );
          Next();
        }
      t.val = sb.ToString();
      return t;
    }
  }

  public class Parser
  {
    public Scanner scanner;
    public Errors errors = new Errors();
    public Token t, la;
    public List<Part> options;

    public Parser( Scanner scanner )
    {
      this.scanner = scanner;
    }

    void SynErr( string s )
    {
      errors.SynErr( la.line, la.col, s );
    }

    void Get()
    {
      t = la;
      la = scanner.Scan();
      // noSym tokens are reported and skipped here, so the rest of the parser never sees them.
      while ( la.kind == Scanner.noSym )
        {
          SynErr( "invalid character or unclosed quote: " + la.val );
          la = scanner.Scan();
        }
    }

    void Expect( int kind, string what )
    {
      // On a mismatch the token is not consumed, so parsing goes on from the same place.
      if ( la.kind == kind )
        Get();
      else
        SynErr( what + " expected" );
    }

    public void Parse()
    {
      // Gives the first Get a token to move into t before it reads the real first token.
      la = new Token { val = string.Empty };
      Get();
      options = Options();
      if ( la.kind != Scanner._EOF )
        SynErr( "unexpected '" + la.val + "'" );
    }

    List<Part> Options()
    {
      var lst = new List<Part> { Sequence() };
      while ( la.kind == Scanner._bar )
        {
          Get();
          lst.Add( Sequence() );
        }
      return lst;
    }

    Seq Sequence()
    {
      var s = new Seq();
      // A sequence may be empty: "a |" gives a second Seq with no items, which matches without
      // using any text.
      while ( la.kind == Scanner._name || la.kind == Scanner._text || la.kind == Scanner._lpar
              || la.kind == Scanner._lbrack || la.kind == Scanner._lbrace )
        s.items.Add( Item() );
      return s;
    }

    Part Item()
    {
      Part p;
      if ( la.kind == Scanner._name )
        p = new Ref( la.val );
      else if ( la.kind == Scanner._text )
        p = new Literal { text = la.val };
      else
        {
          int open = la.kind;
          Get();
          p = new Choice { options = Options() };
          // ( ) keeps 1..1, [ ] becomes 0..1 and { } becomes 0..unlimited; a suffix applied
          // afterwards can change these bounds further.
          if ( open != Scanner._lpar )
            p.min = 0;
          if ( open == Scanner._lbrace )
            p.max = -1;
          // open + 1 is the matching closing kind, for example _lpar 4 and _rpar 5.
          Expect( open + 1, open == Scanner._lpar ? "')'" : open == Scanner._lbrack ? "']'" : "'}'" );
          return Repeat( p );
        }
      Get();
      return Repeat( p );
    }

    Part Repeat( Part p )
    {
      // "+" only lifts max, so "(a)+" keeps min 1 while "[a]+" keeps min 0.
      if ( la.kind == Scanner._star )
        {
          p.min = 0;
          p.max = -1;
        }
      else if ( la.kind == Scanner._plus )
        p.max = -1;
      else if ( la.kind == Scanner._query )
        p.min = 0;
      else
        return p;
      Get();
      return p;
    }
  }
}
