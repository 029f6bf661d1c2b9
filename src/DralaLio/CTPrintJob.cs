using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents.Serialization;
using System.Windows.Xps;
using System.Windows.Xps.Serialization;
using System.Windows.Xps.Packaging;
using System.IO;
using System.IO.Packaging;
using System.Printing;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Xml.Linq;
using System.Collections.Concurrent;
using System.Dynamic;
using CT;
using CTData;
using BriveRex;
using FormClass;

namespace DralaLio
{
    /// <summary>
    /// Specifies a job to print a multi-page IPaginator.
    /// </summary>
    /// <remarks>Instances of CTPrintJobs are placed in a print job queue, served by 
    /// CTPrintManager. When the service reaches the head of the queue, CTPrintManager
    /// writes each page to an XpsDocumentWriter, either a file (when filename is not
    /// null) or a queue (when selectedqueue is not null). </remarks>
    public class CTPrintJob : ICTPrintJob
    {
        /// <summary>
        /// Set to 1 by the first Interlocked.Increment in NextJob; any later increment sees a value
        /// above 1 and backs off, so a job is started only once.
        /// </summary>
        internal int started = 0;
        /// <summary>
        /// When filename is null and selectedqueue is not, print job will be sent to selectedqueue
        /// </summary>
        public System.Printing.PrintQueue selectedqueue = null;
        /// <summary>
        /// Printing options. Only PageBorderless and PageMediaSize are used.
        /// </summary>
        public System.Printing.PrintTicket ptick = null;
        /// <summary>
        /// IPaginator object to get pages from.
        /// </summary>
        public BriveRex.ExtendedPaginator docsource
        {
            get { return _ds; }
            internal set 
            { 
                // Each time the paginator is assigned, its injob callback is pointed back at this
                // job, so the paginator can reach the job that owns it.
                _ds = value; 
                if (_ds != null)
                    _ds.injob = () => this; 
            }
        }
        private BriveRex.ExtendedPaginator _ds = null;
        /// <summary>
        /// Reports that printing is complete, or failed
        /// </summary>
        public event Action<CTPrintJob> JobCompleted;
        private Exception _error = null;
        /// <summary>
        /// Sets the error status of the print job, errorcode from Windows
        /// </summary>
        public System.Exception Error
        {
            get { return _error; }
        }
        public void SetError(System.Exception ex)
        {
            // No guard here: a later call replaces an earlier error, and passing null clears it.
            _error = ex;
        }

        public CTPrintJob()
        {
        }

        public CTPrintJob(string s)
        {
            // A job built from a message only carries an error and is marked Final; it is never
            // queued and goes straight to a completion handler.
            SetError(new Exception(s));
            Final = true;
        }

        public string lastStatusBeforeCancel {get;set;}

        private bool _cancelled = false;
        public bool Cancelled
        {
            get { return _cancelled; }
        }
        public void SetCancelled(bool b)
        {
            _cancelled = b;
        }

        /// <summary>
        /// When true, other flags in this job have been set and the job
        /// is ready to be routed to its final destination.
        /// </summary>
        public bool Final { get; set; }

        /// <summary>
        /// Optional - file to print to, specify as opposed to using selectedqueue
        /// </summary>
        public string filename = null;

        public byte[] PDFData { get; set; }

        public void CreateTempFileName(string ext)
        {
            // An existing filename is kept, so calling this twice never replaces the target file.
            if (!string.IsNullOrEmpty(filename))
                return;
            // A null, empty or dots-only extension falls back to "xps". For example ".pdf" becomes
            // "pdf", and "..." trims to empty and becomes "xps".
            if (string.IsNullOrEmpty(ext))
                ext = "xps";
            else
                ext = ext.TrimStart(new char[] { '.' });
            if (string.IsNullOrEmpty(ext))
                ext = "xps";
            // The temp name keeps its own ".tmp" ending and gets the extension appended, e.g.
            // "tmp1A.tmp.xps". The empty .tmp file that GetTempFileName creates is left in place.
            filename = Path.GetTempFileName() + "." + ext;
        }

        public string suggestedfilename
        {
            get 
            {
                if (docsource == null)
                    return "document";
                string s = docsource.Description;
                if (string.IsNullOrEmpty(s))
                    return "document";
                else
                    return s;
            }
        }
        private byte[] _xpsdata = null;
        private System.Xml.Linq.XElement _xpsdatacap = null;
        internal MemoryStream XpsStream = null;
        internal System.Windows.Xps.Packaging.XpsDocument Xps = null;
        internal System.IO.Packaging.Package packo = null;
        public byte[] XpsData
        {
            get 
            { 
                // Reading XpsData finalizes any open package and memory stream first, so after the
                // first read the writing members are null.
                PrepareXpsData();
                return _xpsdata; 
            }
            set 
            {
                // Direct assignment is refused while the job is still writing, because
                // PrepareXpsData would later replace the value with the stream contents.
                if (Xps != null || packo != null || XpsStream != null)
                    throw new Exception("XpsData not directly writeable while other members of job are in use.");
                _xpsdata = value;
            }
        }

