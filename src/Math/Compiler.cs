/*
 * Compiles formula text into a byte array by walking the parsed token list with a TokenVisitor
 * several times, swapping the callbacks between passes. Checking comes first: it validates
 * symbols, fills deps and reports duplicate cases. Next come tail linking, a simulated evaluation
 * and a reachability warning pass. A sizing pass then gives each token its byte offset and totals
 * bytepos, and an emit pass writes into a buffer of exactly that size, followed by jump
 * shortening. Sizing must precede emitting because jump operands are computed from the pos of
 * later tokens; text starting with '@' skips parsing and compiles as a fixed three-token script
 * sequence.
 */
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System;
using System.IO;
using CT;

namespace Math {
/// <summary>
/// bytepos, generatedCode, jumplocations, deps and reportTo are instance state shared by all passes
/// and reset by Compile, so one instance should not compile two formulas at once.
/// </summary>
public class Compiler {
	/// <summary>
	///  this is where you supply a way to resolve symbols
	///    to the actual data
	/// </summary>
	public Resolver symbolresolver = new Resolver();

	/// <summary>
	///  a tiny layer on top of the real dictionary resolver
	///    that is called during compilation
	/// </summary>
	public SymbolInfo ResolveQuestion(string xxid) {
		// With no resolver every lookup yields null, which checkques reports as an unknown
		// question.
		if (symbolresolver == null) return null;
		return symbolresolver.OnLookupQuestion(null, xxid);
	}
	/// <summary>
	/// Used by CheckDataAccess for transaction links; a null result is reported as an invalid
	/// transaction type.
	/// </summary>
	public Tran ResolveObjectType(string iddotxx) {
		if (symbolresolver == null) return null;
		return symbolresolver.OnLookupTran(iddotxx);
	}
	public bool ResolveProfile(string ext)
	{
		// Without a resolver any named application profile is rejected; an empty name never
		// reaches this call.
		if (symbolresolver == null) return false;
		return symbolresolver.VerifyProfile(ext);
	}
	/// <summary>
	/// Compile sets this to the parser's error collector before the visitor passes, and the
	/// checking and reachability callbacks call it without a null check.
	/// </summary>
	public Errors reportTo = null;
	public List<Token> tokens = null;
	public string[] errorsAndWarnings = null;
	public SymbolInfo identity = null; // if compiling a calc question, set to it's symbolinfo (no circular referencing)
	/// <summary>
	/// Allocated at exactly the total computed by the sizing pass; the end marker verifies the
	/// write cursor lands on its final byte.
	/// </summary>
	public byte[] generatedCode = null;
	/// <summary>
	/// In the sizing pass this accumulates reserved sizes; in the emit pass it is the write cursor.
	/// Compile resets it to 0 before each pass.
	/// </summary>
	public int bytepos = 0;
	/// <summary>
	/// Keys are offsets of encoded jump operands; false marks case and true-switch jumps written by
	/// EmitStart, true marks the unconditional jumps written by EmitEnd, and only true entries are
	/// followed when shortening jump chains.
	/// </summary>
	public System.Collections.Generic.Dictionary<int, bool> jumplocations = null;
	/// <summary>
	/// Maps each referenced question to its termlevel, combined with |= when the same question
	/// appears again; set to null when the checking pass finds errors.
	/// </summary>
	public System.Collections.Generic.Dictionary<SymbolInfo , termlevel > deps = null;
	/// <summary>
	/// Reset at the start of Compile and set true here only by the '@' script path.
	/// </summary>
	public bool dependsOnData = false;
	public bool dependsOnContext = false;
	public FlagsClass Flags = new FlagsClass();

