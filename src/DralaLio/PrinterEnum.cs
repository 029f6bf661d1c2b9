using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Printing;
using CT;

namespace DralaLio
{
	/// <summary>
	/// What the printer list knows of one print queue before a WorkingPrinter is made for it: its
	/// full name, whether its driver answered the capabilities query (offer, or the failure), and
	/// how long that took.
	/// </summary>
	public class BasePrinterInfo
	{
		public string fullname;
		public bool offer = true;
		public Exception failed;
		public TimeSpan cost;
	}

	/// <summary>
	/// The process's list of print queues, local and connected. Each driver is asked once for its
	/// capabilities, in the background, so a driver that fails or hangs is found before the print
	/// screens ask it for anything; RefreshPrinters lists them again.
	/// </summary>
	public class PrinterEnum
	{
		public static readonly PrinterEnum MyPrinters = new PrinterEnum();

		readonly PullListProperty<BasePrinterInfo> pull_printers = new PullListProperty<BasePrinterInfo>();

		PrinterEnum()
		{
			pull_printers.generate = compute_printers;
			pull_printers.MainThreadNotify = MarkDirty.DoNothing;
		}

		public IEnumerable<BasePrinterInfo> GetPrinters(IMarkDirty m)
		{
			return pull_printers.Get(m);
		}

		public void RefreshPrinters()
		{
			pull_printers.SetDirty();
		}

		IEnumerable<BasePrinterInfo> compute_printers(IMarkDirty m)
		{
			var ret = new List<BasePrinterInfo>();
			using (var ps = new PrintServer())
				// Asked one kind at a time: flags given together select queues of all the kinds.
				foreach (var kind in new[] { EnumeratedPrintQueueTypes.Connections, EnumeratedPrintQueueTypes.Local })
				foreach (var q in ps.GetPrintQueues(new[] { kind }))
				{
					var bi = new BasePrinterInfo { fullname = q.FullName };
					var sw = Stopwatch.StartNew();
					try { q.GetPrintCapabilities(); }
					catch (Exception ex) { bi.failed = ex; bi.offer = false; }
					bi.cost = sw.Elapsed;
					ret.Add(bi);
				}
			return ret;
		}
	}
}
