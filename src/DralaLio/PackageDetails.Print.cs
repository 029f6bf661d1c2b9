using System.Printing;
using System.Threading.Tasks;
using System.Windows.Xps;
using CT;

namespace DralaLio
{
	public partial class PackageDetails
	{
		internal EnhancedSyncContext SyncContext { get { return mysynch; } }

		/// <summary>
		/// Spools the laid-out package through the print manager into a temp XPS file and hands
		/// that to the current printer; one-sided unless a chosen document asks for two sides.
		/// </summary>
		async Task<bool> PrintPaper(object userstate)
		{
			WorkingPrinter curprint = pull_currentprinter.Current;
			if (curprint == null)
			{
				AppendLog("The selected printer is unavailable.");
				return await DonePrinting(false);
			}
			PrintTicket ptick = curprint.TicketClone ?? new PrintTicket();
			if (!RequestTwoSided) ptick.Duplexing = Duplexing.OneSided;
			AppendLog("Spooling " + PageCount + " page" + plural(PageCount) + "...");
			CTPrintJob job = await CTPrintManager.PrintManager.PrintXpsTaskAsync(this, false, PageSize.Height > 1056);
			XpsDocumentWriter pq = null;
			if (!UseAddJob && !curprint.IsXps) pq = PrintQueue.CreateXpsDocumentWriter(curprint.MyQueue);
			return await ToPrinter(job, pq, ptick);
		}
	}
}
