/*
 * Builds exportable output from one filled-in form: it loads per-page control definitions for a
 * form number on a target, gets that form's data capture XML, and turns the capture into flat
 * text, generic XML, or XML shaped by the definitions' Upload.* attributes. LoadDefinitions resets
 * the shared state and starts a background thread running FinishLoad. That thread fills
 * DataCapture from the DataSource, fetches the page count, reads local or remote page definitions,
 * sorts them, loads any schema, then sets DefinitionsLoaded and fires OnDefinitionsLoaded on the
 * main thread. Form, Target and DataSource are locked while loading, and PullField values carry
 * state across threads and raise change notifications. Mapped output flattens the definitions into
 * DefStream tokens, builds an XmlEGen tree from them, and extracts from the capture, turning every
 * problem into an error_xml_mapping child.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using System.Net;
using System.IO;
using CT; using CT.Net; using BriveRex; using FormClass; using xdict; using DralaLio;
using AttachmentManager;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Xml.Schema;
using Newtonsoft.Json;

namespace FormDataExporting
{
    /// <summary>
    /// Exporter is registered under a script-visible name and raises property-change notifications
    /// through PropertyNotifier's _Raise.
    /// </summary>
    [DoScript.CreateManaged("FormDataExporting.Exporter")]
    public class Exporter : PropertyNotifier
    {
        /// <summary>
        /// Points each PullField's main-thread notification at a Check method that raises the
        /// matching property name, so values set from the loader thread still reach listeners; the
        /// parameterless constructor calls it.
        /// </summary>
        private void Pulls()
        {
            ((DependableField)pullf_datacapture).MainThreadNotify = CheckDataCapture;
            ((DependableField)pullf_dce).MainThreadNotify = CheckDCE;
            ((DependableField)pullf_definitionsloading).MainThreadNotify = CheckDefinitionsLoading;
            ((DependableField)pullf_definitionsloaded).MainThreadNotify = CheckDefinitionsLoaded;
            ((DependableField)pullf_status).MainThreadNotify = CheckStatus;
        }
        /// <summary>
        /// Backing field for Form; LoadDefinitions treats zero or negative as unset and refuses to
        /// start.
        /// </summary>
        int formy;

        public int Form
        {
            get { return formy; }
            set
            {
                if (formy == value) return;
                // Form picks which definitions and capture are loaded, so changing it once loading
                // has started or finished would leave pdefs describing a different form; it throws
                // instead.
                if (pullf_definitionsloaded.Look || pullf_definitionsloading.Look)
                    throw new Exception("Form cannot be changed once definitions begin loading.");
                formy = value;
                _Raise("Form");
            }
        }

        /// <summary>
        /// Backing field for Target, used in web queries, remote lookup specs and the generic XML
        /// header.
        /// </summary>
        string targety;

        public string Target
        {
            get { return targety; }
            set
            {
                if (targety == value) return;
                // Same lock as Form: the target is baked into the page-count query and definition
                // lookups, so it cannot change once loading starts or has finished.
                if (pullf_definitionsloaded.Look || pullf_definitionsloading.Look)
                    throw new Exception("Target cannot be changed once definitions begin loading.");
                targety = value;
                _Raise("Target");
            }
        }

        /// <summary>
        /// Raw DataSource value: null, a file name or URI string, an Attachment, or a
        /// CTDataProviderBase; ProcessDataSource branches on which of these it holds.
        /// </summary>
        private object _fic = null;
        public object DataSource
        {
            get { return _fic; }
            set
            {
                if (object.Equals(_fic, value)) return;
                Attachment a = value as Attachment;
                // db takes the provider cast here; for an Attachment it is replaced below with the
                // attachment's Context.
                db = value as CTDataProviderBase;
                // Any other type is rejected; a string is accepted as is and only checked later,
                // when ProcessDataSource turns it into a Uri.
                if ((value != null ) &&!(value is string) && a == null && db == null)
                    throw new Exception("DataSource can only be cleared, or set to an Attachment, CTDataProviderBase, or filename");
                // Only an active load blocks this change, because the loader thread reads
                // DataSource; Form and Target are also blocked after loading finishes.
                if (pullf_definitionsloading.Look)
                    throw new Exception("DataSource cannot be changed once definitions begin loading.");

                _fic = value;
                _Raise("DataSource");
                // An Attachment supplies Target and Form from its own form, so a caller only needs
                // to set DataSource before calling LoadDefinitions.
                if (a != null)
                {
                    Target = a.Form.Target;
                    Form = a.Form.Number;
                    db = a.Context;
                }
                else if (db != null) Target = db.Target;
            }
        }
        /// <summary>
        /// Provider that ProcessDataSource uses for the live print route or the stored image route;
        /// null when the source is a string.
        /// </summary>
        CTDataProviderBase db;

        /// <summary>
        /// Holds the capture element built by ProcessDataSource or assigned by a caller; its
        /// notification raises "DataCapture".
        /// </summary>
        PullField<XElement> pullf_datacapture = new PullField<XElement>();
        public XElement DataCapture
        {
            get
            {
                return pullf_datacapture.Get(null);
            }
            set
            {
                // A caller may assign a capture directly, except while a DataSource-backed load is
                // running and the loader thread may write the same field.
                if (_fic != null)
                    if (pullf_definitionsloading.Look)
                        throw new Exception("The DataCapture value cannot be changed while loading from the DataSource is taking place");
                _DataCapture = value;
            }
        }
        /// <summary>
        /// Each Check method only raises the property name for its PullField, and Pulls wires them
        /// up.
        /// </summary>
        void CheckDataCapture() { _Raise("DataCapture"); }
        /// <summary>
        /// Write-only internal path to the capture field, shared by the public setter and the
        /// loader thread.
        /// </summary>
        XElement _DataCapture
        {
            set { pullf_datacapture.Set(value); } 
        }

        void CheckDCE() { _Raise("DataCaptureError"); }

        /// <summary>
        /// Holds the failure from the last capture attempt; ProcessDataSource clears it before
        /// trying again.
        /// </summary>
        PullField<Exception> pullf_dce = new PullField<Exception>();
        public Exception DataCaptureError
        {
            get { return pullf_dce.Get(null); }
            protected set { pullf_dce.Set(value); }
        }

        /// <summary>
        /// Compiled XSD set, filled by FinishLoad only when the Upload.Schema path ends in .XSD;
        /// GenerateMappedXml validates against it.
        /// </summary>
        public System.Xml.Schema.XmlSchemaSet xsd { get; internal set; }
        /// <summary>
        /// Records a failure to fetch or read the schema; GenerateMappedXml rethrows it when a
        /// schema path is set.
        /// </summary>
        public Exception schemaproblem { get; internal set; }

        /// <summary>
        /// One ByPage per page holding that page's control definitions; replaced with an empty list
        /// at each load start and null before the first load.
        /// </summary>
        internal List<ByPage> pdefs = null;
        /// <summary>
        /// First Upload.Schema value found in the sorted definitions; empty or null means no
        /// validation.
        /// </summary>
        internal string schemapath = null;
        /// <summary>
        /// DTD text with any leading XML declaration removed, ready to insert as an internal
        /// DOCTYPE subset.
        /// </summary>
        internal string internaldtd = null;
        /// <summary>
        /// Page count from the form web service, never below one.
        /// </summary>
        int pages = 1;

        PullField<bool> pullf_definitionsloaded = new PullField<bool>();
        PullField<bool> pullf_definitionsloading = new PullField<bool>();
        PullField<string> pullf_status = new PullField<string>();

        public Exporter() { Pulls(); }
        /// <summary>
        /// Sets Form and Target and starts loading at once, so DefinitionsLoading is already true
        /// when this returns.
        /// </summary>
        public Exporter(int form, string tar)
        {
            Form = form; Target = tar;
            LoadDefinitions();
        }

        void CheckDefinitionsLoaded() { _Raise("DefinitionsLoaded"); }
        public bool DefinitionsLoaded { get { return pullf_definitionsloaded.Get(null); } }
        void CheckDefinitionsLoading() { _Raise("DefinitionsLoading"); }
        public bool DefinitionsLoading { get { return pullf_definitionsloading.Get(null); } }

        /// <summary>
        /// Handlers waiting for the end of loading; FinishLoad calls them once on the main thread
        /// and then clears them.
        /// </summary>
        event EventHandler ondefsloaded;
        public event EventHandler OnDefinitionsLoaded
        {
            // A handler added after loading has finished runs at once and is not stored, so late
            // subscribers still get exactly one call.
            add { if (DefinitionsLoaded) value(this, new EventArgs()); else ondefsloaded += value; }
            remove { ondefsloaded -= value; }
        }

        /// <summary>
        /// Returns false when definitions are already loaded and there is nothing to cancel, and
        /// true when no load was running or the running one was cancelled.
        /// </summary>
        public bool Cancel()
        {
            if (pullf_definitionsloaded.Look) return false;
            if (!pullf_definitionsloading.Look) return true;
            // Clearing the loading flag first makes every DefinitionsLoading check in FinishLoad
            // return early without marking definitions loaded.
            pullf_definitionsloading.Set(false);
            // Interlocked.Exchange hands the thread to only one caller, so two Cancel calls cannot
            // both abort the same loader.
            var thd = Interlocked.Exchange(ref loader, null);
            if (thd != null) thd.Abort();
            Status = "Loading cancelled by user request";
            return true;
        }

        /// <summary>
        /// Thread running FinishLoad; FinishLoad sets it to null when it completes and Cancel takes
        /// it.
        /// </summary>
        internal Thread loader;
        /// <summary>
        /// Populate the other definitions
        /// </summary>
        public void LoadDefinitions()
        {
            // A second call while loading, or after loading finished, returns without restarting,
            // so definitions load at most once through this path.
            if (pullf_definitionsloaded.Look || pullf_definitionsloading.Look) return;
            if (string.IsNullOrEmpty(Target) || Form <= 0)
            {
                Status = "Loading requires a valid target and form";
                return;
            }

            // The loading flag is set before the thread starts, so the property setters lock at
            // once and FinishLoad's first checks already see true.
            pullf_definitionsloading.Set(true);
            Status = "Loading definitions...";
            // Loading state is reset here, on the calling thread, so leftovers from an earlier
            // cancelled load cannot mix into the new pdefs or schema.
            pdefs = new List<ByPage>();
            pages = 1;

            schemapath = null;
            xsd = null;
            internaldtd = null;
            schemaproblem = null;

            // Background thread, so a pending load does not keep the process alive on exit.
            var thd = new Thread(FinishLoad) { IsBackground = true };
            thd.Start();
            loader = thd;
        }

        /// <summary>
        /// Callback for XmlSchema.Read: warnings are ignored, and each error replaces
        /// schemaproblem, so only the last one is kept.
        /// </summary>
        void NotValidSchema(object obj, ValidationEventArgs args) 
        {
            if (args.Severity == XmlSeverityType.Warning) return;
            schemaproblem = new Exception("Schema specification error: " + args.Exception.Message, args.Exception); 
        }

        void CheckStatus() { _Raise("Status"); }

        public string Status
        {
            get { return pullf_status.Get(null); }
            private set { pullf_status.Set(value); }
        }

        /// <summary>
        /// Returns a control's "po" ordering value, cached as a PgOrder annotation so repeated sort
        /// comparisons parse the attribute only once. Null elements, a missing attribute or
        /// non-numeric text all give 0; po="12" gives 12 and adds the annotation on first use.
        /// </summary>
        static int GetPO(XElement x)
        {
            if (x == null) return 0;
            SearchAssist.PgOrder pgo = x.Annotation<SearchAssist.PgOrder>();
            if (pgo == null)
            {
                int po = 0;
                var pov = x.Attribute("po");
                if (pov != null)
                {
                    if (!int.TryParse(pov.Value, out po)) po = 0;
                }
                x.AddAnnotation(pgo = new SearchAssist.PgOrder(po));
            }
            return pgo.Position;
        }
        /// <summary>
        /// Ascending po order for List.Sort; for po 3 and po 7 it returns -4, so the po 3 control
        /// sorts first.
        /// </summary>
        static int ComparePO(XElement e1, XElement e2) { return GetPO(e1) - GetPO(e2); }

        /// <summary>
        /// Runs on the loader thread and blocks until the capture is ready. It picks one route by
        /// DataSource type (attachment snapshot, string URI, or provider), and each route ends by
        /// setting DataCapture, DataCaptureError, or neither.
        /// </summary>
        void ProcessDataSource()
        {
            if (DataSource == null) return;

            // Earlier results are cleared first, so a failed attempt never leaves a stale capture
            // or error.
            _DataCapture = null; DataCaptureError = null;
            Status = "Getting data capture from data source...";

            Attachment attach = DataSource as Attachment;
            if (attach != null)
            {
                // Fetches the stored image and waits until the attachment has its snapshot. Each Get
                // registers waitq, and waitq signals the event when the snapshot changes.
                var waiton = new SafeEventWait(new AutoResetEvent(false));
                var waitq = new QuickMarkDirty(waiton.TrySet);
                attach.GetXps();
                for (; ; )
                {
                    var snap = attach.pullf_snapshot.Get(waitq);
                    if (snap != null)
                    {
                        // The snapshot is copied so that adding uuid and created does not alter
                        // the attachment's own element; created uses the sortable "s" format and
                        // falls back to the current time when there is no modify date.
                        var tdc = new XElement(snap);
                        tdc.SetAttributeValue("uuid", attach.UUID);
                        tdc.SetAttributeValue("created", (attach.ModifyDate ?? DateTime.Now).ToString("s"));
                        _DataCapture = tdc;
                        return;
                    }
                    // No snapshot yet: block until waitq signals a change, then loop and read
                    // again.
                    waiton.WaitOne();
                }
            }

            string s = DataSource as string;
            if (s != null)
            {
                // An empty string means there is nothing to capture; both capture fields stay null
                // and no error is recorded.
                if (string.IsNullOrEmpty(s)) return;
                try
                {
                    // new Uri throws on a relative or malformed path, and the catch below turns
                    // that into DataCaptureError.
                    var u = new Uri(s);
                    XPSReader2.FlushDocument(u);
                    // GetDoc waits up to ten seconds; a null result is reported as an unavailable
                    // snapshot rather than thrown.
                    var xp = XPSReader2.GetDoc(u, TimeSpan.FromSeconds(10));
                    if (xp != null)
                    {
                        var p = xp.GetSimpleDataSnapshot();
                        if (p != null)
                        {
                            p.SetAttributeValue("uuid", Guid.Empty);
                            // A file source has no modify date here, so created is stamped with
                            // the current time in the same format the attachment route uses.
                            p.SetAttributeValue("created", DateTime.Now.ToString("s"));
                        }
                        _DataCapture = p;
                    }
                    else
                    {
                        _DataCapture = null;
                        DataCaptureError = new Exception("Data snapshot unavailable.");
                    }
                }
                catch (Exception fail)
                {
                    _DataCapture = null; DataCaptureError = fail;
                }
                return;
            }

            // The provider route needs both db and a positive form number; otherwise it returns
            // quietly with no capture and no error.
            if (db == null) return;
            if (Form <= 0) return;
            // UseLive prints the live form instance to produce a fresh capture; otherwise the
            // stored image is read from the provider.
            if (UseLive)
            {
                // The form lookup is taken from the in-process repository by name; when nothing is
                // registered under that name, the failure is recorded as a capture error.
                var gff = Repository.InProcess.Get<Func<IHandle, int, CTDataProviderBase, IFormInContext>>("FindFormInContext");
                if (gff == null)
                {
                    DataCaptureError = new Exception("Unable to resolve the live form instance");
                    return;
                }

                IFormInContext ifc = null;
                using (var waiton = new SafeWaitFor<CTPrintJob>())
                {
                    Action ReadyNow = waiton.TrySet;
                    // Each attempt uses a fresh Handle whose Ready signals waiton. When the lookup
                    // reports Indeterminate, the thread waits for that signal and retries. Reset
                    // comes before each attempt so an earlier signal cannot end the wait too soon.
                    for (; ; )
                    {
                        waiton.Reset();
                        var h = new Handle(ReadyNow) { Ready = ReadyNow };
                        ifc = gff.Invoke(h, Form, db);
                        if (!h.Indeterminate) break;
                        waiton.WaitOne();
                    }

                    if (ifc == null)
                    {
                        DataCaptureError = new Exception("Unable to retrieve form definition");
                        return;
                    }

                    // The wait is reset before scheduling so only the print job's completion
                    // callback can release the WaitOne below.
                    waiton.Reset();
                    Status = "Generating data capture...";
                    // The print runs as a background job with waiton.TrySet as its completion
                    // callback; this thread stays blocked until the job reports.
                    TrackedJob.SchedBackground(() => CTPrintManager.PrintManager.PrintFormXps(ifc, true, waiton.TrySet, false));
                    waiton.WaitOne();

                    var j = waiton.value;
                    if (j == null || j.Cancelled || j.Error != null)
                    {
                        // If j is null, there is no job error and a generic one is recorded.
                        DataCaptureError = j != null ? j.Error : null;
                        if (DataCaptureError == null) DataCaptureError = new Exception("Data capture print job failed");
                        return;
                    }

                    // On success, the job's XPS data capture becomes DataCapture without the uuid
                    // or created attributes the other routes add.
                    _DataCapture = j.XpsDataCapture;
                }
            }
            else
            {
                // Stored image query for the form; for Form 12 it is "image:12/0/".
                string q = "image:" + Form + "/0/";
                using (var ss = new SafeEventWait())
                {
                    Action ReadyNow = ss.TrySet;
                    // One Handle serves every retry, so Indeterminate is cleared before each call
                    // and only the current call's state counts.
                    var h = new Handle(ReadyNow) { Ready = ReadyNow };
                    for (; ; )
                    {
                        ss.Reset();
                        h.Indeterminate = false;
                        var o = db.GetValueOf(h, q) as XElement;
                        // The loop ends on a result or on a settled lookup, so a settled null
                        // result leaves DataCapture null with no error.
                        if (o != null || !h.Indeterminate)
                        {
                            _DataCapture = o;
                            return;
                        }
                        ss.WaitOne();
                    }
                }
            }
        }

        /// <summary>
        /// Body of the loader thread. It gets the capture, then the page count, then per-page
        /// definitions (local first, remote for the rest), sorts them, loads any schema, and
        /// finally marks definitions loaded. Between steps it checks DefinitionsLoading so that
        /// Cancel ends it early.
        /// </summary>
        void FinishLoad()
        {
	        ThreadGather.Detect();

            // The capture is fetched before definitions, so DataCapture may be ready well before
            // DefinitionsLoaded turns true.
            ProcessDataSource();

            var wm = new WebManager("Getting page count for form " + Form);
            Status = "Getting page count";
            // The form's page count comes from counting Page elements in the GetForm response; one
            // retry is allowed.
            wm.Url = Values.PublicWebCall("formws.aspx") + "?method=GetForm&target=" + Target + "&number=" + Form;
            wm.RetryCount = 1;
            pages = 1;
            XElement s;
            try
            {
                s = wm.FetchXmlOrThrow();
                // If loading was cancelled during the fetch, the thread ends here without marking
                // anything loaded.
                if (!DefinitionsLoading) return;
                if (s != null)
                {
                    pages = s.Elements("Page").Count();
                    // A response with no Page elements still yields one page.
                    if (pages < 1) pages = 1;
                }
            }
            catch (ThreadAbortException) { return; }
            catch { }

            // Collects space-separated lookup specs for pages without a local definition; with
            // Target "T", Form 12 and pages 2 and 3 missing it ends up " T:12/2 T:12/3", the same
            // format as RemoteLookupSpec.
            string tds = string.Empty;
            int po = 0;
            for (int j = 1; j <= pages; ++j)
            {
                if (!DefinitionsLoading) return;
	            Status = "Getting page " + j + " of " + pages;

	            // A non-null path means a local definition file exists for the page; null sends
	            // the page to the remote lookup below.
	            string fdf = LocalFormDef(j);
	            if (fdf != null)
	            {
	                var dx = XElement.Load(fdf);
	                var si = new xdict.SearchAssist(dx);
	                var one = new ByPage() { pg = j };
	                // Each name group becomes one control definition, tagged with a "key"
	                // attribute holding the group name so later stages can match it to capture
	                // attributes.
	                foreach (var s_c in si.namegroups.Keys)
	                {
	                    var js = si.Find(s_c, Form, j, out po);
	                    js.SetAttributeValue("key", s_c);
	                    one.controls.Add(js);
	                }
	                pdefs.Add(one);
	            }
	            else tds += " " + Target + ":" + Form + "/" + j;
            }
            if (!string.IsNullOrEmpty(tds))
            {
                Status = "Getting external dictionary definitions...";
                XElement fromref = null;
                // Two lookup attempts: an exception moves to the next try and success breaks out;
                // if both fail, fromref stays null and remote definitions are skipped without an
                // error.
                for (int j = 1; j >= 0; --j)
                {
                    try
                    {
                        var c0 = new XDirenleVex();
                        fromref = c0.Lookup(tds);
                    }
                    catch (ThreadAbortException) { return; }
                    catch { continue; }
                    break;
                }
                if (!DefinitionsLoading) return;
                if (fromref != null)
                {
                    // Only keyed elements are used, and a key must split on '/' into exactly three
                    // parts whose middle part is a page number from 1 to pages; for example
                    // "x/2/amount" goes to page 2.
                    var dex = fromref.Elements().Where(e => e.Attribute("key") != null).ToList();
                    foreach (var d_x in dex)
                    {
                        string s_c = d_x.Attribute("key").Value;
                        string[] qqk = s_c.Split('/');
                        if (qqk.Length != 3) continue;

                        int onp = 0;
                        if (!int.TryParse(qqk[1], out onp) || onp < 1 || onp > pages) continue;

                        var ppk = pdefs.FirstOrDefault(pd => pd.pg == onp);
                        // A remote definition for a page with no local file creates that page's
                        // ByPage entry here.
                        if (ppk == null) { ppk = new ByPage() { pg = onp }; pdefs.Add(ppk); }
                        ppk.controls.Add(d_x);
                    }
                }
            }

            // Put definitions into page/ordinal order
            pdefs.Sort((p1, p2) => p1.pg - p2.pg);
            // List.Sort is not stable, so controls that share a po value have no guaranteed order
            // relative to each other.
            foreach (var pde in pdefs) pde.controls.Sort(ComparePO);

            if (HasXmlMappings)
            {
                // The first Upload.Schema attribute in page and po order supplies the schema, and
                // only forms with mapped XML look for one.
                schemapath = pdefs.SelectMany(pi => pi.controls)
                                  .Attributes("Upload.Schema").Select(ash => ash.Value).FirstOrDefault();
                if (!string.IsNullOrEmpty(schemapath))
                {
                    // The schema path is marked busy during the fetch, and finally drops the mark
                    // even when the fetch fails.
                    TrackedJob.AddBusy(schemapath);
                    try
                    {
                        // The extension test ignores case via ToUpper; a DTD is kept as text
                        // because GenerateMappedXml inserts it as an internal DOCTYPE subset.
                        if (schemapath.ToUpper().EndsWith(".DTD"))
                        {
                            var wm0 = new WebManager("Fetching dtd " + schemapath) { Url = schemapath };
                            Status = "Fetching schema definition";
	                        var sdd = wm0.FetchOrThrow();
	                        if (sdd == null) throw new Exception("No schema obtained.");
                            internaldtd = sdd.ToString();
                            // A leading XML declaration would be invalid inside a DOCTYPE subset,
                            // so text through "?>" is cut; "<?xml ...?><!ELEMENT ...>" becomes
                            // "<!ELEMENT ...>".
                            if (internaldtd.StartsWith("<?"))
                            {
                                int cink = internaldtd.IndexOf("?>");
                                if (cink > 0) internaldtd = internaldtd.Substring(cink + 2);
                            }
                        }
                        else if (schemapath.ToUpper().EndsWith(".XSD"))
                        {
                            Status = "Fetching schema definition";
                            using (var wc0 = new WebClient())
                            {
                                using (var fs0 = wc0.OpenRead(schemapath))
                                {
                                    // Read errors go to NotValidSchema and become schemaproblem;
                                    // the set is only compiled later, in GenerateMappedXml.
                                    var sx = System.Xml.Schema.XmlSchema.Read(fs0, NotValidSchema);
                                    if (sx != null)
                                    {
                                        xsd = new System.Xml.Schema.XmlSchemaSet();
                                        xsd.Add(sx);
                                    }
                                }
                            }
                        }
                        else schemaproblem = new Exception("Schema must be an xsd or DTD");
                    }
                    catch (Exception exc) { schemaproblem = new Exception("Unable to load schema " + schemapath + ": " + exc.Message, exc); }
                    finally { TrackedJob.DropBusy(schemapath); }
                }
            }
            // Definitions are completed and sorted
            if (!DefinitionsLoading) return;
            // The loading flag is cleared before loaded is set, so any caller seeing
            // DefinitionsLoaded true also sees loading false.
            pullf_definitionsloading.Set(false);
            pullf_definitionsloaded.Set(true);
            loader = null;
            // Waiting handlers run once on the main thread and the list is cleared afterwards;
            // later subscribers are called directly by the add accessor.
            if (ondefsloaded != null)
            {
                TrackedJob.InMainThread(() =>
                {
                    ondefsloaded(this, new EventArgs());
                    ondefsloaded = null;
                });
            }
        }

        /// <summary>
        /// Path to the page's local definition file, or null, which FinishLoad treats as "use
        /// remote lookup".
        /// </summary>
        public string LocalFormDef(int pg)
        {
            return TestSupport.TestAlternate(Values.XamlPath(Target, Form, pg));
        }

        /// <summary>
        /// Lookup spec for one page; with Target "T" and Form 12, page 3 gives "T:12/3".
        /// </summary>
        public string RemoteLookupSpec(int pg)
        {
            return Target + ":" + Form + "/" + pg;
        }

        /* for each page
	     * Get the definition
	     * For each control in the page having a "key"
	     *  get the text value from the data capture (if any)
	     */
        public string GenerateFlat(XElement datacapture)
        {
            // Concatenates capture values with no separator. After loading, values follow
            // definition order: each control's last key segment names an attribute on the <page>
            // element with that page number, so key ".../2/total" on page 2 reads total from <page
            // number="2">. Skipped, unkeyed and unmatched controls add nothing.
            StringBuilder tr = new StringBuilder();
            if (pullf_definitionsloaded.Look)
            {
                foreach (var pdc in pdefs)
                {
                    int pge = pdc.pg;
                    string sp = pge.ToString();
                    foreach (var cdef in pdc.controls)
                    {
                        if (cdef.Attributes("Upload.Skip").Any(sk => sk.Value == "True")) continue;
                        string ky = cdef.Attributes("key").Select(x => x.Value).FirstOrDefault();
                        if (string.IsNullOrEmpty(ky)) continue;
                        var nm = ky.Split('/').Last();
                        // If several <page> elements share a number, the first one holding the
                        // attribute supplies the value.
                        var zv = datacapture.Elements("page").Attributes("number")
                            .Where(pn => pn.Value == sp)
                            .Select(pu => pu.Parent)
                            .Attributes(nm).FirstOrDefault();
                        if (zv == null) continue;
                        tr.Append(zv.Value);
                    }
                }
            }
            else
            {
                // Before definitions have loaded there is no order to follow, so every attribute
                // except number on each "pg" element is appended in document order.
                foreach (string x in datacapture.Elements("pg").Attributes().Where(atr => atr.Name != "number").Select(atr => atr.Value))
                {
                    tr.Append(x);
                }
            }
            return tr.ToString();
        }

        /// <summary>
        /// True once any loaded control has Upload.BeginElement; false before loading, when pdefs
        /// is null.
        /// </summary>
        public bool HasXmlMappings { get { return pdefs != null && pdefs.SelectMany(pdi => pdi.controls).Attributes("Upload.BeginElement").Any(); } }

        /// <summary>
        /// Cleared by GenerateBestXml and set by GenerateMappedXml when it attaches any error
        /// element.
        /// </summary>
        public bool HadErrors { get; protected set; }

        /// <summary>
        /// A null capture gives null; otherwise mapped XML is used when mappings exist, and generic
        /// XML when they do not.
        /// </summary>
        public XElement GenerateBestXml(XElement x)
        {
            if (x == null) return null;
            HadErrors = false;
            if (!HasXmlMappings) return GenerateGenericXml(x);
            else return GenerateMappedXml(x);
        }

        /// <summary>
        /// p is a page number as text and o a capture attribute name; returns the first control on
        /// that page whose key ends in that segment, or null.
        /// </summary>
        internal XElement DoControlLookup(string p, string o)
        {
            if (pdefs == null) return null;
            if (string.IsNullOrEmpty(p) || string.IsNullOrEmpty(o)) return null;
            var pdi = pdefs.FirstOrDefault(pi => pi.pg.ToString() == p);
            if (pdi == null) return null;
            var q = pdi.controls.Attributes("key")
                    .Where(ka => ka.Value.Split('/').Last() == o)
                    .Select(pb => pb.Parent)
                    .FirstOrDefault();
            return q;
        }

        /// <summary>
        /// Builds &lt;folder&gt; with f{Form}_target, _uuid and _created header elements, then one
        /// element per non-empty page attribute. For Form 12, attribute "_amt" on page 2 becomes
        /// &lt;f12_2_amt&gt;. Controls matched through DoControlLookup can skip the value, reformat
        /// it, or add a Prompt comment.
        /// </summary>
        public XElement GenerateGenericXml(XElement fr)
        {
            // create "<folder>"
            // for each page
            //      for each key
            if (fr == null) return null;
            XElement folder = new XElement("folder");
            if (!string.IsNullOrEmpty(Target))
                folder.Add(new XElement("f" + Form + "_target", Target));
            var uu = fr.Attribute("uuid");
            if (uu != null)
            {
                folder.Add(new XElement("f" + Form + "_uuid", uu.Value));
            }
            var oo = fr.Attribute("created");
            if (oo != null)
            {
                DateTime odt;
                // created is rewritten in the sortable "s" format only when it parses; text that
                // does not parse is left out.
                if (DateTime.TryParse(oo.Value, out odt))
                {
                    folder.Add(new XElement("f" + Form + "_created", odt.ToString("s")));
                }
            }
            foreach (var pa in fr.Elements("page"))
            {
                var sp = pa.Attribute("number").Value;
                foreach (var at in pa.Attributes())
                {
                    string spname = at.Name.LocalName;
                    if (spname == "number") continue;
                    string val = at.Value;
                    if (val == string.Empty) continue;
                    XElement source = DoControlLookup(sp, spname);
                    // Leading underscores are removed from the attribute name, so "_amt" and "amt"
                    // give the same tag.
                    string tagname = "f" + Form + "_" + sp + "_" + spname.TrimStart('_');
                    XElement tc = null;
                    // A name that is not a legal XML name makes the constructor throw, and that
                    // value is dropped without error.
                    try { tc = new XElement(tagname); }
                    catch { continue; }
                    string klab = null;
                    if (source != null)
                    {
                        if (source.Attributes("Upload.Skip").Any(sk => sk.Value == "True")) continue;
                        klab = source.Attributes("Prompt").Select(pr => pr.Value).FirstOrDefault();
                        // MyType drives formatting: Date values that parse become yyyy-MM-dd;
                        // Dollar, Numeric and Percent keep only digits, '.' and '-', so
                        // "$1,234.50" becomes "1234.50".
                        switch (source.Attributes("MyType").Select(mt => mt.Value).FirstOrDefault())
                        {
                            case "Date":
                                {
                                    DateTime date;
                                    if (DateTime.TryParse(val, out date)) val = date.ToString("yyyy-MM-dd");
                                }
                                break;
                            case "Dollar":
                            case "Numeric":
                            case "Percent":
                                {
                                    // Filter down to only digits, - and . characters.
                                    val = new string(val.ToCharArray().Where(c => c == '.' || c == '-' || Char.IsDigit(c)).ToArray());
                                } break;
                            default: break;
                        }
                    }
                    // Filtering can empty a value, for example "N/A" on a Numeric control, and
                    // such values are omitted.
                    if (string.IsNullOrEmpty(val)) continue;
                    tc.Add(val);
                    folder.Add(tc);
                    // The Prompt text follows the element as a comment that pairs the tag name
                    // with its label.
                    if (!string.IsNullOrEmpty(klab)) folder.Add(new XComment(tagname + " is " + klab));
                }
            }
            return folder;
        }

        /// <summary>
        /// Base of the mapping tree: each node knows its page and ordinal and produces one XObject
        /// from the capture, given a stack of row and cell indices for repeating data. OnError is
        /// static, so one handler serves all instances, and GenerateMappedXml replaces it on every
        /// call.
        /// </summary>
        public abstract class XmlGen
        {
            public static Action<Exception> OnError = exx => { };
            public int pg;

            string _ord;
            public string ord
            {
                get { return _ord; }
                set
                {
                    // The name first goes through safexname, so empty becomes "__nothing__" and
                    // "$x" becomes "dollar_x"; a value that is still illegal is logged but stored
                    // anyway.
                    value = safexname(value);
                    try
                    {
                        // Check an attempted assignment for XML-illegality
                        XName um = XName.Get(value);
                        _ord = value;
                    }
                    catch { ErrorManagement.WriteToLog("(!) Attempt to assign an illegal value for an XName: " + value + "\r\n"); _ord = value; }
                }
            }

            /// <summary>
            /// Returns the first &lt;page&gt; element whose number matches pg, or null.
            /// </summary>
            internal XElement PageData(XElement fr)
            {
                string spg = pg.ToString();
                return fr.Elements("page").Attributes("number")
                        .Where(an => an.Value == spg)
                        .Select(a => a.Parent)
                        .FirstOrDefault();
            }
            /// <summary>
            /// When rstack is empty, ord is applied directly to the page data
            /// </summary>
            public string GetDocData(XElement fr, Stack<int> rstack)
            {
                // With no indices the ordinal is a plain attribute on the page element; with
                // indices it names a z table and the indexed cell's text is returned.
                if (!rstack.Any())
                {
                    XElement h = PageData(fr);
                    if (h == null) return null;
                    return h.Attributes(ord).Select(a => a.Value).FirstOrDefault();
                }
                XElement tlt = GetZData(fr, rstack);
                if (tlt == null) return null;
                return tlt.Value;
            }
            /// <summary>
            /// Finds &lt;z id=ord&gt; on the page, then steps down one child level per stack entry.
            /// A Stack enumerates the newest entry first, so Reverse starts from the oldest: after
            /// pushes 1 then 0, it takes child 1 of z, then child 0 of that. A missing or
            /// out-of-range child gives null.
            /// </summary>
            internal XElement GetZData(XElement docdata, Stack<int> rstack)
            {
                var pd = PageData(docdata);
                if (pd == null) return null;

                XElement retain = pd.Elements("z").Attributes("id").Where(zv => zv.Value == ord).Select(p => p.Parent).FirstOrDefault();
                if (retain == null) return null;

                foreach (var cri in rstack.Reverse())
                {
                    var kms = retain.Elements().ToList();
                    if (!kms.Any()) return null; // no cells or rows at all
                    if (cri < 0 || cri >= kms.Count) return null; // illegal cell/row index
                    retain = kms[cri];
                }
                return retain;
            }

            /// <summary>
            /// Returns null when the node produces nothing; ExtractOne skips nulls.
            /// </summary>
            public abstract XObject _Extract(XElement docdata, Stack<int> rstack);

        }

        /// <summary>
        /// Produces a text node; missing or empty data produces nothing and, when req is set,
        /// reports an error.
        /// </summary>
        public class XmlTGen : XmlGen
        {
            public bool req;

            public override XObject _Extract(XElement docdata, Stack<int> rstack)
            {
                string od = GetDocData(docdata, rstack);
                if (string.IsNullOrEmpty(od))
                {
                    if (req) OnError(new Exception("Upload Exception: Page " + pg + " Ordinal " + ord + ": Required data not provided."));
                    return null;
                }
                return new XText(od);
            }
        }

        /// <summary>
        /// Produces an attribute named nam. Only missing data counts as absent for req; an empty
        /// value still gives an empty attribute unless omitbl is set.
        /// </summary>
        public class XmlAGen : XmlTGen
        {
            public XName nam;
            public bool omitbl;

            public override XObject _Extract(XElement docdata, Stack<int> rstack)
            {
                string od = GetDocData(docdata, rstack);
                if (od == null)
                {
                    if (req) OnError(new Exception("Upload Exception: Page " + pg + " Ordinal " + ord + ": Required data not provided."));
                    return null;
                }
                if (omitbl && string.IsNullOrEmpty(od)) return null;
                return new XAttribute(nam, od);
            }
        }

        /// <summary>
        /// Container for parsed inline XML, named "hold"; callers add its child nodes rather than
        /// the element itself.
        /// </summary>
        public class XFragment : XElement
        {
            public XFragment() : base("hold") { }
            /// <summary>
            /// The text is wrapped in a temporary root so bare text or several top-level nodes
            /// still parse; "a&lt;b/&gt;c" gives three nodes, which replace any earlier content.
            /// </summary>
            public void Parse(string s)
            {
                var dest = "<_held_0001>" + s + "</_held_0001>";
                var hel = XElement.Parse(dest);
                ReplaceAll(hel.Nodes());
            }
        }

        /// <summary>
        /// Inserts the page value as parsed XML; empty data produces nothing, and text that is not
        /// well-formed is reported through OnError rather than thrown.
        /// </summary>
        public class XmlInline : XmlGen
        {
            public override XObject _Extract(XElement docdata, Stack<int> rstack)
            {
                string od = GetDocData(docdata, rstack);
                if (string.IsNullOrEmpty(od)) return null;
                try
                {
                    var rdx = new XFragment();
                    rdx.Parse(od);
                    return rdx;
                }
                catch (Exception xml_invalid)
                {
                    OnError(new Exception("Upload Exception: Page " + pg + " Ordinal " + ord + ": Inline data not well-formed: " + xml_invalid.Message));
                    return null;
                }
            }
        }

        /// <summary>
        /// Element node of the mapping tree: content holds child generators in output order,
        /// repeater is '*', '+', '?' or '\0', and repo holds the Upload.Position value that
        /// ApplyPositions acts on.
        /// </summary>
        public class XmlEGen : XmlGen
        {
            public XName nam;
            public bool omitbl = false;
            public List<XmlGen> content = new List<XmlGen>();
            public List<XAttribute> namespaces;
            public char repeater;
            public string repo;

            /// <summary>
            /// stream must be obtained from DefStream.Parse(x) over the control definitions.
            /// Note that stream can be modified, and when parse terminates there may be content remaining in the list.
            /// </summary>
            public static XmlEGen Scan(List<DefStream> stream)
            {
                // Drops tokens until the first start token, builds an element from it and consumes
                // its body; if the list runs out first, it returns null.
                while (stream.Any())
                {
                    var st = stream.First();
                    stream.RemoveAt(0);
                    if (st.startel)
                    {
                        // This is the element at which we are starting our subtree
                        var ls = st.name;
                        // Trailing repeat markers are removed from the name and the last one is
                        // kept: "item*" gives nam "item" with '*', and "item+?" gives '?'.
                        var nms = ls.TrimEnd('*', '+', '?');
                        char repeater = '\0';
                        if (ls != nms) repeater = ls.Last();

                        var got = new XmlEGen()
                        {
                            nam = XName.Get(nms),
                            repeater = repeater,
                            namespaces = st.namespacedecl
                        };
                        // The page comes from the ByPage annotation that GenerateMappedXml adds
                        // before parsing, and the ordinal is the key's last segment.
                        got.pg = st.from.Annotation<ByPage>().pg;
                        got.ord = st.from.Attributes("key").Select(j => j.Value.Split('/').Last()).FirstOrDefault();
                        got.repo = st.from.Attributes("Upload.Position").Select(po => po.Value).FirstOrDefault();
                        got.GetBody(stream);
                        return got;
                    }
                }
                return null;
            }

            /// <summary>
            /// Consumes tokens into content until an end token, which closes this element whatever
            /// its name; nested start tokens recurse through Scan.
            /// </summary>
            private void GetBody(List<DefStream> stream)
            {
                while (stream.Any())
                {
                    var st = stream.First();
                    if (st.endel)
                    {
                        // We have ended this element
                        stream.RemoveAt(0);
                        return;
                    }
                    // Scan removes the start token itself, so nothing is removed here.
                    if (st.startel)
                    {
                        content.Add(Scan(stream));
                    }
                    else
                    {
                        // Just a field definition -- if it's a repeating element, the name will equal the name of the parent
                        if (st.inlined)
                        {
                            stream.RemoveAt(0);
                            // Inline XML embedded into the document the same as for an element
                            var got = new XmlInline();
                            got.pg = st.from.Annotation<ByPage>().pg;
                            got.ord = st.from.Attributes("key").Select(j => j.Value.Split('/').Last()).FirstOrDefault();
                            content.Add(got);
                        }
                        else if (st.name != null)
                        {
                            // Create named attribute
                            stream.RemoveAt(0);
                            var got = new XmlAGen() { nam = XName.Get(st.name) };
                            got.omitbl = st.from.Attributes("Upload.Required").Any(k => k.Value == "OmitBlank");
                            got.req = st.from.Attributes("Upload.Required").Any(k => k.Value == "True");
                            got.pg = st.from.Annotation<ByPage>().pg;
                            got.ord = st.from.Attributes("key").Select(j => j.Value.Split('/').Last()).FirstOrDefault();
                            content.Add(got);
                        }
                        else
                        {
                            // Create text child node
                            stream.RemoveAt(0);
                            var got = new XmlTGen();
                            got.pg = st.from.Annotation<ByPage>().pg;
                            got.ord = st.from.Attributes("key").Select(j => j.Value.Split('/').Last()).FirstOrDefault();
                            got.req = st.from.Attributes("Upload.Required").Any(k => k.Value == "True");
                            content.Add(got);
                            // Every text child resets this element's omitbl, so the last text
                            // definition inside the element decides it.
                            omitbl = st.from.Attributes("Upload.Required").Any(k => k.Value == "OmitBlank");
                        }
                    }
                }
                // End of content stream -- endel never fired
            }

            /// <summary>
            /// "First" moves a child element to the front, so with children A, B(First), C(First)
            /// the result is C, B, A. "Append" merges a child's content into the first sibling with
            /// the same name and drops the child. Nested elements are processed afterwards.
            /// </summary>
            internal void ApplyPositions()
            {
                var eg = content.OfType<XmlEGen>().Where(eg1 => !string.IsNullOrEmpty(eg1.repo)).ToList();
                foreach (var kft in eg)
                {
                    if (kft.repo == "First")
                    {
                        content.Remove(kft);
                        content.Insert(0, kft);
                    }
                    else if (kft.repo == "Append")
                    {
                        var somewhere = content.OfType<XmlEGen>().FirstOrDefault(eg0 => eg0.nam == kft.nam);
                        if (somewhere == null) continue;
                        if (somewhere == kft) continue; // Otherwise remove this XmlEGen and move its content to the other one
                        content.Remove(kft);
                        somewhere.content.AddRange(kft.content);
                    }
                }
                foreach (var cjc in content.OfType<XmlEGen>()) cjc.ApplyPositions();
            }

            /// <summary>
            /// Builds one instance of the element. Prefixed namespace declarations are added
            /// directly; the default xmlns is left for GenerateMappedXml. Inline fragments add
            /// their nodes, and an omitbl element with no content and no attributes gives null.
            /// </summary>
            public XElement ExtractOne(XElement docdata, Stack<int> rstack)
            {
                // Let the name element begin
                XElement iw;
                if (namespaces != null)
                {
                    iw = new XElement(nam, namespaces.Where(j => j.Name != XName.Get("xmlns")));
                }
                else iw = new XElement(nam);
                foreach (var c in content)
                {
                    var ex = c._Extract(docdata, rstack);
                    if (ex == null) continue;
                    if (ex is XFragment) iw.Add((ex as XFragment).Nodes());
                    else iw.Add(ex);
                }
                return (omitbl && iw.IsEmpty && !iw.HasAttributes) ? null : iw;
            }

            /// <summary>
            /// Counts the child rows of this element's z table at the current index depth; with no
            /// table the count is 0.
            /// </summary>
            private int GetInstanceCount(XElement docdata, Stack<int> after)
            {
                var zt = GetZData(docdata, after);
                if (zt == null) return 0;
                return zt.Elements().Count();
            }
            /// <summary>
            /// Non-repeating elements are built once at the current depth. A repeating element
            /// builds one instance per row, with that row's index pushed: '*' with 3 rows gives a
            /// fragment of 3 elements using indices 0, 1 and 2. '+' with no rows reports an error,
            /// and '?' with 2 rows reports one and keeps only row 0.
            /// </summary>
            public override XObject _Extract(XElement docdata, Stack<int> rstack)
            {
                if (repeater == '\0') return ExtractOne(docdata, rstack);
                int i = GetInstanceCount(docdata, rstack);
                if (i == 0)
                {
                    if (repeater == '+') OnError(new Exception("Upload Error: No data provided for the minimum of one instance of element '" + nam + "'"));
                    return null;
                }
                if (repeater == '?' && i > 1)
                {
                    OnError(new Exception("Upload Error: Additional unnecessary data instances provided for element '" + nam + "'"));
                    i = 1;
                }
                if (i == 1)
                {
                    rstack.Push(0);
                    var j = ExtractOne(docdata, rstack);
                    rstack.Pop();
                    return j; // null from ExtractOne is possible, including it in the return
                }

                var e = new XFragment();
                for (int k = 0; k < i; k++)
                {
                    rstack.Push(k);
                    var j = ExtractOne(docdata, rstack);
                    rstack.Pop();
                    if (j != null) e.Add(j);
                }
                return e;
            }
        }

        /// <summary>
        /// One token from a control definition: a start or end of an element, or a field
        /// (attribute, text, or inline XML) with its source control in from.
        /// </summary>
        public class DefStream
        {
            public bool startel, endel;
            public string name;
            public List<XAttribute> namespacedecl;
            public XElement from;
            public bool inlined;

            /// <summary>
            /// Naming elements:
            /// x.Upload is the container element, may contain repeater signifier.
            /// x.Upload.BeginElement may contain any number of repeater-annotated elements
            /// x.Upload.EndElement
            /// x.Upload.Attribute may NOT contain repeaters
            /// 
            /// Note neither attributes nor text may be exported per instance of a repeating element -- they are exported on
            /// every instance of any element identified to contain them, whereas output ordering outside element containers
            /// is determined by their order of occurrence in the data definition collection.
            /// </summary>
            public static List<DefStream> Parse(XElement x)
            {
                // Emits start tokens from Upload.BeginElement split on '/', then one field token
                // unless the control is skipped, then end tokens from Upload.EndElement split and
                // reversed. Begin "order/line*" with End "order/line*" gives start order, start
                // line*, field, end line*, end order.
                var ret = new List<DefStream>();
                bool skip = x.Attributes("Upload.Skip").Any(sk => sk.Value == "True");
                bool inline = x.Attributes("Upload.Inline").Any(k => k.Value == "True");
                var attr = x.Attribute("Upload.Attribute");
                var bes = x.Attribute("Upload.BeginElement");
                var eds = x.Attribute("Upload.EndElement");
                DefStream last_bes = null, first_eds = null;
                if (bes != null)
                {
                    ret.AddRange(bes.Value.Split('/').Select(ji => new DefStream() { startel = true, from = x, name = ji }));
                    // Namespace declarations whose prefix is "upload" or starts with "upload." are
                    // mapped to the output: xmlns:upload becomes the default xmlns, and
                    // xmlns:upload.abc keeps the xmlns namespace with local name abc, so it stays
                    // a prefix declaration.
                    var attr0 = x.Attributes().Where(xa => xa.IsNamespaceDeclaration && (xa.Name.LocalName == "upload" || xa.Name.LocalName.StartsWith("upload."))).ToList();
                    if (attr0.Any()) {
                        var ats0 = new List<XAttribute>();
                        foreach (var at in attr0) {
                            string nn = at.Name.LocalName;
                            if (nn == "upload") {
                                ats0.Add(new XAttribute("xmlns", at.Value));
                            } else {
                                if (!nn.StartsWith("upload.")) continue;
                                nn = nn.Substring(7);
                                if (nn.Length == 0) continue;
                                ats0.Add(new XAttribute(XName.Get(nn, at.Name.NamespaceName), at.Value));
                            }
                        }
                        // Declarations go on the first start token, so they apply to the outermost
                        // element this control opens.
                        if (ats0.Any()) ret.First().namespacedecl = ats0;
                    }
                    last_bes = ret.LastOrDefault();
                }
                if (!skip) // Skipped definitions emit no output, in any listing or depth
                {
                    if (inline) ret.Add(new DefStream() { from = x, inlined = true });
                    else if (attr != null) ret.Add(new DefStream() { from = x, name = attr.Value });
                    else ret.Add(new DefStream() { from = x });
                }
                if (eds != null)
                {
                    var bs = eds.Value.Split('/').Reverse();
                    var fds = bs.Select(ji => new DefStream() { endel = true, from = x, name = ji }).ToList();
                    first_eds = fds.FirstOrDefault();
                    ret.AddRange(fds);
                }
                // A skipped control whose innermost begin and first end name the same element
                // emits neither token, so an element holding only that field disappears; Begin
                // "a/b" with End "a/b" leaves just start a and end a.
                if (skip && attr == null && !inline && last_bes != null && first_eds != null && last_bes.startel && first_eds.endel
                  && last_bes.name == first_eds.name)
                {
                    ret.Remove(last_bes);
                    ret.Remove(first_eds);
                }
                return ret;
            }
        }

        /// <summary>
        /// Makes an ordinal usable as a name: empty becomes "__nothing__", and leading '$'
        /// characters become "dollar_", so "$$x" becomes "dollar_x".
        /// </summary>
        static string safexname(string k)
        {
            if (string.IsNullOrEmpty(k)) return "__nothing__";
            if (k.StartsWith("$")) return "dollar_" + k.TrimStart('$');
            return k;
        }

        public int Version { get { return 4; } }
        /// <summary>
        /// Read by ProcessDataSource to choose a live print over the stored image when the source
        /// is a provider.
        /// </summary>
        public bool UseLive { get; set; }
        public string FileType { get; set; }

        /// <summary>
        /// Runs code to create and return an XML document formed from the document data captured by a FormInContext.
        /// Returns null when HasXmlMappings is false.
        /// If the mappings fail, returns an element named "NO_XML_GENERATED", and may contain a sequence of error_xml_mapping child nodes
        /// that contain error descriptions..
        /// </summary>
        public XElement GenerateMappedXml(XElement fr)
        {
            // Checked again here because this method is public and callers may skip
            // GenerateBestXml.
            if (!HasXmlMappings) return null;
            var reported = new List<Exception>();
            XElement got = null;
            // Replaces the shared static handler so errors raised by generators during this call
            // go into reported.
            XmlGen.OnError = exx =>
            {
                reported.Add(exx);
            };
            try
            {
                // content is organized hierarchically, with parent elements having child definitions as xml genned content
                var src = pdefs
                            .SelectMany(pi => pi.controls.Select(c =>
                            {
                                // Each control is tagged with its page before parsing; earlier
                                // tags are removed first so repeated calls do not stack
                                // annotations.
                                c.RemoveAnnotations<ByPage>();
                                c.AddAnnotation(pi);
                                return c;
                            })).ToList();
                var xlist = src.SelectMany(dfi => DefStream.Parse(dfi)).ToList();
                // The tree starts at the first start token, and tokens left over after its end are
                // ignored.
                var toplevel = XmlEGen.Scan(xlist);
                toplevel.ApplyPositions();
                var rstack = new Stack<int>();
                // The index stack starts empty, so top-level values come from page attributes
                // rather than z tables.
                got = toplevel.ExtractOne(fr, rstack);

                // Namespaces from "upload" XAttribute
                if (toplevel.namespaces != null)
                {
                    var uns = toplevel.namespaces.FirstOrDefault(k => k.Name == XName.Get("xmlns"));
                    if (uns != null)
                    {
                        // Adding xmlns directly to the tree would clash with the unqualified
                        // element names, so a placeholder attribute is renamed in the text and
                        // reparsed, which puts unqualified elements into the default namespace.
                        got.SetAttributeValue("default_namespace_slipped_in", uns.Value);
                        // go string to make the attribute first; xmlns gets preempted
                        var gcs = got.ToString();
                        gcs = gcs.Replace("default_namespace_slipped_in", "xmlns");
                        got = XElement.Parse(gcs);
                    }
                }

                if (!string.IsNullOrEmpty(schemapath))
                {
                    // Schema load failures stored by FinishLoad surface here as an exception,
                    // which the catch below adds to reported.
                    if (schemaproblem != null) throw new Exception("Unable to load schema " + schemapath + ": " + schemaproblem.Message, schemaproblem);
                    if (got == null) throw new Exception("No xml generated -- schema cannot be applied");
                    // Line of the root element in the serialized output, used to shift DTD error
                    // lines back to that text after a DOCTYPE is inserted.
                    int firstelemline = 1;
                    using (var orig = new StringReader(got.ToString()))
                    {
                        using (var plain = new XmlTextReader(orig))
                        {
                            while (plain.Read() && plain.NodeType != XmlNodeType.Element)
                            {
                            }
                            firstelemline = plain.LineNumber;
                        }
                    }
                    if (internaldtd != null)
                    {
                        // DTD validation with no resolver, so only the inserted internal subset is
                        // used and nothing external is fetched.
                        var badreader = new XmlReaderSettings();
                        badreader.ValidationType = ValidationType.DTD;
                        badreader.DtdProcessing = DtdProcessing.Parse;
                        badreader.XmlResolver = null;
                        badreader.IgnoreWhitespace = false;
                        int newfirstelemline = 0;
                        Func<int> getxmlline = () => 0, getxmlcol = () => 0;
                        badreader.ValidationEventHandler += (obk, pej) =>
                        {
                            if (pej.Severity == XmlSeverityType.Warning) return;
                            if (pej.Exception == null) return;
                            int xml_line = getxmlline();
                            int xml_col = getxmlcol();
                            if (newfirstelemline != firstelemline) xml_line += firstelemline - newfirstelemline;
                            reported.Add(new Exception("Schema validation failed: Line " + xml_line + " Offset " + xml_col + ": " + pej.Exception.Message, pej.Exception));
                        };
                        var doc = new XmlDocument();
                        doc.PreserveWhitespace = true;
                        doc.LoadXml(got.ToString());
                        // Any existing DOCTYPE is replaced with one named after the root and
                        // holding the fetched DTD text as its internal subset.
                        if (doc.DocumentType != null) doc.DocumentType.ParentNode.RemoveChild(doc.DocumentType);
                        var newdt = doc.CreateDocumentType(doc.DocumentElement.LocalName, null, null, internaldtd);
                        doc.InsertBefore(newdt, doc.DocumentElement);
                        using (var target = new StringReader(doc.OuterXml))
                        {
                            using (var rawreader = new XmlTextReader(target))
                            {
                                rawreader.XmlResolver = null;
                                getxmlline = () => 1 + rawreader.LineNumber;
                                getxmlcol = () => rawreader.LinePosition;
                                using (var baddtd = XmlReader.Create(rawreader, badreader))
                                {
                                    while (baddtd.Read())
                                    {
                                        // Records where the root sits in the text that now carries
                                        // a DOCTYPE; the validation handler compares it with
                                        // firstelemline.
                                        if (newfirstelemline == 0 && baddtd.NodeType == XmlNodeType.Element) newfirstelemline = rawreader.LineNumber;
                                    }                        
                                }
                            }
                        }
                    }
                    else if (xsd != null)
                    {
                        var doc = new XmlDocument();
                        doc.PreserveWhitespace = true;
                        doc.LoadXml(got.ToString());
                        if (doc.DocumentType != null) doc.DocumentType.ParentNode.RemoveChild(doc.DocumentType);
                        // Root name with its namespace, for the global-element check below.
                        var docelement = new XmlQualifiedName(doc.DocumentElement.LocalName, doc.DocumentElement.NamespaceURI);

                        bool badxsd = false;
                        xsd.ValidationEventHandler += (obk, pej) =>
                        {
                            if (pej.Severity == XmlSeverityType.Warning) return;
                            if (pej.Exception == null) return;
                            badxsd = true;
                            reported.Add(new Exception("Schema compilation failed: " + pej.Exception.Message, pej.Exception));
                        };
                        // Compile errors set badxsd and are reported; validating against a schema
                        // that failed to compile is abandoned.
                        xsd.Compile();
                        if (badxsd) throw new Exception("Validation aborted due to errors in compiling the schema");
                        // Validation needs the root declared as a global element. This checks
                        // GlobalElements against the root's local name and namespace, so a root
                        // without a namespace is not found under a targetNamespace schema.
                        if (!xsd.GlobalElements.Contains(docelement))
                        {
                            // Validate() will fail: top element is not globally declared
                            throw new Exception("The document's top element type is not declared anywhere in the xsd schema(s). This is often the result of a missing default namespace.");
                        }
                        // XSD validation settings; only XmlSchemaException errors are reported,
                        // with their line and column in the serialized output.
                        var xrs = new XmlReaderSettings();
                        xrs.ValidationType = ValidationType.Schema;
                        xrs.Schemas = xsd;
                        xrs.LineNumberOffset = 0;
                        xrs.LinePositionOffset = 0;
                        XmlReader r = null;
                        xrs.ValidationEventHandler += (obj,e) =>
                        {
                            if (e.Severity == XmlSeverityType.Warning) return;
                            if (e.Exception == null) return;
                            XmlSchemaException retex;
                            retex = e.Exception as XmlSchemaException;
                            if (retex == null) return; 

                            int xml_line = retex.LineNumber, xml_col = retex.LinePosition;
                            reported.Add(new Exception("Schema validation failed (Line " + xml_line + ", Col " + xml_col + "):" + retex.Message, retex));
                        };

                        // The document is read to the end only to trigger validation; errors
                        // collect in reported through the handler.
                        using (var doctext = new StringReader(got.ToString()))
                        {
                            r = XmlReader.Create(doctext, xrs);
                            while (r.Read())
                            {
                            }
                        }
                    }
                }

            }
            catch (Exception exx)
            {
                reported.Add(exx);
            }
            // When nothing was generated but errors exist, a NO_XML_GENERATED root carries them;
            // otherwise the errors are appended inside the generated document.
            if (got == null && reported.Any())
            {
                got = new XElement("NO_XML_GENERATED");
            }
            // Each reported error becomes an error_xml_mapping child and sets HadErrors; with no
            // output and no errors, null is returned.
            foreach (var rep in reported)
            {
                HadErrors = true;
                got.Add(new XElement("error_xml_mapping", rep.Message));
            }
            return got;
        }
    }
}
