// The dictionary jobs.
using System;
using System.IO;
using System.Linq;
using CT;
using Xunit;

namespace MelneFen.Tests
{
	/// <summary>
	/// Covers the data dictionary: loading the XML into a Platform, lookups, inheritance and
	/// presence, end types, rejected input, the saved profile files and allocated FZ symbols.
	/// </summary>
	public class DictionaryTests
	{
		// AcceptChanges walks each persistable section's transactions and questions from id 1 on.
		const string Dict =
			"<?xml version='1.0'?><datadictionary>" +
			"<section ext='$$' author='Sys' description='System'><t id='1' description='Any'><q id='1' description='Created' type='D'/></t>" +
			"<t id='2' description='Root'/></section>" +
			"<section ext='AB' description='Loans'>" +
			"<t id='1' description='Loan'><inherit id='2' ext='$$'/>" +
			"<q id='1' description='Amount' type='$' length='12' precision='2'/>" +
			"<q id='2' description='Borrowers' type='T' backbone='1'><tags id='2' ext='AB'/></q>" +
			"<q id='3' description='Rate' type='%'><formula use='Derive' ret='number'><source>AB1*2</source><dependsOn>AB1 ~AB2</dependsOn></formula></q></t>" +
			"<t id='2' description='Borrower'/></section></datadictionary>";

		/// <summary>
		/// Builds a new Platform from Dict, so each test that calls it starts from its own loaded
		/// dictionary.
		/// </summary>
		static Platform Load()
		{
			var p = new Platform("test");
			p.LoadXml(Dict);
			return p;
		}

		[Fact]
		public void LoadXmlThenLookups()
		{
			var p = Load();
			// Transactions are named id then section ext, so "1.AB" is the Loan transaction.
			var loan = p.LookupTran("1.AB") as Tran;
			Assert.Equal("Loan", loan.Description);
			Assert.Equal("1.AB", loan.ToString());
			// Questions are named ext then id, so "AB1" is question 1 of section AB, Amount, whose
			// length='12' becomes CharLimit.
			var amt = p.LookupSymbol(null, "AB1") as SymbolInfo;
			Assert.Equal("Amount", amt.SName);
			Assert.Equal(12, amt.CharLimit);
			Assert.True(amt.isnumeric && amt.CanEdit);
			Assert.Same(loan, amt.Owner);
						// A slash path resolves to its last step, so this gives the AB2 symbol.
						var tags = p.SymbolFor(null, "x/y/AB2") as SymbolInfo;
			Assert.True(tags.islist);
			// The tags element of AB2 (id 2, ext AB) makes its Tags property the Borrower
			// transaction.
			Assert.Same(p.LookupTran("2.AB"), tags.Property(null, "Tags"));
			// backbone='1' on AB2 makes it the Loan's backbone.
			Assert.Same(tags, loan.Backbone);
			// a formula without bytecode only carries its dependencies: the question stays editable
			var rate = p.LookupSymbol(null, "AB3") as SymbolInfo;
			Assert.True(rate.editable);
			Assert.False(rate.defined);
			// The deps follow dependsOn "AB1 ~AB2", so deps[1] is AB2, and its leading tilde gives
			// the soft term type.
			Assert.Equal(TermType.soft, (rate.formula.deps[1] as Term).ttype);
			// inheritance is closed over the bases and $$1; presence follows ownership and inheritance
			Assert.True(loan.DerivedFrom(p.LookupTran("2.$$")));
			// 1.AB declares only 2.$$ as a base, yet it also derives from 1.$$.
			Assert.True(loan.DerivedFrom(p.LookupTran("1.$$")));
			Assert.False(p.LookupTran("2.AB").DerivedFrom(loan));
			Assert.True(loan.MayContain(p.LookupSymbol(null, "$$1")));
			// 2.AB declares no questions and inherits nothing, so the Loan's Amount is not present
			// in it.
			Assert.False(p.LookupTran("2.AB").MayContain(amt));
			Assert.Null(p.LookupTran("9.AB"));
			Assert.Null(p.LookupSymbol(null, "ZZ1"));
		}

		// A section whose ids start above 1 loads and gets its inheritance and presence.
		[Fact]
		public void LoadXmlTakesASectionWithoutTransactionOrQuestionOne()
		{
			var p = new Platform("test");
			// Adds a section CD whose only transaction is 2 and whose only question is 2, and Fee
			// inherits the Loan.
			p.LoadXml(Dict.Replace("</datadictionary>", "<section ext='CD' description='Fees'><t id='2' description='Fee'><inherit id='1' ext='AB'/>" +
				"<q id='2' description='Charge' type='$' length='12' precision='2'/></t></section></datadictionary>"));
			var fee = p.LookupTran("2.CD") as Tran;
			Assert.True(fee.DerivedFrom(p.LookupTran("1.AB")));
			Assert.True(fee.MayContain(p.LookupSymbol(null, "CD2")));
			// Presence runs from base to derived only, so the Loan cannot contain the Fee's
			// question.
			Assert.False(p.LookupTran("1.AB").MayContain(p.LookupSymbol(null, "CD2")));
		}

