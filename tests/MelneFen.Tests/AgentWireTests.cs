using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace MelneFen.Tests
{
	/// <summary>AgentView's wiring (WPF doesn't run here): the jobs that read a folder or a form from their menu item sit in the lists' item menus.</summary>
	public class AgentWireTests
	{
		static XElement View()
		{
			var dir = new DirectoryInfo(System.AppContext.BaseDirectory);
			while (!File.Exists(Path.Combine(dir.FullName, "MelneFen.csproj"))) dir = dir.Parent;
			return XElement.Load(Path.Combine(dir.FullName, "016_MelneFen/src/MelneFen/AgentView.xaml"));
		}

		static string[] ItemMenu(XElement view, string list)
		{
			XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
			var lb = view.Descendants().Single(e => (string)e.Attribute(x + "Name") == list);
			return lb.Descendants().Where(e => e.Name.LocalName == "ContextMenu").Descendants()
				.Select(e => (string)e.Attribute("Click")).Where(c => c != null).ToArray();
		}

		[Fact]
		public void FolderAndFormJobsAreInTheirListsItemMenus()
		{
			var view = View();
			Assert.Subset(ItemMenu(view, "FolderList").ToHashSet(), new[] { "OnUndoCheckout", "OnFolderRename", "RefreshOneFolder", "LoadReadOnly", "OnSendSessionMessage", "MenuItem_Before_CommandBinding_KickInactiveCheckout" }.ToHashSet());
			Assert.Subset(ItemMenu(view, "FormsListSV").ToHashSet(), new[] { "SkipFormClicked", "RequireAgain", "explainnoprep", "ShowAudit" }.ToHashSet());
			Assert.Contains(view.Descendants().Where(e => e.Name.LocalName == "Grid"), g => (string)g.Attribute("MouseLeftButtonDown") == "RibbonItem_MouseLeftButtonDown" && g.Ancestors().Any(l => l.Name.LocalName == "ListBox.ItemTemplate"));
			Assert.DoesNotContain(view.Descendants().Where(e => e.Name.LocalName == "Button"), b => (string)b.Attribute("Click") == "SkipFormClicked" || (string)b.Attribute("Click") == "OnFolderRename");
		}
	}
}
