using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

// The DoScript parser, over the token kinds of Scanner.cs. The language:
//   Script    = { Statement } .
//   Statement = label | Action .                        label: ":name:"
//   Action    = "if" Expr [ Action ] [ "else" Action ]  the test is true when it gives "yes"
//             | "while" Expr Action
//             | "foreach" name "in" Expr Action
//             | "jump" Expr                             goes on at the label of that name (or :default:)
//             | "break"
//             | "{" { Statement } "}"
//             | Expr .
//   Expr      = Value ( "=" Expr | { "+" Value } ) .    "=" only after a name; "+" joins as text
//   Value     = name [ "(" { Expr } ")" ]               dotted name, or call; commas are whitespace
//             | string | number
//             | "<tag" { name "=" string } ">" text "</tag>" .   a named block of raw text
// Strings are quoted by " ' ~ ^ ! & @ or |, the same character closing; a backslash takes the
// next character literally. ';' and '//' comment to the end of the line, '/* */' spans lines.
namespace DoScript {

	public class Parser {
		public const int _EOF = 0, _name = 1, _string = 2, _label = 3, _dotnumber = 4, _number = 5, _negnumber = 6,
			_quote = 7, _bar = 13, _else = 14, _sgmlopen = 15, _sgmlclose = 16, _break = 17, _jump = 18, _if = 19,
			_while = 20, _lbrace = 21, _rbrace = 22, _foreach = 23, _in = 24, _plus = 25, _assign = 26, _lpar = 27,
			_rpar = 28, _gt = 29, noSym = 30;

		public Scanner scanner;
		public Token t;    // last recognized token
		public Token la;   // lookahead token
		public List<string> errors = new List<string>();
		public List<DoStatement> statements = new List<DoStatement>();

		public Parser(Scanner scanner) {
			this.scanner = scanner;
		}

		/// <summary>
		/// Errors read "Error Line n Col m: text"; the script runner picks the line number from
		/// the second and third words.
		/// </summary>
		void SynErr(string msg) {
			errors.Add(String.Format("Error Line {0} Col {1}: {2}", la.line, la.col, msg));
		}

		void Get() {
			t = la;
			la = scanner.Scan();
			while (la.kind == noSym) {
				SynErr(la.val.Length == 0 ? "unexpected end of text" : "unexpected '" + la.val + "'");
				la = scanner.Scan();
			}
		}

		void Expect(int kind, string what) {
			if (la.kind == kind) Get();
			else SynErr(what + " expected, found '" + la.val + "'");
		}

		static bool IsString(int k) { return k == _string || k >= _quote && k <= _bar; }
		static bool IsNumber(int k) { return k >= _dotnumber && k <= _negnumber; }
		static bool StartsExpr(int k) { return k == _name || k == _sgmlopen || IsString(k) || IsNumber(k); }
		static bool StartsAction(int k) {
			return StartsExpr(k) || k == _if || k == _while || k == _foreach || k == _jump || k == _break || k == _lbrace;
		}

		/// <summary>
		/// Drops the delimiters and takes each backslashed character literally.
		/// </summary>
		static string Unescape(string v) {
			var sb = new StringBuilder();
			for (int i = 1; i < v.Length - 1; i++) {
				if (v[i] == '\\' && i + 1 < v.Length - 1) i++;
				sb.Append(v[i]);
			}
			return sb.ToString();
		}

		public void Parse() {
			la = new Token();
			la.val = "";
			Get();
			while (la.kind != _EOF) {
				DoStatement s = Statement();
				if (s != null) statements.Add(s);
			}
		}

		DoStatement Statement() {
			if (la.kind == _label) {
				Get();
				return new LabelStatement(Unescape(t.val));
			}
			return Action();
		}

