/*
 * Gathers reportable issues from a queue of folder Guids into one XML dataset, then writes it as
 * an .xml file or through an Excel exporter. Init resets the state, consults oncompleted, requests
 * conditional names and fetches the first folder. Each fetched document reaches RowFinished, which
 * reports progress, merges the issues through Join, dequeues the folder and fetches the next, with
 * one fetch at a time held in inprogress. An empty queue leads to DoFinal; a false progress
 * answer, a cancel or a fetch error leads to abort.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CT;
using BriveRex;
using CommonExtensions;

namespace MelneFen
{
    /// <summary>
    /// Single string setting whose change notification fires only when PPJobs actually changes.
    /// </summary>
    public class StraySettings : PropertyNotifier
    {
        public string PPJobs
        {
            get { return ppjobs; }
            set
            {
                if (ppjobs == value) return;
                ppjobs = value;
                _Raise("PPJobs");
            }
        }
        private string ppjobs = null;

    }
    public class IssueExportManager
    {
        /// <summary>
        /// Selects the issues to export: descendant issue elements whose about is present and not
        /// forms, minus group definitions, with nested about-less issues standing in for their
        /// parents.
        /// </summary>
        public static List<XElement> ReportableIssues(XElement norbelor)
        {
            // find a few different kinds of issues
            var roots = norbelor.Descendants("issue").Where(i => i.Attribute("about") != null && i.Attribute("about").Value != "forms").ToList();
            if (!roots.Any()) return roots;

            // Gathered before the filter below, so the about-less children of a removed root are
            // still appended.
            var old = roots.Elements("issue").Where(i => !i.Attributes("about").Any()).ToList();

            roots.RemoveAll(j => !j.Attributes("serial").Any(c => !string.IsNullOrEmpty(c.Value)) && !j.Attributes("archived").Any(c => c.Value == "True") && j.Attributes("groupdef").Any(c => c.Value == "True"));

            if (old.Any())
            {
                // For example, a root A that holds issues B and C without about is replaced by B
                // and C.
                roots.RemoveAll(j => j.Elements("issue").Any(i => !i.Attributes("about").Any()));
                roots.AddRange(old);
            }

            return roots;
        }

        private void abort()
        {
            TrackedJob.SchedBackground(onabort);
            db = null;
        }
        /// <summary>
        /// Called on the main thread with the count of folders processed, 0 in Init and then 1, 2
        /// and so on; returning false aborts the run.
        /// </summary>
        public Func<int, bool> oncompleted = ign => true;
        public Action onfinal = () => { };
        public Action onabort = () => { };

        /// <summary>
        /// The default never invokes its callback, so every non-empty condition exports as Custom.
        /// </summary>
        public Action<Action<Dictionary<string, string>>> getconditionals = (ael) => { };

        private AgentData.AgentDataClient cli = null;

        private CT.Net.ReplyHandler inprogress = null;
        private XElement result = null;
        private List<Guid> list = null;
        private XElement norbelor = null;
        private int completed = 0;
        public string translatestep(int id)
        {
            // Out-of-range ids fall back to a label: id 5 with three known steps gives "Step 5".
            if (id < 0) return "Step " + id;
            var l = CT.Repository.InProcess.Pull<IEnumerable<string>>(ForceWait.Handle, "AllSteps").ToList();
            if (id >= l.Count) return "Step " + id;
            return l[id];
        }

        public BriveRex.CTDataProviderBase db = null;

        private MeldeTro.AsyncScope<XElement> fetchscope = null;
        private List<XmlBinderBase> thatmatter = null;
        internal IssueExportManager()
        {
            fetchscope = new MeldeTro.AsyncScope<XElement>(OnGotNorbelor){
				OnException = MyHandler,
				RetryCount = 1,
			};
        }
        private void MyHandler(Exception ex)
        {
            // A cancellation only aborts. Any other failure also shows the error, naming the
            // folder Guid still at the head of list.
            if (ex is CT.Net.CancelException) { abort(); return; }

            var whatwasdoing = "Error exporting issues from folder " + list.First();
            abort();
            inprogress = null;
            TrackedJob.SchedBackground(() => Message.Show(ex.Message, whatwasdoing));

        }

        private bool callcompleted(int sofar) { return TrackedJob.GetInMainThread<bool>(() => oncompleted(sofar)); }

        private void OnGotNorbelor(XElement icvl)
        {
            norbelor = icvl;
            inprogress = null;
            RowFinished();
        }
        private void RowFinished()
        {
            if (!callcompleted(++completed))
            {
                abort();
                return;
            }
            Join();
            // The head of list is the folder just merged. The caller's list passed to Init is
            // consumed in place.
            list.RemoveAt(0);
            if (!list.Any()) { DoFinal(); return; }
            inprogress = cli.BeginFetch(fetchscope, list.First());
        }

        /// <summary>
        /// Folders without a uuid contribute nothing. The reportable bindings are looked up once
        /// and cached in thatmatter for the instance's lifetime.
        /// </summary>
        private void Join()
        {
            var uuid = norbelor.AttributeVal("uuid");
            if (string.IsNullOrEmpty(uuid)) return;
            var roots = ReportableIssues(norbelor);
            if (!roots.Any()) return;
            if (thatmatter == null)
            {
                thatmatter = Issue.GetAllXmlBindings();
                thatmatter.RemoveAll(b => !b.reportable);
            }
            foreach (var i in roots)
            {
                var e = new XElement(XName.Get("issue", cns));
                var noticed = false;
                foreach (var b in thatmatter)
                {
                    // go get it
                    var v = b.Get(i);
                    if (v == null) continue;
                    var t = b.AttributeName;
                    // transform the name (adding to e)
                    if (t == "uuid") t = "issueUUID";
                    else if (t == "forced") t = "needOK";
                    else if (t == "noticed")
                    {
                        // noticed keeps its name; its presence only suppresses the satisfied
                        // default below.
                        noticed = true;
                    }
                    else if (t == "about")
                    {
                        // An about value without a colon is treated as a bare symbol and replaced
                        // by its symbol name when db resolves it.
                        if (!v.Contains(':') && db != null)
                        {
                            var ss = db.SymbolFor(v);
                            if (ss != null) v = ss.SName;
                        }
                    }
                    else if (t == "condition")
                    {
                        // An id missing from conditionalnames becomes Custom; an empty condition
                        // stays empty.
                        if (!string.IsNullOrEmpty(v))
                        {
                            if (conditionalnames.ContainsKey(v)) v = conditionalnames[v];
                            else v = "Custom";
                        }
                    }
                    else if (t == "stepdue" || t == "printstep")
                    {
                        int n = 0;
                        if (int.TryParse(v, out n))
                        {
                            v = translatestep(n);
                        }
                    }

                    e.SetAttributeValue(t, v);
                }
                if (!noticed) e.SetAttributeValue("satisfied", "True");
                // Every issue carries its folder's uuid as UUID, separate from its own issueUUID.
                e.SetAttributeValue("UUID", uuid);
                result.Add(e);
            }
        }

        internal void Cancel()
        {
            if (inprogress != null)
            {
                // inprogress is cleared first, so anything reacting to the cancellation sees no
                // fetch in progress.
                var ir = inprogress;
                inprogress = null;
                ir.Cancel();
            }

        }
        internal bool ToXmlFile
        {
            get
            {
                // The comparison ignores case, so .XML also counts; any other extension goes to
                // Excel.
                return string.Equals(Path.GetExtension(destination), ".xml", StringComparison.InvariantCultureIgnoreCase);
            }
        }
        private static string _cns = Values.StaticResource(null, "justissues.xsd");

        /// <summary>
        /// target, initially loan, is formatted into the schema resource string to form the
        /// namespace.
        /// </summary>
        private string cns { get { return string.Format(_cns, target); } }

        private string destination = null;
        private string target = "loan";
        public void Init(string Target, List<Guid> toprocess, AgentData.AgentDataClient icli, string destfile)
        {
            if (inprogress != null)
            {
                inprogress.Cancel();
                inprogress = null;
            }
            target = Target;
            destination = destfile;
            list = toprocess;
            cli = icli;
            completed = 0;

            result = new XElement(XName.Get("dataset", cns));
            result.SetAttributeValue(XName.Get("schemaLocation", "http://www.w3.org/2001/XMLSchema-instance"), cns + " " + cns);
            norbelor = null;

            if (!callcompleted(0))
            {
                abort();
                return;
            }

            // A null or empty list skips fetching, so DoFinal writes an empty dataset.
            if (list == null || list.Count < 1) { DoFinal(); return; }

            // Join reads conditionalnames, so the names must arrive before the first fetch
            // completes for them to be applied.
            getconditionals(GotConditionals);
            inprogress = cli.BeginFetch(fetchscope, list.First());
        }
        Dictionary<string, string> conditionalnames = new Dictionary<string, string>();
        /// <summary>
        /// Inverts the supplied map so each value points to its key, joining keys that share a
        /// value with slashes: {A:c1, B:c1} gives {c1:"A/B"} in enumeration order.
        /// </summary>
        private void GotConditionals(Dictionary<string, string> condnames)
        {
            conditionalnames.Clear();
            if (condnames == null || !condnames.Any()) return;
            foreach (var s in condnames)
            {
                if (conditionalnames.ContainsKey(s.Value)) conditionalnames[s.Value] += "/" + s.Key;
                else conditionalnames[s.Value] = s.Key;
            }

        }
        private void DoFinal()
        {
            // onfinal is queued before the output is written, whether or not the save then
            // succeeds.
            db = null;
            TrackedJob.SchedBackground(onfinal);
            if (ToXmlFile)
            {
                try
                {
                    result.Save(destination);
                    Message.Show("Data successfully exported to XML file.");
                }
                catch (Exception e)
                {
                    Message.Show("ERROR: " + e.Message);
                }
            }
            else
            {
                try
                {
                    var exporter = FocusReporting.Exporting.GetExporter();
                    // A missing exporter, a reply other than empty or OK, and any exception all
                    // surface as messages rather than being thrown.
                    if (exporter == null) { Message.Show("Unable to load the exporting interface for reporting"); return; }
                    var ss = exporter.ExportToExcel(destination, "FocusIssueData", result.ToString());
                    if (!String.IsNullOrEmpty(ss) && ss != "OK")
                    {
                        Message.Show(ss);
                    }
                }
                catch (Exception e)
                {
                    Message.Show("Error producing Excel export: " + e.Message);
                }
            }
        }
    }
}
