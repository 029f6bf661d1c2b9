using System;
using System.ComponentModel;
using System.Windows;

namespace CTDev
{
	/// <summary>
	/// An IEditor with one action: a button labelled with the given name (or "..." when the name is
	/// null) that hands Targ to the given action. A null action gives no button; there is no second
	/// action.
	/// </summary>
	public class SimpleEditor : IEditor
	{
		readonly SimpleAction main;

		public SimpleEditor(string name, Action<object> action)
		{
			if (action != null) main = new SimpleAction(this, name, action);
		}

		public object Targ { get; set; }

		public IEditorAction Main { get { return main; } }

		public IEditorAction Second { get { return null; } }

		class SimpleAction : IEditorAction
		{
			readonly SimpleEditor owner;
			readonly string name;
			readonly Action<object> action;

			public SimpleAction(SimpleEditor owner, string name, Action<object> action)
			{
				this.owner = owner;
				this.name = name;
				this.action = action;
			}

			public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }

			public void OnButtonPress(object o, RoutedEventArgs args)
			{
				action(owner.Targ);
			}

			public bool ButtonEnabled { get { return true; } }
			public Visibility ButtonVisible { get { return Visibility.Visible; } }
			public object ButtonContent { get { return name ?? "..."; } }
		}
	}
}
