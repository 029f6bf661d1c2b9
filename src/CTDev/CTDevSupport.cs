using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BriveRex;
using CT;

namespace CTDev
{
	/// <summary>
	/// The forms developer's in-place tools: a property page for a control showing its
	/// [DevProperty] properties (F4 on a focused control, or Ctrl+Shift with the right button, for a
	/// developer), and the report of every change a developer makes (DevelopmentAction).
	/// </summary>
	public static class CTDevSupport
	{
		/// <summary>
		/// Opens the formula debugger for a symbol in a context; assigned by the program.
		/// </summary>
		public static Action<CTDataProviderBase, string> ToDebugMath = null;

		/// <summary>
		/// Raised for each change made through development (the control, the property, its value).
		/// </summary>
		public static event Action<object, string, object> DevelopmentAction;

		/// <summary>
		/// The block of inputs the developer is binding in, followed by the global picker.
		/// </summary>
		public class BindingEditor : PropertyNotifier
		{
			public static BindingEditor MyEditor = new BindingEditor();
			string blockname;
			public string InputBlockName { get { return blockname; } set { if (blockname == value) return; blockname = value; _Raise("InputBlockName"); } }
		}

		static readonly WeakSet<FrameworkElement> keyed = new WeakSet<FrameworkElement>();
		static readonly WeakSet<FrameworkElement> moused = new WeakSet<FrameworkElement>();

		class WeakSet<T> where T : class
		{
			readonly System.Runtime.CompilerServices.ConditionalWeakTable<T, object> t = new System.Runtime.CompilerServices.ConditionalWeakTable<T, object>();
			public bool Add(T k) { object o; lock (t) { if (t.TryGetValue(k, out o)) return false; t.Add(k, k); return true; } }
		}

		/// <summary>
		/// F4 on the control opens its property page, for a developer.
		/// </summary>
		public static void PrepareDevelopment(FrameworkElement fe)
		{
			if (fe == null || !keyed.Add(fe)) return;
			fe.PreviewKeyDown += (s, e) =>
			{
				if (e.Key != Key.F4 || !Tip.IsDeveloper()) return;
				e.Handled = true;
				ShowPropertyPage(fe);
			};
		}

		/// <summary>
		/// Ctrl+Shift with the right button on the control opens its property page, for a developer.
		/// </summary>
		public static void PrepareMouseDevelopment(FrameworkElement fe)
		{
			if (fe == null || !moused.Add(fe)) return;
			fe.PreviewMouseRightButtonDown += (s, e) =>
			{
				if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != (ModifierKeys.Control | ModifierKeys.Shift) || !Tip.IsDeveloper()) return;
				e.Handled = true;
				ShowPropertyPage(fe);
			};
		}

		public static void OnDevelopmentAction(object onobj, string property, object value)
		{
			DevelopmentAction?.Invoke(onobj, property, value);
		}

