/*
 * Parses formula text, read through Scanner, into a flat list of typed tokens in which if and
 * switch groups hold their branch bodies. Get keeps a single token of lookahead in la, and each
 * method inspects la before it consumes it. Block reads items until the text ends or an else, case
 * or end word appears. It passes each item to Reference, ListForm or Word by scanner kind, and
 * Word and Switch call Block again for branch bodies, so nesting follows matching end words.
 * Errors are recorded and parsing goes on, so Parse always leaves a formula ending in an
 * endmarker; formula stays null until Parse runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Math {
	/// <summary>
	/// Collects the messages of a compile, one line each, on errorStream; only errors count.
	/// </summary>
	public class Errors {
		/// <summary>
		/// Only the SemErr overloads raise count; Warning does not, so a nonzero count means at
		/// least one error.
		/// </summary>
		public int count = 0;
		public TextWriter errorStream = Console.Out;

		public void SemErr(int line, int col, string s) {
			errorStream.WriteLine("ERROR: line {0} col {1}: {2}", line, col, s);
			count++;
		}
		public void SemErr(string s) {
			errorStream.WriteLine("ERROR: " + s);
			count++;
		}
		public void Warning(int line, int col, string s) {
			errorStream.WriteLine("WARNING: line {0} col {1}: {2}", line, col, s);
		}
	}

	/// <summary>
	/// Reads a formula: a postfix (stack) program, the form RENLEZA.Evaluator.Decode lists, e.g.
	/// "(this) [*CT3090+] (312.CT) enumerate" or "[CT100] 12 * 2 round". Values push, instructions
	/// take their operands from the stack. Structure:
	///   cond if ... [else ...] end
	///   value switch case 'a' ... case 'b' ... [else ...] end   (or numeric cases)
	/// The result is formula, the token list that Compiler checks and emits, closed by an endmarker.
	/// </summary>
	public class Parser {
		public Scanner scanner;
		public Errors errors = new Errors();
		public List<Token> formula = null;
		/// <summary>
		/// The lookahead token, replaced by each Get; methods test it to decide and consume it
		/// explicitly.
		/// </summary>
		Token la;

		public Parser(Scanner s) {
			scanner = s;
		}

		/// <summary>
		/// Formula words with their token kind and, for instructions emitted from val[0], the opcode
		/// character. Matched without regard to case.
		/// </summary>
		static readonly Dictionary<string, KeyValuePair<int, string>> words = MakeWords(
			"+", tokentype.sumop, "+", "-", tokentype.negop, "-", "*", tokentype.multop, "*",
			"/", tokentype.divop, "/", "^", tokentype.powop, "^", ".", tokentype.tonumberop, ".",
			"|", tokentype.orop, "|", "&", tokentype.andop, "&", "!", tokentype.notop, "!",
			"negative", tokentype.negativeop, "n", "positive", tokentype.positiveop, "p",
			"Max", tokentype.maxop, "M", "min", tokentype.minop, "m",
			"intersect", tokentype.intersectop, "i", "union", tokentype.unionop, "u",
			"Uppercase", tokentype.upperop, "U", "XmlEscape", tokentype.xmlescapeop, "X",
			"function", tokentype.functionop, "f", "bound", tokentype.boundop, "b",
			"Left", tokentype.leftop, "L", "Index", tokentype.indexop, "I", "Right", tokentype.rightop, "R",
			"drop", tokentype.dropop, "d", "Precision", tokentype.precisionop, "P",
			"English", tokentype.englishop, "E", "Format", tokentype.formatop, "F", "quote", tokentype.quoteop, "q",
			"hash", tokentype.hashop, "h", "element", tokentype.elementop, "e", "kill", tokentype.killop, "k",
			"round", tokentype.roundop, "r", "Objects", tokentype.objectsop, "O",
			"<", tokentype.compareops, "<", "<=", tokentype.compareops, "<=", ">", tokentype.compareops, ">",
			">=", tokentype.compareops, ">=", "=", tokentype.compareops, "=", "!=", tokentype.compareops, "!=",
			"=0", tokentype.compzeroops, "=0", "<0", tokentype.compzeroops, "<0", "<=0", tokentype.compzeroops, "<=0",
			">0", tokentype.compzeroops, ">0", ">=0", tokentype.compzeroops, ">=0",
			"pop", tokentype.popop, null, "+months", tokentype.plusmonthsop, null, "+seconds", tokentype.plussecondsop, null,
			"div", tokentype.intdivop, null, "exclude", tokentype.excludeop, null, ".date", tokentype.convertdateop, null,
			"log", tokentype.logop, null, "len", tokentype.lenop, null, "last", tokentype.lastop, null,
			"permute", tokentype.permuteop, null, "enumerate", tokentype.enumname, null, "elements", tokentype.elementsop, null,
			"events", tokentype.eventsop, null, "payment", tokentype.paymentop, null, "DFormat", tokentype.dformatop, null,
			"DDay", tokentype.ddayop, null, "DHour", tokentype.dhourop, null, "DMinute", tokentype.dminuteop, null,
			"DMonth", tokentype.dmonthop, null, "DSeconds", tokentype.dsecondsop, null, "DWeek", tokentype.dweekop, null,
			"DYear", tokentype.dyearop, null, "diffdays", tokentype.diffdaysop, null, "diffmonths", tokentype.diffmonthsop, null,
			"diffseconds", tokentype.diffsecondsop, null, "depsoff", tokentype.depsoffop, null, "depson", tokentype.depsonop, null,
			"debug", tokentype.debugop, null, "MethodCOM", tokentype.methodcomop, null, "MethodStr", tokentype.methodstrop, null,
			"return", tokentype.returnop, null);

		/// <summary>
		/// Arguments are read in triples of word, kind and opcode, so their count must be a
		/// multiple of three. Because of the case-insensitive comparer, two words differing only in
		/// case would make Add throw while the type initializes.
		/// </summary>
		static Dictionary<string, KeyValuePair<int, string>> MakeWords(params object[] w) {
			var d = new Dictionary<string, KeyValuePair<int, string>>(StringComparer.OrdinalIgnoreCase);
			for (int i = 0; i < w.Length; i += 3) d.Add((string)w[i], new KeyValuePair<int, string>((int)w[i + 1], (string)w[i + 2]));
			return d;
		}

		/// <summary>
		/// Matches "12", "-3.", ".5" or "-.5"; "+2" and "1e3" are not numbers.
		/// </summary>
		static readonly Regex number = new Regex(@"^-?(\d+\.?\d*|\.\d+)$");
		/// <summary>
		/// Group 1 is the optional star, 2 the question id, 3 the optional statistic; "*CT3090+"
		/// gives back, id CT3090 and statistic "+".
		/// </summary>
		static readonly Regex question = new Regex(@"^(\*?)([A-Za-z]{2}\d+)([+scdeL!v~]?)$");
		/// <summary>
		/// "l5" recalls and "sA" stores register; exactly one character follows the l or s.
		/// </summary>
		static readonly Regex register = new Regex(@"^[ls][0-9A-Za-z]$");
		static readonly Regex symbol = new Regex(@"^[A-Za-z]{2}\d+$");
		/// <summary>
		/// "312.CT" has no prefix and becomes ctranlink; "b312.CT" or ":312.CT" becomes linkref.
		/// </summary>
		static readonly Regex trantype = new Regex(@"^([A-Za-z:]?)(\d+\.[A-Za-z]{2})$");
		/// <summary>
		/// "!=CT100^" gives operator "!=", symbol CT100 and a case-insensitive compare.
		/// </summary>
		static readonly Regex filterform = new Regex(@"^(<=|>=|!=|<|>|=)\s*([A-Za-z]{2}\d+)(\^?)$");
		static readonly Regex sortform = new Regex(@"^Sort\s+([A-Za-z]{2}\d+)(-?)$", RegexOptions.IgnoreCase);
		static readonly Regex idform = new Regex(@"^id(\s+[A-Za-z]{2})?$", RegexOptions.IgnoreCase);

		void Get() {
			la = scanner.Scan();
		}

		bool IsWord(string w) {
			return la.kind == Scanner.word && string.Equals(la.val, w, StringComparison.OrdinalIgnoreCase);
		}

		public void Parse() {
			formula = new List<Token>();
			Get();
			Block(formula);
			// A stray else, case or end at top level stops Block here; any text after it is never
			// read.
			if (la.kind != Scanner.eof) errors.SemErr(la.line, la.col, "'" + la.val + "' without 'if' or 'switch'");
			// The endmarker copies la, so its position is the end of text or the stray word where
			// reading stopped.
			formula.Add(new Token(la, tokentype.endmarker));
		}

		/// <summary>
		/// Reads items into into up to the end of the text or an else, case or end word.
		/// </summary>
		void Block(List<Token> into) {
			// Stop words count only when scanned as words; a quoted 'end' is an ordinary string.
			while (la.kind != Scanner.eof && !IsWord("else") && !IsWord("case") && !IsWord("end")) {
				Token t = la;
				// Consuming t first means la is the following token, which Root and the if
				// branches read.
				Get();
				switch (t.kind) {
					case Scanner.str:
						into.Add(new StrConstToken(t, t.val));
						break;
					case Scanner.bracket:
						Reference(t, into);
						break;
					case Scanner.paren:
						ListForm(t, into);
						break;
					case Scanner.word:
						Word(t, into);
						break;
					// The loop condition rules out eof, so only the scanner's bad kind reaches
					// here.
					default:
						errors.SemErr(t.line, t.col, "Unterminated string, reference or list");
						break;
				}
			}
		}

		void Word(Token t, List<Token> into) {
			KeyValuePair<int, string> w;
			// Numbers are tested before the word table, so "-5" is a constant while "-" alone is
			// negop.
			if (number.IsMatch(t.val)) {
				into.Add(new NumConstToken(t, decimal.Parse(t.val, CultureInfo.InvariantCulture)));
			} else if (IsNamed(t, "if")) {
				// In postfix form the condition is already on the stack; the then-branch goes into
				// ift.T.
				var ift = new IfThenElseToken(t);
				Block(ift.T);
				if (IsWord("else")) {
					var e = new ElseToken(la);
					Get();
					Block(e.whentrue);
					ift.cases.Add(e);
				}
				// The group is added after its branches even when end is missing, with an error.
				End(t, into, ift);
			} else if (IsNamed(t, "switch")) {
				Switch(t, into);
			} else if (IsNamed(t, "Root")) {
				// Root takes the next word as its operand only if it looks like a question id;
				// otherwise nothing is consumed.
				if (la.kind == Scanner.word && symbol.IsMatch(la.val)) {
					into.Add(new Token(la, tokentype.coeftoken));
					Get();
				} else errors.SemErr(t.line, t.col, "Root needs a question id");
			} else if (register.IsMatch(t.val)) {
				var r = new Token(t, t.val[0] == 'l' ? tokentype.recallreg : tokentype.storereg);
				// The name is the character after l or s in upper case, so "la" and "lA" use the
				// same register.
				r.val = t.val.Substring(1).ToUpperInvariant();
				into.Add(r);
			} else if (t.val.Length > 1 && t.val[0] == '#' && char.IsDigit(t.val[1])) {
				into.Add(new Token(t, tokentype.envreg));
			} else if (words.TryGetValue(t.val, out w)) {
				var o = new Token(t, w.Key);
				// Entries with a null opcode keep the word as written as val.
				if (w.Value != null) o.val = w.Value;
				into.Add(o);
			} else {
				errors.SemErr(t.line, t.col, "Unknown word: " + t.val);
			}
		}

		static bool IsNamed(Token t, string w) {
			return string.Equals(t.val, w, StringComparison.OrdinalIgnoreCase);
		}

		void End(Token opener, List<Token> into, Token group) {
			if (IsWord("end")) Get();
			else errors.SemErr(la.line, la.col, "'end' expected for '" + opener.val + "' of line " + opener.line);
			into.Add(group);
		}

		/// <summary>
		/// The first case decides between string and numeric cases; an else must come last.
		/// </summary>
		void Switch(Token t, List<Token> into) {
			// sw is created at the first case, whose value kind fixes the switch kind.
			SwitchToken sw = null;
			while (IsWord("case")) {
				Get();
				StrCaseToken c;
				if (la.kind == Scanner.str) {
					c = new StrCaseToken(la);
				} else if (la.kind == Scanner.word && number.IsMatch(la.val)) {
					c = new NumCaseToken(la) { casevalue = decimal.Parse(la.val, CultureInfo.InvariantCulture) };
				} else {
					errors.SemErr(la.line, la.col, "Case value must be a string or a number");
					// The switch is dropped without End, and the enclosing Block resumes at the
					// offending token.
					return;
				}
				// A numeric case after a string one, or the reverse, is reported, but the case is
				// still added.
				if (sw == null) sw = new SwitchToken(t, c is NumCaseToken ? tokentype.casenum : tokentype.condswitch);
				else if ((c is NumCaseToken) != (sw.kind == tokentype.casenum))
					errors.SemErr(la.line, la.col, "Case values of a switch must all be strings or all numbers");
				// The case value is consumed only after checks, so errors point at it.
				Get();
				Block(c.whentrue);
				sw.cases.Add(c);
			}
			// With no case, "switch end" leaves end unconsumed, which then stops the enclosing
			// Block.
			if (sw == null) {
				errors.SemErr(t.line, t.col, "switch needs a case");
				return;
			}
			if (IsWord("else")) {
				var e = new ElseToken(la);
				Get();
				Block(e.whentrue);
				sw.cases.Add(e);
			}
			End(t, into, sw);
		}

		/// <summary>
		/// [CT100] loads a question; * before the id follows it backwards, a last character is a
		/// statistic over the list below it (+ s c d e L ! v ~).
		/// </summary>
		void Reference(Token t, List<Token> into) {
			// Trim allows spaces inside the brackets, as in "[ CT100 ]".
			var m = question.Match(t.val.Trim());
			if (!m.Success) {
				errors.SemErr(t.line, t.col, "Invalid question reference: [" + t.val + "]");
				return;
			}
			var lv = new LoadVarToken(t);
			lv.val = m.Groups[2].Value;
			lv.back = m.Groups[1].Value == "*";
			// With no suffix, statistic keeps its default.
			if (m.Groups[3].Value != "") lv.statistic = m.Groups[3].Value;
			into.Add(lv);
		}

		/// <summary>
		/// The parenthesized forms: (), (this), (root), (event), (user), (project), (id CT),
		/// (312.CT), (b312.CT), (Sort CT100[-]) and filters such as (=CT100) or (!=CT100^).
		/// </summary>
		void ListForm(Token t, List<Token> into) {
			string s = t.val.Trim();
			int kind = -1;
			// Lowercasing lets "(This)" or "(ROOT)" match; "()" or spaces only give emptylist.
			switch (s.ToLowerInvariant()) {
				case "": kind = tokentype.emptylist; break;
				case "this": kind = tokentype.thispath; break;
				case "root": kind = tokentype.rootpath; break;
				case "event": kind = tokentype.eventpath; break;
				case "user": kind = tokentype.userpath; break;
				case "project": kind = tokentype.projecttoken; break;
			}
			if (kind >= 0) {
				into.Add(new Token(t, kind));
				return;
			}
			Match m;
			// Group 1 includes the space before the id, hence the Trim; "(id)" gives an empty val.
			if ((m = idform.Match(s)).Success) {
				var id = new Token(t, tokentype.appprofile);
				id.val = m.Groups[1].Value.Trim();
				into.Add(id);
			} else if ((m = trantype.Match(s)).Success) {
				var tt = new Token(t, m.Groups[1].Value == "" ? tokentype.ctranlink : tokentype.linkref);
				// The whole text, prefix included, is kept so later stages can read both parts.
				tt.val = s;
				into.Add(tt);
			} else if ((m = sortform.Match(s)).Success) {
				var st = new SortToken(t);
				st.val = m.Groups[1].Value;
				// A trailing "-" after the id, as in "(Sort CT100-)", sorts descending.
				st.descending = m.Groups[2].Value == "-";
				into.Add(st);
			} else if ((m = filterform.Match(s)).Success) {
				var ft = new FilterToken(t);
				ft.val = m.Groups[1].Value;
				ft.symbol = m.Groups[2].Value;
				ft.ignorecase = m.Groups[3].Value == "^";
				into.Add(ft);
			} else {
				// Anything that fits none of these patterns is reported and adds no token.
				errors.SemErr(t.line, t.col, "Invalid list form: (" + t.val + ")");
			}
		}
	}
}