	/// <summary>
	/// Resolves a question id and reports failures at the token's position. The "pr0" symbol is
	/// exempt from the owner test; any other question needs an owner with a nonzero id, otherwise
	/// it counts as dropped and null is returned.
	/// </summary>
	internal SymbolInfo checkques(string s, int lin, int col) {
		SymbolInfo sym = ResolveQuestion(s);
		if (sym == null) {
			reportTo.SemErr(lin, col, "Unknown Question: " + s);
			return null;
		}
		if (s == "pr0") return sym;
		if (sym.owner == null || sym.owner.id == 0) {
			reportTo.SemErr(lin, col, "Question dropped from usage: " + s);
			return null;
		}
		return sym;
	}
	/// <summary>
	/// Depth-first search through each symbol's formula deps, comparing by reference against
	/// identity. Example: compiling A, loading B whose formula deps contain A returns true. With no
	/// identity set nothing is ever circular.
	/// </summary>
	private bool circularusage(SymbolInfo f) {
		if (identity == null) return false;
		if (f == null) return false;
		if ((object)f == identity) return true;
		if (f.formula == null || f.formula.deps == null) return false;
		foreach (var ff in f.formula.deps) {
			SymbolInfo sy = ff as SymbolInfo;
			if (circularusage(sy)) return true;
		}
		return false;
	}
	/// <summary>
	/// Records "pr0" once as a hard dependency; the statistics "~" and "v" and projection tokens
	/// all go through here.
	/// </summary>
	private void ActsLikeProjection(Token t) {
		var d2 = checkques("pr0", t.line, t.col);
		if (d2 == null) return;
		if (deps.ContainsKey(d2)) return;
		deps.Add(d2, termlevel.hard);
	}
	/// <summary>
	/// Checking callback, run on every token. It validates each data reference and merges its
	/// dependency level into deps; tokens of kinds not listed pass without checks.
	/// </summary>
	public void CheckDataAccess(Token t) {
		switch (t.kind) {
			case tokentype.loadtoken:
				var ldvar = t as LoadVarToken;
				var lds = checkques(ldvar.val, ldvar.line, ldvar.col);
				if (lds == null) return;
				// Remembered for EmitStart, which sets bit 128 on the "+" statistic opcode when
				// the question is a tag.
				ldvar.usestag = (lds.entrytype == 'T');
				termlevel x = termlevel.hard;
				// Back access raises the level to back and is only valid on tag questions.
				if (ldvar.back) {
					x = termlevel.back;
					if (!ldvar.usestag) {
						reportTo.SemErr(t.line, t.col, "Backtag access attempted on non-tag question");
						break;
					}
				}
				// A plain load is a hard or back dependency and is checked for circularity first;
				// any statistic lowers it to soft.
				if (ldvar.statistic==null) {
					if (circularusage(lds)) { reportTo.SemErr(t.line, t.col, "Circular data access"); break; }
					if (deps.ContainsKey(lds)) deps[lds] |= x;
					else deps.Add(lds, x);
				} else {
					x = termlevel.soft;
					// "+" is the only statistic that allows the backtag marker, giving softback.
					if (ldvar.statistic == "+") {
						if (ldvar.back) x = termlevel.softback;
						if (deps.ContainsKey(lds)) deps[lds] |= x;
						else deps.Add(lds, x);
					} else if (ldvar.back) {
						reportTo.SemErr(t.line, t.col, "Backtag specifier valid only with '+' statistic");
					} else {
						// Each statistic checks the question's type. "L" and "!" return without
						// recording any dependency. Statistic strings not listed pass unchecked
						// and are recorded as soft.
						switch (ldvar.statistic) {
						// string specific stats
						case "s":
							if (lds.typeofcompare!=OperandType.stringtype) {
								reportTo.SemErr(t.line, t.col, "Security statistic (s) can only be applied to string questions");
								return;
							}
							break;
						case "c":
							if (lds.typeofcompare != OperandType.stringtype) {
								reportTo.SemErr(t.line, t.col, "Concatenation statistic (c) can only be applied to string questions");
								return;
							}
							break;
						// generic stats
						case "~":
							// Interpolation needs a numeric question that is defined (calculated),
							// and also pulls in the projection dependency.
							if (lds.typeofcompare!=OperandType.numeric || lds.defined==false) {
								reportTo.SemErr(t.line, t.col, "Interpolation statistic (~) must be applied to calculated, numeric question");
								return;
							}
							ActsLikeProjection(t);
							break;
						case "v":
							ActsLikeProjection(t);
							break;
						case "L":
							// can apply to every type, just a length of the value stored 
							return;
						case "!":
							// can apply to every type, but only if calculated question
							if (!lds.defined) {
								reportTo.SemErr(t.line, t.col, "Setcache statistic (!) requires calculated question");
								return;
							}
							return;
						// data entry questions only
						case "d":
							if (!lds.editable) {
								reportTo.SemErr(t.line, t.col, "DateOfLastChange statistic (d) requires data entry question");
								return;
							}
							break;
						case "e":
							if (!lds.editable) {
								reportTo.SemErr(t.line, t.col, "EmptyTest statistic (e) requires data entry question");
								return;
							}
							break;
						}
						if (deps.ContainsKey(lds)) deps[lds] |= x;
						else deps.Add(lds, x);
					}
				}
				break;
			// Coefficients must name numeric questions and count as soft dependencies.
			case tokentype.coeftoken:
				var wsym = checkques(t.val,t.line, t.col);
				if (wsym == null) return;
				if (wsym.typeofcompare != OperandType.numeric) {
					reportTo.SemErr(t.line, t.col, "Coefficient ID must be numeric question");
					break;
				}
				if (deps.ContainsKey(wsym)) deps[wsym] |= termlevel.soft;
				else deps.Add(wsym, termlevel.soft);
				break;
			case tokentype.filter:
				FilterToken tf = t as FilterToken;
				var sym = checkques(tf.symbol,t.line,t.col);
				if (sym == null) return;

				// A criterion on a tag that is not editable is an error; ignorecase on a
				// non-string question only warns and still records the dependency.
				if (sym.entrytype=='T' && sym.editable==false) {
					reportTo.SemErr(t.line, t.col, "Criteria on calculated tag not allowed");
					break;
				}
				if (tf.ignorecase && sym.typeofcompare != OperandType.stringtype) {
					reportTo.Warning(t.line, t.col, "Case insensitive test only applies to string questions");
				}

				if (deps.ContainsKey(sym))
					deps[sym] |= termlevel.soft;
				else deps.Add(sym,termlevel.soft);
				break;
			case tokentype.sortpath:
				SymbolInfo sym2 = checkques(t.val, t.line, t.col);
				if (sym2 == null) return;
				// Sorting rejects tag questions; other questions become soft dependencies.
				if (sym2.entrytype == 'T') {
					reportTo.SemErr(t.line, t.col, "Sorting by tag question not allowed");
					break;
				}
				if (deps.ContainsKey(sym2)) deps[sym2] |= termlevel.soft;
				else deps.Add(sym2, termlevel.soft);
				break;
			case tokentype.projecttoken:
				ActsLikeProjection(t);
				break;
			// Transaction links are only validated and add no dependency.
			case tokentype.ctranlink: {
				if (ResolveObjectType(t.val)==null) {
					reportTo.SemErr(t.line, t.col, "Invalid transaction type: " + t.val);
					break;
				}
				break;
			} // end clause
			case tokentype.appprofile: {
				// An empty profile name passes here; EmitStart substitutes "CT" for it.
				if (!string.IsNullOrEmpty(t.val) && !ResolveProfile(t.val)) {
					reportTo.SemErr(t.line, t.col, "No such application: " + t.val);
					break;
				}
				break;
			}
			case tokentype.linkref: {
				// reverse tran dep example :tranname.id
				if (ResolveObjectType(t.val.Substring(1)) == null) {
					reportTo.SemErr(t.line, t.col, "Invalid transaction type: " + t.val.Substring(1));
					break;
				}
				break;
			}
			case tokentype.enumname: {
				if (!Flags.Allow.Enum) {
					reportTo.SemErr(t.line, t.col, "Enumeration not allowed in this context");
					break;
				}
				break;
			}
			case tokentype.envreg: {
				// The text after the first character is parsed as an integer, e.g. "#12" gives 12;
				// a non-numeric value throws, which Compile's catch turns into a FATAL error. The
				// 1-65000 range fits the two-byte value EmitStart writes.
				int rg = Convert.ToInt32(t.val.Substring(1));
				if (rg > 65000 || rg < 1)
					reportTo.SemErr(t.line, t.pos, "Index into environment must be 1-65000");
				break;
			}
		}
	}
	/// <summary>
	/// True when every case has an empty whentrue list; each case is cast to StrCaseToken.
	/// </summary>
	private bool AllEmptyCases(SwitchToken t) {
		foreach (Token i in t.cases) {
			if ((i as StrCaseToken).whentrue.Count != 0) return false;
		}
		return true;
	}
	public void CheckDupCases(Token t) {
		switch (t.kind) {
			case tokentype.condswitch:
				var dictStr = new Dictionary<string, Token>();
				SwitchToken sw = t as SwitchToken;
				foreach (var c in sw.cases) {
					if (c.kind == tokentype.caseelse) continue;
					var sc = c as StrCaseToken;
					Token otc;
					if (dictStr.TryGetValue(sc.val, out otc)) {
						if (reportTo == null) continue;
						reportTo.SemErr(c.line, 1, "Duplicate string case value, line " + otc.line);
						continue;
					}
					dictStr.Add(sc.val, sc);
				}
				if (AllEmptyCases(sw)) reportTo.SemErr(sw.line, sw.col, "All cases are emtpy therefore useless");
				break;
			case tokentype.casenum:
				var dictNum = new Dictionary<decimal, Token>();
				SwitchToken sw2 = t as SwitchToken;
				foreach (var c in sw2.cases) {
					if (c.kind == tokentype.caseelse) continue;
					var cc = c as NumCaseToken;
					Token otc;
					if (dictNum.TryGetValue(cc.casevalue, out otc)) {
						if (reportTo == null) continue;
						reportTo.SemErr(c.line, 1, "Duplicate numeric case value, line " + otc.line);
						continue;
					}
					dictNum.Add(cc.casevalue, cc);
				}
				if (AllEmptyCases(sw2)) reportTo.SemErr(sw2.line, sw2.col, "All cases are emtpy therefore useless");
				break;
			case tokentype.ifswitch:
				var sw3 = t as SwitchToken;
				if (AllEmptyCases(sw3)) {
					reportTo.SemErr(sw3.line, 1, "Empty If statement is useless");
				}
				break;
		}
	}
	/// <summary>
	/// Makes every branch of a switch continue at the token after the switch. It sets the last
	/// case's next, each case's emptycasenext and the last token of each non-empty whentrue. It
	/// must run before sizing and emitting, because jump operands are computed from next.pos.
	/// </summary>
	public void TieUpTails(Token t) {
		switch (t.kind) {
			case tokentype.condswitch:
			case tokentype.casenum:
			case tokentype.ifswitch:
				SwitchToken sw = t as SwitchToken;
				sw.cases[sw.cases.Count-1].next = t.next;

				foreach (Token i in sw.cases) {
					StrCaseToken sc = i as StrCaseToken;
					sc.emptycasenext = t.next;
					if(sc.whentrue != null && sc.whentrue.Count > 0) {
						sc.whentrue[sc.whentrue.Count - 1].next = t.next;
					}
				}
				break;
		}
	}
	/// <summary>
	/// Only tokens whose pos is -2 count as reached; others draw a warning but are still compiled
	/// unless dead code elimination is on.
	/// </summary>
	public void Reachable(Token t) {
		if (t.pos == -2) return;
		reportTo.Warning(t.line, t.col, "Unreachable code");
	}
	/// <summary>
	/// Sizing callback. With EliminateDeadCode, a token not marked reached gets col 0, which makes
	/// SetPosLeave, EmitStart and EmitEnd skip it, so it reserves no bytes. Otherwise col 1 marks
	/// it live, which overwrites the column the parser stored.
	/// </summary>
	public void SetPosEnter(Token t) {
		if (t.pos!=-2 && Flags.CodeGen.EliminateDeadCode) {
			t.pos = bytepos;
			t.col = 0;
			return;
		}

		t.pos = bytepos;
		t.col = 1;
		// Switch headers and else cases reserve nothing, so their pos equals the offset of the
		// next byte emitted; EmitEnd rewrites the byte at a switch's pos.
		switch (t.kind) {
			case tokentype.condswitch:
			case tokentype.caseelse:
			case tokentype.casenum:
			case tokentype.ifswitch:
				return;
			case tokentype.casestr: {
				var cs = t as StrCaseToken;
				// One opcode byte plus a four-byte jump operand (the true-switch case shows the
				// jump alone takes four), followed by the encoded case value.
				bytepos += 5 + Encodings.ExpectedEncodeSize(cs.val);
				break;
			}
			case tokentype.casenumint: {
				var cs = t as NumCaseToken;
				bytepos += 5 + Encodings.ExpectedEncodeSize(cs.casevalue);
				break;
			}
			case tokentype.trueswitch:
				bytepos += 5;
				break;
			case tokentype.literstr:
				bytepos += 1 + Encodings.ExpectedEncodeSize(t.val);
				break;
			case tokentype.literint:
				var cs2 = t as NumConstToken;
				bytepos += 1 + Encodings.ExpectedEncodeSize(cs2.constvalue);
				break;
			case tokentype.methodcomop:
			case tokentype.methodstrop:
			case tokentype.recallreg:
			case tokentype.storereg:
				// Opcode plus a single operand byte.
				bytepos += 2;
				break;
			case tokentype.envreg:
				bytepos += 3;	// op code + 2 byte
				break;
			case tokentype.ctranlink:
			case tokentype.appprofile:
			case tokentype.projecttoken:
			case tokentype.coeftoken:
			case tokentype.emptylist:
			case tokentype.thispath:
			case tokentype.userpath:
			case tokentype.eventpath:
			case tokentype.rootpath:
			case tokentype.sortpath:
			case tokentype.loadtoken:
				// Opcode plus four bytes, either a symbol encoding or a fixed path tail; filters
				// and link references add one more byte for the compare code or lookup id.
				bytepos += 5;
				break;
			case tokentype.linkref:
			case tokentype.filter:
				bytepos += 6;
				break;
			default:
				// Every other kind, including the end marker and the single-character operators,
				// is one opcode byte.
				++bytepos;
				break;
		}
	}
	/// <summary>
	/// Leave callback for sizing. Each case except the last in its group reserves five more bytes
	/// for the unconditional jump EmitEnd appends, and an else case that is not last aborts
	/// compilation with an exception.
	/// </summary>
	public void SetPosLeave(Token t) {
		if (t.col == 0) return;
		switch(t.kind) {
			case tokentype.casestr:
			case tokentype.casenumint:
			case tokentype.trueswitch:
				var sw = t as StrCaseToken;
				if (!sw.Lastcase) bytepos += 5;
				return;
			case tokentype.caseelse:
				var sw2 = t as StrCaseToken;
				if (!sw2.Lastcase) throw new Exception("The else case must always be the last in a group");
				return;
		}
	}
	/// <summary>
	/// Emit callback. Each case must advance bytepos by exactly the count SetPosEnter reserved, or
	/// later positions and jump targets shift.
	/// </summary>
	public void EmitStart(Token t) {
		if (t.col == 0) return;
		switch (t.kind) {
			case tokentype.condswitch:
			case tokentype.caseelse:
			case tokentype.casenum:
			case tokentype.ifswitch:
				return;
			case tokentype.trueswitch:
				var scm = t as TrueToken;
				// The jump operand is the distance from this case's opcode byte to its next
				// token's pos. Example: a case at 10 whose next is at 30 encodes 20.
				generatedCode[bytepos++] = Convert.ToByte('?');
				jumplocations.Add(bytepos, false);
				bytepos += Encodings.EncodeJump((scm.next.pos - scm.pos), generatedCode, bytepos);
				break;
			case tokentype.casestr:
				var sc = t as StrCaseToken;
				generatedCode[bytepos++] = 186;
				jumplocations.Add(bytepos, false);
				bytepos += Encodings.EncodeJump( (sc.next.pos-sc.pos) , generatedCode, bytepos);
				bytepos += Encodings.EncodeStr(sc.val, generatedCode, bytepos);
				break;
			case tokentype.casenumint:
				var sci = t as NumCaseToken;
				generatedCode[bytepos++]  = 186;
				jumplocations.Add(bytepos, false);
				bytepos += Encodings.EncodeJump((sci.next.pos - sci.pos)  , generatedCode, bytepos);
				bytepos += Encodings.EncodeDecimal(sci.casevalue, generatedCode, bytepos);
				break;
			case tokentype.literstr:
				generatedCode[bytepos++] = Convert.ToByte('\'');
				bytepos += Encodings.EncodeStr(t.val, generatedCode, bytepos);
				break;
			case tokentype.scriptpipe:
				generatedCode[bytepos++] = Convert.ToByte('@');
				break;
			case tokentype.literint:
				var s9 = t as NumConstToken;
				generatedCode[bytepos++] = Convert.ToByte('\'');
				bytepos += Encodings.EncodeDecimal(s9.constvalue, generatedCode, bytepos);
				break;
			case tokentype.methodcomop:
				generatedCode[bytepos++] = 129;
				generatedCode[bytepos++] = Convert.ToByte(CT.OperandType.comobject);
				break;
			case tokentype.methodstrop:
				generatedCode[bytepos++] = 129;
				generatedCode[bytepos++] = Convert.ToByte(CT.OperandType.stringtype);
				break;
			case tokentype.emptylist:
				// Path tokens are five fixed bytes: '(' , a letter for the path kind and three
				// zero bytes.
				new byte[] { Convert.ToByte('('), Convert.ToByte('e'), 0, 0, 0 }.CopyTo(generatedCode, bytepos);
				bytepos += 5;
				break;
			case tokentype.eventpath:
				new byte[] { Convert.ToByte('('), Convert.ToByte('v'), 0, 0, 0 }.CopyTo(generatedCode, bytepos);
				bytepos += 5;
				break;
			case tokentype.thispath:
				new byte[] { Convert.ToByte('('), Convert.ToByte('t'), 0, 0, 0 }.CopyTo(generatedCode,bytepos);
				bytepos += 5;
				break;
			case tokentype.userpath:
				new byte[] { Convert.ToByte('('), Convert.ToByte('u'), 0, 0, 0 }.CopyTo(generatedCode, bytepos);
				bytepos += 5;
				break;
			case tokentype.rootpath:
				new byte[] { Convert.ToByte('('), Convert.ToByte('r'), 0, 0, 0 }.CopyTo(generatedCode, bytepos);
				bytepos += 5;
				break;
			case tokentype.filter:
				FilterToken ftl = t as FilterToken;
				generatedCode[bytepos++] = Convert.ToByte('c');
				bytepos += Encodings.EncodeSymbol(ftl.symbol, generatedCode, bytepos, false);
				// The compare operator becomes one byte from the shared CompareMapper, which uses
				// separate codes for case-insensitive tests.
				generatedCode[bytepos++] = cmapper.encode(ftl.val, ftl.ignorecase);
				break;
			case tokentype.ctranlink:
				generatedCode[bytepos++] = Convert.ToByte('(');
				// A value such as "x.y" is encoded as the symbol "yx"; a value without a dot
				// throws and is reported as a FATAL error.
				string[] parts = t.val.Split('.');
				bytepos += Encodings.EncodeSymbol(parts[1] + parts[0], generatedCode, bytepos, false);
				break;
			case tokentype.linkref:
				generatedCode[bytepos++] = Convert.ToByte('v');
				byte reverselookupid = Convert.ToByte(t.val[0]);
				string ss = t.val.Substring(1);
				string[] parts3 = ss.Split('.');
				bytepos += Encodings.EncodeSymbol(parts3[1] + parts3[0], generatedCode, bytepos, false);
				generatedCode[bytepos++] = reverselookupid;
				break;
			case tokentype.sortpath:
				SortToken st = t as SortToken;
				generatedCode[bytepos++] = 168;
				bytepos += Encodings.EncodeSymbol(st.val, generatedCode, bytepos, st.descending);
				break;
			case tokentype.coeftoken:
				generatedCode[bytepos++] = 128;
				bytepos += Encodings.EncodeSymbol(t.val, generatedCode, bytepos, false);
				break;
			case tokentype.loadtoken:
				var ldvar = t as LoadVarToken;
				// 91 is used for a plain load and 93 for any statistic. The listed statistics
				// replace the code, and an unlisted one emits its own first character code.
				int k = 91;
				if (ldvar.statistic != null) {
					k = 93;
					switch (ldvar.statistic) {
					case "+": {
							if (ldvar.usestag) k |= 128;
						}
						break;
					case "s":
						k = 243;
						break;
					case "c":
						k = 227;
						break;
					case "e":
						k = 197;
						break;
					case "d":
						k = 196;
						break;
					case "L":
						k = 75;
						break;
					case "!":
						k = 161;
						break;
					case "v":
						k = 246;
						break;
					case "~":
						k = 126;
						break;
					default:
						k = ldvar.statistic[0];
						break;
					}
				}
				generatedCode[bytepos++] = Convert.ToByte(k);
				bytepos += Encodings.EncodeSymbol(ldvar.val , generatedCode, bytepos, ldvar.back);
				break;
			case tokentype.compareops: {
				// Most compare operators emit their first character. "<=" and ">=" set bit 128 on
				// it, so '<' (60) becomes 188 and '>' (62) becomes 190, while "!=" uses 189.
				int opcode = t.val[0];
				switch(t.val) {
					case "!=": opcode = 189; break;
					case "<=": opcode |= 128; break;
					case ">=": opcode |= 128; break;
				}
				generatedCode[bytepos++] = Convert.ToByte(opcode);
				break;
			}
			case tokentype.compzeroops: {
				int opcode = 0;
				switch(t.val) {
					// A value not listed here, such as an unexpected spelling, falls through and
					// emits 0.
					case "=0": opcode = 33; break;
					case "<=0": opcode = 238; break;
					case "<0": opcode = 110; break;
					case ">=0": opcode = 240; break;
					case ">0": opcode = 112; break;
					case "!=0": throw new Exception("There is no opcode for '!=0', but there should be");
				}
				generatedCode[bytepos++] = Convert.ToByte(opcode);
				break;
			}
			case tokentype.appprofile:  {
				generatedCode[bytepos++] = Convert.ToByte('(');
				string szz = t.val;
				// An empty profile name becomes "CT0"; any other name gets "0" appended, and it is
				// encoded with the flag set to true.
				if (string.IsNullOrEmpty(szz)) szz = "CT";
				szz += "0";
				bytepos += Encodings.EncodeSymbol(szz, generatedCode, bytepos, true);
				break;
			}
			case tokentype.projecttoken: {
				generatedCode[bytepos++] = Convert.ToByte('(');
				bytepos += Encodings.EncodeSymbol("pr0", generatedCode, bytepos, false);
				break;
			}
			case tokentype.recallreg: {
				generatedCode[bytepos++] = Convert.ToByte('l');
				// The register name is converted with EncodeBase36 into a single operand byte.
				byte b36 = Encodings.EncodeBase36(t.val);
				if (Flags.CodeGen.Flaws.ExtendedRegisters && b36 > 9) b36--; // emit as skipped base36
				generatedCode[bytepos++] = b36;
				break;
			}
			case tokentype.storereg: {
				generatedCode[bytepos++] = Convert.ToByte('s');
				byte b36 = Encodings.EncodeBase36(t.val);
				if (Flags.CodeGen.Flaws.ExtendedRegisters && b36 > 9) b36--; // emit as skipped base36
				generatedCode[bytepos++] = b36;
				break;
			}
			case tokentype.popop:
				generatedCode[bytepos++] = Convert.ToByte('o');
				break;
			case tokentype.plusmonthsop:
				generatedCode[bytepos++] = 171;
				break;
			case tokentype.plussecondsop:
				generatedCode[bytepos++] = 16;
				break;
			case tokentype.intdivop:
				generatedCode[bytepos++] = 228;
				break;
			case tokentype.excludeop:
				generatedCode[bytepos++] = Convert.ToByte('x');
				break;
			case tokentype.convertdateop:
				generatedCode[bytepos++] = 174;
				break;
			case tokentype.logop:
				generatedCode[bytepos++] = 236;
				break;
			case tokentype.lenop:
				generatedCode[bytepos++] = Convert.ToByte('z');
				break;
			case tokentype.lastop:
				generatedCode[bytepos++] = Convert.ToByte('t');
				break;
			case tokentype.permuteop:
				generatedCode[bytepos++] = 245;
				break;
			case tokentype.enumname:
				generatedCode[bytepos++] = Convert.ToByte('T');
				break;
			case tokentype.elementsop:
				generatedCode[bytepos++] = 229;
				break;
			case tokentype.eventsop:
				generatedCode[bytepos++] = Convert.ToByte('V');
				break;
			case tokentype.endmarker:
				// Writes the terminating 0 and checks that the cursor reached the buffer end
				// exactly, which catches any disagreement between sizing and emitting.
				generatedCode[bytepos++] = 0;
				if (generatedCode.Length != bytepos) {
					throw new Exception("Byte code space allocated beyond final encoding");
				}
				break;
			case tokentype.returnop:
				generatedCode[bytepos++] = 32;
				break;
			case tokentype.paymentop:
				generatedCode[bytepos++] = Convert.ToByte('y');
				break;
			case tokentype.dformatop:
				generatedCode[bytepos++] = 6;
				break;
			case tokentype.ddayop:
				generatedCode[bytepos++] = 4;
				break;
			case tokentype.dhourop:
				generatedCode[bytepos++] = 8;
				break;
			case tokentype.dminuteop:
				generatedCode[bytepos++] = 9;
				break;
			case tokentype.dmonthop:
				generatedCode[bytepos++] = 13;
				break;
			case tokentype.dsecondsop:
				generatedCode[bytepos++] = 19;
				break;
			case tokentype.dweekop:
				generatedCode[bytepos++] = 23;
				break;
			case tokentype.dyearop:
				generatedCode[bytepos++] = 25;
				break;
			case tokentype.diffdaysop:
				generatedCode[bytepos++] = 2;
				break;
			case tokentype.diffmonthsop:
				generatedCode[bytepos++] = 3;
				break;
			case tokentype.diffsecondsop:
				generatedCode[bytepos++] = 5;
				break;
			case tokentype.depsoffop:
				generatedCode[bytepos++] = Convert.ToByte('N');
				break;
			case tokentype.depsonop:
				generatedCode[bytepos++] = 206;
				break;
			case tokentype.debugop:
				generatedCode[bytepos++] = Convert.ToByte('g');
				break;
			case tokentype.envreg:
				generatedCode[bytepos++] = Convert.ToByte('#');
				// Written as two little-endian bytes after '#', matching the three bytes reserved
				// in SetPosEnter.
				ushort us = Convert.ToUInt16(t.val.Substring(1));
				LittleEndian.UShort(us).CopyTo(generatedCode, bytepos);
				bytepos += 2;
				break;
			case tokentype.multop:
			case tokentype.divop:
			case tokentype.tonumberop:
			case tokentype.powop:
			case tokentype.notop:
			case tokentype.negop:
			case tokentype.orop:
			case tokentype.minop:
			case tokentype.maxop:
			case tokentype.roundop:
			case tokentype.negativeop:
			case tokentype.positiveop:
			case tokentype.unionop:
			case tokentype.sumop:
			case tokentype.intersectop:
			case tokentype.andop:
			case tokentype.elementop:
			case tokentype.dropop:
			case tokentype.upperop:
			case tokentype.xmlescapeop:
			case tokentype.quoteop:
			case tokentype.leftop:
			case tokentype.rightop:
			case tokentype.indexop:
			case tokentype.functionop:
			case tokentype.formatop:
			case tokentype.precisionop:
			case tokentype.englishop:
			case tokentype.hashop:
			case tokentype.killop:
			case tokentype.objectsop:
			case tokentype.boundop:
				// These operators are emitted as the first character of their source text.
				generatedCode[bytepos++] = Convert.ToByte(t.val[0]);
				break;
			default:
				// Any other token kind throws, and Compile reports the message as a FATAL error.
				throw new Exception("No code generated defined for this token type: " + t.val);
		}

	}
	/// <summary>
	/// Leave callback for emitting. For string and numeric switches it overwrites the byte at the
	/// switch's pos. For every case except the last it appends opcode 1 with a jump past the whole
	/// group.
	/// </summary>
	public void EmitEnd(Token t) {
		if (t.col == 0) return;
		switch (t.kind) {
			case tokentype.condswitch:
			case tokentype.casenum:
				generatedCode[t.pos] = 191;
				break;
			case tokentype.trueswitch:
			case tokentype.caseelse:
			case tokentype.casestr:
			case tokentype.casenumint:
				var sw = t as StrCaseToken;
				if (sw.Lastcase) return;
				Token next = sw.next;
				// Walks forward through the following cases until one marked Lastcase; the token
				// after that case is the jump target.
				while (next is StrCaseToken) {
					var nx = next as StrCaseToken;
					next = next.next;
					if (nx.Lastcase) break;
				}
				// Measured from the opcode byte, like the case jumps. Example: opcode at 40 and a
				// target at 60 give 20, written into the operand at 41.
				int amt = next.pos - bytepos;
				generatedCode[bytepos++] = 1;
				jumplocations.Add(bytepos, true);
				bytepos += Encodings.EncodeJump(amt, generatedCode, bytepos);
				break;
		}
	}
	/// <summary>
	/// Created once and shared by every Compiler instance; it is only read after construction.
	/// </summary>
	static internal CompareMapper cmapper = new CompareMapper();
	internal class CompareMapper {
		internal Dictionary<string, byte> compareS = null;
		internal Dictionary<string, byte> compareI = null;
		/// <summary>
		/// Positions 0-5 hold the case-sensitive codes in codesfor order, and positions 6-11 hold
		/// the case-insensitive ones.
		/// </summary>
		internal string code = "lLgG=!mMhHaA";
		internal string[] codesfor = new string[] { "<", "<=", ">", ">=", "=", "!=" };
		internal CompareMapper() {
			compareS = new Dictionary<string,byte>(6);
			compareI = new Dictionary<string, byte>(6);
			compareS.Add("<", Convert.ToByte('l'));
			compareS.Add("<=", Convert.ToByte('L'));
			compareS.Add(">", Convert.ToByte('g'));
			compareS.Add(">=", Convert.ToByte('G'));
			compareS.Add("=", Convert.ToByte('='));
			compareS.Add("!=", Convert.ToByte('!'));
			compareI.Add("<", Convert.ToByte('m'));
			compareI.Add("<=", Convert.ToByte('M'));
			compareI.Add(">", Convert.ToByte('h'));
			compareI.Add(">=", Convert.ToByte('H'));
			compareI.Add("=", Convert.ToByte('a'));
			compareI.Add("!=", Convert.ToByte('A'));
		}
		/// <summary>
		/// An operator outside the six in codesfor makes the dictionary lookup throw.
		/// </summary>
		internal byte encode(string s, bool igncase) {
			return igncase ? compareI[s] : compareS[s];
		}
		/// <summary>
		/// Finds the byte's character in code; slots 6 and above are case-insensitive and shifted
		/// back by six. Example: 'M' is slot 7, which gives igncase true and "&lt;=". Unknown bytes
		/// return null.
		/// </summary>
		internal string decode(byte b, out bool igncase) {
			int slot = code.IndexOf(Convert.ToChar(b));
			igncase = false;
			if (slot < 0) return null;
			igncase = slot >= codesfor.Length;
			if (igncase) slot -= codesfor.Length;
			return codesfor[slot];
		}
	}
	public class FlagsClass {
		public CodeGenClass CodeGen = new CodeGenClass();
		public class CodeGenClass {
			public FlawsClass Flaws = new FlawsClass();
			public class FlawsClass {
				/// <summary>
				/// When set, register numbers above 9 are emitted one lower.
				/// </summary>
				public bool ExtendedRegisters = false;
			}
			/// <summary>
			/// When set, tokens not marked reached get no bytes at all.
			/// </summary>
			public bool EliminateDeadCode = false;
		}
		public AllowClass Allow = new AllowClass();
		public class AllowClass {
			/// <summary>
			/// When false, an enumeration name is reported as a semantic error.
			/// </summary>
			public bool Enum = true;
			public bool UserContext = false;
		}
	}