		ActionStatement Action() {
			switch (la.kind) {
				case _if: {
					Get();
					IfStatement s = new IfStatement();
					s.test = Expr();
					if (StartsAction(la.kind)) s.truecase = Action();
					if (la.kind == _else) {
						Get();
						s.falsecase = Body();
					}
					return s;
				}
				case _while: {
					Get();
					WhileStatement s = new WhileStatement();
					s.test = Expr();
					s.loop = Body();
					return s;
				}
				case _foreach: {
					Get();
					ForeachStatement s = new ForeachStatement();
					Expect(_name, "loop variable");
					s.loopvar = t.val;
					Expect(_in, "'in'");
					s.group = Expr();
					s.loop = Body();
					return s;
				}
				case _jump:
					Get();
					return new JumpStatement() { tolabel = Expr() };
				case _break:
					Get();
					return new BreakStatement();
				case _lbrace: {
					Get();
					CompoundStatement s = new CompoundStatement();
					while (la.kind != _rbrace && la.kind != _EOF) {
						DoStatement d = Statement();
						if (d != null) s.list.Add(d);
					}
					Expect(_rbrace, "'}'");
					return s;
				}
				default:
					if (StartsExpr(la.kind)) return Expr();
					SynErr("statement expected, found '" + la.val + "'");
					Get();
					return null;
			}
		}

		ActionStatement Body() {
			if (StartsAction(la.kind)) return Action();
			SynErr("statement expected, found '" + la.val + "'");
			return null;
		}

		ValueExpr Expr() {
			ValueExpr v = Value();
			if (v == null) return null;
			if (la.kind == _assign && v is NameToken) {
				Get();
				return new AssignStatement((NameToken)v) { Source = Expr() };
			}
			if (la.kind != _plus) return v;
			AppendStatement a = new AppendStatement();
			a.tocombine.Add(v);
			while (la.kind == _plus) {
				Get();
				v = Value();
				if (v != null) a.tocombine.Add(v);
			}
			return a;
		}

		ValueExpr Value() {
			if (la.kind == _name) {
				Get();
				NameToken n = new NameToken(t.val);
				if (la.kind == _lpar) {
					Get();
					n.funcargs = new List<ValueExpr>();
					while (StartsExpr(la.kind)) n.funcargs.Add(Expr());
					Expect(_rpar, "')'");
				}
				return n;
			}
			if (IsString(la.kind)) {
				Get();
				return new Constant(Unescape(t.val));
			}
			if (IsNumber(la.kind)) {
				Get();
				return new Constant(t.val);
			}
			if (la.kind == _sgmlopen) return Sgml();
			SynErr("value expected, found '" + la.val + "'");
			return null;
		}

		/// <summary>
		/// The text after '>' is read raw up to the matching close tag: the scanner is put into
		/// sgml mode before '>' is taken, so the next token it scans is that text.
		/// </summary>
		SgmlBlock Sgml() {
			Get();
			SgmlBlock b = new SgmlBlock(t.val.Substring(1));
			while (la.kind == _name) {
				Get();
				string key = t.val;
				Expect(_assign, "'='");
				if (IsString(la.kind)) {
					Get();
					b.attribs[key] = Unescape(t.val);
				} else if (la.kind == _name || IsNumber(la.kind)) {
					Get();
					b.attribs[key] = t.val;
				} else SynErr("attribute value expected, found '" + la.val + "'");
			}
			if (la.kind != _gt) {
				SynErr("'>' expected, found '" + la.val + "'");
				return b;
			}
			scanner.sgmlmode = "</" + b.name;
			scanner.sgmltoken = _sgmlclose;
			Get();
			if (la.kind == _sgmlclose) {
				b.contents = la.val;
				Get();
			} else SynErr("</" + b.name + "> expected");
			return b;
		}
	}

	/// <summary>
	/// Parses DoScript source: set Src, call Parse; Parsed then holds the statements, or Errors
	/// the syntax errors.
	/// </summary>
	public class Compiler {
		public string Src { get; set; }
		public List<DoStatement> Parsed { get; private set; }
		public string[] Errors { get; private set; }

		public bool Parse() {
			// Fed as UTF-8 behind a byte order mark, so the scanner decodes every character.
			byte[] bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(Src ?? String.Empty)).ToArray();
			Parser p = new Parser(new Scanner(new MemoryStream(bytes)));
			p.Parse();
			Errors = p.errors.ToArray();
			Parsed = Errors.Length == 0 ? p.statements : null;
			return Errors.Length == 0;
		}
	}
}
