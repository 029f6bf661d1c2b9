/*
 * Tests the script toolchain and scripts run inside a folder. ScriptTests checks the DoScript
 * scanner's lookahead, the compiler's parse tree and its round trip through DoLingo, the Walker's
 * symbol gathering and binding of scripts to a form, and the XML-defined Grammar's loading,
 * parsing and tree queries. FolderScriptTests runs scripts through a folder's ExecuteScript
 * against a local server fixture. Its constructor points the static EditPoint.ServicePath at that
 * server, and the ServicePath collection keeps xUnit from running these tests alongside the others
 * in the collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace MelneFen.Tests
{
	public class ScriptTests
	{
		[Fact]
		public void ScannerScansAndPeeks()
		{
			var sc = new DoScript.Scanner(new MemoryStream(Encoding.ASCII.GetBytes("x.y = Get('a\\'b') ; note\n:l\\:1: <b k=\"v\">")));
			Assert.Equal("x.y", sc.Peek().val);
			Assert.Equal(26, sc.Peek().kind);
			Assert.Equal(1, sc.Scan().kind);
			Assert.Equal("=", sc.Scan().val);
			Assert.Equal("Get", sc.Scan().val);
			Assert.Equal(27, sc.Scan().kind);
			var str = sc.Scan();
			Assert.Equal(7, str.kind);
			Assert.Equal("'a\\'b'", str.val);
			Assert.Equal(28, sc.Scan().kind);
			var label = sc.Scan();
			Assert.Equal(3, label.kind);
			Assert.Equal(2, label.line);
			Assert.Equal(15, sc.Scan().kind);
			// ResetPeek brings the lookahead back to the scan position, so the next Peek and the
			// next Scan both give "k".
			sc.ResetPeek();
			Assert.Equal("k", sc.Peek().val);
			Assert.Equal("k", sc.Scan().val);
		}

		[Fact]
		public void CompilerParsesIntoStatementsAndRendersBack()
		{
			// Three statements come out: the label, the if/else with its jump, and the raw block,
			// whose `<` inside is kept unparsed.
			var c = new DoScript.Compiler { Src = ":top: if Equal(a,'x\\'') { n = \"a\" + b.c(1) } else jump \"top\"\r\n<blk k=\"v\">raw < text</blk>" };
			Assert.True(c.Parse());
			Assert.Equal(3, c.Parsed.Count);
			var ifs = Assert.IsType<DoScript.IfStatement>(c.Parsed[1]);
			var assign = Assert.IsType<DoScript.AssignStatement>(Assert.IsType<DoScript.CompoundStatement>(ifs.truecase).list.Single());
			Assert.Equal(new[] { "b", "c" }, Assert.IsType<DoScript.NameToken>(((DoScript.AppendStatement)assign.rhs).tocombine[1]).parts);
			Assert.Equal("raw < text", ((DoScript.SgmlBlock)c.Parsed[2]).contents);
			var rendered = string.Join("\n", c.Parsed.Select(d => d.DoLingo()));
			// DoLingo writes single-quoted strings as double-quoted ones without the escape, and
			// writes the numeric argument 1 as "1". Parsing that text again renders it
			// identically, so the rendering is a fixed point.
			Assert.Equal(" :top: \n if Equal(a,\"x'\") { n = \"a\" + b.c(\"1\") } else  jump \"top\"\n<blk k=\"v\">raw < text</blk>", rendered);
			var again = new DoScript.Compiler { Src = rendered };
			Assert.True(again.Parse());
			Assert.Equal(rendered, string.Join("\n", again.Parsed.Select(d => d.DoLingo())));

			// Column 10 of "while ok }" is the `}`. A failed parse leaves Parsed null and puts the
			// message in Errors.
			var bad = new DoScript.Compiler { Src = "x = 1\nwhile ok }" };
			Assert.False(bad.Parse());
			Assert.Null(bad.Parsed);
			Assert.Equal("Error Line 2 Col 10: statement expected, found '}'", bad.Errors[0]);
		}

		[Fact]
		public void GetSymbolsFindsTheFieldsAScriptReads()
		{
			var src = "v = GetV(\"app/amount\")\r\nif Equal(v,\"\") Return(GetValueOf(\"rate\" \"loan\")) else x = GetT(First(\"fees\"))\r\n" +
				"InputBinding = \"no\" GetV(\"unread\")";
			// Each read becomes a path. GetV keeps its argument, GetValueOf("rate" "loan") becomes
			// loan/rate and First("fees") becomes fees[position()='0']. "unread", read after
			// InputBinding = "no", is left out. The assert sorts the result, so the order isn't
			// tested.
			var syms = DoScript.Walker.GetSymbols(src, null);
			Assert.Equal(new[] { "app/amount", "fees[position()='0']", "loan/rate" }, syms.OrderBy(k => k).ToArray());
		}

		// A named block that returns ends only its own walk, not the caller's.
		[Fact]
		public void GetSymbolsReadsOnAfterACallToABlockThatReturns()
		{
			var src = "<rate>Return(\"r\")</rate>\r\nx = rate()\r\nv = GetV(\"app/amount\")";
			Assert.Equal(new[] { "app/amount" }, DoScript.Walker.GetSymbols(src, null).ToArray());
		}

		[Fact]
		public void ContextualizeBindsAScriptToItsForm()
		{
			string nl = Environment.NewLine;
			// Binding to form 7 puts the script_contextualized header first, adds the thisForm
			// line and passes "7" to FormDate. Rendered lines end in Environment.NewLine, while
			// the header keeps \r\n.
			var done = DoScript.Walker.Contextualize("d = FormDate()\r\nif thisFormClass Return(d)", 7, 2, "a");
			Assert.Equal("script_contextualized=1\r\nthisForm=7 GetFormClass()" + nl + "d = FormDate(\"7\")" + nl + " if thisFormClass Return(d)" + nl, done);
			// Text that already carries the header comes back as the same string instance, and a
			// script that doesn't parse comes back unchanged.
			Assert.Same(done, DoScript.Walker.Contextualize(done, 7, 2, "a"));
			Assert.Equal("script_contextualized=1\r\nReturn(1)", DoScript.Walker.Contextualize("Return(1)", 7, 2, "a"));
			Assert.Equal("if (", DoScript.Walker.Contextualize("if (", 7, 2, "a"));
		}

		[Fact]
		public void ContextualizeInlinesCellsAndStopsACircle()
		{
			// c1 returns a constant, and every other cell calls c3, so c2 leads to c3 calling
			// itself. c1 is inlined as a cellcall_c1 block and the call is rewritten, while the c2
			// chain yields a circularity error after the header.
			Func<string, string> cells = ord => ord == "c1" ? "Return(\"one\")" : "Return(Cell(\"c3\"))";
			var done = DoScript.Walker.Contextualize("x = Cell(\"c1\")", 7, 2, "a", cells);
			Assert.Contains("<cellcall_c1 env=\"n\" >", done);
			Assert.EndsWith("x = cellcall_c1()" + Environment.NewLine, done);
			Assert.StartsWith("script_contextualized=1\r\nERROR: Math circularity: Cell(c3)", DoScript.Walker.Contextualize("x = Cell(\"c2\")", 7, 2, "a", cells));
		}

		const string SumGrammar =
			"<grammar mainrule='sum' xmlns:c='charset' xmlns:t='token'>" +
			"<c:digit>[0-9]</c:digit><t:number>digit+</t:number><t:sign asAttribute='yes'>-</t:sign>" +
			"<sum><term>[sign] number</term> { '+' term }</sum></grammar>";

		[Fact]
		public void GrammarLoadsParsesAndNavigates()
		{
			var g = new global::Grammar.Grammar();
			Assert.Null(g.LoadGrammar(SumGrammar));
			// Three terms match. Index 1 is zero-based, giving 22 and its term's "-". The text of
			// /sum leaves out that sign, giving "1 + 22+ 3\n".
			var tree = g.Parse("1 + -22+ 3\n");
			Assert.Equal("yes", tree.IsValid);
			Assert.Equal(3, tree.GetCount("//term"));
			Assert.Equal("22", tree.GetValue("//number", 1));
			Assert.Equal("-", tree.GetSubTree("//term", 1).GetValue("@sign"));
			Assert.Equal("1 + 22+ 3\n", tree.GetValue("/sum"));
			Assert.Equal("no", g.Parse("1 + + 3").IsValid);
			// Col 2 is the `+` in " + 3". A failed parse reports its error at /grammar/@error.
			Assert.Equal("Line 1 Col 2: number or sign expected.", g.Parse(" + 3").GetValue("/grammar/@error"));
			Assert.Equal("[sign] number", g.AsXml.Elements("term").Single().Value);
		}

		// A token built from another token loads whether or not that token was compiled first.
		[Fact]
		public void GrammarTokenUsesEarlierToken()
		{
			var g = new global::Grammar.Grammar();
			Assert.Null(g.LoadGrammar("<grammar xmlns:c='charset' xmlns:t='token'><c:digit>[0-9]</c:digit><t:number>digit+</t:number>" +
				"<t:amount>number[.]number</t:amount><total>amount { ',' amount }</total></grammar>"));
			var tree = g.Parse("1.50, 22.05\n");
			Assert.Equal("yes", tree.IsValid);
			Assert.Equal("22.05", tree.GetValue("//amount", 1));
		}

		[Fact]
		public void GrammarReportsBadDefinitions()
		{
			var g = new global::Grammar.Grammar();
			// An unbalanced parenthesis names the failing rule, and an undefined name is reported
			// as an unknown component. After a failed load, Parse answers "no".
			Assert.StartsWith("Error(s) parsing rule 'a'", g.LoadGrammar("<grammar><a>( b</a><b>'x'</b></grammar>"));
			Assert.Contains("unknown component: c", g.LoadGrammar("<grammar><a>b c</a><b>'x'</b></grammar>"));
			Assert.Equal("no", g.Parse("x").IsValid);
		}

		// A string with backslashes keeps them through Walker's re-rendering.
		[Fact]
		public void ContextualizeKeepsBackslashes()
		{
			// The C# literal puts doubled backslashes in the script text, which the script reads
			// as single ones. Rendering and reparsing must keep them single.
			var done = DoScript.Walker.Contextualize("d = FormDate()\r\np = \"C:\\\\loans\\\\a.txt\"", 7, 2, "a");
			var again = new DoScript.Compiler { Src = done };
			Assert.True(again.Parse());
			Assert.Equal("C:\\loans\\a.txt", ((DoScript.Constant)((DoScript.AssignStatement)again.Parsed.Last()).rhs).value);
		}
	}

	// Scripts run by a folder (its ExecuteScript) over the folder database and the local server.
	[Collection("ServicePath")]
	public class FolderScriptTests : IClassFixture<LocalServerFixture>
	{
		readonly LocalServerFixture fx;
		public FolderScriptTests(LocalServerFixture f) { fx = f; CT.Values.EditPoint.ServicePath = f.Server.ServicePath; }

		// CreateObject takes the spec MakeSpec writes (entries after their lengths, joined).
		[Fact]
		public void CreateObjectTakesMakeSpecsSpec()
		{
			var f = DataSpaceTests.Factory();
			Assert.True(f.New());
			// The two specs are joined with + and passed to CreateObject, which makes a 1.CT
			// record carrying both fields.
			var made = f.Container.MainFolder.ExecuteScript("t", "s = MakeSpec(\"CT1\" \"Cy\") + MakeSpec(\"CT4101\" \"Revolving Debt\")\nReturn(CreateObject(\"1\" \"CT\" s \"w\"))");
			var liab = Assert.IsAssignableFrom<BriveRex.CTDataProviderBase>(made);
			Assert.Equal("Cy", liab.GetValueOf("CT1"));
			Assert.Equal("Revolving Debt", liab.GetValueOf("CT4101"));
		}

		// The company calendar (March 2024, Monday the 4th closed) answers a script's if.
		[Fact]
		public void IfIsBusinessDayTakesTheTrueBranch()
		{
			var start = new DateTime(2024, 3, 1);
			var bytes = new byte[4];
			// Bit i is set when day i of March 2024 is a weekend or the 4th. The 31 bits fit in 4
			// bytes, with BitArray.CopyTo putting bit 0 in the low bit of byte 0. The bytes are
			// sent base64-encoded as the element's content.
			new System.Collections.BitArray(Enumerable.Range(0, 31).Select(i => start.AddDays(i)).Select(d => d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday || d.Day == 4).ToArray()).CopyTo(bytes, 0);
			var set = new CT.Net.WebManager { Url = fx.Https("datahws2.aspx") };
			set.SetParam("method", "SetScopedData");
			set.AppendData("changeto=" + new System.Xml.Linq.XElement("bizdays", new System.Xml.Linq.XAttribute("target", "loan"), new System.Xml.Linq.XAttribute("company", "bizco.bizdays"),
				new System.Xml.Linq.XAttribute("start", "2024-03-01"), new System.Xml.Linq.XAttribute("end", "2024-03-31"), Convert.ToBase64String(bytes)));
			set.FetchOrThrow();
			var f = DataSpaceTests.Factory();
			Assert.True(f.New());
			var db = f.Container.MainFolder;
			// The owner named bizco matches the company in the posted bizdays key.
			var owner = new CT.User(12, System.Xml.Linq.XElement.Parse("<user username='bizco'/>"), null);
			f.Session.SetGenerator<CT.User>("OwnerObject", m => owner);
			new ExtendedDataSpace.PresentationDS { SessionInfo = f.Session };
			// Polls until Tuesday the 5th reads as open, before checking the branches. Monday the
			// 4th is marked closed, so the expected result is "open shut".
			DataSpaceTests.Until(() => "" + db.ExecuteScript("t", "Return(IsBusinessDay(\"2024-03-05\"))"), r => r == "yes" || r == "True");
			Assert.Equal("open shut", db.ExecuteScript("t", "if IsBusinessDay(\"2024-03-05\") a = \"open\" else a = \"shut\"\n" +
				"if IsBusinessDay(\"2024-03-04\") b = \"open\" else b = \"shut\"\nReturn(Concat(a \" \" b))"));
		}
	}
}
