using System;

namespace BriveRex
{
	/// <summary>
	/// Options of a timed notice (ErrorManager.DoTimedNotification). The default display uses
	/// alert and dropaction; relativeto and initialdelay are for a host's own display.
	/// </summary>
	public class TimedNotificationDetails
	{
		/// <summary>
		/// Shown in alert colours (white on red).
		/// </summary>
		public bool alert;
		/// <summary>
		/// Run when the notice goes away.
		/// </summary>
		public Action dropaction;
		/// <summary>
		/// The element the notice is placed by.
		/// </summary>
		public object relativeto;
		/// <summary>
		/// Milliseconds to wait before the notice shows, so quick work shows none.
		/// </summary>
		public int initialdelay;
	}
}
