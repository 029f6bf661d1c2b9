using System;
using CT;
using System.ComponentModel;

namespace BriveRex
{
	// Implemented as a specific data type because variable issues need this and we don't want to introduce general points of reference to
	// strings that are specified by the tested models.

	public class Acknowledgement : PropertyNotifier, IWaivable, INotifyPropertyChanged
	{
		public string FullComment { get; set; }

		/// <summary>
		/// An acknowledgement carries no waiver text, so assignments are ignored.
		/// </summary>
		public string ProposedWaiver { get { return null; } set {} }
		public bool NeedsExplanation { get { return false; } }

		bool ack=false;
		/// <summary>
		/// Both names are raised because WaiverValid is derived from the same flag.
		/// </summary>
		public bool Acknowledged { get { return ack; } set { ack = value; _Raise("Acknowledged"); _Raise("WaiverValid"); } }
		public bool WaiverValid { get { return ack; } }
		public DateTime? Noticed { get { return null; } }
		public DateTime? Expected { get { return null; } }
		public string Age { get { return null; } }
		/// <summary>
		/// There is nothing to commit, since all state is the in-memory flag.
		/// </summary>
		public void CommitWaiver() { }
	}
}
