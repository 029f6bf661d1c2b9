/*
 * Runs a first-in, first-out print queue shared per synchronization context, and renders XPS
 * attachments. AddJob queues a CTPrintJob and may call NextJob. NextJob opens an XPS destination
 * for the head job (a file, a memory stream or a printer queue), builds a visuals collator and
 * asks the job's paginator for page 0. Each GetPageCompleted callback writes one page and asks for
 * the next, until PageCount is reached. Advance then ends the batch, dequeues the job, raises its
 * completion and starts the next job. The jobs list, writer, collator and outputting fields all
 * belong to the head job only, so they are replaced each time a new job starts.
 */
using System;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Documents.Serialization;
using System.Windows.Xps;
using System.Windows.Xps.Serialization;
using System.Windows.Xps.Packaging;
using System.Windows.Media;
using System.IO;
using System.IO.Packaging;
using System.Printing;
using System.Linq;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml.Linq;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using CT;
using CTData;
using BriveRex;
using FormClass;
using System.Runtime.InteropServices;

namespace DralaLio
{
    /// <summary>
    /// Collates and orders print jobs from multiple threads of execution.
    /// </summary>
    public class CTPrintManager : IContextBound
    {
        /// <summary>
        /// Captured from the creating context in the constructor; every access to the stage,
        /// writer, collator and paginator pages is routed through it with Do or Get.
        /// </summary>
        public EnhancedSyncContext mysynch { get; private set; }

        /// <summary>
        /// The single staging area used by the print manager. A staging area has only one vehicle.
        /// It's used twice in succession, but the paginator is not shared by different simultaneous print jobs.
        /// </summary>
        public PrintStagingArea stage = null;
        /// <summary>
        /// Creates the staging area lazily through mysynch on first access, then runs EnsureQuality
        /// on it on every access, not only the first.
        /// </summary>
        public PrintStagingArea Stage
        {
            // NextJob calls this getter and abandons the start if it returns null, although as
            // written it returns the field once it has been assigned.
            get { 
                    if (stage == null)
                        stage = mysynch.Get<PrintStagingArea>(() => new PrintStagingArea());
                    mysynch.Do( stage.EnsureQuality );  // Checks and then blocks while not in Focus thread --Mar.11,2013
                    return stage; 
            }
        }

        /// <summary>
        /// Writer and collator are created by NextJob for the head job and cleared by Advance;
        /// Advance swaps the collator to null atomically so that only one caller ends the batch.
        /// </summary>
        private XpsDocumentWriter writer = null;
        private VisualsToXpsDocument collator = null;
        /// <summary>
        /// Page callbacks for any other page number are ignored, so pages reach the collator
        /// strictly in order 0, 1, 2 and so on.
        /// </summary>
        private int outputting = 0; // page number awaiting visual for collator service
        /// <summary>
        /// The head element is the job being printed; TopJob peeks at it, and Advance removes it
        /// only when that job finishes or fails.
        /// </summary>
        internal List<CTPrintJob> jobs = new List<CTPrintJob>();
        /// <summary>
        /// Fired after each AddJob and each Advance, so callbacks registered through JobCount learn
        /// that the count may have changed.
        /// </summary>
        OneShotEvent onjobcountchange = new OneShotEvent();

        public CTPrintManager()
        {            
            mysynch = EnhancedSyncContext.Cur();
        }

        /// <summary>
        /// Reports problems through Message.Show rather than returning them, so it suits direct
        /// user commands.
        /// </summary>
        public void ClearStuckJob()
        {
            CTPrintJob pj = TopJob;
            if (pj == null)
            {
                Message.Show("No jobs in progress.");
                return;
            }

            // A null or empty status means Terminate succeeded; any other string explains why it
            // did nothing.
            string status = Terminate(pj);
            if (!string.IsNullOrEmpty(status))
                Message.Show(status);
        }

        /// <summary>
        /// Unblocks the head job by forcing a PageReady event on whatever it is staging; see
        /// MoveOn.
        /// </summary>
        public void ForceJobContinuation()
        {
            CTPrintJob pj = TopJob;
            if (pj == null)
            {
                Message.Show("No jobs in progress.");
                return;
            }

            string status = MoveOn(pj);
            if (!string.IsNullOrEmpty(status))
                Message.Show(status);
        }

