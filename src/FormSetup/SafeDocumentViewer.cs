/*
 * Shows an XPS document chosen by a target and a document number, reloading whenever either
 * changes, and gates printing through a callback. Values can be set directly or pulled from an
 * IProvideDocumentNumber, whose handle calls back to re-read them when the source changes. Each
 * load takes a version number, so only the newest load can replace the displayed document.
 */
using System;
using System.Windows.Controls;
using BriveRex;
using CT;

namespace FormSetup
{
    public interface IDocumentNumberViewer
    {
        int Number { get; set; }

        string Target { get; set; }

        Func<bool> CanPrintCallback { get; set; }

        void BindSource(IProvideDocumentNumber source);
    }

    public interface IProvideDocumentNumber
    {
        int GetNumber(IHandle h);
        string GetTarget(IHandle h);
        Func<bool> GetCanPrintCallback(IHandle h);
    }

    public class SafeDocumentViewer : DocumentViewer, IDocumentNumberViewer
    {
        string targ;

        public string Target
        {
            get { return targ; }
            set
             {
                if (string.Equals(targ, value)) return;
                targ = value;
                StartLoad();
              }
        }

        /// <summary>
        /// Refuses printing until a source supplies another callback.
        /// </summary>
        Func<bool> cpcb =  new Func<bool>(() => false);
        
        public Func<bool> CanPrintCallback
        {
            get
            {
                return cpcb;
            }
            set
            {
                cpcb = value;
            }
        }

        int num = 0;

        public int Number
        {
            get { return num; }
            set
            {
                // Negative numbers clamp to 0, which StartLoad treats as no document.
                if (value < 0) value = 0;
                if (num == value) return;
                num = value;
                StartLoad();
            }
        }


        private async System.Threading.Tasks.Task StartLoad()
        {
            // Captured before the await; any later setter call bumps loadVersion and causes this
            // load's result to be dropped.
            int version = ++loadVersion;
            // Clears at once, and because the version was already bumped, any pending load is also
            // discarded.
            if (num == 0 || string.IsNullOrEmpty(Target))
            {
                this.Document = null;
                dolt = null;
                return;
            }

            string url = Values.XpsPath(Target, num);
            XpsDoc loaded = null;

            try
            {
                // Waits at most ten seconds; any exception from the fetch returns without touching
                // the current document.
                loaded = await new SyncEvalPull<XpsDoc>(j => XPSReader2.GetDoc(new Uri(url), j)).Get(TimeSpan.FromSeconds(10));
            }
            catch
            {
                return;
            }

            // Only the most recently started load may update the view.
            if (version != loadVersion) return;
            this.dolt = loaded;

            if (dolt != null)
            this.Document = dolt.GetFixedDocumentSequence();
        }

        XpsDoc dolt = null;

        int loadVersion = 0;

        /// <summary>
        /// Printing proceeds only when a callback exists and returns true.
        /// </summary>
        protected override void OnPrintCommand()
        {
            // need to check if we can print...
            if (cpcb == null || (cpcb() == false))
                Message.Show("Printing this document is not permitted");
            else
                base.OnPrintCommand();
        }

        IProvideDocumentNumber lastsource = null;

        public void BindSource(IProvideDocumentNumber source)
        {
            // Rebinding the same source is ignored, which avoids a needless reload.
            if (lastsource == source)
                return;

            lastsource = source;
            CopyData();
        }

        private void CopyDataMT()
        {
            // Marshals the handle's change callbacks onto the viewer's dispatcher thread before
            // copying.
            this.Dispatcher?.Invoke(CopyData);
        }

        private void CopyData()
        {
            var last = lastsource;
            if (last == null)
            {
                Target = string.Empty;
                Number = 0;
                CanPrintCallback = new Func<bool>(() => false);
                return;
            }

            // All three handle callbacks re-run the copy, so any change in the source refreshes
            // the target, the number and the print permission.
            Handle dh = new Handle(CopyDataMT, CopyDataMT) { FastChanged = CopyDataMT };

            Target = last.GetTarget(dh);
            Number = last.GetNumber(dh);
            CanPrintCallback = last.GetCanPrintCallback(dh);
        }

    }
}
