using System;

namespace CT
{
	/// <summary>
	/// This is a class to make the foreground object wait for the background
	/// with the ability for multiple ability to start and end without
	/// depletion of the waiters.
	/// </summary>
	public class MTWaits : IDisposable
	{
		EnhancedSyncContext disposeon = null;
		/// <summary>
		/// Counts a block only when created on the main thread. Dispose undoes exactly one count
		/// and never goes below zero, and a second Dispose does nothing.
		/// </summary>
		public MTWaits()
		{
			var cur = EnhancedSyncContext.Cur();
			if (cur == null)
				return;
			if (!cur.IsInMainThread())
				return;
			disposeon = cur;
			cur.BlockInMainThread++;
		}

		public void Dispose()
		{
			var nd = disposeon;
			if (nd == null)
				return;
			disposeon = null;
			if (nd.BlockInMainThread>0)
				nd.BlockInMainThread--;
		}

		//obsolete
		internal static int mainthreadwaits=0;
		/// <summary>
		/// True while any MTWaits scope on the current context is still open.
		/// </summary>
		public static bool MainThreadWillWait
		{
			get
			{
				var cur = EnhancedSyncContext.Cur();
				if (cur == null)
					return false;

				return cur.BlockInMainThread > 0;
			}
		}
	}

	/// <summary>
	/// Could be used to define non-waiting part of the main thread
	/// </summary>
	public class MTFast : IDisposable
	{
		/// <summary>
		/// Starts some fast task in the main thread, if possible.
		/// </summary>
		public MTFast()
		{
			// Off the main thread it does nothing, and Dispose does nothing either.
			if (!TrackedJob.IsInMainThread.Invoke())
			{
				disposed = true;
				return;
			}
			was = MTWaits.mainthreadwaits;
			MTWaits.mainthreadwaits = 0;
		}
		int was = 0;
		bool disposed = false;
		public void Dispose()
		{
			if (disposed)
				return;
			disposed = true;
			MTWaits.mainthreadwaits = was;
		}
	}

	
}