        /// <summary>
        /// Removes the specified job from the queue and issues
        /// a cancel signal to interrupt any processing in progress.
        /// </summary>
        public string Terminate(CTPrintJob j)
        {
            // Each precondition returns a message instead of throwing, which lets ClearStuckJob
            // show it directly.
            if (j == null)
                return "Job can't be null";
            if (jobs == null)
                return "Job queue does not exist.";
            if (TopJob == null)
                return "Job queue is empty.";
            lock (jobs)
            {
                // A job that is waiting behind the head has not started, so it is simply removed;
                // the head job cannot be removed this way because Advance expects it at the front.
                int ix = jobs.IndexOf(j);
                if (ix < 0)
                    return "Job not found in queue";
                else if (ix > 0)
                {
                    jobs.Remove(j);
                    return null;
                }
            }
            // The head job stays queued; CancelPage is run on its paginator through the captured
            // context, and the job leaves the queue only through the normal Advance path.
            if (j.docsource == null)
                return "Job has no document source (ExtendedPaginator)";
            ExtendedPaginator ep = j.docsource;
            mysynch.Do( ep.CancelPage );
            return null;
        }

        /// <summary>
        /// Returns null without acting when the job is not first in line, since only the head job
        /// has anything staged.
        /// </summary>
        public string MoveOn(CTPrintJob j)
        {
            if (j == null)
                return "Job can't be null";
            if (jobs == null)
                return "Job queue is missing.";
            if (TopJob == null)
                return "Job queue is empty.";
            lock (jobs)
            {
                int ix = jobs.IndexOf(j);
                if (ix < 0)
                    return "Job not found in queue";
                else if (ix > 0)
                    return null;
            }
            if (j.docsource == null)
                return "Job has no document source (IPaginator)";
            ExtendedPaginator ep = j.docsource;
            FrameworkElement fe = ep.BeingStaged;
            if (fe == null)
                return "Job's staging area is clear";
            // Only FormPage and DocMerger expose RaisePageReady here; any other staged element
            // type is reported back by name.
            FormPage fp = fe as FormPage;
            DocMerger dm = fe as DocMerger;
            if (fp == null && dm == null)
                return "Job's staging area contains a " + fe.GetType().Name + ", not a FormPage or DocMerger";
            if (dm != null)
            {
                // RaisePageReady runs through the synchronization context because these are UI
                // elements owned by it.
                mysynch.Do(dm.RaisePageReady);
                return null;
            }
            mysynch.Do(fp.RaisePageReady);
            return null;
        }

        /// <summary>
        /// Registers inval on onjobcountchange before reading the count, so a change that happens
        /// right after the read still reaches the caller.
        /// </summary>
        public int JobCount(Action inval)
        {
            onjobcountchange.Add(inval);
            if( jobs == null )
                return 0;
            lock (jobs)
            {
                return jobs.Count;
            }
        }

        /// <summary>
        /// Returns an Exception object rather than throwing; null means ForceDraw was issued on the
        /// staged element.
        /// </summary>
        public object DemandTopJob()
        {
            CTPrintJob pj = TopJob;
            if (pj == null)
                return new Exception("No jobs in progress");
            if (pj.docsource == null)
                return new Exception("First job has no document source (ExtendedPaginator)");
        
            ExtendedPaginator ep = pj.docsource;
            FrameworkElement fe = ep.BeingStaged;
            if (fe == null)
                return new Exception("First job's staging area is clear");
            fe.ForceDraw();
            return null;

        }

        /// <summary>
        /// Progress snapshot for a stuck head job. pg and of are the page and page total, pcnt is
        /// the percent of ready controls, and details optionally replaces the default text.
        /// </summary>
        public class StuckInfo
        {
            public int pg;
            public int of;
            public int pcnt;
            public object details;
            /// <summary>
            /// A tot of 0 falls back to of; for example pg 2, of 5, pcnt 40 and tot 0 give "pg 2 of
            /// 5, 40%".
            /// </summary>
            public string location(int tot)
            {
                if (tot == 0)
                    tot = of;
                return "pg " + pg + " of " + tot + ", " + pcnt + "%";
            }

