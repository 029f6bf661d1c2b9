using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Xml.Linq;
using CT;
using BriveRex;
using FormClass;

namespace DralaLio
{
	/// <summary>
	/// Pages a live form (the form in context) for printing: each page is a FormPage of the form,
	/// laid out in the staging area at the form's paper size with its watermark ("DRAFT" for a
	/// draft), scaled by YScale percent and, with FlipBook, turned 180 degrees on odd pages.
	/// GetPageAsync completes when the page has shown; GetPage gives that prepared page.
	/// </summary>
	public class CTPaginator : ExtendedPaginator
	{
		EnhancedSyncContext mysynch;
		public IFormInContext FormToPrint { get; set; }
		public bool drafted;
		public double YScale = 100;
		public bool FlipBook;
		/// <summary>Fired (once) when the job is halted: the page in flight is cancelled.</summary>
		public OneShotEvent OnCancel = new OneShotEvent();

		int pending = -1;
		object pendingstate;
		DocumentPage ready;
		int readynumber = -1;

		public CTPaginator(EnhancedSyncContext esc)
		{
			mysynch = esc;
		}

		public override bool IsPageCountValid { get { return FormToPrint != null; } }
		public override int PageCount { get { return FormToPrint == null ? 0 : FormToPrint.NumPages; } }
		public override Size PageSize
		{
			get
			{
				var ps = FormToPrint == null ? null : FormToPrint.PaperSize;
				if (ps == null || ps.Length < 2) return new Size(816, 1056);
				return new Size(ps[0], ps[1]);
			}
			set { }
		}
		/// <summary>Taller than 11 inches (1056 units at 96 per inch) is Legal paper.</summary>
		public bool IsLegalSizePage { get { return PageSize.Height > 1056; } }
		public override IDocumentPaginatorSource Source { get { return null; } }
		public override string Description { get { return FormToPrint == null ? null : FormToPrint.Description; } }
		/// <summary>The printed form's data capture: a page element for each page paginated.</summary>
		XElement snapshot = new XElement("datasnapshot");
		public override XElement datasnapshot { get { return snapshot; } }

		/// <summary>
		/// Gives a page the size of its visual when it was made without one, so the writer lays
		/// it out on a page of the right size; the visual is measured and arranged at that size.
		/// </summary>
		public static DocumentPage FixFixedPage(DocumentPage dp)
		{
			if (dp == null || dp.Visual == null) return dp;
			var fe = dp.Visual as FrameworkElement;
			if (fe == null) return dp;
			var sz = dp.Size;
			if (sz.IsEmpty || sz.Width <= 0 || sz.Height <= 0)
			{
				sz = new Size(double.IsNaN(fe.Width) ? fe.ActualWidth : fe.Width, double.IsNaN(fe.Height) ? fe.ActualHeight : fe.Height);
				if (sz.Width <= 0 || sz.Height <= 0) return dp;
			}
			fe.Measure(sz);
			fe.Arrange(new Rect(sz));
			fe.UpdateLayout();
			if (dp.Size == sz) return dp;
			return new DocumentPage(fe, sz, new Rect(sz), new Rect(sz));
		}

		Grid Compose(int pageNumber, out FormPage fp)
		{
			var ps = PageSize;
			var fm = FormToPrint.Form;
			fp = new FormPage { FIC = FormToPrint, Target = fm.Target, FormNumber = fm.Number, PageNumber = pageNumber + 1 };
			var gr = new Grid { Width = ps.Width, Height = ps.Height, Background = Brushes.White };
			if (YScale > 0 && YScale < 100) fp.LayoutTransform = new ScaleTransform(YScale / 100, YScale / 100);
			gr.Children.Add(fp);
			var wat = drafted ? "DRAFT" : FormToPrint.Watermark;
			if (!string.IsNullOrEmpty(wat))
			{
				double sf = YScale > 100 ? 100d / YScale : 1;
				gr.Children.Add(new DiagonalText { Text = wat, Width = ps.Width * sf, Height = ps.Height * sf, VerticalAlignment = VerticalAlignment.Top });
			}
			if (FlipBook && (pageNumber & 1) == 1) gr.LayoutTransform = new RotateTransform(180);
			return gr;
		}

		public override DocumentPage GetPage(int pageNumber)
		{
			if (pageNumber == readynumber && ready != null) return ready;
			throw new Exception("Page not ready, use GetPageAsync to prepare page");
		}

		public override void GetPageAsync(int pageNumber, object userState)
		{
			CancelPage();
			if (FormToPrint == null || FormToPrint.Form == null)
			{
				OnGetPageCompleted(new GetPageCompletedEventArgs(null, pageNumber, new Exception("No form to print"), false, userState));
				return;
			}
			FormPage fp;
			var gr = Compose(pageNumber, out fp);
			pending = pageNumber;
			pendingstate = userState;
			BeingStaged = gr;
			OnCancel.Add(CancelPage);
			fp.PageReady += (s, e) =>
			{
				// A page cancelled or replaced meanwhile has already been answered.
				if (BeingStaged != gr) return;
				BeingStaged = null;
				pending = -1;
				ready = FixFixedPage(new DocumentPage(gr, PageSize, new Rect(PageSize), new Rect(PageSize)));
				readynumber = pageNumber;
				// The page's data capture, in the shape its readers take (imageds, Exporter.GenerateGenericXml):
				// each capturing spot's text under its ord, and the sign elements of its signer spots.
				var capture = new XElement("page", new XAttribute("number", pageNumber + 1), fp.Descendants().OfType<ISignerSpot>().Distinct().Select(i => i.Signdata()).Where(x => x != null));
				foreach (var c in fp.Descendants().OfType<ICaptureText>().Distinct().Where(c => c.DataCapture && !string.IsNullOrEmpty(c.Name)))
					capture.SetAttributeValue(c.Name, c.CaptureText);
				snapshot.Add(capture);
				OnGetPageCompleted(new GetPageCompletedEventArgs(ready, pageNumber, null, false, userState));
			};
			if (StagingArea != null) StagingArea.Content = gr;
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
