using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using BriveRex;
using CT;
using CTData;

namespace TorraVio
{
	/// <summary>
	/// Draws dna input outlines (015 dnaedit, 016 AgentView, 007 DnaRender through "RenderDNA") as
	/// WPF: a prompt and an editor for each input, a titled group for each struct, one group per
	/// item of a list, each editor kept in step with its path in the data context (a
	/// CTDataProviderBase) and setting it when the user leaves it.
	/// </summary>
	public static class Render
	{
		/// <summary>The host's view of an input that has no editor here (an issue, for one); null leaves it out.</summary>
		public static Func<InputSpec, FrameworkElement> GetDetails;

		public static Task<FrameworkElement> RenderDNA(XElement dna, bool rootismain)
		{
			return AsXAMLTree(dna, rootismain, true, true);
		}

		/// <summary>Every input of the outline in one flat run.</summary>
		public static Task<FrameworkElement> AsXAML(XElement dna, bool rootismain, bool withheaders)
		{
			var flat = DnaDocument.Flatten(Wraps(dna), rootismain);
			return Task.FromResult(RenderTree(DnaDocument.ArrangeAsTree(flat), withheaders));
		}

		/// <summary>The outline as a tree: lists and context changes stay groups; sorted by the nodes' sort keys when asked.</summary>
		public static Task<FrameworkElement> AsXAMLTree(XElement dna, bool rootismain, bool withheaders, bool sorted)
		{
			var wr = Wraps(dna);
			if (sorted) DnaDocument.AssignSort(wr);
			var flat = DnaDocument.PartialFlatten(wr, rootismain);
			if (sorted) DnaDocument.SortKeySort(flat);
			return Task.FromResult(RenderTree(DnaDocument.ArrangeAsTree(flat), withheaders));
		}

		/// <summary>
		/// The usable nodes of an outline, each with its usable nodes below it: an outline of markers
		/// (N&lt;id&gt;, as DnaDocument.Serialize writes them) stands for the loaded dna's nodes.
		/// </summary>
		static List<DnaDocument.Wrap> Wraps(XElement dna)
		{
			if (dna == null) return new List<DnaDocument.Wrap>();
			var dd = Repository.InProcess.Get<DnaDocument>("dna");
			if (dd != null && dna.Elements().Any(DnaDocument.Marker.IsMarker)) return dd.Deserialize(dd.DeserializeList(dna)) ?? new List<DnaDocument.Wrap>();
			return new DnaDocument.Wrap(dna).Children.Select(Grown).ToList();
		}
		static DnaDocument.Wrap Grown(DnaDocument.Wrap w)
		{
			w.FilteredChildren = w.Children.Select(Grown).ToList();
			return w;
		}

		public static FrameworkElement RenderTree(List<IVisualElement> tree)
		{
			return RenderTree(tree, true);
		}

		static FrameworkElement RenderTree(List<IVisualElement> tree, bool withheaders)
		{
			if (tree == null) return null;
			var panel = new StackPanel();
			foreach (var fe in tree.Select(ve => RenderOne(ve, withheaders)).Where(fe => fe != null))
				panel.Children.Add(fe);
			return panel;
		}

		static FrameworkElement RenderOne(IVisualElement ve, bool withheaders)
		{
			var ls = ve as ListSpec;
			if (ls != null) return ListOf(ls, withheaders);
			var ins = ve as InputSpec;
			if (ins == null) return null;
			switch (ins.FieldType)
			{
				case "omit":
					return null;
				case "shift":
				case "list":
					return Group(withheaders ? ins.prompt : null, RenderTree(ins.Children, withheaders));
				case "output":
					var tb = new TextBlock { TextWrapping = TextWrapping.Wrap };
					new Link(tb, ins.valuebinding, v => tb.Text = Policy.Cast.ToString(v));
					return Row(ins.prompt, tb);
				case "checkbox":
					string yes = ins.options?.Length > 1 ? ins.options[1].DataValue : bool.TrueString;
					string no = ins.options?.Length > 0 ? ins.options[0].DataValue : bool.FalseString;
					var cb = new CheckBox();
					var cl = new Link(cb, ins.valuebinding, v => cb.IsChecked = Policy.Cast.ToString(v) == yes);
					cb.Click += (s, e) => cl.Set(cb.IsChecked == true ? yes : no);
					return Row(ins.prompt, cb);
				case "alpha":
				case "decimal":
				case "date":
					if (ins.hasoptions)
					{
						var co = new ComboBox { ItemsSource = ins.options, DisplayMemberPath = "ShowValue", SelectedValuePath = "DataValue" };
						var col = new Link(co, ins.valuebinding, v => co.SelectedValue = Policy.Cast.ToString(v));
						co.SelectionChanged += (s, e) => { if (co.IsKeyboardFocusWithin || co.IsDropDownOpen) col.Set(co.SelectedValue); };
						return Row(ins.prompt, co);
					}
					var ed = new TextBox();
					if (ins.maxlength < 64000) ed.MaxLength = ins.maxlength;
					var el = new Link(ed, ins.valuebinding, v => ed.Text = Policy.Cast.ToString(v));
					ed.LostFocus += (s, e) => el.Set(ed.Text);
					return Row(ins.prompt, ed);
				default:
					return GetDetails?.Invoke(ins);
			}
		}