	/// <summary>
	/// Returns true only when the parser's error count is still zero after every pass.
	/// errorsAndWarnings receives the non-empty lines written to the error stream, with a count
	/// line added on failure if none were written.
	/// </summary>
	public bool Compile(string code, CT.OperandType expect) {
		generatedCode = null;
		bytepos = 0;
		tokens = null;
		jumplocations = null;
		errorsAndWarnings = null;
		deps = null;
		dependsOnData = dependsOnContext = false;
		// All state is cleared first, so a failed compile leaves generatedCode, tokens and deps
		// null or partly filled.
		if (code == null) {
			errorsAndWarnings = new string[] { "ERROR: Null formula text given" };
			return false;
		}
		// The second character picks the required return type: '#' numeric, 'D' date, 'T' list,
		// 'O' general object, and anything else string. Example: "@Dabc" compiles only when date
		// is expected.
		if (code.StartsWith("@")) {
			if (code.Length>1 && code[1]=='#') {
				if (expect!=OperandType.numeric) {
					errorsAndWarnings = new string[] { "ERROR: scripted formula intended to match a return type of number" };
					return false;
				}
			} else if (code.Length>1 && code[1]=='D') {
				if (expect != OperandType.date) {
					errorsAndWarnings = new string[] { "ERROR: scripted formula intended to match a return type of date" };
					return false;
				}
			} else if (code.Length > 1 && code[1] == 'T') {
				if (expect != OperandType.list) {
					errorsAndWarnings = new string[] { "ERROR: scripted formula intended to match a return type of object list" };
					return false;
				}
			} else if (code.Length > 1 && code[1] == 'O') {
				if (expect != OperandType.comobject) {
					errorsAndWarnings = new string[] { "ERROR: scripted formula intended to match a return type of general object" };
					return false;
				}
			} else if (expect != OperandType.stringtype) {	// regular script formulas yield string type
					errorsAndWarnings = new string[] { "ERROR: scripted formula only matches string return type" };
					return false;
			}
			// Only the '@' is stripped, so the type character stays in the script text.
			string scr = code.Substring(1);
			// The script becomes a string constant, a script-run token and a return, chained by
			// next.
			tokens = new System.Collections.Generic.List<Token>();
			tokens.Add(new StrConstToken(scr));
			tokens.Add(new RunScriptToken());
			tokens.Add(new Token { kind = tokentype.returnop });
			tokens[0].next = tokens[1];
			tokens[1].next = tokens[2];
			// Marking every token as reached keeps them from being dropped when EliminateDeadCode
			// is on.
			foreach (var tk in tokens) tk.pos = -2;
			// Script formulas get only the sizing and emit passes: no symbol checks, dependency
			// tracking or jump shortening.
			var tr = new TokenVisitor();
			tr.OnVisitToken = this.SetPosEnter;
			tr.OnLeaveToken = this.SetPosLeave;
			bytepos = 0;
			tr.Visit(tokens);
			tr.OnVisitToken = this.EmitStart;
			tr.OnLeaveToken = this.EmitEnd;
			generatedCode = new byte[bytepos];
			bytepos = 0;
			jumplocations = new System.Collections.Generic.Dictionary<int, bool>();
			tr.Visit(tokens);
			// cannot dependency track a script
			dependsOnContext = true;
			dependsOnData = true;
			return true;
		}
		bool rrr = false;
		// Encoding.ASCII replaces characters outside ASCII with '?' before the scanner sees them.
		using (Stream ms = new MemoryStream(Encoding.ASCII.GetBytes(code))) {
			Parser p = new Parser(new Scanner(ms));
			using (var sw = new StringWriter()) {
				p.errors.errorStream = sw;
				var res = "";
				try {
					p.Parse();
					if (p.errors.count == 0) {

						tokens = p.formula;
						reportTo = p.errors;
						var tr = new TokenVisitor();
						// Both checks run in the same walk because the delegates are combined.
						tr.OnVisitToken += CheckDataAccess;
						tr.OnVisitToken += CheckDupCases;
						deps = new System.Collections.Generic.Dictionary<CT.SymbolInfo, termlevel>();
						tr.Visit(tokens);
						// Any checking error discards deps, and tail linking and simulation are
						// skipped.
						if (p.errors.count>0) {
							deps = null;
						} else {
							// Tail linking must come before simulation and code generation, which
							// follow next links.
							tr.OnVisitToken = this.TieUpTails;
							tr.Visit(tokens);
							Formula f = new CT.Formula { ret = expect };
							var eval = new Evaluator(f, tokens[0]);
							eval.incompiler = this;
							eval.dictresolver = symbolresolver;
							eval.Simulate();
						}
						// The count is read again because errors reported after the first check
						// also stop code generation.
						if (p.errors.count == 0) {
							tr.OnVisitToken = this.Reachable;
							tr.Visit(tokens);
							tr.OnVisitToken = this.SetPosEnter;
							tr.OnLeaveToken = this.SetPosLeave;
							bytepos = 0;
							tr.Visit(tokens);
							// A zero total means no token reserved any bytes, which is reported
							// instead of allocating an empty buffer.
							if (bytepos == 0) {
								p.errors.SemErr("No code generated");
							} else {
								tr.OnVisitToken = this.EmitStart;
								tr.OnLeaveToken = this.EmitEnd;
								generatedCode = new byte[bytepos];
								bytepos = 0;
								jumplocations = new System.Collections.Generic.Dictionary<int, bool>();
								tr.Visit(tokens);
								// Runs after emitting because it reads jump operands back out of
								// generatedCode.
								OptimizeJumps();
							}
						}
					}
				} catch (Exception ex) {
					// Exceptions raised during parsing or any pass become a counted semantic
					// error, so Compile returns false instead of throwing.
					p.errors.SemErr("FATAL Exception: " + ex.Message);
				}
				sw.Flush();
				res = sw.ToString();
				char[] crlf = { '\r', '\n' };
				// Splits on CR and LF and drops empty lines, so Windows and Unix line endings give
				// the same list.
				if (res != null) errorsAndWarnings = res.Split(crlf, StringSplitOptions.RemoveEmptyEntries);
				if (p.errors.count == 0) {
					rrr = true;
				} else {
					if (errorsAndWarnings == null || errorsAndWarnings.Length < 1) {
						errorsAndWarnings = new string[] { "Total ERRORS: " + p.errors.count };
					}
				}
			}
		}
		return rrr;
	}
	#region Peephole Optimization

