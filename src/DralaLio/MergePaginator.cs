using System;
using System.Windows;
using System.Windows.Documents;
using BriveRex;

namespace DralaLio
{
	/// <summary>
	/// Pages an attachment's XpsDoc for printing: each page is a DocMerger (the page with its
	/// signature overlays and watermark). GetPage builds a page at once; GetPageAsync stages it in
	/// the job's staging area and completes when the DocMerger reports it is ready.
	/// </summary>
	public class MergePaginator : ExtendedPaginator
	{
		public XpsDoc OnXpsDocument { get; set; }

		int pending = -1;
		object pendingstate;

		public override bool IsPageCountValid { get { return true; } }
		public override int PageCount { get { return OnXpsDocument == null ? 0 : OnXpsDocument.PageCount; } }
		public override Size PageSize
		{
			get { return OnXpsDocument == null ? Size.Empty : new Size(OnXpsDocument.PageWidth, OnXpsDocument.PageHeight); }
			set { }
		}
		public override IDocumentPaginatorSource Source { get { return null; } }
		public override string Description { get { return OnXpsDocument == null ? null : OnXpsDocument.Description; } }

		DocMerger Merge(int pageNumber)
		{
			var dm = new DocMerger(OnXpsDocument, pageNumber + 1);
			if (dm.Error != null) throw new Exception(dm.Error);
			return dm;
		}

		public override DocumentPage GetPage(int pageNumber)
		{
			var dm = Merge(pageNumber);
			return new DocumentPage(dm, PageSize, new Rect(PageSize), new Rect(PageSize));
		}

		public override void GetPageAsync(int pageNumber, object userState)
		{
			CancelPage();
			DocMerger dm;
			try { dm = Merge(pageNumber); }
			catch (Exception ex)
			{
				OnGetPageCompleted(new GetPageCompletedEventArgs(null, pageNumber, ex, false, userState));
				return;
			}
			pending = pageNumber;
			pendingstate = userState;
			BeingStaged = dm;
			if (StagingArea != null) StagingArea.Content = dm;
			dm.PageReady += (s, e) =>
			{
				// A page cancelled or replaced meanwhile has already been answered.
				if (BeingStaged != dm) return;
				BeingStaged = null;
				pending = -1;
				OnGetPageCompleted(new GetPageCompletedEventArgs(new DocumentPage(dm, PageSize, new Rect(PageSize), new Rect(PageSize)), pageNumber, null, false, userState));
			};
		}

		public override void CancelPage()
		{
			if (pending < 0) return;
			int pg = pending;
			pending = -1;
			BeingStaged = null;
			OnGetPageCompleted(new GetPageCompletedEventArgs(null, pg, null, true, pendingstate));
		}
	}
}