            public override string ToString()
            {
                if (details == null)
                    return location(0);
                return details.ToString();
            }
        }
        /// <summary>
        /// Returns a StuckInfo on success or an Exception describing why no diagnosis is possible;
        /// the result is not thrown.
        /// </summary>
        public object DebugStuckJob()
        {
            CTPrintJob pj = TopJob;
            if (pj == null)
                return new Exception("No jobs in progress");
            if (pj.docsource == null)
                return new Exception("First job has no document source (IPaginator)");
            // StuckOn may itself return an Exception, which is passed straight back to the caller.
            object stuckon = pj.docsource.StuckOn();
            if (stuckon == null)
                return new Exception("First job's paginator is not stuck rendering a visual.");
            if (stuckon is Exception)
                return stuckon;

            StuckInfo sin = new StuckInfo();
            FormPage fp = stuckon as FormPage;
            if( fp != null )
            {
                sin.pg = fp.PageNumber;
                sin.of = ((Form)fp.Form).Pages;
                // The visual tree walk and the readiness queries run through mysynch because the
                // FormPage descendants belong to that context.
                sin.details = mysynch.Get<object>(() =>
                {
                    string s = pj.lastStatusBeforeCancel;
                    if( s != null )
                        s += "\r\n";
                    else 
                        s = string.Empty;
                    // Distinct keeps a control that appears more than once in the descendants from
                    // being counted twice in the percentage.
                    List<IInterrogateReady> all = (from v in fp.Descendants().OfType<IInterrogateReady>().Distinct() select v).ToList();
                    List<IInterrogateReady> unready = (from v in all where v.IsReady() == false select v).ToList();
                    if (unready.Any()) 
                    {
                        // Integer percentage of ready controls; for example 8 controls with 2
                        // unready give (6*100)/8 = 75. all.Count cannot be zero here because
                        // unready is a non-empty subset of it.
                        sin.pcnt = ((all.Count - unready.Count) * 100) / all.Count;
                        s += "The following controls are not ready:\r\n";
                        foreach (IInterrogateReady v in unready)
                        {
                            FrameworkElement fes = v as FrameworkElement;
                            if (fes == null)
                            {
                                s += "Unknown control\r\n";
                                continue;
                            }
                            s = s + "  name " + (fes.Name ?? "unknown")
                                + "  type " + fes.GetType().Name + " \r\n";
                            IOutputExpressor ie = v as IOutputExpressor;
                            if (ie != null)
                            {
                                s += "  ----" + ie.WhyNotReady() + "\r\n";
                            }
                        }
                    }
                    else
                    {
                        sin.pcnt = 100;
                    }
                    // Failures are collected from every readiness-reporting descendant, ready or
                    // not, so errors on controls that finished are listed too.
                    var errors = (from vq in fp.Descendants().OfType<IInterrogateReady>().Distinct() from ex in vq.Failures select ex).ToList();
                    if (errors.Any())
                    {
                        s += "The following errors were uncovered: \r\n";
                        foreach (Exception ex in errors)
                        {
                            s = s + ex.ToString() + "\r\n";
                        }
                    }
                    // When no status, unready control or error was found, details becomes the
                    // FormPage itself, and ToString falls back to that object's text.
                    if (string.IsNullOrEmpty(s))
                        return (object)fp;
                    else
                        return (object)("Form " + fp.FormNumber + " Page " + fp.PageNumber + ":\r\n" + s);
                });
                return sin;
            }
            DocMerger dm = stuckon as DocMerger;
            if (dm == null)
                return new Exception("The visual being rendered is neither a FormPage nor a DocMerger, but a "
                    + stuckon.GetType().Name);
            // A DocMerger supplies its own page position and total, so no tree walk is needed
            // unless it is not ready.
            sin.of = dm.totalpages;
            sin.pg = dm.page;
            if (dm.IsPageReady)
            {
                sin.pcnt = 100;
                sin.details = "The DocMerger reports as ready.";
                return sin;
            }
            // WhyNotReady is read through the context, like the FormPage details above.
            sin.details = mysynch.Get<string>(dm.WhyNotReady);
            return sin;
        }