		/// <summary>
		/// A window listing the object's [DevProperty] properties: check boxes for IsBoolean,
		/// drop-downs for Enumerable, text otherwise (several lines for MultiLine and IsSymbolList),
		/// read-only where asked, and the actions of an EditorType beside the value. Edits are
		/// written back at once.
		/// </summary>
		public static void ShowPropertyPage(object o)
		{
			if (o == null) return;
			var uie = o as UIElement;
			if (uie != null) BindingEditor.MyEditor.InputBlockName = Input.GetBlockName(uie);
			var grid = new Grid { Margin = new Thickness(6) };
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			var props = o.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
				.Select(p => new { p, a = p.GetCustomAttributes(typeof(DevPropertyAttribute), true).OfType<DevPropertyAttribute>().FirstOrDefault() })
				.Where(x => x.a != null && x.p.CanRead && x.p.GetIndexParameters().Length == 0).ToList();
			foreach (var x in props)
			{
				var p = x.p; var a = x.a;
				int row = grid.RowDefinitions.Count;
				grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				var label = new TextBlock { Text = a.LabelToUse ?? p.Name, Margin = new Thickness(0, 2, 6, 2) };
				Grid.SetRow(label, row);
				grid.Children.Add(label);
				bool ro = a.ReadOnly || !p.CanWrite;
				var binding = new System.Windows.Data.Binding(p.Name) { Source = o, Mode = ro ? System.Windows.Data.BindingMode.OneWay : System.Windows.Data.BindingMode.TwoWay };
				FrameworkElement editor;
				if (a.IsBoolean)
				{
					var cb = new CheckBox { IsEnabled = !ro };
					cb.SetBinding(CheckBox.IsCheckedProperty, binding);
					editor = cb;
				}
				else if (a.Enumerable != null && a.Enumerable.IsEnum)
				{
					var cb = new ComboBox { ItemsSource = Enum.GetValues(a.Enumerable), IsEnabled = !ro };
					cb.SetBinding(ComboBox.SelectedItemProperty, binding);
					editor = cb;
				}
				else
				{
					bool multi = a.MultiLine || a.IsSymbolList;
					var tb = new TextBox { IsReadOnly = ro, AcceptsReturn = multi, TextWrapping = multi ? TextWrapping.Wrap : TextWrapping.NoWrap, MinHeight = multi ? 60 : 0, MaxHeight = 300, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
					binding.UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus;
					tb.SetBinding(TextBox.TextProperty, binding);
					editor = tb;
				}
				editor.Margin = new Thickness(0, 2, 0, 2);
				Grid.SetRow(editor, row);
				Grid.SetColumn(editor, 1);
				grid.Children.Add(editor);
				var ed = a.EditorType == null ? null : Activator.CreateInstance(a.EditorType) as IEditor;
				if (ed != null)
				{
					ed.Targ = o;
					var buttons = new StackPanel { Orientation = Orientation.Horizontal };
					foreach (var act in new[] { ed.Main, ed.Second }.Where(m => m != null))
					{
						var b = new Button { Content = act.ButtonContent, IsEnabled = act.ButtonEnabled, Visibility = act.ButtonVisible, Margin = new Thickness(4, 2, 0, 2) };
						b.Click += act.OnButtonPress;
						buttons.Children.Add(b);
					}
					Grid.SetRow(buttons, row);
					Grid.SetColumn(buttons, 2);
					grid.Children.Add(buttons);
				}
			}
			var w = new Window
			{
				Title = "Properties - " + o.GetType().Name + ((o as FrameworkElement)?.Name is string n && n.Length > 0 ? " " + n : string.Empty),
				Content = new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
				Width = 480,
				SizeToContent = SizeToContent.Height,
				MaxHeight = 700,
				Owner = Repository.InProcess.Get<Window>("MainWindow"),
			};
			w.Show();
		}

		/// <summary>
		/// The element of the page's XAML that made the control: the one with its name, else the
		/// one of its type standing at the same place among the page's controls of that type.
		/// fpage is the page around the control; le a failure to read the page's XAML.
		/// </summary>
		public static System.Xml.Linq.XElement CorrespondingXml(object o, out FormPage fpage, out Exception le)
		{
			fpage = null; le = null;
			var fe = o as DependencyObject;
			for (var p = fe; p != null && fpage == null; p = LogicalTreeHelper.GetParent(p) ?? (p is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(p) : null))
				fpage = p as FormPage;
			if (fpage == null) return null;
			var top = fpage.ContentAsXml;
			if (top == null) { le = fpage.LoadError; return null; }
			var name = (o as FrameworkElement)?.Name;
			if (!string.IsNullOrEmpty(name))
				return top.DescendantsAndSelf().FirstOrDefault(x => x.Attributes().Any(a => a.Name.LocalName == "Name" && a.Value == name));
			var tn = o.GetType().Name;
			var same = new System.Collections.Generic.List<object>();
			Action<object> walk = null;
			walk = d => { if (d.GetType().Name == tn) same.Add(d); if (d is DependencyObject) foreach (var c in LogicalTreeHelper.GetChildren((DependencyObject)d)) walk(c); };
			walk(fpage.Content ?? fpage);
			int at = same.IndexOf(o);
			if (at < 0) return null;
			return top.DescendantsAndSelf().Where(x => x.Name.LocalName == tn).ElementAtOrDefault(at);
		}
	}
}
