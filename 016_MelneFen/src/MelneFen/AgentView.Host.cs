using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using BriveRex;

namespace MelneFen
{
	/// <summary>
	/// AgentView's members that its other files use and none defines: the window hosting it, the
	/// first Loaded (floating controls, the start link's folder).
	/// </summary>
	public partial class AgentView
	{
		/// <summary>The main window hosting this view (choosetarget sets it).</summary>
		public choosetarget Within { get; set; }
		public Window ParentWin { get { return (Window)Within ?? Window.GetWindow(this); } }

		bool wasloaded;
		/// <summary>
		/// The first time the view shows: floating controls open over it (ErrorManager.ShowFloater),
		/// and a start link's folder is opened, only when the link was made for this login.
		/// </summary>
		async void AgentView_Loaded(object sender, RoutedEventArgs e)
		{
			if (wasloaded) return;
			wasloaded = true;
			ErrorManager.ShowFloatingControl = ShowFloating;
			var app = Application.Current as App;
			if (app != null && app.FolderWasAssigned && app.FolderToLoad.HasValue)
				await LoadFolder(app.FolderToLoad.Value);
		}

		void ShowFloating(FrameworkElement content, FrameworkElement relativeto, object position, Action<object> donefloating)
		{
			var pop = new Popup
			{
				Child = content,
				PlacementTarget = relativeto ?? this,
				Placement = position == ErrorManager.FloatBareOnTop ? PlacementMode.Center : PlacementMode.Bottom,
				StaysOpen = false
			};
			pop.Closed += (s, a) => { if (donefloating != null) donefloating(null); };
			pop.IsOpen = true;
		}
	}
}
