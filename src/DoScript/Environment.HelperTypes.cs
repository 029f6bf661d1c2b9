/*
 * Provides the helper types for the script environment. Property bindings fire handle callbacks
 * once; a list gives bounds-checked access; a gateway creates environments and COM objects. Rules
 * decide daylight-saving Sundays, a comparer caches derived keys, and a web wrapper routes fetch
 * results to script prototypes. A name parser splits personal names. A local host exposes byte
 * payloads either as temp files or through an HTTP listener. Most members that script code calls
 * return an Exception object on failure instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using System.IO;
using System.Net;
using CT;
using CT.Net;
using BriveRex;
using System.Net.Mail;
using System.Reflection;
using System.Collections;
using Policy;
using DictManager;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System.Dynamic;
using Newtonsoft.Json.Linq;
using System.Net.Mime;
using System.Collections.Concurrent;
using Deadlock;
using System.ComponentModel;



namespace DoScript
{
    /// <summary>
    /// The amazingly named class that provides the programming environment of the DoScript language!!!
    /// </summary>
    public partial class Environment : Dictionary<string, object>, IDoEnvironment, INotifyPropertyChanged
    {
        public partial class Propertybinder
        {
            /// <summary>
            /// Subscribes right away, so the binder is live from construction until the first
            /// matching change event arrives.
            /// </summary>
            public Propertybinder(INotifyPropertyChanged ion, string pon, IHandle hon)
            {
                on = ion;
                propertyname = pon;
                h = hon;
                on.PropertyChanged += OnPropertyChanged;
            }

            #region PropertyBinder Internals
            /// <summary>
            /// Two binders are equal when they watch the same source instance, compared by
            /// reference, for the same property name. GetHashCode combines the same two parts.
            /// </summary>
            public override bool Equals(object obj)
            {
                var o = obj as Propertybinder;
                if (o == null) return false;
                if (o.on != this.on) return false;
                return string.Equals(propertyname, o.propertyname);
            }
            public override int GetHashCode()
            {
                return on.GetHashCode() + propertyname.GetHashCode();
            }
            /// <summary>
            /// One-shot handler that unsubscribes before running callbacks. A null PropertyName
            /// counts as "everything changed", so it also triggers. The set is seeded with null, so
            /// null delegates are skipped. A delegate equal to one already run is skipped too; if
            /// FastChanged and Changed are the same method, it runs once. Callbacks run in the
            /// order FastChanged, Changed, Ready, and then both references are dropped.
            /// </summary>
            void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (e.PropertyName == null || string.Equals(e.PropertyName, propertyname))
                {
                    on.PropertyChanged -= OnPropertyChanged;
                    var set = new HashSet<Action>();
                    set.Add(null);
                    Action a = h.FastChanged;
                    if (set.Add(a)) a();
                    a = h.Changed;
                    if (set.Add(a)) a();
                    a = h.Ready;
                    if (set.Add(a)) a();
                    h = null; on = null;
                }
            }
            #endregion
        }


        /// <summary>
        /// List for script code where reads outside 0..Count-1 yield null and writes outside that
        /// range are ignored. SetItem never grows the list; for example, SetItem(3, x) on a 3-item
        /// list does nothing.
        /// </summary>
        public class JSList : List<object>
        {
            public object GetItem(int n)
            {
                return (n < 0 || n >= Count) ? null : this[n];
            }
            public void SetItem(int n, object o)
            {
                if (n < 0) return;
                if (n >= Count) return;
                this[n] = o;
            }
        }


        #region JS Interop

        public class ComGateway
        {
            public Environment Parent = null;

            public ComGateway(Environment p)
            {
                this.Parent = p;
            }

            /// <summary>
            /// The new environment takes the parent's Resolver, Allhandles and Synchronous values.
            /// Only these three settings carry over.
            /// </summary>
            public object Create()
            {
                var r = new Environment();
                r.Resolver = Parent.Resolver;
                r.Allhandles = Parent.Allhandles;
                r.Synchronous = Parent.Synchronous;
                return r;
            }

            /// <summary>
            /// Failures are returned as Exception objects rather than thrown, so callers must
            /// type-check the result.
            /// </summary>
            public object Create(string progid)
            {
                if (string.IsNullOrEmpty(progid)) return new Exception("Cannot create object: Empty appid");
                // The prefix "internal." is 9 characters long, so Substring(9) of "internal.list"
                // yields "list", the only internal type recognised here.
                if (progid.StartsWith("internal."))
                {
                    var n = progid.Substring(9);
                    if (n == "list") return new Environment.JSList();
                    return new Exception("No such internal type: " + n);
                }
                if (progid.Contains("/remotecode/"))
                    return new Exception("REMOTE CODE no longer supported");
                // With at least two dot-separated parts, the first two go to the type-library
                // importer, and any failure there is swallowed. "A.B.C" imports with "A" and "B",
                // and the ProgID lookup below receives the whole string.
                var pparts = progid.Split('.');
                Type t = null;
                if (pparts.Length > 1)
                {
                    try
                    {
                        t = TypeLibToAssembly.Generator.Import(pparts[0], pparts[1]);
                    }
                    catch { }
                }
                if (t == null)
                {
                    t = Type.GetTypeFromProgID(progid);
                }
                if (t == null) return new Exception("No such type: " + progid);
                // A constructor that throws surfaces as a TargetInvocationException, which is
                // unwrapped so the script sees the real error.
                try { return Activator.CreateInstance(t); }
                catch (TargetInvocationException tie) { return tie.InnerException; }
                catch (Exception ex) { return ex; }
            }
        }
        #endregion JS Interop

        public enum FlowControl { OK, Jumped, Broken, Returned };

        public enum GeoTimeRegion { Unknown, Eastern, Central, Mountain, Arizona, Pacific, Alaska, Hawaii };

        public delegate object PrototypeEntry(object env, params object[] args);

        [Serializable]
        internal class ExcessIterationException : Exception
        {
            public ExcessIterationException(string s) : base(s) { }
        }

        [Serializable]
        internal class DescriptivEx : Exception
        {
            DescriptivEx(string id) : base(id) { }
            /// <summary>
            /// Without an Identity the message stands alone. Otherwise the script's identity is
            /// attached as the inner exception, and the outer message stays exactly as given.
            /// </summary>
            public static Exception Make(Environment env, string say)
            {
                if (string.IsNullOrEmpty(env.Identity)) return new Exception(say);
                return new Exception(say, new DescriptivEx("From script '" + env.Identity + "'"));
            }
        }

        public class CritSec { }



        public enum TranslationOptions { None, Optional, Multiple };

        public class getvargs
        {
            public int timeout { get; set; }
            public bool throwontimeout { get; set; }
            /// <summary>
            /// Defaults to true, unlike the other two options, which start at 0 and false.
            /// </summary>
            public bool allowdefault { get; set; } = true;
        }


        public class SharedItem
        {
            public OneShotEvent Ch = new OneShotEvent();
            public object Val = null;
        }


        internal class Pmt
        {
            public CTDataProviderBase B;
            public decimal Pmt1;
            public bool Intonly;
            /// <summary>
            /// Pmt1 and Intonly are set only when the first looked-up value is a decimal. Intonly
            /// also requires the second value to be a decimal equal to zero; otherwise both keep
            /// their defaults.
            /// </summary>
            public Pmt(CTDataProviderBase bi)
            {
                B = bi;
                object ok = B.GetValueOf("CT8158");
                if (ok != null && ok is decimal)
                {
                    Pmt1 = (decimal)ok;
                    ok = B.GetValueOf("CT8154");
                    if (ok != null && ok is decimal && (decimal)ok == 0.0m)
                        Intonly = true;
                }

            }
        }
        /// <summary>
        /// whichsunday counts from 1. Zero or a negative value selects the last Sunday of the
        /// month.
        /// </summary>
        public class DSTRule
        {
            public int Month;
            public int whichsunday = 1;
            /// <summary>
            /// Yields the day numbers of every Sunday in d's month. For a month whose 1st is a
            /// Wednesday, it walks forward to the 5th and yields 5, 12, 19 and 26, stopping when
            /// adding 7 days leaves the month.
            /// </summary>
            public IEnumerable<int> SundaysInMonth(DateTime d)
            {
                DateTime samemonth = new DateTime(d.Year, d.Month, 1, 12, 0, 0);
                while (samemonth.DayOfWeek != DayOfWeek.Sunday)
                    samemonth = samemonth.AddDays(1);
                for (; ; )
                {
                    yield return samemonth.Day;
                    samemonth = samemonth.AddDays(7);
                    if (samemonth.Month != d.Month) break;
                }
            }
            /// <summary>
            /// Months after Month are always after, and months before it never are. Within the
            /// month, the chosen Sunday's day is compared with date.Day. For example, with Sundays
            /// 3, 10, 17, 24, 31 and whichsunday 2, day 10 counts from 02:00 of tod onward: 01:59
            /// gives false. A whichsunday larger than the number of Sundays makes First() throw.
            /// </summary>
            public bool IsAfter(DateTime date, DateTime tod)
            {
                if (date.Month > Month) return true;
                if (date.Month < Month) return false;
                int whichdayinmonth = 0;
                if (whichsunday <= 0) whichdayinmonth = SundaysInMonth(date).Last();
                else whichdayinmonth = SundaysInMonth(date).Skip(whichsunday - 1).First();
                if (whichdayinmonth < date.Day) return true;
                if (whichdayinmonth > date.Day) return false;
                return tod.Hour >= 2;
            }
        }

        public class DecodedULI
        {
            public string Valid { get; set; }
            public string ULI { get; set; }
            public string LEI { get; set; }
            public string LoanNumber { get; set; }
            public Guid? UUID { get; set; }
            /// <summary>
            /// Serialises the public properties to JSON. The Exception itself is skipped, and its
            /// message appears under the name "Error".
            /// </summary>
            public override string ToString()
            {
                return JsonConvert.SerializeObject(this);
            }

            [JsonIgnore]
            public Exception Error { get; set; }
            [JsonProperty(PropertyName="Error")]
            public string Err { get { return Error?.Message; } }
        }

        public class AgedObject
        {
            public object o;
            public DateTime date = DateTime.Now;
            public AgedObject(object oi)
            {
                o = oi;
            }
            /// <summary>
            /// Returns true when nothing is worth keeping: the value is null, is an Exception, or
            /// is at least `seconds` old. In the last case o is also cleared. With seconds = 60, an
            /// object made at 10:00:00 gives false at 10:00:30 and true from 10:01:00.
            /// </summary>
            public bool DiscardAge(uint seconds)
            {
                if (o == null) return true;
                if (o is Exception) return true;
                if (date.AddSeconds(seconds) > DateTime.Now) return false;
                o = null;
                return true;
            }
        }
    }
    /// <summary>
    /// Compares objects by a key from getkey, which maps each object to itself by default. Each
    /// object's key is computed once and cached, so getkey must be set before the comparer is first
    /// used; later changes do not affect objects already seen.
    /// </summary>
    public class EqualByKey : IEqualityComparer<object>
    {

        #region IEqualityComparer<object> Members

        /// <summary>
        /// The cache is a plain Dictionary, so cache lookups use the objects' own Equals and
        /// GetHashCode, not the derived key. Null cannot be a dictionary key, so its key is held in
        /// a separate field, computed once and guarded by a flag.
        /// </summary>
        object GetKey(object w)
        {
            if (w == null)
            {
                if (!nullprocessed)
                {
                    fornull = getkey(w);
                    nullprocessed = true;
                }
                return fornull;
            }
            else
            {
                object val = null;
                if (!dc.TryGetValue(w, out val))
                {
                    dc[w] = val = getkey(w);
                }
                return val;
            }
        }

        Dictionary<object, object> dc = new Dictionary<object, object>();
        object fornull = null;
        bool nullprocessed = false;

        public Func<object, object> getkey = j => j;

        /// <summary>
        /// Identical references, or two nulls, match without computing any keys.
        /// </summary>
        public bool Equals(object x, object y)
        {
            if (x == y) return true;
            object kx = GetKey(x);
            object ky = GetKey(y);
            return object.Equals(kx, ky);
        }

        public int GetHashCode(object obj)
        {
            object o = GetKey(obj);
            // A null key hashes to 0, consistent with Equals, where two null keys are equal.
            if (o == null) return 0;
            return o.GetHashCode();
        }

        #endregion
    }
    /// <summary>
    /// Adapts the manager's callbacks to script prototypes, invoking them on the owning environment
    /// by block name. OnSuccess is one field shared by all three async fetch kinds, so each call
    /// replaces the previous handler.
    /// </summary>
    public class WebHandler : WebManager
    {
        Environment vent;
        internal SgmlBlock OnSuccess = null;
        void passthru(Exception ex)
        {
            if (OnException != null) vent.CallProto(OnException.name, new object[] { ex });
        }
        void onstrpassthru(string s)
        {
            if (OnSuccess != null) vent.CallProto(OnSuccess.name, new object[] { s });
        }
        void onxmlpassthru(XElement s)
        {
            if (OnSuccess != null) vent.CallProto(OnSuccess.name, new object[] { s });
        }
        void onbytepassthru(byte[] s)
        {
            if (OnSuccess != null) vent.CallProto(OnSuccess.name, new object[] { s });
        }

        public WebHandler(Environment ivent)
        {
            vent = ivent;
            // Errors always go through passthru. If OnException is unset, they are dropped
            // silently.
            OnError = passthru;
        }


        public SgmlBlock OnException { get; set; }

        public void Fetch(SgmlBlock handler)
        {
            OnSuccess = handler;
            Fetch(onstrpassthru);
        }
        public void FetchXml(SgmlBlock handler)
        {
            OnSuccess = handler;
            FetchXml(onxmlpassthru);
        }
        public void FetchBytes(SgmlBlock handler)
        {
            OnSuccess = handler;
            FetchBytes(onbytepassthru);
        }

        /// <summary>
        /// Synchronous form that returns either the fetched string or the Exception, never both.
        /// FetchXml and FetchBytes below follow the same rule.
        /// </summary>
        public object Fetch()
        {
            Exception ex = null;
            string s = Fetch(out ex);
            if (ex != null) return ex;
            return s;
        }

        public object FetchXml()
        {
            Exception ex = null;
            XElement x = FetchXml(out ex);
            if (ex != null) return ex;
            return x;
        }
            
        public object FetchBytes()
        {
            Exception ex = null;
            byte[] b = FetchBytes(out ex);
            if (ex != null) return ex;
            return b;
        }
    }
    public class NameParser
    {
        public string First { get; private set; }
        public string Middle { get; private set; }
        public string Last { get; private set; }
        public string AKA { get; private set; }
        public string Suffix { get; private set; }

        /// <summary>
        /// Checks only the final word and removes it if it looks like a generational suffix.
        /// "Junior" and "Senior" must match case exactly, the short forms match in any case, and
        /// any word made only of the letters I, V and X, such as "III", is treated as a suffix.
        /// </summary>
        void TestSuffix(List<string> words)
        {
            if (words == null || !words.Any()) return;
            string lastword = words.Last();
            if (lastword == "Junior"
                || lastword == "Senior"
                || lastword.ToLower() == "jr"
                || lastword.ToLower() == "sr"
                || lastword.ToLower() == "jr."
                || lastword.ToLower() == "sr."
                || lastword.All(c=> (c == 'I' || c == 'V' || c == 'X')))
            {
                Suffix = lastword;
                words.RemoveAt(words.Count - 1);
            }
        }
        List<string> MakeWords(string s)
        {
            return s.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }
        /// <summary>
        /// An empty or whitespace input leaves every part null.
        /// </summary>
        public NameParser(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return;
            // A nickname in double quotes becomes AKA. With a single quote mark, everything after
            // it is the AKA and the text before it is kept. With two or more, the text between the
            // first and last quote is taken and the quoted span is replaced by a space, so `John
            // "Jack" Smith` leaves First John and Last Smith.
            int p1 = s.IndexOf('"');
            if (p1 >= 0)
            {
                int p2 = s.LastIndexOf('"');
                if (p2 == p1)
                {
                    AKA = s.Substring(p2 + 1);
                    s = s.Substring(0, p2);
                }
                else
                {
                    AKA = s.Substring(p1 + 1, p2 - p1 - 1);
                    s = s.Replace("\"" + AKA + "\"", " ");
                }
            }
            // The "Last, First Middle" form splits at the first comma only. A suffix is tested on
            // the last-name side only. For example, "Smith Jr, John Paul" gives Last Smith, Suffix
            // Jr, First John and Middle Paul.
            if (s.Contains(','))
            {
                var split = s.Split(new[] { ',' }, 2);
                List<string> lhs = MakeWords(split[0]); TestSuffix(lhs);
                if (lhs.Any()) Last = string.Join(" ", lhs);
                string rhs = split[1].Replace(',', ' ');
                List<string> rs = MakeWords(rhs);
                if (!rs.Any()) return;
                First = rs.First();
                if (rs.Count < 2) return;
                Middle = string.Join(" ", rs.Skip(1));
            }
            else
            {
                // In the "First Middle Last" form the suffix is removed first. A single remaining
                // word becomes Last, and all words between the first and the last become Middle.
                var words = MakeWords(s);
                if (words.Count == 0) return;
                TestSuffix(words);
                if (words.Count == 0) return;
                if (words.Count == 1)
                {
                    Last = words.First();
                    return;
                }
                First = words.First();
                words.RemoveAt(0);
                Last = words.Last();
                words.RemoveAt(words.Count - 1);
                if (words.Count > 0)
                    Middle = string.Join(" ", words);
            }
        }
    }

    /// <summary>
    /// Publishes byte payloads in two ways. As files, they are written to a "dynamicdata" folder
    /// under the temp path. In memory, they are kept in a dictionary and served by a lazily started
    /// HttpListener. Both use names of the form GUID-in-hex plus extension, upper-cased.
    /// </summary>
    [Extension]
    public class LocalHost
    {
        static HttpListener mylistener = null;

        static Dictionary<string, byte[]> mappings = new Dictionary<string, byte[]>();


        /// <summary>
        /// The prefix is the 32-digit hex GUID, upper-cased, plus a dot, matching how
        /// CreateLocalUri names entries. File mode returns the first matching path. Memory mode
        /// builds the same URL CreateLocalUri returned, and the result is null when nothing
        /// matches.
        /// </summary>
        public static string PeekLocalUri(Guid g, bool asfile)
        {
            string prefix = g.ToString("N").ToUpper() + ".";
            if (asfile)
            {
                string folder = Path.GetTempPath();
                folder = folder.Replace("/", "\\");
                folder = folder.TrimEnd('\\') + "\\dynamicdata";
                if (!Directory.Exists(folder)) return null;
                string[] matches = Directory.GetFiles(folder, prefix + "*", SearchOption.TopDirectoryOnly);
                if (matches == null || !matches.Any()) return null;
                return matches[0];
            }
            else
            {
                string match;
                lock (mappings) match = mappings.Keys.FirstOrDefault(a => a.StartsWith(prefix));
                if (match == null) return null;
                return "http://localhost:9150/dynamicdata/" + match;
            }

        }
        public static string CreateLocalUri(byte[] bdat, string type, Guid g, bool asfile)
        {
            // A leading dot is stripped and an empty type defaults to "txt". A type of ".xml" with
            // a GUID gives "<32 hex digits>.XML" after upper-casing.
            if (type != null) type = type.TrimStart('.');
            if (string.IsNullOrEmpty(type)) type = "txt";
            string match = g.ToString("N") + "." + type;
            match = match.ToUpper();

            if (asfile)
            {
                string folder = Path.GetTempPath();
                folder = folder.Replace("/", "\\");
                folder = folder.TrimEnd('\\') + "\\dynamicdata";
                Directory.CreateDirectory(folder);
                folder = folder + "\\" + match;
                File.WriteAllBytes(folder, bdat);
                return folder;
            }

            if (!HttpListener.IsSupported)
            {
                return "http://localhost/Dynamicdata.Is.Not.Supported";
            }


            // Dictionary.Add throws if the same GUID and type are registered twice.
            lock (mappings) mappings.Add(match, bdat);
            // The listener is created on the first in-memory registration only. Its callback
            // re-arms itself, so one pending accept is enough.
            if (mylistener == null)
            {
                mylistener = new HttpListener();
                mylistener.Prefixes.Add("http://localhost:9150/dynamicdata/");

                mylistener.AuthenticationSchemes = System.Net.AuthenticationSchemes.Anonymous;

                mylistener.Start();
                mylistener.BeginGetContext(Handler, mappings);
            }

            return "http://localhost:9150/dynamicdata/" + match;
        }
        /// <summary>
        /// Script entry point. The first argument is the content, the optional second is the
        /// extension, and a third containing "b" marks the content as base64. Without "b", the text
        /// is ASCII-encoded. Each call uses a fresh GUID and always writes a file, returning its
        /// path.
        /// </summary>
        [BuiltIn]
        public static object CreateLocalUri(object env, params object[] actuals)
        {
            // 0 = base64 or just plain text (no markup)
            // 1 = extension
            // 2 = binary
            if (actuals.Length < 1) return string.Empty;
            string input = Policy.Cast.ToString(actuals[0]);

            string ext = "txt";
            bool asbinary = false;

            if (actuals.Length > 1)
            {
                ext = Policy.Cast.ToString(actuals[1]);
                if (string.IsNullOrEmpty(ext)) ext = "txt";
            }
            if (actuals.Length > 2)
            {
                string flags = Policy.Cast.ToString(actuals[2]);
                if (flags.Contains("b")) asbinary = true;
            }

            byte[] bdat = null;
            if (asbinary)
                bdat = Convert.FromBase64String(input);
            else
                bdat = Encoding.ASCII.GetBytes(input);
            Guid g = Guid.NewGuid();
            return LocalHost.CreateLocalUri(bdat, ext, g, true);
        }
        /// <summary>
        /// Cleans the folder and then schedules itself again after 120000 ms, so once started it
        /// repeats every two minutes.
        /// </summary>
        [TrackedJobBehavior(IgnoreOnFolderUnload = true)]
        public static void CleanFiles()
        {
            _CleanFiles();
            TrackedJob.RunDelayed(CleanFiles, 120000);
        }
        /// <summary>
        /// Deletes files older than 30 seconds, pausing 100 ms after each deletion attempt. Returns
        /// true when any file remains, either because it is still too young or its deletion failed.
        /// Returns false when the folder is missing or every file was removed.
        /// </summary>
        public static bool _CleanFiles()
        {
            string folder = Path.GetTempPath();
            folder = folder.Replace("/", "\\");
            folder = folder.TrimEnd('\\') + "\\dynamicdata";
            if (!Directory.Exists(folder)) return false;
            string[] matches = Directory.GetFiles(folder);
            DateTime now = DateTime.Now;
            bool ret = false;
            foreach (string s in matches)
            {
                // skip folders
                FileAttributes fa = File.GetAttributes(s);
                if ((fa & FileAttributes.Directory) > 0)
                {
                    continue;
                }

                DateTime cr = File.GetCreationTime(s);

                if ((now - cr).TotalSeconds <= 30)
                {
                    ret = true;
                    continue;
                }
                try
                {
                    File.Delete(s);
                }
                catch
                {
                    ret = true;
                }
                Thread.Sleep(100);
            }
            return ret;

        }
        /// <summary>
        /// Uses two named semaphores, created with count 0, to decide the cleaning role; `made`
        /// reports whether this call created the name. Without takeover, null is returned if the
        /// primary name already exists. The primary handle is then closed, and the caller gets a
        /// newly created secondary, or null if the secondary exists. With takeover, the caller
        /// keeps a newly created primary, or gets null. An existing secondary is released once; a
        /// full count is ignored.
        /// </summary>
        public static Semaphore AcquireCleaningRole(bool takeover)
        {
            Semaphore slot = null;
            bool made = false;
            if (!takeover)
            {
                made = false;
                using (slot = new Semaphore(0, 1, "PrimaryDynamicDataCleaner", out made))
                    if (!made) return null;

                made = false;
                slot = new Semaphore(0, 1, "SecondaryDynamicDataCleaner", out made);
                if (!made)
                {
                    slot.Close();
                    return null;
                }
                return slot;

            }
            else
            {
                made = false;
                slot = new Semaphore(0, 1, "PrimaryDynamicDataCleaner", out made);
                if (!made)
                {
                    slot.Close();
                    return null;
                }

                // make a claim on the secondary backup
                using (Semaphore secondarySlot = new Semaphore(0, 1, "SecondaryDynamicDataCleaner", out made))
                    if (!made)
                    {
                        try
                        {
                            secondarySlot.Release();
                        }
                        catch
                        {
                        }
                    }
                return slot;
            }
        }



        /// <summary>
        /// Serves one request, then queues the next accept. The URL's last segment is upper-cased,
        /// so a lower-case request still finds the upper-case keys.
        /// </summary>
        static void Handler(IAsyncResult r)
        {
            ThreadGather.Detect();
            // The listener callback runs on a pool thread; the dictionary is read here under a
            // lock because CreateLocalUri may add to it.
            HttpListenerContext ctx = mylistener.EndGetContext(r);

            string match = ctx.Request.Url.Segments.Last();
            match = match.ToUpper();

            string ext = Path.GetExtension(match);
            byte[] o = null;
            bool found;
            lock (mappings) found = mappings.TryGetValue(match, out o);
            if (!found)
            {
                // Unknown names get 404 with an empty body. The response is still closed below and
                // the listener re-armed.
                ctx.Response.StatusCode = 404;
            }
            else
            {
                // Only XML payloads get an explicit content type; every other extension is sent
                // without one.
                if (ext != null && ext.TrimStart('.') == "XML")
                    ctx.Response.Headers[HttpResponseHeader.ContentType] = "text/xml";
                ctx.Response.ContentLength64 = o.LongLength;
                // If the client disconnects mid-write, the response is aborted instead of failing
                // the callback, so the re-arm below still runs.
                try { ctx.Response.OutputStream.Write(o, 0, o.Length); }
                catch (Exception) { ctx.Response.Abort(); }
            }
            ctx.Response.Close();
            mylistener.BeginGetContext(Handler, mappings);

        }
    }
}
