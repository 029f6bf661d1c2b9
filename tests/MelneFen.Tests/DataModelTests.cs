using System;
using System.Linq;
using System.Xml.Linq;
using BriveRex;
using Xunit;

namespace MelneFen.Tests
{
	/// <summary>The data model of 006_BriveRex and 012_TorraVio: presets, issues, DNA.</summary>
	public class DataModelTests
	{
		static XElement Preset(string u, string v, params XElement[] whens)
		{
			return new XElement("Scope", whens, new XElement("u", new XAttribute("q", u), v));
		}
		static XElement When(string q, string v, string cmp = null)
		{
			var w = new XElement("when", new XAttribute("q", q), new XAttribute("v", v));
			if (cmp != null) w.SetAttributeValue("cmp", cmp);
			return w;
		}

		[Fact]
		public void EffectivePresetsFeedBackUntilSettled()
		{
			var raw = new XElement("datah",
				Preset("Tier", "big", When("State", ",CA,NV", "ANY"), When("Loan", "100", "GT")),
				Preset("Fee", "10", When("Tier", "big")),
				Preset("Fee", "99", When("Tier", "small"), When("Loan", "100", "LT")));
			var scope = new XElement("Scope", When("State", "NV"), When("Loan", "150"), When("Tier", "small"));

			var res = DHServer.EffectivePresets(raw, "loan", "acme", scope, true);

			var got = res.Element("Scope").Elements("u").ToDictionary(u => u.Attribute("q").Value, u => u.Value);
			Assert.Equal("big", got["Tier"]);
			Assert.Equal("10", got["Fee"]);
			Assert.Empty(res.Element("Scope").Elements("error"));
		}

		[Fact]
		public void EffectivePresetsReportACircleThatNeverSettles()
		{
			var raw = new XElement("datah", Preset("Tier", "big", When("Tier", "small")), Preset("Tier", "small", When("Tier", "big")));
			var scope = new XElement("Scope", When("Tier", "small"));

			var res = DHServer.EffectivePresets(raw, "loan", "acme", scope, true);

			Assert.Equal("Suspicion of scope circularity", res.Element("Scope").Element("error").Attribute("msg").Value);
		}
	}
}