        public bool XpsSignatures
        {
            get    
            { 
                // False until PrepareXpsData has stored a data snapshot.
                if (_xpsdatacap == null)
                    return false;
                else                    
                    return _xpsdatacap.Descendants("sign").Any();
            }
        }
        public System.Xml.Linq.XElement XpsDataCapture
        {
            get { return _xpsdatacap; }
        }

        private void PrepareXpsData()
        {
            if (Xps != null)
            {
                // The XpsDocument must be closed before its package, and the package before the
                // stream is read, or the bytes copied below are incomplete.
                Xps.Close();
                Xps = null;
            }
            if (packo != null)
            {
                // store a copy of the snapshot in the package, so it can be reconstructed on demand
                if (docsource.datasnapshot != null && docsource.datasnapshot.HasElements)
                {
                    // The snapshot part has to be created while the package is still open, so this
                    // runs before packo.Close().
                    PackagePart snapshotpart = packo.CreatePart(Values.SnapShotUri, "text/xml");
                    using (Stream outstream = snapshotpart.GetStream(FileMode.Create, FileAccess.ReadWrite))
                    {
                        XmlWriterSettings xws = new XmlWriterSettings();
                        xws.OmitXmlDeclaration = true;
                        xws.Indent = true;
                        xws.IndentChars = "  ";
                        using (XmlWriter xw = System.Xml.XmlWriter.Create(outstream, xws))
                        {
                            docsource.datasnapshot.WriteTo(xw); // indents don't work when writing an element
                        }
                    }
                    _xpsdatacap = docsource.datasnapshot;
                }

                // Closing the package flushes it into XpsStream for memory jobs, or into the file
                // for file jobs.
                packo.Close();
                packo = null;
            }
            if (XpsStream != null)
            {
                // ToArray copies the whole buffer whatever the position, so this Seek is not
                // needed for the copy.
                XpsStream.Seek(0, SeekOrigin.Begin);
                // For file jobs XpsStream is null, so _xpsdata stays null and the output exists
                // only at filename.
                _xpsdata = XpsStream.ToArray();
                XpsStream.Close();
                XpsStream = null;
            }
        }

        // When the print manager completes job processing and is queued up for the print system, or an error occurred,
        // raise this job completed event
        internal void RaiseJobCompleted()
        {
            // The data is finalized before any handler runs, so handlers can read XpsData or the
            // file.
            PrepareXpsData();
            Delegate[] ds = null;
            // The handler list is taken and JobCompleted cleared under a lock, so each handler
            // runs at most once even if this is called twice. The handlers are invoked outside the
            // lock.
            lock (this)
            {
                if (JobCompleted != null)
                    ds = JobCompleted.GetInvocationList();
                JobCompleted = null;
            }
            if (ds == null)
                return;
            foreach (Delegate d in ds)
                d.DynamicInvoke(new object[] { this });
        }
        /// <summary>
        /// Terminates the job. Clears its entry in the CTPrintManager job queue and, if it is 
        /// first in line, terminates with an effect on the DocSource of the current job.
        /// </summary>
        /// <remarks>Jobs cannot be cancelled after otuput has been sent to the printer. Each job
        /// has finishes its work by setting the ready flag on its ExtendedPaginator
        /// to 'false' (via its StagingArea bound to the job.) This should allow it to enter the
        /// printer queue. Terminate the job overrides this. You would use this, for example,
        /// if the printer queue refuses your job. If the job's not first in line, it is removed
        /// altogether. Use with care! </remarks>
        public void Terminate()
        {
            // Errors are returned as a string by the manager, and that string is dropped here.
            CTPrintManager.PrintManager.Terminate(this);
        }

        /// <summary>
        /// Queries CTPrintmanager to see if this job is first in line, that is, gets
        /// its pages from the staging area rather than from its DocSource.
        /// </summary>
        public bool IsTopJob
        {get
            {
                CTPrintManager cpm = CTPrintManager.PrintManager;
                if (cpm == null)
                    return false;
                // The manager is found per sync context, so from another context this can be false
                // even for a queued job.
                return cpm.TopJob == this;
            }
        }

        /// <summary>
        /// Queries CTPrintmanager to see if this job is first in line, and has a component
        /// of which the (Simple)Placer is waiting on a PageReady event.
        /// </summary>
        public bool BeingStaged
        {
            get
            {
                if (!IsTopJob)
                    return false;
                ExtendedPaginator ep = docsource;
                if (ep == null)
                    return false;
                // True only while the paginator reports a visual it is waiting on.
                return ep.BeingStaged != null;                
            }
        }
    }

}
