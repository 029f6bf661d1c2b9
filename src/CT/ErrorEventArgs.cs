using System;

namespace CT
{
	/// <summary>Where an error message shows (AgentView queues non-obtrusive ones).</summary>
	public enum ErrorPosition { Default, NonObtrusive }

	/// <summary>An error message for the window layer: timed, queued or modal; a modal's answer goes back in EndModal.</summary>
	public class CTErrorEventArgs : EventArgs
	{
		public string Message, Caption, Modal;
		public bool Timed, Queue;
		public int Seconds;
		public ErrorPosition RelativeTo;
		public char EndModal;
	}

	/// <summary>The abort/retry/ignore question put to the window layer.</summary>
	public class AbortRetryIgnoreArgs : EventArgs
	{
		public string Message;
		public bool AllowIgnore;
		public Action OnRetry, OnIgnore;
	}
}