	/// <summary>
	/// Converts an operand offset back to an absolute target: the operand sits one byte after its
	/// opcode, and the stored distance is relative to that opcode. Example: 41 holding 20 gives 60.
	/// </summary>
	private int jumpEncodedAt(int offset) {
		return offset + LittleEndian.ToInt(generatedCode,offset) - 1;
	}
	/// <summary>
	/// The inverse of jumpEncodedAt. Example: a target of 90 from operand 41 stores 50.
	/// </summary>
	private void reEncodeJump(int offset,int to) {
		// we have a relative negative number to compute
		Encodings.EncodeJump(to -offset+1,generatedCode, offset);
	}
	/// <summary>
	/// Follows a jump whose target holds an unconditional jump (opcode plus operand flagged true).
	/// It rewrites this operand to the final target and returns it. Example: 41 to 60, where 60
	/// jumps to 90, rewrites 41 to reach 90 directly.
	/// </summary>
	private int OptimizeJump(int k) {
		// if this location has a further jump, make this a jump to that location and return it
		int u = jumpEncodedAt(k);
		int peek = u + 1; // skip the single byte command
		if (jumplocations.ContainsKey( peek ) && jumplocations[peek]==true) {
			int onDown = this.OptimizeJump(peek);
			reEncodeJump(k, onDown);
			return onDown;
		}
		return u;
	}
	public void OptimizeJumps() {
		if (generatedCode == null) return;
		if (jumplocations == null) return;
		// Every recorded jump, conditional or not, is shortened; the rewrites change byte values
		// only, so no offsets move.
		foreach (int j in jumplocations.Keys) {
			OptimizeJump(j);
		}
	}
	#endregion
	#region Pathfinding service

