/*
 * Loads an XML resource named by asrepositoryitem from the "Target" of its bound repository,
 * either through WebManager or from a local alternate file that TestSupport supplies, and hands
 * the parsed document to the Doc setter. The setter runs ProcessDoc, which subclasses override,
 * then marks the resource as loaded and fires OnLoaded on the first document only. After a load, a
 * file watcher for a local file, or a pub/sub channel for the target, calls Restart so that the
 * resource reloads. Source keeps the load location and raises a change notification through its
 * pull field.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using CT;
using CT.Net;
using Deadlock;
using System.IO;

namespace CTData
{
    public abstract class LoadableXML : PropertyNotifier, IRestartableResource
    {
        /// <summary>
        /// Essential for box, and describes the name stem otherwise to be used to load/reload
        /// </summary>
        public abstract string asrepositoryitem
        {
            get;
        }

        /// <summary>
        /// Extension specific to the kind of resource eg a UI
        /// </summary>
        public virtual string filename
        {
            // Default file name is the repository item name plus ".xml", both for the remote fetch
            // and for the local alternate lookup.
            get { return this.asrepositoryitem + ".xml"; }
        }

        /// <summary>
        /// Targetrepo is the repo from which to get the relevant target box,
        /// and  to set this onbject in the repository for programs that still
        /// use that way to delegate
        /// </summary>
        Repository trep = null;
        public Repository TargetRepository
        {
            get { return this.trep; }
            // Moving to another repository clears this object's entry in the old one and registers
            // it in the new one under asrepositoryitem.
            set
            {
                if (this.trep == value) return;
                if (this.trep != null)
                    this.trep.SetValue(this.asrepositoryitem, null);
                this.trep = value;
                if (this.trep != null)
                    this.trep.SetValue(this.asrepositoryitem, this);
            }
        }

        #region Pulls
        void CheckSource()
        {
            this._Raise(nameof(Source));
        }

        void Pulls()
        {
            // Changes to the pulled Source value raise a property change for Source through the
            // main-thread notify hook.
            pullf_source.MainThreadNotify = CheckSource;
        }

        public OneShotEvent OnLoaded = new OneShotEvent();
        PullField<string> pullf_source = new PullField<string>();
        #endregion

        protected XDocument _doc = null;

        public XDocument Doc
        {
            get { return this._doc; }
            set
            {
                // A null document or the same document does nothing, so ProcessDoc and OnLoaded
                // run only for a new, non-null document.
                if (this._doc == value || value == null) return;
                bool firstly = this._doc == null;
                this._doc = value;

                this.ProcessDoc();
                // Set only after ProcessDoc returns, so if ProcessDoc throws, Loaded keeps its
                // previous value.
                this.processed = value;
                if (firstly)
                    OnLoaded.Fire();
                this._Raise(nameof(Doc));
            }
        }

        public LoadableXML()
        {
            this.Pulls();
        }

        // Loaded turns true only once ProcessDoc has built what readers of a loaded resource use.
        XDocument processed = null;
        public bool Loaded
        {
            get { return this.processed != null && this.processed.Root != null; }
        }

        public void Refresh()
        {
                this.Restart();
        }

        public virtual bool Refresh(string s)
        {
            return false;
        }

        public string Inspect()
        {
            var doc = this._doc;
            if (doc == null) return "no content";
            return doc.ToString();
        }

        /// <summary>
        /// Indicates the error that occurred while trying to load an active thing
        /// </summary>
        protected System.Exception loadingerr = null;

        protected void NotifyError()
        {
            if (this.loadingerr == null) return;
            ErrorManagement.ReportException(this.loadingerr);
            ErrorManagement.DoMessageNotification(this.loadingerr.Message);
        }



        protected virtual void ProcessDoc()
        {
            var root = Doc?.Root;
            if (root == null) return;
        }

        FileSystemWatcher watcher = null;
        string lastlocalfile = null;
        string subscribedchannel = null;
        void Sensitize()
        {
            string tg = this.lasttarget;
            if (string.IsNullOrWhiteSpace(tg)) return;
            // The channel combines the resource name with the target, and subscribing is skipped
            // when that exact channel is already subscribed.
            string channel = "change#" + this.asrepositoryitem + "#" + tg;
            if (channel == this.subscribedchannel) return;
            var pubsub = Repository.InProcess.Get<IPubSub>("IPubSub");
            if (pubsub != null)
            {
                pubsub.Subscribe<string>(channel, OnPubSub);
                this.subscribedchannel = channel;
            }
        }
        void SensitizeFile(string fi)
        {
            // Only one watcher is created; paths that start with "//" or that do not exist are not
            // watched.
            if (this.watcher != null) return;
            if (String.IsNullOrEmpty(fi) || fi.StartsWith("//")) return;
            if (!File.Exists(fi)) return;
            string path = Path.GetDirectoryName(fi);
            string fname = Path.GetFileName(fi);
            watcher = new FileSystemWatcher(path, fname);
            watcher.IncludeSubdirectories = false;
            watcher.Changed += Watcher_Changed;
            watcher.Deleted += Watcher_Changed;
            watcher.EnableRaisingEvents = true;
        }

        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            this.lastlocalfile = e.FullPath;
            // Cancels any pending restart before scheduling a new one, so a burst of change events
            // within a second triggers a single reload.
            TrackedJob.UnschedBackground(DelayedRestart);
            TrackedJob.DispatchDelayed(DelayedRestart, 1000);
        }

        void DelayedRestart()
        {
            ErrorManagement.WriteToLog("$$$$ notified of " + asrepositoryitem + " change, local file " + this.lastlocalfile + ".  Reloading...$$$$$\r\n");
            this.Restart();
        }

        void OnPubSub(string recvd, string channel, long tmstamp)
        {
            ErrorManagement.WriteToLog("$$$$$ notified of release " + asrepositoryitem + " change, target " + this.lasttarget + ". Reloading...$$$$$\r\n");
            this.Restart();
        }

        string lasttarget = null;
        /// <summary>
        /// The location from which the content was loaded
        /// </summary>
        public string Source
        {
            get
            {
                return this.pullf_source.Get(null);
            }
            set
            {
                this.pullf_source.Set(value);
            }
        }

        /// <summary>
        /// Loads the content from the target, or from a local alternate file if one applies.
        /// Returns false if loading could not be started
        /// </summary>
        /// <returns></returns>
        public bool Restart()
        {
            // Source is cleared first, so it is null whenever loading cannot be started.
            this.Source = null;
            var repo = this.TargetRepository;
            if (repo == null)
            {
                ErrorManagement.DoMessageNotification(asrepositoryitem + " cannot be loaded without binding to a target repository.");
                return false;
            }

            string uribox = repo.Get<string>("Target");
            if (string.IsNullOrEmpty(uribox))
            {
                ErrorManagement.DoMessageNotification(asrepositoryitem + " cannot be loaded without knowing the target.");
                return false;
            }
            this.lasttarget = uribox;

            var wman = new WebManager("Fetching " + this.asrepositoryitem + "...") { RetryCount = 2 };

            wman.Url = Values.StaticResource(this.lasttarget, this.filename);
            // A non-null alternate is loaded synchronously from that location and then watched; an
            // error is reported through the same OnError handler as remote failures.
            var altmode = TestSupport.TestAlternate(wman.Url);
            wman.OnError = (err) => ErrorManagement.DoMessageNotification("Failed to load " + this.asrepositoryitem + ": " + (err.Message));

            if (altmode != null)
            {
                this.Source = altmode;
                try
                {
                    this.Doc = XDocument.Load(altmode);
                    SensitizeFile(altmode);
                    return true;
                }
                catch (Exception err)
                {
                    wman.OnError(err);
                    return false;
                }
            }

            this.Source = wman.Url;
            // The fetch calls back later, so returning true means only that loading began; parse
            // errors are reported through OnError, and the pub/sub subscription is made only after
            // a successful parse.
            wman.Fetch((str) =>
            {
                try
                {
                    this.Doc = XDocument.Parse(str);
                    Sensitize();
                }
                catch (Exception err)
                {
                    wman.OnError(err);
                }
            });
            return true;
        }

        public virtual string InspectItem(string subcomponent)
        {
            return null;
        }
    }
}