		/// <summary>A group per item of the list at the spec's path, each item the data context of its inputs.</summary>
		static FrameworkElement ListOf(ListSpec ls, bool withheaders)
		{
			var items = new StackPanel();
			new Link(items, ls.valuebinding, v =>
			{
				items.Children.Clear();
				int n = 0;
				foreach (var item in CTDataProviderBase.StaticConvertToList(v))
				{
					var one = Group(ls.itemheader?.Static + " " + (++n), RenderTree(ls.Children, withheaders));
					one.DataContext = item;
					items.Children.Add(one);
				}
			});
			return Group(withheaders ? ls.listheader?.Static : null, items);
		}

		static FrameworkElement Group(string header, FrameworkElement content)
		{
			if (content == null || string.IsNullOrWhiteSpace(header)) return content;
			return new Expander { Header = header, Content = content, IsExpanded = true };
		}

		static FrameworkElement Row(string prompt, FrameworkElement editor)
		{
			var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
			var p = new TextBlock { Text = prompt ?? string.Empty, Width = 200, TextWrapping = TextWrapping.Wrap };
			DockPanel.SetDock(p, Dock.Left);
			row.Children.Add(p);
			row.Children.Add(editor);
			return row;
		}

		/// <summary>
		/// The smart data entries of a scheme for the company of db, each a group with the inputs
		/// of the scheme's dna over that entry (016 SchematicGrouper's "Manage Smart Data").
		/// </summary>
		public static FrameworkElement SmartDataManagerFrom(DnaDocument dd, Guid scheme, XElement dna, CTDataProviderBase db)
		{
			if (dna == null || db == null) return null;
			var company = db.getcompany(null);
			var entries = new SyncEval<List<CTDataProviderBase>>(h => SmartItems.LookupDeep(h, scheme, company, db)).Provide(TimeSpan.FromSeconds(4)) ?? new List<CTDataProviderBase>();
			var panel = new StackPanel();
			foreach (var entry in entries)
			{
				var one = Group(SmartItems.GetSmartDescription(null, entry) ?? scheme.ToString("N"), RenderDNA(dna, false).Result);
				one.DataContext = entry;
				panel.Children.Add(one);
			}
			if (!entries.Any()) panel.Children.Add(new TextBlock { Text = "No smart data entries." });
			return panel;
		}

		/// <summary>Keeps an element in step with one path of its data context: shows the value again when it changes, and sets it.</summary>
		sealed class Link
		{
			readonly FrameworkElement fe;
			readonly string path;
			readonly Action<object> show;
			Handle h;

			public Link(FrameworkElement e, string p, Action<object> s)
			{
				fe = e;
				path = p;
				show = s;
				fe.DataContextChanged += (o, a) => Refresh();
				fe.Loaded += (o, a) => Refresh();
				fe.Tag = this; // lives as long as the element
			}

			CTDataProviderBase Db { get { return fe.DataContext as CTDataProviderBase; } }

			void Refresh()
			{
				var db = Db;
				if (db == null || string.IsNullOrEmpty(path)) return;
				h = new Handle(() => fe.Dispatcher.BeginInvoke(new Action(Refresh)));
				var v = db.GetValueOf(h, path);
				show(v is Exception ? null : v);
			}

			public void Set(object v) { Db?.SetValueOf(path, v, SetFlags.DefaultNoSignals); }
		}
	}
}
