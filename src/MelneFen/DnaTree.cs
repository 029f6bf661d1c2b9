using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace MelneFen
{
	/// <summary>
	/// A tree of DNA input nodes (TorraVio.DnaDocument.Wrap): each node shows its header, or else its
	/// data point or element name, and its filtered children below it.
	/// </summary>
	public class DnaTree : TreeView
	{
		public DnaTree()
		{
			var label = new FrameworkElementFactory(typeof(TextBlock));
			label.SetBinding(TextBlock.TextProperty, new Binding("X") { Converter = new NodeLabel() });
			ItemTemplate = new HierarchicalDataTemplate { ItemsSource = new Binding("FilteredChildren"), VisualTree = label };
			MaxHeight = 500;
		}

		class NodeLabel : IValueConverter
		{
			public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c)
			{
				var x = value as System.Xml.Linq.XElement;
				if (x == null) return null;
				return (string)x.Attribute("header") ?? (string)x.Attribute("dpoint") ?? x.Name.LocalName;
			}
			public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c) { throw new System.NotSupportedException(); }
		}
	}
}
