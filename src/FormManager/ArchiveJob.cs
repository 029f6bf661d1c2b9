/*
 * Runs a background pipeline that renders a form to an XPS image, caches it, posts it to web
 * storage for the form's folder, and records it as an attachment. Jobs wait in a static queue, and
 * only the head job advances. Each pump pass runs on a background thread, inspects the head, and
 * either retires it, parks it among the failed jobs, or runs its next Continue step. Each stage is
 * an AtStep value: even values are active, and odd ones wait for an outside callback, whose step
 * change re-kicks the pump. Both static lists share one lock, and notifications and further steps
 * are collected inside it but run after it is released.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using CT;
using FormClass;
using static CT.PropertyChanges;
using CT.Net;
using System.Dynamic;
using Microsoft.CSharp.RuntimeBinder;
using System.Windows.Controls;
using System.Reflection;
using BriveRex;
using System.Net;
using AttachmentManager;
using FormManager;
using GlobalDev;

namespace FormManager
{
    public class ArchiveJob : INotifyPropertyChanged
    {
        /// <summary>
        /// Only the change from an empty queue to one job starts the pump. When jobs are already
        /// queued, the running pump reaches the new one after the jobs ahead of it are retired.
        /// </summary>
        private static void AddArchiveJob(ArchiveJob j)
        {
            if (j == null) return;
            bool kick = false;
            lock (archivejobs)
            {
                archivejobs.Add(j);
                kick = archivejobs.Count == 1;
            }
            if (kick) KickNextArchiveJob();
        }

        /// <summary>
        /// A job needs a real signature id (not empty and not the not-required marker), a form
        /// whose context has a container, and an object to attach on completion; if any piece is
        /// missing, no job is created.
        /// </summary>
        public static bool CanAddJob(Guid g, FormInContext fic, BriveRex.CTDataProviderBase completionobject)
        {
            if (g == System.Guid.Empty || g == FormInContext.SignatureNotRequiredGuid) return false;
            if (fic==null || fic.Form==null || fic.Context==null || fic.Context.MyContainer==null) return false;
            if (completionobject==null) return false;
            return true; // all is well
        }

        public static ArchiveJob AddJob(Guid g, FormInContext fic, BriveRex.CTDataProviderBase completionobject)
        {
            if (!CanAddJob(g, fic, completionobject)) return null;
            ArchiveJob jb = new ArchiveJob() { g = g, fic = fic, completionobject=completionobject };
            AddArchiveJob(jb);
            return jb;
        }

        /// <summary>
        /// Records a job that has already failed. It takes its id and completion object from the
        /// form's completion action and goes straight to the failed list through SetError, without
        /// entering the queue, so it can later be found, restarted or cancelled.
        /// </summary>
        public static ArchiveJob AddErrorJob(FormInContext fic)
        {
            if (fic == null || fic.CompletionAction == null) return null;
            BriveRex.CTDataProviderBase cob = fic.CompletionAction.core;
            if (!CanAddJob(fic.UUID, fic, cob)) return null;

            ArchiveJob aj = new ArchiveJob() { g = fic.UUID, fic = fic, completionobject=cob };
            aj.SetError(fic.CompletionAction.Error, false);
            return aj;
        }

        internal static void KickNextArchiveJob()
        {
            TrackedJob.SchedBackground(NextArchiveJob);
        }

        internal static void NextArchiveJob()
        {
            // Actions gathered under the lock run only after it is released, so the lock is not
            // held while Continue, change notifications and kicks execute.
            List<Action> todo = new List<Action>();
            lock (archivejobs)
            {
                if (!archivejobs.Any()) return;
                // Every queued job is refreshed, since a pass can change all of their queue
                // positions.
                todo.AddRange(archivejobs.Select(aj => (Action)aj.Inval));
                var j = archivejobs.FirstOrDefault();

                // A failed head moves to the failed list and the pump is re-kicked so the next job
                // can start; a finished head is simply dropped.
                if (j.HasError)
                {
                    archivejobs.RemoveAt(0);
                    if (!archiveerrors.Contains(j)) archiveerrors.Add(j);
                    todo.Add(j.Inval);
                    todo.Add(KickNextArchiveJob);
                }
                else if (j.MyStep == AtStep.Done)
                {
                    archivejobs.RemoveAt(0);
                    todo.Add(KickNextArchiveJob);
                }
                else if (!j.InWait)
                {
                    // An active (even) step is run. Continue normally moves the job into a waiting
                    // (odd) step, so the re-kick finds it waiting and adds no work, which idles
                    // the pump until a callback changes the step.
                    todo.Add(j.Continue);
                    todo.Add(j.Inval);
                    todo.Add(KickNextArchiveJob);
                }
            }
            foreach (Action x in todo) x(); // this happens outside of the lock
        }
        /// <summary>
        /// Hooks supplied from outside: one secures permanent web storage for the folder (prompt
        /// text, success, failure), one renders the form to an XPS print job and hands it back
        /// through a callback, and one posts the XPS with its folder id and metadata. Continue
        /// fails the job when the hook it needs is null.
        /// </summary>
        public static Func<string, Action, Action<Exception>, bool> EstablishFolderWebStorage = null;
        public static Func<FormClass.IFormInContext, Action<CT.ICTPrintJob>, CT.ICTPrintJob> CreateImage = null;
        public static Action<ArchiveJob, int, System.Xml.Linq.XElement> StoreXPSToWeb = null;

        /// <summary>
        /// Searches the queue first, then the failed list, and returns null when the id is in
        /// neither.
        /// </summary>
        public static ArchiveJob LocateArchiveJob(Guid g)
        {
            lock (archivejobs)
            {
                ArchiveJob aj = archivejobs.FirstOrDefault(a => a.g == g);
                if (aj == null) aj = archiveerrors.FirstOrDefault(a => a.g == g);
                return aj;
            }
        }

        /// <summary>
        /// Odd values are waiting states that a callback ends, and even values are states the pump
        /// acts on. Done and Cancelled are even, and the progress flags compare ordinals, so the
        /// order of the members matters.
        /// </summary>
        public enum AtStep { TestForFolder=0, CreatingFolder, StartPrinting, PrintingXps, CachingXps, PauseAfterCaching, StartPosting, PostingXps, UpdatingAttachments, Done=10, Cancelled=12 };

        private AtStep _mystep = AtStep.TestForFolder;
        public bool InWait { get { return (((int)MyStep) & 1) != 0; } } // true for odd MyStep
        public AtStep MyStep { 
            get { return _mystep; } 
            set { 
                if (value == _mystep) return;
                if (_mystep == AtStep.Cancelled) return; // we have to manage if cancelled-ness
                _mystep = value;
                // Entering an active step re-kicks the pump only when this job is the queue head;
                // a job further back waits its turn. With the Cancelled guard above, a late
                // callback from a stopped print or post cannot move a cancelled job.
                if (!InWait)
                {
                    bool kick = false;
                    lock (archivejobs) { kick = archivejobs.Any() && archivejobs.FirstOrDefault() == this; }
                    if (kick) KickNextArchiveJob();
                }
            }
        }
        /// <summary>
        /// printjob holds the finished rendering; cancellableprintjob and cancellablepost hold the
        /// in-flight print and post that EndMe can stop, and SetError drops both.
        /// </summary>
        public CT.ICTPrintJob printjob = null;
        public CT.ICTPrintJob cancellableprintjob = null;
        public CT.Net.ReplyHandler cancellablepost = null;
        /// <summary>
        /// Timestamp taken when the XPS is cached; together with g it keys the pre-stored data, and
        /// it becomes the attachment's TimeStamp.
        /// </summary>
        public long timogon = 0;
        Exception _error = null;
        /// <summary>
        /// The job's own error takes precedence; otherwise a failure recorded on the form's
        /// completion action also counts, so HasError can be true for a job that never called
        /// SetError.
        /// </summary>
        public Exception Error {
            get
            {
                if (_error != null) return _error;
                if (fic == null || fic.CompletionAction == null) return null;
                return fic.CompletionAction.Error;
            }
            internal set { _error = value; Inval(); }
        }

        /// <summary>
        /// Progress flags compare step ordinals: for example, IsPrinted is true from CachingXps (4)
        /// onward, and Cancelled (12) counts as past every stage.
        /// </summary>
        public bool FolderExists { get { return ((int)MyStep) > ((int)AtStep.CreatingFolder); } }
        public bool IsPrinted { get { return ((int)MyStep) > ((int)AtStep.PrintingXps); } }
        public bool IsCached { get { return ((int)MyStep) > ((int)AtStep.CachingXps); } }
        public bool IsStored { get { return ((int)MyStep) > ((int)AtStep.PostingXps); } }
        public bool IsListed { get { return ((int)MyStep) > ((int)AtStep.UpdatingAttachments); } }
        public bool HasError { get { return Error != null; } }

        /// <summary>
        /// Failed jobs report 0, queued jobs report their index (the head is also 0), and jobs in
        /// neither list report -1.
        /// </summary>
        public int JobPosition
        {
            get { lock (archivejobs) { 
                if (archiveerrors.Contains(this)) return 0;
                if (archivejobs.Contains(this)) { return archivejobs.IndexOf(this); } return -1; } }
        }

        public Guid g;
        public FormInContext fic;
        public BriveRex.CTDataProviderBase completionobject;

        public void SetError(string ex) { SetError(new Exception(ex),false); }

        /// <summary>
        /// Records the failure on both the job and the form's completion action, then moves the job
        /// to the failed list; it is removed from the queue only if it is the head. The string
        /// overload passes false, because inside Continue the pump pass that ran it re-kicks
        /// afterwards. Callbacks that run outside a pass pass true.
        /// </summary>
        public void SetError(Exception ex, bool kick)
        {
            cancellablepost = null;
            cancellableprintjob = null;
            CT.ErrorManagement.WriteToLog("****Image Prepare/Correct: " + (ex == null ? "Unknown error" : ex.Message) + "\r\n");
            WebException wex = ex as WebException;
            if (wex != null && wex.Response != null && wex.Response.ResponseUri != null) { CT.ErrorManagement.WriteToLog("**** on ResponseUri " + wex.Response.ResponseUri + "\r\n"); }

            if (fic != null && fic.CompletionAction != null) fic.CompletionAction.Error = ex;
            Error = ex;
            List<Action> todo = new List<Action>();
            lock (archivejobs)
            {
                if (archivejobs.Any())
                {
                    var j = archivejobs.FirstOrDefault();
                    // Removing the head shifts every position, so all queued jobs are refreshed.
                    if (j == this) { todo.AddRange(archivejobs.Select(aj => (Action)aj.Inval)); archivejobs.RemoveAt(0); }
                }
                if (!archiveerrors.Contains(this)) { archiveerrors.Add(this); todo.Add(Inval); }
            }
            foreach (Action x in todo) x();
            if (kick) KickNextArchiveJob();
        }

        /// <summary>
        /// Performs the work of the current active step and moves the job into the matching waiting
        /// step. Waiting steps return without doing anything, and a failed job does nothing.
        /// </summary>
        public void Continue()
        {
            if (HasError) return;

            if (MyStep == AtStep.TestForFolder)
            {
                // A non-zero container key means the folder already has storage, so folder
                // creation is skipped.
                long curfolder = IDataContainerHelper.GetKey<long>(fic.Context.MyContainer);
                if (curfolder != 0) { MyStep = AtStep.StartPrinting; return; }
                MyStep = AtStep.CreatingFolder;
                if (EstablishFolderWebStorage == null) { SetError("Missing method for establishing web folder storage"); return; }
                // A failure here kicks the pump itself, since this callback runs outside a pump
                // pass.
                EstablishFolderWebStorage("You must assign this folder to permanent storage before you can store images in it.",
                    () => MyStep = AtStep.StartPrinting,xx=> SetError(xx, true));
                return;
            }

            if (MyStep == AtStep.CreatingFolder) return;
            if (MyStep == AtStep.StartPrinting)
            {
                if (CreateImage == null) { SetError("Missing method for preparing XPS image"); return; }
                MyStep = AtStep.PrintingXps;
                fic.FireTransitioned(true);
                // The callback records the finished job and moves to CachingXps; errors,
                // cancellation and empty output are checked in that step, not here.
                cancellableprintjob=CreateImage(fic, obj => { printjob = obj; cancellableprintjob = null; MyStep = AtStep.CachingXps; });
                return;
            }
            if (MyStep == AtStep.PrintingXps) return;
            if (MyStep == AtStep.CachingXps)
            {
                if (printjob == null) { SetError("No xps print job found for form " + fic.Description); return; }
                if (printjob.Error != null) { SetError("Error creating XPS image of form " + fic.Description + ": " + printjob.Error.Message);
                    CT.ErrorManagement.WriteToLog("Error creating XPS image of form " + fic.Description + ":\r\n");
                    CT.ErrorManagement.ReportException(printjob.Error); fic.FireTransitioned(false); return; }
                if (printjob.Cancelled) { SetError("XPS image creation cancelled for: " + fic.Description); fic.FireTransitioned(false); return; }
                if (printjob.XpsData == null || printjob.XpsData.Length <1) { SetError("Unable to create an xps image of " + fic.Description); fic.FireTransitioned(false); return; }
                timogon = CommonExtensions.LongTime.ToLongTime(DateTime.Now);
                PackageReader.PreStoreWebBankBoxData(g, timogon, printjob.XpsData);
                // PauseAfterCaching holds the job for one background hop. The scheduled setter
                // then makes StartPosting active, which re-kicks the pump.
                MyStep = AtStep.PauseAfterCaching;
                TrackedJob.SchedBackground(() => MyStep = AtStep.StartPosting);
                return;
            }
            if (MyStep == AtStep.PauseAfterCaching) return;
            if (MyStep == AtStep.StartPosting)
            {
                long l = IDataContainerHelper.GetKey<long>(fic.Context.MyContainer);
                // Convert.ToInt32 throws OverflowException for keys outside the int range, and a
                // zero or negative id fails the job.
                int webfolder = Convert.ToInt32(l);
                if (webfolder <= 0) { SetError("The folder id cannot be established; no attachment can be made to it for form " + fic.Description); fic.FireTransitioned(false); return; }
                if (StoreXPSToWeb == null) { SetError("Missing method for storing XPS image on web"); fic.FireTransitioned(false); return; }
                // Metadata sent with the post: the form number, plus a NeedSig status when the XPS
                // carries signatures.
                XElement ndata = new XElement("none");
                ndata.SetAttributeValue("formNumber", fic.NumberAsForm);
                if(printjob.XpsSignatures) ndata.SetAttributeValue("status", "NeedSig");
                // The step is set before the call, so a completion that StoreXPSToWeb reports
                // synchronously is not overwritten afterwards. Nothing in this class moves the job
                // past PostingXps.
                MyStep = AtStep.PostingXps;
                StoreXPSToWeb(this, webfolder, ndata);
                return;
            }
            if (MyStep == AtStep.PostingXps) return;
            if (MyStep == AtStep.UpdatingAttachments)
            {
                AttachmentManager.AttachmentManager am = CT.Repository.InProcess.Get<AttachmentManager.AttachmentManager>("AttachmentSource");
                if (am == null)
                {
                    SetError("Unable to identify the attachment manager");
                    fic.FireTransitioned(false); return;
                }

                // The attachment reuses the job id, the cache timestamp and the signature status,
                // and carries the completion object as its Event.
                var att = new Attachment(fic.Form, fic.Description, am)
                {
                    claimedby = fic,
                    Context = fic.Context,
                    ContentLength = printjob.XpsData.Length,
                    Extension = "xps", TimeStamp = timogon, Status = printjob.XpsSignatures ? "NeedSig" : null,
                    UUID = g, Event = completionobject
                };
                am.InsertAttachment(att);
                // Done is an active step, so the setter kicks the pump, and the next pass drops
                // this job from the queue.
                MyStep = AtStep.Done;
                fic.FireTransitioned(att);
                return;
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged
        {
            add{CT.PropertyChanges.EventManager.AddListener(this, value);}
            remove{CT.PropertyChanges.EventManager.RemoveListener(this, value);}
        }

        /// <summary>
        /// Notification is always raised from a background job. The null property name tells
        /// listeners that every property may have changed.
        /// </summary>
        protected void Inval() { TrackedJob.SchedBackground(_Inval); }
        private void _Inval() { CT.PropertyChanges.EventManager.Fire(this, new PropertyChangedEventArgs(default(String))); }

        #endregion

        /// <summary>
        /// Stops the in-flight print or post when the job is waiting on one, and returns true only
        /// if there was a handle to stop.
        /// </summary>
        bool EndMe()
        {
            if (HasError) return false;
            if (MyStep == AtStep.PrintingXps)
            {
                CT.ICTPrintJob t = cancellableprintjob;
                if (t != null) { t.Terminate(); return true; }
                else return false;
            }
            if (MyStep == AtStep.PostingXps)
            {
                CT.Net.ReplyHandler t = cancellablepost;
                if (t != null) { t.Cancel(); return true; }
                else return false;
            }
            return false;
        }

        /// <summary>
        /// Queue of pending jobs, where only the first entry is advanced; its lock also guards
        /// archiveerrors.
        /// </summary>
        static List<ArchiveJob> archivejobs = new List<ArchiveJob>();
        static List<ArchiveJob> archiveerrors = new List<ArchiveJob>();

        /// <summary>
        /// Drops every queued and failed job. Only the former head has its operation stopped and is
        /// marked Cancelled.
        /// </summary>
        public static void CancelAll()
        {
            ArchiveJob first = null;
            lock (archivejobs) { archiveerrors.Clear(); first=archivejobs.FirstOrDefault(); archivejobs.Clear(); }
            if (first == null) return; //nothing changed
            first.EndMe();
            first.MyStep = AtStep.Cancelled;
        }
        
        /// <summary>
        /// Removes the job from whichever list holds it, marks it Cancelled so later callbacks
        /// cannot move it, and rolls back the form.
        /// </summary>
        public void Cancel()
        {
            List<Action> todo = new List<Action>();
            lock (archivejobs)
            {
                archiveerrors.Remove(this); // no problem if not there
                todo.AddRange(archivejobs.Select(aj => (Action)aj.Inval));
                if (archivejobs.Contains(this)) { 
                    int wh=archivejobs.IndexOf(this);
                    archivejobs.Remove(this);
                    // Removing the head leaves nothing driving the pump, so its in-flight
                    // operation is stopped and the next job is kicked directly.
                    if (wh == 0) { todo.Add(() => { EndMe(); KickNextArchiveJob(); }); }
                }
            }
            foreach (Action x in todo) x();
            MyStep = AtStep.Cancelled;
            fic.Rollback();
        }

        /// <summary>
        /// A failed job has its errors cleared and is queued again at the tail, resuming from the
        /// step it had reached, or from the active step before it if it was waiting. Otherwise the pump is simply kicked, except when the head is stuck
        /// staging a print. In that case the stuck-job diagnostic is shown instead.
        /// </summary>
        public void ReStart()
        {
            if (HasError)
            {
                lock (archivejobs) { archiveerrors.Remove(this); }
                _error = null;
                if (fic != null && fic.CompletionAction != null) fic.CompletionAction.Error = null;
                // Steps back through the field directly, bypassing the setter's kick and Cancelled
                // guard. For example, a job that failed at PrintingXps (3) resumes at
                // StartPrinting (2).
                if (InWait) _mystep = _mystep - 1;
                // The pump starts at once only if the queue was empty; otherwise the job runs
                // after those ahead of it.
                AddArchiveJob(this);
                return;
            }
            else
            {
                bool first = false;
                lock (archivejobs) { first = archivejobs.FirstOrDefault() == this; }
                if (first)
                {
                    if (MyStep == ArchiveJob.AtStep.PrintingXps)
                    {
                        if (cancellableprintjob != null && cancellableprintjob.BeingStaged)
                        {
                            // When a stuck job is found, its description is shown and the method
                            // returns without kicking the pump.
                            var j = DralaLio.CTPrintManager.PrintManager.DebugStuckJob();
                            if (j != null)
                            {
                                CT.Repository.InProcess.Call<string, string>("Message.Show1", j.ToString());
                                return;
                            }
                        }
                    }
                }
            }
            KickNextArchiveJob();
        }
    }
}
