using System;
using System.Linq;
using Barcoding;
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
	}
}
