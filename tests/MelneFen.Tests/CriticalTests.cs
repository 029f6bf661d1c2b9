using System.Xml.Linq;
using BriveRex;
using CT;
using Xunit;

namespace MelneFen.Tests
{
	/// <summary>What AgentView's critical-issues tab asks of an issue: its verdict (Okay) and whether input meets it (fixable).</summary>
	public class CriticalTests
	{
		/// <summary>A data object answering its values by path.</summary>
		class Ctx : TestProvider
		{
			public override object GetValueOf(IHandle h, string path) { object v; return data.TryGetValue(path, out v) ? v : null; }
		}

		[Fact]
		public void AnUnmetDataTestIsFixableByInputUnlikeAFormOrATodo()
		{
			var ctx = new Ctx();
			ctx.data["CT5"] = "";
			var name = new Issue(null, XElement.Parse("<issue about='CT5' required='True' noprint='True'/>")) { DBForced = ctx };
			var form = new Issue(null, XElement.Parse("<issue about='forms:12/1/x' required='True'/>")) { DBForced = ctx };
			var todo = new Issue(null, XElement.Parse("<issue about='CT5'/>")) { DBForced = ctx };

			using (new MTWaits()) // the issue's accessors compute at once, not behind pool work
			{
				Assert.Equal(new bool?[] { false, false }, new[] { name.Okay, todo.Okay });
				Assert.Equal(new[] { true, false, false }, new[] { name.fixable(), form.fixable(), todo.fixable() });
				ctx.data["CT5"] = "Ann";
				name.Invalidate(Issue._about);
				Assert.True(name.Okay);
			}
		}
	}
}