		[Fact]
		public void TranSetGivesEndTypes()
		{
			var p = Load();
			// Of the transactions deriving from 2.$$, only 1.AB is an end type, because 2.AB
			// inherits nothing.
			var ts = new TranSet(p.LookupTran("2.$$") as Tran);
			Assert.Equal(1, ts.EndCount);
			Assert.Equal("1.AB", ts.GetFinal(0).ToString());
			// Keeping only types derived from 2.AB drops 1.AB, which leaves no end types.
			ts.Intersect(p.LookupTran("2.AB") as Tran);
			Assert.Equal(0, ts.EndCount);
		}

		[Fact]
		public void LoadXmlRejectsBadDictionaries()
		{
			var p = new Platform("test");
			// The inherit now names 7.$$, which no section defines.
			var e = Assert.Throws<Exception>(() => p.LoadXml(Dict.Replace("<inherit id='2' ext='$$'/>", "<inherit id='7' ext='$$'/>")));
			Assert.Equal("Transaction '7.$$' declared but never defined", e.Message);
			// The second question's id is changed to 1, so AB1 is declared twice.
			e = Assert.Throws<Exception>(() => p.LoadXml(Dict.Replace("<q id='2' ", "<q id='1' ")));
			Assert.Equal("Attempt to redeclare question AB1", e.Message);
		}

		[Fact]
		public void SaveProfileWritesFilesThatReadBack()
		{
			var p = Load();
			// A new GUID gives each run its own directory, and the finally block deletes it.
			string dir = Path.Combine(Path.GetTempPath(), "dictsave" + Guid.NewGuid().ToString("N"));
			try
			{
				p.SaveProfile(dir);
				Assert.Equal("Title:Loans", File.ReadAllLines(Path.Combine(dir, "AB", "APPLIC.AB"))[0]);
				Assert.Equal(new[] { "Title:System", "Author:Sys" }, File.ReadAllLines(Path.Combine(dir, "$$", "APPLIC.$$")));
				// DDICT ends with the magic number and the record count; the offsets stand before them
				byte[] d = File.ReadAllBytes(Path.Combine(dir, "AB", "DDICT.AB"));
				// The last four bytes hold the record count, and AB has three questions.
				int n = LittleEndian.ToInt(d, d.Length - 4);
				Assert.Equal(3, n);
				Assert.Equal(unchecked((int)0xC00ECDE0), LittleEndian.ToInt(d, d.Length - 8));
				// For n = 3 the offset table starts 8 + 12 = 20 bytes before the end.
				int table = d.Length - 8 - 4 * n;
				Assert.Equal(0xff, d[table - 1]);
				for (int i = 0; i < n; i++)
				{
					int off = LittleEndian.ToInt(d, table + 4 * i);
					// Each record begins with its question id as a ushort, and the ids run 1 to n.
					Assert.Equal(i + 1, LittleEndian.ToUShort(d, off));
				}
				// question 3's record ends with its formula: 'F', the dependency list, the return type and the source
				int last = LittleEndian.ToInt(d, table + 8);
				// Reads from question 3's record up to the 0xff byte that comes before the table.
				string rest = System.Text.Encoding.ASCII.GetString(d, last, table - 1 - last);
				Assert.Contains("FD", rest);
				Assert.Contains("AB1*2", rest);
				byte[] t = File.ReadAllBytes(Path.Combine(dir, "AB", "TDICT.AB"));
				// TDICT.AB begins with the transaction count, 2, followed by the first id as a
				// ushort.
				Assert.Equal(2, LittleEndian.ToInt(t, 0));
				Assert.Equal(1, LittleEndian.ToUShort(t, 4));
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void DictumAllocatesAndFinds()
		{
			var p = Load();
			string err = null;
			// "12.2$Cost" gives length 12, precision 2, type $ and the description Cost, and the
			// returned name is FZ followed by a number.
			string fz = Dictum.Dictum.Allocate(null, p, "12.2$Cost", "7", ref err);
			Assert.Null(err);
			Assert.StartsWith("FZ", fz);
			var d = Dictum.Dictum.LookupFZ(int.Parse(fz.Substring(2)));
			Assert.Equal("Cost", d.desc);
			Assert.Equal(2, d.prec);
			Assert.True(d.defined && !d.editable);
			Assert.Same(d, p.LookupSymbol(null, fz));
			// an equal definition is the same symbol
			Assert.Equal(fz, Dictum.Dictum.GetDict("12.2$Cost", "7", p));
			Assert.Null(Dictum.Dictum.Allocate(null, p, "$Cost", "1", ref err));
			Assert.Equal("First argument must be of form ###.##Type(Description)  or ###Type(Description)", err);
			// A length of 70000 is above 65000, so it is rejected.
			Assert.Null(Dictum.Dictum.Allocate(null, p, "70000#", "1", ref err));
			Assert.Equal("The length specifier must be between 1 and 65000", err);
		}
	}
}