        public void AddJob(CTPrintJob job)
        {
            // A null job, or a job without a paginator, is dropped silently; its JobCompleted
            // handlers are never raised.
            if (job == null)
                return;
            if( job.docsource == null )
                return;

            // The boolean returned by Enqueue decides whether NextJob is called here; otherwise
            // the job waits until Advance reaches it.
            bool start = jobs.Enqueue(job);
            onjobcountchange.Fire();
            if (start)
                NextJob();
        }

        /// <summary>
        /// Callers treat a null result as an empty queue.
        /// </summary>
        internal CTPrintJob TopJob
        {
            get { return jobs.Peek();}
        }

        /// <summary>
        /// Starts the head job once. The started counter together with Interlocked.Increment
        /// ensures that, if AddJob and Advance both arrive here, only the first caller proceeds.
        /// </summary>
        private void NextJob()
        {
            CTPrintJob topjob = TopJob;
            if (topjob == null || topjob.started > 0)
                return;
            if (Interlocked.Increment(ref topjob.started) > 1)
                return;
            try
            {
                if (Stage == null)
                    return;
                // A paginator that already has a staging area keeps it; otherwise it is bound to
                // the shared stage.
                if (topjob.docsource.StagingArea == null)
                    topjob.docsource.StagingArea = Stage;

                if (topjob.selectedqueue == null)
                {
                    // A file destination replaces any existing file; a failed delete is ignored,
                    // because Package.Open with FileMode.Create overwrites the file anyway.
                    string filename = topjob.filename;
                    if (!string.IsNullOrEmpty(filename))
                    {
                        try
                        {
                            File.Delete(filename);
                        }
                        catch
                        {
                        }
                        topjob.packo = Package.Open(filename, FileMode.Create, FileAccess.ReadWrite);
                        topjob.Xps = new XpsDocument(topjob.packo);
                    }
                    else
                    {
                        // With no file name, the package lives in XpsStream;
                        // CTPrintJob.PrepareXpsData later closes it and copies the bytes into
                        // XpsData.
                        MemoryStream t = topjob.XpsStream = new MemoryStream();
                        topjob.packo = System.IO.Packaging.Package.Open(t, FileMode.CreateNew, FileAccess.ReadWrite);
                        topjob.Xps = new XpsDocument(topjob.packo);
                    }
                    writer = mysynch.Get<XpsDocumentWriter>(() => XpsDocument.CreateXpsDocumentWriter(topjob.Xps));
                }
                else
                    writer = mysynch.Get<XpsDocumentWriter>(() => PrintQueue.CreateXpsDocumentWriter(topjob.selectedqueue));
                // The job's ticket serves as both the document-level and the page-level ticket for
                // the collator.
                if (topjob.ptick != null)
                    collator = mysynch.Get<VisualsToXpsDocument>(() => writer.CreateVisualsCollator(topjob.ptick, topjob.ptick) as VisualsToXpsDocument);
                else
                    collator = mysynch.Get<VisualsToXpsDocument>(() => writer.CreateVisualsCollator() as VisualsToXpsDocument);
                mysynch.Do(collator.BeginBatchWrite); // an application thread improves performance
            }
            catch (Exception ex)
            {
                // A setup failure is recorded on the job, and Advance is scheduled rather than
                // called, so the job is still dequeued and its handlers raised.
                topjob.SetError(ex);
                mysynch.SchedBackground(Advance);
                return;
            }
            // Resets the expected page index for the new job before the first request goes out.
            outputting = 0;

            // Pages are requested one at a time with the job as user state; the callback uses that
            // state to ignore results that belong to another job.
            topjob.docsource.GetPageCompleted += new GetPageCompletedEventHandler(CTPaginator_GetPageCompleted);
            topjob.docsource.GetPageAsync(0, topjob);
        }

