using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Printing;
using System.Xml.Linq;

namespace BriveRex
{
	/// <summary>
	/// A paginator that the print manager (DralaLio.CTPrintManager) queues as a job's document:
	/// its pages are rendered in a staging area, one at a time, and it can say which visual it is
	/// waiting on, cancel the page in flight, and hand a data snapshot to the finished XPS package.
	/// </summary>
	public abstract class ExtendedPaginator : DocumentPaginator
	{
		/// <summary>The job that owns this paginator (set by CTPrintJob.docsource).</summary>
		public Func<DralaLio.CTPrintJob> injob;

		/// <summary>The element whose rendering the pending page waits on; null when none is staged.</summary>
		public FrameworkElement BeingStaged { get; protected set; }

		/// <summary>The offscreen surface the pages are laid out in (the manager's stage by default).</summary>
		public virtual ContentControl StagingArea { get; set; }

		/// <summary>A name for the document, as the suggested file name of a job.</summary>
		public virtual string Description { get { return null; } }

		/// <summary>The data the printout shows, stored as a part of the XPS package; null for none.</summary>
		public virtual XElement datasnapshot { get { return null; } }

		/// <summary>What the pending page is stuck on: the staged element, or null when nothing is pending.</summary>
		public virtual object StuckOn() { return BeingStaged; }

		/// <summary>A ticket for the given page when it differs from the job's; null keeps the job's.</summary>
		public virtual PrintTicket GetPrintTicket(int page) { return null; }

		/// <summary>Abandons the page in flight: its request completes as cancelled.</summary>
		public abstract void CancelPage();
	}
}
