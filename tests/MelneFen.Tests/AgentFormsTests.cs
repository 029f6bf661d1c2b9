using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using CT;
using Xunit;

namespace MelneFen.Tests
{
	/// <summary>016 AgentView's form navigation and issue answering, where it is plain logic.</summary>
	[Collection("ServicePath")] // sets the process-wide DefaultWebProxy and repository
	public class AgentFormsTests : IClassFixture<LocalServerFixture>
	{
		readonly LocalServerFixture fx;
		public AgentFormsTests(LocalServerFixture f) { fx = f; }

		[Fact]
		public void TheKeyTextOfASpotIsFoundByItsFormPartAndOrdinal()
		{
			Directory.CreateDirectory(Path.Combine(fx.Root, "keys"));
			new XElement("KeysByForm",
				new XElement("row", new XAttribute("KeyForm", 3), new XAttribute("KeyPart", 1), new XAttribute("KeyOrdinal", "_12"), new XAttribute("Key", "Return(MF1.AB1)")),
				new XElement("row", new XAttribute("KeyForm", 3), new XAttribute("KeyPart", 2), new XAttribute("KeyOrdinal", "_12"), new XAttribute("Key", "Return(MF1.AB2)")))
				.Save(Path.Combine(fx.Root, "keys", "keysbyform.xml"));
			var was = WebRequest.DefaultWebProxy;
			var wastarget = Repository.InProcess.Get<string>("Target");
			WebRequest.DefaultWebProxy = new WebProxy("http://" + fx.Server.ServicePath, true);
			Repository.InProcess.SetValue("Target", "keys");
			try
			{
				// as AgentView.5.cs asks for the key text of a spot (form, page, ord)
				var cols = new[] { "KeyForm", "KeyPart", "KeyOrdinal" };
				Assert.Equal("Return(MF1.AB2)", Repo.Data.Select("KeysByForm", "Key", cols, new object[] { 3, 2, "_12" }).FirstOrDefault()?.FirstOrDefault() as string);
				Assert.Null(Repo.Data.Select("KeysByForm", "Key", cols, new object[] { 3, 1, "_13" }).FirstOrDefault()?.FirstOrDefault());
			}
			finally { WebRequest.DefaultWebProxy = was; Repository.InProcess.SetValue("Target", wastarget); }
		}
	}
}