        private void Advance()
        {
            // Taking the collator atomically makes a second Advance for the same job skip
            // EndBatchWrite, and makes late page callbacks stop at the collator null check.
            VisualsToXpsDocument col = Interlocked.Exchange(ref this.collator,null);
            if (col != null)
            {
                try
                {
                    // Failures while ending the batch are swallowed so that the queue still moves
                    // on.
                    mysynch.Do(col.EndBatchWrite);  // an application thread improves performance
                }
                catch
                {
                }
            }
            this.writer = null;
            CTPrintJob job = jobs.Dequeue();
            if (job == null)
                return;
            onjobcountchange.Fire();
            // RaiseJobCompleted finalizes the job's XPS data before calling its handlers, so those
            // handlers can read XpsData.
            job.RaiseJobCompleted();
            NextJob();
        }

        private void CTPaginator_GetPageCompleted(object sender, GetPageCompletedEventArgs e)
        {
            // A null collator means the job has already advanced or never started writing, so late
            // callbacks are dropped.
            if (collator == null)
                return;
            CTPrintJob topjob = TopJob;
            if (!object.Equals(e.UserState, topjob))
                return;
            // Cancellation or an error ends the job at once; Error may be null when the job was
            // only cancelled.
            if (e.Cancelled || e.Error != null)
            {
                topjob.SetError(e.Error);
                topjob.SetCancelled(e.Cancelled);
                Advance();
                return;
            }
            if (e.PageNumber != outputting)
                return;
            try
            {
                PrintTicket pt = topjob.ptick;
                if (pt != null)
                    collator.Write(e.DocumentPage.Visual, pt);
                else
                    collator.Write(e.DocumentPage.Visual);
            }
            catch (Exception ex)
            {
                topjob.SetError(ex);
                Advance();
                return;
            }
            outputting++;
            // Example with PageCount 3: pages 0, 1 and 2 are written, outputting becomes 3, and
            // Advance runs instead of another GetPageAsync.
            if (outputting >= topjob.docsource.PageCount)
            {
                Advance();
            }
            else
                topjob.docsource.GetPageAsync(outputting, topjob);
        }

        /// <summary>
        /// Waits until the form definition has loaded and reports a page count before building a
        /// paginator. Every failure is passed to Handler as an errored job, and the method then
        /// returns null.
        /// </summary>
        public CTPaginator PreparePaginator(IFormInContext ifx, Action<CTPrintJob> Handler)
        {
            if (Handler == null)
                Handler = (pj)=>{};
            if (ifx == null || ifx.Form == null || ifx.Form.Number <= 0)
            {
                Handler(new CTPrintJob("Form definition incomplete or missing"));
                return null;
            }
            // have to wait for the form class to load if it isn't already
            bool legal = false;
            // Retries allowed for a zero page count: readings with rtr at 4, 3, 2 and 1 wait
            // again, so the fifth zero reading fails.
            int rtr = 4;
            using (SafeEventWait see = new SafeEventWait(new AutoResetEvent(false)))
            {
                // TrySet on the auto-reset event wakes the loop when the form reports that its
                // state changed or became ready.
                Action invalidate = see.TrySet;
                while (true)
                {
                    // A fresh Handle is created on each pass, so each set of reads registers its
                    // own change callbacks.
                    Handle anh = new Handle() { FastChanged = invalidate, Ready = invalidate };
                    Form fc = ifx.Form;
                    // The page count and ticket are read only once the load state is Loaded and
                    // the handle is not indeterminate; otherwise the loop waits and tries again.
                    if (fc.compute_mystate(anh) == Form.LoadState.Loaded)
                    {
                        if (!anh.Indeterminate)
                        {
                            if (fc.pull_pages.Get(anh) > 0)
                            {
                                XElement xel = fc.pull_myticket.Get(anh);
                                if (!anh.Indeterminate)
                                {
                                    int[] ky = Form.sizetouse(xel);
                                    Size ret = new Size(ky[0], ky[1]);
                                    legal = ret.Height > 1056;
                                    break;
                                }
                            }
                            else
                            {
                                if (rtr-- <= 0)
                                {
                                    Handler(new CTPrintJob("Form page count is zero"));
                                    return null;
                                }
                            }
                        }
                    }
                    // Each wait lasts at most five seconds; a quiet five seconds fails the
                    // preparation with a timeout.
                    if (!see.WaitOne(TimeSpan.FromSeconds(5)))
                    {
                        Handler(new CTPrintJob("Timeout loading form definition/page count"));
                        return null;
                    }
                }
            }

            return new CTPaginator(mysynch) { FormToPrint = ifx };            
        }