	/// <summary>
	/// Compile a multipath expression and return resolved paths
	///   to the database entities referenced
	/// </summary>
	public static CT.ListExpr[] ResultPaths(string tagsource,Resolver symbresolver)
	{
		// A copy of the resolver is used so the special-data hook can be replaced without touching
		// the caller's resolver; names other than "Enumerate" are passed on to the original.
		if (symbresolver == null) return null;
		var c = new Compiler();
		c.symbolresolver = symbresolver.Copy();
		ResultCollector res = new ResultCollector(symbresolver);
		c.symbolresolver.OnSpecialDataFunction = 
			res.enumerate;
		// A failed compile returns null rather than a partial list.
		if (!c.Compile(tagsource, CT.OperandType.list)) return null;
		return res.r.ToArray();
	}

	public static CT.ListExpr[] ResultPaths(CT.SymbolInfo sym, Resolver res)
	{
		// Only tag questions have paths. An editable tag gives one Follow step from the current
		// object, a calculated tag compiles its formula source, and anything else returns null.
		if (sym == null || sym.entrytype != 'T') return null;
		if (sym.editable) {
			var w = new ListExpr {
				type = ListExpr.NodeType.LoadThis
			};
			var x = new CT.ListExpr {
				type = ListExpr.NodeType.Follow,
				plainargs = sym,
				left = w
			};
			return new CT.ListExpr[] { x };
		}
		if (!sym.defined) return null;
		return ResultPaths(sym.formula.source, res);
	}

	internal class ResultCollector {
		public List<CT.ListExpr> r = new List<ListExpr>();
		private Resolver deflt = null;
		public ResultCollector(Resolver rr) {
			deflt = rr;
		}
		/// <summary>
		/// Collects the list expression of each "Enumerate" call and returns the argument
		/// unchanged. An expression already present by reference or by equal ToString text is not
		/// added again; a null expression or a null entry stops the search and the expression is
		/// added.
		/// </summary>
		internal Op enumerate(string nm, Op[] args, object ctxt, CT.Handle n) {
			if (nm == "Enumerate") {
				var qop = args[0] as ListOp;
				var qqp = qop.expr;
				for (int i=0;i<r.Count;i++) {
					var w = r[i];
					if ((object)qqp == w)  return qop;
					if (qqp == null)       break;
					if (w == null)         break;
					if (qqp.ToString() == w.ToString()) return qop;
				}
				r.Add(qqp);
				return qop;
			} else
				return deflt.OnSpecialDataFunction(nm, args, ctxt, n);
		}
	}
	#endregion
}
}
