using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BriveRex
{
	/// <summary>
	/// A prompt row: the input on the left (column 0), a gap, and its prompt on the right
	/// (column 2). With Fifty50 (inherited) the two sides share the width evenly; otherwise the
	/// prompt takes what it needs.
	/// </summary>
	public class VisionGrid : Grid
	{
		public static readonly DependencyProperty Fifty50Property = DependencyProperty.RegisterAttached("Fifty50", typeof(bool), typeof(VisionGrid),
			new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits, OnFifty50Changed));
		public static bool GetFifty50(UIElement u) { if (u == null) return false; return (bool)u.GetValue(Fifty50Property); }
		public static void SetFifty50(UIElement u, bool v) { if (u == null) return; u.SetValue(Fifty50Property, v); }

		static void OnFifty50Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var vg = d as VisionGrid;
			if (vg != null) vg.Columns();
		}

		public VisionGrid()
		{
			ColumnDefinitions.Add(new ColumnDefinition());
			ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
			ColumnDefinitions.Add(new ColumnDefinition());
			Columns();
		}

		void Columns()
		{
			bool even = GetFifty50(this);
			ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
			ColumnDefinitions[2].Width = even ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
		}

		/// <summary>
		/// The text of the prompt side.
		/// </summary>
		public string RightText
		{
			get
			{
				var right = Children.OfType<UIElement>().FirstOrDefault(c => GetColumn(c) == 2);
				var tb = right as TextBlock;
				if (tb != null) return tb.Text;
				var cc = right as ContentControl;
				if (cc != null) return cc.Content as string;
				return null;
			}
		}

		/// <summary>
		/// Binds the bound inputs of the row again (their data path or context changed).
		/// </summary>
		public void Rebind()
		{
			foreach (var b in Children.OfType<ICTBindable>().ToList()) b.Rebind();
		}
	}
}