        public CTPrintJob PrintFormXps(IFormInContext ifx, bool inmemory, Action<CTPrintJob> Handler = null, bool draft = false)
        {
            CTPaginator ctpr = PreparePaginator(ifx, Handler);
            if (ctpr == null)
                return null;
            ctpr.drafted = draft;
            // The paper size comes from the paginator's IsLegalSizePage, and the output is kept in
            // memory or written to a temp file according to inmemory.
            return PrintXps(ctpr, inmemory, ctpr.IsLegalSizePage, Handler);
        }

        // currently operating with zoom 1.0 -- attachment is "shrink to fit"
        public CTPrintJob PrintAttachmentXps(IFormInContext ifx, Action<CTPrintJob> Handler)
        {
            if (Handler == null)
                Handler = (pj) => { };
            if (ifx == null || ifx.Form == null || ifx.Form.Number <= 0)
            {
                Handler(new CTPrintJob("Form definition incomplete or missing"));
                return null;
            }
            // Only attachment forms carry the XPS document that this path prints.
            if (!ifx.IsAttachment)
            {
                Handler(new CTPrintJob("Form is not an attachment"));
                return null;
            }
            Guid gid = ifx.UUID;
            // A 20-second deadline covers the whole polling loop; each wait uses only the time
            // that remains.
            DateTime dt = DateTime.Now.AddSeconds(20);
            XpsDoc domu = null;
            while (true)
            {
                using (SafeEventWait see = new SafeEventWait())
                {
                    Handle anh = new Handle() { FastChanged = see.TrySet };
                    // Pull with the handle both reads the readiness flag and arranges for TrySet
                    // to wake the wait when it changes.
                    bool? bul = ifx.Pull(anh, "XpsReady") as bool?;
                    if (bul == true)
                    {
                        domu = ifx.Xps as XpsDoc;
                        if (domu == null)
                        {
                            Handler(new CTPrintJob("Unable to retrieve XPS doc from attachment"));
                            return null;
                        }
                        break;
                    }
                    TimeSpan lor = dt - DateTime.Now;
                    if (lor.TotalSeconds <= 0.0)
                    {
                        Handler(new CTPrintJob("Timeout waiting for attachment to be ready"));
                        return null;
                    }
                    if (!see.WaitOne(lor))
                    {
                        Handler(new CTPrintJob("Timeout loading attachment"));
                        return null;
                    }
                }
            }

            // The output file sits in the temp folder and is named after the attachment UUID, so
            // reprinting the same attachment overwrites it.
            string fname = System.IO.Path.Combine(System.IO.Path.GetTempPath(), gid.ToString() + ".xps");
            return PrintAttachmentXps(domu, fname, Handler);            
        }

        /// <summary>
        /// Renders each page with the XPS document's own paginator. It must run on the main
        /// synchronization context and returns an empty list for a document with no pages.
        /// </summary>
        public List<byte[]> PrepareSimplePngs(XpsDoc dom)
        {
            if (dom == null)
                throw new Exception("An xpsdocument is required.");
            if (!TrackedJob.IsInMainThread())
                throw new Exception("PrintAttachmentPng must be called in primary synchronization context.");
            int howmany = dom.PageCount;
            List<byte[]> ret = new List<byte[]>();
            if (howmany < 1)
                return ret;

            // Every page is rendered at the document-wide page width and height, rounded to
            // integers.
            int wid = Convert.ToInt32(dom.PageWidth), hei = Convert.ToInt32(dom.PageHeight);

            FixedDocumentSequence xds = dom.GetFixedDocumentSequence();
            DocumentPaginator xpag = xds.DocumentPaginator;
            for (int i = 0; i < howmany; i++)
            {
                DocumentPage pg = xpag.GetPage(i);
                ret.Add( VisualToPng.ToPng(pg.Visual, 200, wid, hei) );
            }
            return ret;

        }

