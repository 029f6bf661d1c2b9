/*
 * Loads the dictionary Platform for a target and publishes it. Assigning a Repository as Scope
 * registers this manager and three lookup callbacks in it; Start reads the "Target" value from the
 * scope, records the target and runs GetPlatform in the background. GetPlatform fetches the
 * dictionary XML from a gzipped static resource, an alternate URL or a local file, has the
 * Platform parse it, and hands the result to PlatformDone. PlatformDone updates the status flags
 * and publishes the Platform to this object, the scope and the in-process repository, and raises
 * PlatformChanged only on success. Each public property is backed by a PullField whose
 * MainThreadNotify raises the matching property name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CT;
using CT.Net;

namespace CTPlatform
{
    public class DictManager : PropertyNotifier
    {
        const string difile = "dictinfo.xml";

        PullField<Repository> pullf_scope = new PullField<Repository>();
        private void CheckScope()
        {
            _Raise("Scope");
        }

        public Repository Scope
        {
            get
            {
                return pullf_scope.Get(null);
            }

            // Only the first non-null scope is kept; later assignments, and null, are ignored, so
            // the callbacks are registered in one repository only.
            set
            {
                if (pullf_scope.Look != null || value == null) return;

                pullf_scope.Set(value);
                value.SetValue("DictManager", this);
                value.SetFunc<Action, string, SymbolInfo>("OnLookupQuestion", MyOnLookupQuestion);
                value.SetFunc<string, Tran>("OnLookupTran", MyOnLookupTran);
                value.SetFunc<string, bool>("VerifyProfile", MyVerifyProfile);
            }
        }

        /// <summary>
        /// Must run before Scope is set or Start is called in each constructor, so changes made
        /// during them already notify the property names.
        /// </summary>
        private void Pulls()
        {
            pullf_dictloaded.MainThreadNotify = CheckDictLoaded;
            pullf_dictloading.MainThreadNotify = CheckDictLoading;
            pullf_inTestMode.MainThreadNotify = CheckInTestMode;
            pullf_platform.MainThreadNotify = CheckPlatform;
            pullf_scope.MainThreadNotify = CheckScope;
            pullf_source.MainThreadNotify = CheckSource;
            pullf_status.MainThreadNotify = CheckStatus;
            pullf_target.MainThreadNotify = CheckTarget;
        }

        PullField<string> pullf_target = new PullField<string>();

        public PullField<Platform> pullf_platform = new PullField<Platform>();

        PullField<bool> pullf_dictloading = new PullField<bool>(false);
        PullField<bool> pullf_dictloaded = new PullField<bool>(false);
        PullField<string> pullf_status = new PullField<string>();
        PullField<string> pullf_inTestMode = new PullField<string>();
        PullField<string> pullf_source = new PullField<string>();

        public DictManager()
        {
            Pulls();
            Start();
        }

        public DictManager(Repository initscope)
        {
            Pulls();
            // Scope is assigned before Start so Start can read the Target from it.
            Scope = initscope;
            Start();
        }

        public DictManager(Repository initscope, EventHandler onplatformchanged)
        {
            Pulls();
            // Subscribed before Start so a platform loaded by the background job can reach the
            // handler.
            if(onplatformchanged != null) PlatformChanged += onplatformchanged;
            Scope = initscope;
            Start();
        }

        private void CheckTarget() { _Raise("Target"); }
        public string Target { get { return pullf_target.Get(null); } }

        public Platform Platform
        {
            get
            {
                return pullf_platform.Get(null);
            }

            private set
            {
                pullf_platform.Set(value);
            }
        }

        private void CheckPlatform() { _Raise("Platform"); }

        public event EventHandler PlatformChanged;
        private void RaisePlatformChanged()
        {
            if (PlatformChanged == null) return;
            PlatformChanged(this, new EventArgs());
        }

        public bool DictLoading
        {
            get
            {
                return pullf_dictloading.Get(null);
            }

            protected set
            {
                pullf_dictloading.Set(value);
            }
        }

        private void CheckDictLoading() { _Raise("DictLoading"); }

        public bool DictLoaded
        {
            get
            {
                return pullf_dictloaded.Get(null);
            }

            protected set
            {
                pullf_dictloaded.Set(value);
            }
        }

        private void CheckDictLoaded() { _Raise("DictLoaded"); }

        public string PlatformStatus
        {
            get
            {
                return pullf_status.Get(null);
            }

            protected set
            {
                pullf_status.Set(value);
            }
        }

        private void CheckStatus() { _Raise("PlatformStatus"); }

        public string InTestMode
        {
            get
            {
                return pullf_inTestMode.Get(null);
            }

            protected set
            {
                pullf_inTestMode.Set(value);
            }
        }

        private void CheckInTestMode() { _Raise("InTestMode"); }

        public string Source
        {
            get
            {
                return pullf_source.Get(null);
            }

            protected set
            {
                pullf_source.Set(value);
            }
        }

        private void CheckSource() { _Raise("Source"); }

        // called only by GetPlatform
        string StartingUrl(string targ, bool compr)
        {
            // Picks the gzipped resource name "dictinfo.xml.gz" when compr is true, otherwise
            // "dictinfo.xml".
            if (compr) return Values.StaticResource(targ, difile + ".gz");
            return Values.StaticResource(targ, difile);
        }

        /// <summary>
        /// Reads the platform through a Handle built from the caller's retry action and passes the
        /// same handle to LookupSymbol; returns null while no platform is present or the result is
        /// not a SymbolInfo.
        /// </summary>
        SymbolInfo MyOnLookupQuestion(Action retry, string s)
        {
            Handle h = new Handle(retry);
            Platform p = pullf_platform.Get(h);
            if (p == null) return null;
            return p.LookupSymbol(h, s) as SymbolInfo;
        }

        /// <summary>
        /// Uses Look rather than Get, so no Handle is registered; returns null until a platform is
        /// published.
        /// </summary>
        Tran MyOnLookupTran(string s)
        {
            Platform p = pullf_platform.Look;
            if (p == null) return null;
            return p.LookupTran(s) as Tran;
        }

        /// <summary>
        /// Returns false until a platform is published.
        /// </summary>
        bool MyVerifyProfile(string s)
        {
            Platform p = pullf_platform.Look;
            if (p == null) return false;
            return p.VerifyProfile(s);
        }

        /// <summary>
        /// finalstatus is empty on success, so a successful load clears PlatformStatus.
        /// </summary>
        private void PlatformDone(string finalstatus, Platform p)
        {
            PlatformStatus = finalstatus;
            DictLoaded = p != null;
            DictLoading = false;

            Repository scp = Scope;
            // The platform gets the scope before being published below, so code reacting to its
            // publication finds the scope set.
            if (p != null) p.Scope = scp;

            string targ = Target;

            // Target is empty only on the "No target given" path, so that case is not logged or
            // shown.
            if (!string.IsNullOrEmpty(targ) && !DictLoaded)
            {
                ErrorManagement.WriteToLog("Platform load for target '" + targ + "' failed: " + finalstatus + "\r\n");
                ErrorManagement.Show("Dictionary load failed: See Log file for details.");
            }

            Platform = p;

            // The same platform, or null after a failure, is stored in the scope under "Platform"
            // and in the in-process repository under "<target>.Platform".
            if (scp != null) scp.SetValue("Platform", p);

            if (!string.IsNullOrEmpty(targ)) Repository.InProcess.SetValue(targ + ".Platform", p);

            // Handlers run on a background job, and only after a successful load.
            if (p != null) TrackedJob.RunAsync(RaisePlatformChanged);
        }

        /// <summary>
        /// Runs on a background job started by Start; every path ends in PlatformDone, with null
        /// and an error text on failure.
        /// </summary>
        private void GetPlatform()
        {
            Source = null;

            Platform p = null;

            string fs = string.Empty;

            string targ = pullf_target.Look;
            if (string.IsNullOrWhiteSpace(targ))
            {
                PlatformDone("No target given", null);
            }
            else
                if (CommonExtensions.TrustIssues.InPartialTrust())
                {
                    PlatformDone("Partial Trust is not supported", null);
                }
                else
                {
                    p = new Platform(targ);

                    PlatformStatus = "Loading Dictionaries...";

                    string src = null;
                    bool gzip = false;
                    byte[] b = null;
                    Stream s = null;

                    try
                    {
                        src = StartingUrl(targ, false);
                        // A null result means no test alternate is configured, so the normal
                        // gzipped resource is downloaded.
                        string uri = TestSupport.TestAlternate(src);

                        if (uri == null)
                        {
                            InTestMode = null;
                            gzip = true;
                            src = StartingUrl(targ, gzip);
                            WebManager w = new WebManager("Downloading Dictionaries");
                            w.Url = src;
                            w.RetryCount = 2;
                            w.AskUserToRetry = ErrorManagement.AbortOrRetry;
                            PlatformStatus = "Downloading Dictionaries...";
                            Source = src;
                            b = w.FetchBytesOrThrow();
                        }
                        else
                        {
                            // Upper-cased path segments are used only to label the test mode.
                            List<string> l = uri.ToUpper().Split(new char[] { '/', '\\', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();

                            // An absolute URL is downloaded uncompressed; it is labelled "BETA" if
                            // any segment is BETA, otherwise "NOT ALPHA".
                            if (Uri.IsWellFormedUriString(uri, UriKind.Absolute))
                            {
                                if (l.Contains("BETA")) InTestMode = "BETA";
                                else InTestMode = "NOT ALPHA";

                                WebManager w = new WebManager("Downloading alternate dictionaries");
                                w.Url = uri;
                                w.RetryCount = 2;
                                w.AskUserToRetry = ErrorManagement.AbortOrRetry;
                                PlatformStatus = "Downloading alternate dictionaries...";
                                Source = uri;
                                b = w.FetchBytesOrThrow();
                            }
                            else
                            {
                                // Any other string is read as a file path, labelled by its first
                                // segment; for "dicts/dictinfo.xml" InTestMode becomes "DICTS".
                                if (l.Count > 0) InTestMode = l[0];
                                PlatformStatus = "Loading dictionaries from disk...";
                                Source = uri;
                                b = System.IO.File.ReadAllBytes(uri);
                            }
                        }

                        Stream ms = new MemoryStream(b);

                        // Only the default download is gzipped; alternate URLs and files are
                        // parsed as plain XML.
                        if (gzip)
                        {
                            s = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress);
                        }
                        else s = ms;

                        // Turns "Downloading Dictionaries..." into "Processing Dictionaries..."
                        // and "Loading dictionaries from disk..." into "Processing dictionaries
                        // from disk...".
                        PlatformStatus = PlatformStatus.Replace("Loading", "Processing").Replace("Downloading", "Processing");
                        p.LoadXml(s);
                    }
                    catch (NullReferenceException nre)
                    {
                        // Null references keep the stack trace in the status text; other
                        // exceptions keep only the message. Both discard the partly loaded
                        // platform.
                        fs = "Error: " + Source + ": " + nre.Message + "\r\n" + nre.StackTrace;
                        p = null;
                    }
                    catch (Exception e)
                    {
                        fs = "Error: " + Source + ": " + e.Message;
                        p = null;
                    }
                    finally
                    {
                        // Closing the GZipStream also closes the MemoryStream it wraps.
                        if (s != null) s.Close();
                        b = null;
                    }

                    PlatformDone(fs, p);
                }
        }

        /// <summary>
        /// A target, once set, is never reset, so this returns early and at most one load is
        /// started.
        /// </summary>
        public void Start()
        {
            if (!string.IsNullOrWhiteSpace(pullf_target.Look)) return;

            // Start is passed as every callback of the Handle used to read the scope and Target,
            // so a missing scope or empty Target leaves it able to be run again.
            Handle h = new Handle(Start, Start);
            h.FastChanged = Start;
            Repository r = pullf_scope.Get(h);
            if (r == null) return;

            string t = r.Get<string>(h, "Target");
            if (string.IsNullOrWhiteSpace(t)) return;

            // The scope is registered as "<target>.TargetInfo" before the load begins.
            Repository.InProcess.SetValue(t + ".TargetInfo", r);
            pullf_target.Set(t);

            TrackedJob.RunAsync(GetPlatform);
        }
    }
}
