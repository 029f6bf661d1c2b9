using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using CommonExtensions;

namespace BriveRex
{
	/// <summary>
	/// The presets editor's cell editors (as DecimalTabEnter): bound to the outcome when f is null,
	/// otherwise to Whens[f]; Tab or Return commits the value and raises Finished.
	/// </summary>
	static class TabEnter
	{
		internal static string PathFor(string f) { return f == null ? "property:Outcome" : "property:Whens[" + f + "]"; }
		internal static bool Finishes(KeyEventArgs e) { return e.Key == Key.Tab || e.Key == Key.Return; }
	}

	/// <summary>
	/// A choice cell: its choices are the item stream given, else the list's instances (key
	/// stored, display name shown), else the focus setting's choices.
	/// </summary>
	public class CBTabEnter : CTCombo, IValueEditor
	{
		public CBTabEnter(string f, FocusCollection.FocusSetting fset, ScopedListDef sld, string itemstream)
		{
			HorizontalAlignment = HorizontalAlignment.Left;
			MinWidth = 150;
			DataPath = TabEnter.PathFor(f);
			if (itemstream == null && sld != null)
				itemstream = Shova.BuildStream(sld.Instances.Select(i => new Shova { ShowValue = i.DisplayName, DataValue = i.Key }).ToList());
			if (itemstream == null && fset != null)
				itemstream = Shova.BuildStream(fset.Matches.Select(k => new Shova { ShowValue = k, DataValue = k }).ToList());
			ItemStream = itemstream;
			PreviewKeyDown += (s, e) => { if (TabEnter.Finishes(e)) { e.Handled = true; Flush(); Finished?.Invoke(this, EventArgs.Empty); } };
		}
		public void PrepareToShow() { this.SetFocusOnOrWithin(false); }
		public void Flush() { rdb.Commit(); }
		public event EventHandler Finished;
	}

	/// <summary>A text cell.</summary>
	public class TextBoxOnTabEnter : BindableTextBox, IValueEditor
	{
		public TextBoxOnTabEnter(string f)
		{
			HorizontalAlignment = HorizontalAlignment.Left;
			MinWidth = 150;
			DataPath = TabEnter.PathFor(f);
		}
		public void PrepareToShow() { this.SetFocusOnOrWithin(false); }
		public void Flush() { rdb.Commit(); }
		public event EventHandler Finished;
		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			if (!TabEnter.Finishes(e)) { base.OnPreviewKeyDown(e); return; }
			e.Handled = true;
			Flush();
			Finished?.Invoke(this, EventArgs.Empty);
		}
		object IValueEditor.DataContext { get => DataContext; set => DataContext = value; }
	}
}