        /// <summary>
        /// Like PrepareSimplePngs, but pages come from a MergePaginator over the document rather
        /// than its own fixed-document paginator.
        /// </summary>
        public List<byte[]> PrepareMergedPngs(XpsDoc dom)
        {
            if (dom == null)
                throw new Exception("An xpsdocument is required.");
            if (!TrackedJob.IsInMainThread())
                throw new Exception("PrintAttachmentPng must be called in primary synchronization context.");
            int howmany = dom.PageCount;
            List<byte[]> ret = new List<byte[]>();
            if (howmany < 1)
                return ret;
            MergePaginator mp = new MergePaginator() { OnXpsDocument = dom };
            int wid = Convert.ToInt32(dom.PageWidth), hei = Convert.ToInt32(dom.PageHeight);
            for (int i = 0; i < howmany; i++)
            {
                DocumentPage pg = mp.GetPage(i);
                ret.Add(VisualToPng.ToPng(pg.Visual, 200, wid, hei));
            }
            return ret;
        }

        /// <summary>
        /// pgnum is 1-based and checked against 1..PageCount; for example pgnum 1 renders
        /// GetPage(0).
        /// </summary>
        public byte[] PrintAttachmentPng(XpsDoc dom, int pgnum)
        {
            if (dom == null)
                throw new Exception("An xpsdoc is required.");
            if (!TrackedJob.IsInMainThread())
                throw new Exception("PrintAttachmentPng must be called in primary synchronization context.");
            if (pgnum < 1)
                throw new Exception("The page number must be positive");
            int howmany = dom.PageCount;
            if (pgnum > howmany)
                throw new Exception("The page number must be no greater than " + howmany);
            Size? psz = new Size() { Height = dom.PageHeight, Width = dom.PageWidth };

            MergePaginator mp = new MergePaginator() { OnXpsDocument = dom };
            DocumentPage pg = mp.GetPage(pgnum - 1);

            return VisualToPng.ToPng(pg.Visual, 200, Convert.ToInt32(psz.Value.Width), Convert.ToInt32(psz.Value.Height));
        }

        // Can perform synchronously if in the ui thread, or not
        public CTPrintJob PrintAttachmentXps(XpsDoc dom, string filename, Action<CTPrintJob> Handler)
        {
            if (Handler == null)
                Handler = (pj) => { };
            if (dom == null)
            {
                Handler(new CTPrintJob("An xpsdoc is required."));
                return null;
            }
            // Heights above 1056 select a legal ticket when the job is queued through PrintXps.
            int numpg = dom.PageCount;
            Size? psz = new Size() 
                { Height = dom.PageHeight, Width = dom.PageWidth } ;

            bool legalsize = false;
            if( psz.Value.Height > 1056 )
                legalsize = true;

            MergePaginator mp = new MergePaginator() { OnXpsDocument = dom };
            // Off the main context the job is queued in memory; when a file name is given, the
            // wrapped handler writes the finished bytes to that file.
            if (!TrackedJob.IsInMainThread()) // by calling from main thread we allow
                // the use of FormPrinter etc. relatively complex objects
                return PrintXps(mp, true, legalsize, string.IsNullOrEmpty(filename) ? Handler : (pj) =>
                {
                    if (pj.XpsData != null && pj.XpsData.Length > 0)
                    {
                        File.WriteAllBytes(filename, pj.XpsData);
                        // Setting XpsData to null works here because RaiseJobCompleted has already
                        // closed the job's package and stream, and the setter rejects changes
                        // while those are still open.
                        pj.filename = filename;
                        pj.XpsData = null;
                    }
                    Handler(pj);
                });
            byte[] bar = null;
            Exception ex = null;
            // On the main context the document is rendered synchronously into a memory package,
            // without using the queue.
            using (MemoryStream ms = new MemoryStream())
            {
                using (Package package = Package.Open(ms, FileMode.CreateNew, FileAccess.ReadWrite))
                {
                    try
                    {
                        using (XpsDocument xps = new XpsDocument(package))
                        {
                            XpsDocumentWriter writer = XpsDocument.CreateXpsDocumentWriter(xps);
                            SerializerWriterCollator myv = writer.CreateVisualsCollator();                           
                            myv.BeginBatchWrite();
                            // EndBatchWrite is called only when at least one page was written, so
                            // a document with no pages skips it.
                            bool doend = false;
                            for (int i = 0; i < numpg; i++)
                            {
                                DocumentPage dpg = mp.GetPage(i);
                                myv.Write(dpg.Visual);
                                doend = true;
                            }
                            if (doend)
                                myv.EndBatchWrite();
                        }
                    }
                    catch (Exception lox)
                    {
                        // Rendering errors are captured rather than thrown, so the disposals below
                        // still run and Handler still receives a job that carries the message.
                        ex = lox;
                    }
                }
                // The bytes are copied after the package is disposed, so they include the data
                // written when it closes.
                ms.Seek(0, SeekOrigin.Begin);
                bar = ms.ToArray();
            }
            CTPrintJob outjob = null;
            if( ex != null )
                outjob = new CTPrintJob(ex.Message);
            else
                outjob = new CTPrintJob();
            // Any bytes, even bytes from a failed render, go to the file when a name is given and
            // to XpsData otherwise.
            if (bar != null && bar.Length > 0)
            {
                if (!string.IsNullOrEmpty(filename))
                {
                    string path = filename;
                    File.WriteAllBytes(path, bar);
                    outjob.filename = path;
                }
                else
                    outjob.XpsData = bar;
            }

            Handler(outjob);
            return outjob;        
        }

