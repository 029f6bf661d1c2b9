using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Barcoding;
using BriveRex;
using CT;
using GenCode128;
using Xunit;

namespace MelneFen.Tests
{
	public class ControlsTests
	{
		static int[] Modules(params int[] codes)
		{
			return codes.SelectMany(c => Code128Code.Patterns[c].Select(ch => (ch - '0') * 2)).ToArray();
		}

		[Fact]
		public void Code128BarsAreStartDataChecksumStop()
		{
			var e = new BarEncoder { BarcodeType = BarEncoder.BarcodeEnum.Code128, Data = "AB" };
			e.encode();
			// start B 104, 'A' 33, 'B' 34, checksum (104 + 33 + 2*34) % 103 = 102, stop 106
			Assert.Equal(Modules(104, 33, 34, 102, 106), e.EncodedData.barwidths);
			Assert.True(e.EncodedData.startsBlack);
			Assert.Equal("AB", e.HumanText);
		}

		[Fact]
		public void Code128ShiftsALoneCharacterOfTheOtherSet()
		{
			// tab is set A only, 'a' set B only: start B, shift 98, tab 73, 'a' 65
			Assert.Equal(new[] { 104, 98, 73, 65, (104 + 98 + 2 * 73 + 3 * 65) % 103, 106 }, new Code128Content("\ta").Codes);
			// two set A characters in a row switch the set (101) instead
			Assert.Equal(new[] { 104, 65, 101, 73, 73 }, new Code128Content("a\t\t").Codes.Take(5).ToArray());
		}

		[Fact]
		public void Code39AddsCheckCharacterAndQuietZones()
		{
			var e = new BarEncoder { BarcodeType = BarEncoder.BarcodeEnum.Code39, Data = "a1", CheckDigit = true, AddQuiet = true };
			e.encode();
			// A = 10, 1 = 1: check character 11 = 'B'
			Assert.Equal("*A1B*", e.HumanText);
			var w = e.EncodedData.barwidths;
			Assert.False(e.EncodedData.startsBlack);
			Assert.Equal(2 + 5 * 9 + 4, w.Length);
			// '*' = n w n n w n w n n after the quiet zone
			Assert.Equal(new[] { 20, 2, 5, 2, 2, 5, 2, 5, 2, 2, 2 }, w.Take(11).ToArray());
			Assert.Throws<ArgumentException>(() => new Code39().encode("a_b", false, false));
		}

		[Fact]
		public void ZeroWidthJoinsNeighbours()
		{
			var r = new BarCodeResult();
			r.SetWidths(new[] { 2, 1, 0, 3, 4, 0 });
			Assert.Equal(new[] { 2, 4, 4 }, r.barwidths);
		}
		class Loan : TestProvider
		{
			public override object GetValueOf(IHandle h, string path) { object v; return data.TryGetValue(path, out v) ? v : null; }
			public override object SetValueOf(string path, object val, SetFlags flgs) { data[path] = val; return this; }
		}

		[Fact]
		public void TailorPatternWritesAndReadsBackAShape()
		{
			// quarterly payments from March: March, June, September, December are scheduled
			var loan = new Loan();
			loan.data["CT702"] = new DateTime(2020, 3, 1);
			loan.data["CT92"] = 4;
			loan.data["CT13615"] = "";
			var p = new TailorPattern { Context = loan };
			Assert.Equal("", p.PaymentShape);
			Assert.True(p.Months.All(m => m.IsAmortized));
			Assert.Equal(new[] { 3, 6, 9, 12 }, p.Months.Where(m => m.Scheduled).Select(m => m.MonthNum));
			p.Months[5].IsSkip = true; // June, the second payment of the year
			var shape = XElement.Parse((string)loan.data["CT13615"]);
			Assert.Equal(new[] { "normal", "skip", "normal", "normal" }, shape.Element("repeat").Elements("pmt").Select(x => (string)x.Attribute("type")));
			// five payments: one whole year repeated, then the first payment again, then normal
			p.RepeatUntil = 5;
			shape = XElement.Parse((string)loan.data["CT13615"]);
			Assert.Equal("1", (string)shape.Element("repeat").Attribute("times"));
			var again = new TailorPattern { Context = loan };
			Assert.NotNull(again.PaymentShape);
			Assert.Equal(5, again.RepeatUntil);
			Assert.True(again.Months[5].IsSkip && again.Months[2].IsAmortized);
			// a shape it cannot show gives all normal months
			loan.data["CT13615"] = "<shape><pmt type='set' increase='5'/></shape>";
			Assert.True(new TailorPattern { Context = loan }.Months.All(m => m.IsAmortized));
		}

		class Field { public int X { get; set; } }

		[Fact]
		public void ValueGrouperShowsTheCommonValueAndWritesAll()
		{
			var a = new Field { X = 3 }; var b = new Field { X = 3 };
			var g = new ValueGrouper("X");
			g.Add(a); g.Add(b);
			// Out reads the cached value (worked out in the background), so each check settles it first
			Func<object> settled = () => CoreTests.Settle(g.pull_out.Get);
			Assert.Equal(3, settled());
			b.X = 4;
			g.pull_out.SetDirty();
			Assert.Null(settled());
			g.Out = 7;
			Assert.Equal(new[] { 7, 7 }, new[] { a.X, b.X });
			Assert.Equal(7, settled());
			g.Out = null; // a value type takes its default
			Assert.Equal(0, a.X);
		}

		[Fact]
		public void WrappedFillCutsAFirstWordWiderThanTheLine()
		{
			const string text = "Supercalifragilisticexpialidocious is a long word";
			var r = (TextWrapped.WrappedFillResult)TextWrapped.WrappedFill(null, text, "{\"fontfamily\":\"DejaVu Sans\",\"fontsize\":12,\"lines\":[60,60,60,60,60,60,60,60,60,60,60,60]}");
			// the word is cut across lines instead of leaving empty lines and all the text over
			Assert.Null(r.Leftover);
			Assert.Equal(text.Replace(" ", ""), r.Lines(0, 12).Replace("\r\n", "").Replace(" ", ""));
		}

		[Fact]
		public void HighlighterHoldsOneKey()
		{
			var h = new Highlighter();
			Assert.True(h[null]); // nothing highlighted
			h["a"] = true;
			h["b"] = false; // not the current key: no change
			Assert.True(h["a"]);
			h["b"] = true; // moves the highlight
			Assert.False(h["a"]);
			h["b"] = false;
			Assert.True(h[null]);
		}
	}
}