        // Different thread model, running this on a background thread, if needed, because the 
        // ctpr is either input, or uses MergePaginator as the job sequencer, so interacts with
        // two peer xps documents
        public CTPrintJob PrintXps(ExtendedPaginator docsource, bool inmemory, bool uselegal, Action<CTPrintJob> Handler)
        {
            if (Handler == null)
                Handler = (pj) => { };
            // The page count is computed through the context; an empty job is rejected only when
            // the count is valid, and an undetermined count still lets the job be queued.
            mysynch.Do(docsource.ComputePageCount );
            if (docsource.IsPageCountValid)
            {
                if (docsource.PageCount < 1)
                {
                    Handler(new CTPrintJob("Print job has no pages"));
                    return null;
                }
            }
            CTPrintJob pinfo = new CTPrintJob()
            {
                filename = null,
                selectedqueue = null,
                docsource = docsource
            };

            // A borderless ticket with a North American legal or letter media size is attached to
            // every job built here.
            pinfo.ptick = new PrintTicket();
            pinfo.ptick.PageBorderless = PageBorderless.Borderless;

            if (uselegal)
                pinfo.ptick.PageMediaSize = new PageMediaSize(PageMediaSizeName.NorthAmericaLegal);
            else
                pinfo.ptick.PageMediaSize = new PageMediaSize(PageMediaSizeName.NorthAmericaLetter);

            // Jobs that are not in memory get a temp file name ending in ".xps"; in-memory jobs
            // leave filename null, so NextJob writes them to XpsStream.
            if( !inmemory )
                pinfo.CreateTempFileName(null);
            // The caller's handler hears about completion or failure through JobCompleted, which
            // Advance raises when the job leaves the queue.
            pinfo.JobCompleted += Handler;
            AddJob(pinfo);  // if not first, Handler will be called later
            // AddJob will start the print job if it is first
            return pinfo;
        }

        /// <summary>
        /// Shared fallback manager for threads without an EnhancedSyncContext.
        /// </summary>
        private static CTPrintManager other = null;

        public static CTPrintManager PrintManager
        {
            get
            {
                // Each synchronization context keeps its own manager and therefore its own queue.
                EnhancedSyncContext esc = EnhancedSyncContext.Cur();
                if (esc != null)
                    return esc.FindOrCreateThreadLocal<CTPrintManager>("PrintManager", () => new CTPrintManager());
                // CompareExchange keeps the first manager stored when threads race here; the
                // losing instances are discarded.
                if (other == null)
                    System.Threading.Interlocked.CompareExchange(ref other, new CTPrintManager(), null);
                return other;
            }
        }
    }
}
