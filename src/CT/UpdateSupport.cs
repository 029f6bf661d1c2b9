/*
 * Resolves test-mode replacements for application resources and tracks which test level is
 * selected. TestSupport maps a resource path under one of two web prefixes, or inside the
 * protected directory, to a relative name. It then looks for that name under the alpha directory
 * on disk and, in beta mode, probes the beta web location with a HEAD request, remembering failed
 * probes in a short-lived negative cache. DevModeSource holds the selected level (0 to 3),
 * registers itself in the in-process Repository where TestSupport finds it, and computes alpha
 * detection and whether test options should be shown. Changing the level schedules Compat, which
 * lowers the level when a requested source is unavailable.
 */
using System;
using System.Net;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Security.Cryptography;
using System.Threading;
using System.Runtime.CompilerServices;
using CT;
using CT.Net;
using CommonExtensions;

namespace CT {
    /* When in alpha test mode (appropriately defined directory), the application draws
     * replacement data from a subdirectory there.
     * When in beta test mode, the application draws
     * replacement data from the beta test location on the web.
     * 
     * If any file is missing from this alternate directory, it goes back to the main location. */

    public class TestSupport {

        /// <summary>
        /// Negative-cache keys are relative to betadir. alphadir is joined to relative names by
        /// plain concatenation, so its trailing slash is required.
        /// </summary>
        public const string betadir = "http://files.example/beta/",
            alphadir = @"C:/TEST/";
        /// <summary>
        /// As InAlpha and UseBeta read them: BetaRelease uses beta only, AlphaBetaRelease uses
        /// both, SkipBeta uses alpha only.
        /// </summary>
        public const int ReleaseOnly = 0, BetaRelease = 1, AlphaBetaRelease = 2, SkipBeta = 3;

        /// <summary>
        /// 30 s in total, used both as a negative-cache entry's lifetime and as the HEAD probe's
        /// MaxAge.
        /// </summary>
        public const int LifeMinutes = 0, LifeSeconds = 30;
        /// <summary>
        /// Maps a path relative to betadir to its UTC expiry; every access locks the dictionary
        /// itself.
        /// </summary>
        static Dictionary<string, DateTime> negativecache = new Dictionary<string, DateTime>();


        /// <summary>
        /// Finds the instance a DevModeSource constructor registered; when none exists, Level
        /// reports ReleaseOnly and AlphaExists reports false.
        /// </summary>
        internal static DevModeSource GetDevMode(IMarkDirty m) {
            return Repository.InProcess.Get<DevModeSource>(MarkDirty.GetHandle(m), "DevModeSource");
        }

        public static int Level {
            get {
                DevModeSource d = GetDevMode(null);
                if (d == null)
                    return ReleaseOnly;
                return d.Level;
            }
        }

        public static bool InAlpha {
            get { int v = Level; return v==AlphaBetaRelease || v==SkipBeta; }
        }

        public static bool UseBeta {
            get { int v = Level; return v==BetaRelease || v==AlphaBetaRelease; }
        }

        public static bool AlphaExists {
            get {
                DevModeSource d = GetDevMode(null);
                if (d == null)
                    return false;
                return d.AlphaDetected;
            }
        }
        public static bool BetaExists {
            get {
                return true;
            }
        }

        public static string ForceWellFormed(string s) {
            if (String.IsNullOrEmpty(s))
                return null;
            if (Uri.IsWellFormedUriString(s,UriKind.Absolute))
                return s;
            if (s.StartsWith("/"))
                return "file:" + s;
            return "file:///" + s;
        }

        public static string TestAlternateUrl(string path) {
            return ForceWellFormed(TestAlternate(path));
        }

        public static string TestAlternate(string path) {
            if (Level <= 0 || TrustIssues.InPartialTrust() || String.IsNullOrEmpty(path))
                return null;
            // full is kept only for the two web prefixes; protected-directory paths have no web
            // suffix, so for them the beta step returns null.
            string incat = null, full = null;
            if (path.StartsWith("http://files.example/"))
                incat = AntiFlatten(full=path.Substring("http://files.example/".Length));
            else if (path.StartsWith("http://www.downloads.example/"))
                incat = AntiFlatten(full = path.Substring("http://www.downloads.example/".Length));
            else if (Values.FromProtectedDir(path))
                incat = Values.WithinProtectedDir(path);
            else return null;
            // The alpha copy uses the AntiFlatten layout, while the beta URL reuses the
            // unflattened suffix.
            if (InAlpha && AlphaExists) {
                string s = alphadir + incat;
                if (File.Exists(s))
                    return s;
            }
            if (UseBeta && BetaExists) {
                if (full == null)
                    return null;
                string s = betadir + full;
                // A recently failed probe for the same URL skips the network request.
                if (CachedNegative(s))
                    return null;
                Exception ex = null;
                // Any failure is captured in ex instead of thrown, and CachedNegative turns it
                // into a cache entry or a found result.
                using (WebManager m = new WebManager {
                    Verb = "HEAD", Url=s,
                    MaxAge = (LifeMinutes * 60) + LifeSeconds,
                    CacheLevel = System.Net.Cache.RequestCacheLevel.CacheIfAvailable
                }) {
                    m.FetchBytes(ref ex);
                }
                var chk = CachedNegative(s, ex);
                // A 304 Not Modified reported as an exception still counts as the file being
                // present.
                if (chk == CacheCheck.NoError || chk == CacheCheck.FoundAgain)
                    return s;
            }
            return null;
        }

        /// <summary>
        /// Turns a dash-joined directory into nested folders using at most three pieces:
        /// "pkg-one-two-three/f.bin" gives "pkg/one_two-three/f.bin". For a "xaml" second part, a
        /// file name whose stem is all digits adds that stem, so "lib-xaml/123.xaml" gives
        /// "lib/xaml/123/123.xaml".
        /// </summary>
        public static string AntiFlatten(string dirfilesuffix) {
            string segpart = Path.GetDirectoryName(dirfilesuffix);
            if (String.IsNullOrEmpty(segpart) || !segpart.Contains("-"))
                return dirfilesuffix;
            string filepart = Path.GetFileName(dirfilesuffix);
            string[] pieces = segpart.Split(new char[] { '-' }, 3);
            string first = pieces[0];
            string second = String.Join("_", pieces.Skip(1).ToArray());
            if (String.Equals(second, "xaml", StringComparison.CurrentCultureIgnoreCase)) {
                string myerform = filepart.Split('.').FirstOrDefault();
                if (myerform != null && myerform.All(j => Char.IsDigit(j)))
                    second += "/" + myerform;
            }
            return first + "/" + second + "/" + filepart;
        }

        // return alternate file if in alpha test mode
        public static string TestDesignTimeAlternate(IMarkDirty m,
            string path, bool wellformed) {
            if (TrustIssues.InPartialTrust() || String.IsNullOrEmpty(path))
                return null;
            string incat = null;
            if (path.StartsWith("http://files.example/"))
                incat = AntiFlatten(path.Substring("http://files.example/".Length));
            else if (path.StartsWith("http://www.downloads.example/"))
                incat = AntiFlatten(path.Substring("http://www.downloads.example/".Length));
            else if (Values.FromProtectedDir(path))
                incat = Values.WithinProtectedDir(path);
            else return null;
            DevModeSource d = GetDevMode(m);
            if (d == null)
                d = new DevModeSource();
            if (d.pull_alpha.Get(m) == true) {
                string s = alphadir + incat;
                if (File.Exists(s)) {
                    if (wellformed)
                        return TestSupport.ForceWellFormed(s);
                    return s;
                }
            }
            return null;
        }

        public enum CacheCheck {
            PretendNotFound, NotRelevant, NoError, FoundAgain, NoInformation
        }

        /// <summary>
        /// Removes entries whose expiry is earlier than exp; both callers hold the dictionary lock.
        /// </summary>
        static void GC(DateTime exp) {
            var torem = negativecache.Where(c => c.Value < exp).Select(t => t.Key).ToList();
            foreach (var s in torem)
                negativecache.Remove(s);
        }

        /// <summary>
        /// Null URI or a non-beta URI gives NotRelevant, no exception gives NoError, and a 304
        /// response gives FoundAgain. Any other failure stores an expiry 30 s from now and gives
        /// PretendNotFound.
        /// </summary>
        public static CacheCheck CachedNegative(string uri, Exception exo) {
            if (uri == null)
                return CacheCheck.NotRelevant;
            if (exo == null)
                return CacheCheck.NoError;
            if (!uri.StartsWith(betadir, StringComparison.CurrentCultureIgnoreCase))
                return CacheCheck.NotRelevant;
            if ((exo as WebException)?.Response is HttpWebResponse hwr
                    && hwr.StatusCode == HttpStatusCode.NotModified)
                return CacheCheck.FoundAgain;
            string rel = uri.Substring(betadir.Length);
            DateTime dt = DateTime.UtcNow;
            lock (negativecache) {
                GC(dt);
                negativecache[rel] = dt.AddMinutes(LifeMinutes).AddSeconds(LifeSeconds);
            }
            return CacheCheck.PretendNotFound;

        }
        /// <summary>
        /// True while an unexpired entry exists for the path relative to betadir; expired entries
        /// are purged before the lookup.
        /// </summary>
        public static bool CachedNegative(string uri) {
            if (uri == null)
                 return false;
            if (!uri.StartsWith(betadir, StringComparison.CurrentCultureIgnoreCase))
                return false;
            string rel = uri.Substring(betadir.Length);
            DateTime dt = DateTime.UtcNow;
            lock (negativecache) {
                GC(dt);
                if (!negativecache.TryGetValue(rel, out var valid))
                    return false;
                if (valid > dt)
                    return true;
                negativecache.Remove(rel);
                return false;
            }
        }
    }

    public class DevModeSource : PropertyNotifier {

        public DevModeSource() {
            Pulls();
            // Registration is what lets TestSupport.GetDevMode find this instance.
            Repository.InProcess.SetValue("DevModeSource", this);
        }

        void Pulls() {
            pullf_level.MainThreadNotify = MarkDirty.DoSynchronous;
            pull_alpha.generate = compute_alpha;
            pull_alpha.MainThreadNotify = CheckAlpha;
            pull_beta.generate = compute_beta;
            pull_beta.MainThreadNotify = CheckBeta;
            pull_should.generate = compute_should;
            pull_should.MainThreadNotify = CheckShouldPresent;
        }

        PullField<int> pullf_level = new PullField<int>();
        public int Level {
            get {
                return pullf_level.Get();
            }
            // Values outside 0 to 3 leave the level unchanged and only re-raise notifications; an
            // equal value does nothing. Otherwise the level is stored, Compat is scheduled and all
            // notifications are raised.
            set {
                if (value < 0 || value > 3) {
                    TrackedJob.BestCall(raiseall);
                    return;
                }
                if (value == Level)
                    return;
                pullf_level.Set(value);
                TrackedJob.RunAsync(Compat);
                raiseall();
            }
        }

        // drop down to a mode that is available if the requested one is not
        void Compat() {
            // Unknown availability (null) counts as available, so only a known absence lowers the
            // level. For example, AlphaBetaRelease with beta absent and alpha present becomes
            // SkipBeta. Assigning Level schedules Compat again, and that second pass finds the
            // lowered mode available and returns.
            int set = Level;
            if (set == TestSupport.ReleaseOnly) // all modes allowed
                return;
            bool ae = pull_alpha.Get() ?? true;
            bool be = pullf_beta.Look ?? true;
            switch (set) {
                case TestSupport.BetaRelease:
                    if (!be) {
                        set = TestSupport.ReleaseOnly;
                    }
                    else return;
                    break;
                case TestSupport.AlphaBetaRelease:
                    if (!be) {
                        if (!ae)
                            set = TestSupport.ReleaseOnly;
                        else
                            set = TestSupport.SkipBeta;
                    }
                    else if (!ae) {
                        set = TestSupport.BetaRelease;
                    }
                    else return;
                    break;
                case TestSupport.SkipBeta:
                    if (!ae) {
                        set = TestSupport.ReleaseOnly;
                    }
                    else return;
                    break;
            }
            Level = set;
        }

        /// <summary>
        /// Whether to use the beta test area if available at all, for anything
        /// that can work with it.
        /// </summary>
        public bool UseBeta {
            // Switching beta on maps SkipBeta to AlphaBetaRelease and any other level to
            // BetaRelease; switching it off maps AlphaBetaRelease to SkipBeta and any other level
            // to ReleaseOnly.
            get {
                return Level == TestSupport.BetaRelease || Level == TestSupport.AlphaBetaRelease;
            }
            set {
                if (value == UseBeta)
                    return;
                int set = Level;
                if (value) {
                    if (set == TestSupport.SkipBeta)
                        set = TestSupport.AlphaBetaRelease;
                    else
                        set = TestSupport.BetaRelease;
                }
                else if (set == TestSupport.AlphaBetaRelease)
                    set = TestSupport.SkipBeta;
                else
                    set = TestSupport.ReleaseOnly;
                Level = set;
            }
        }

        public bool UseAlpha {
            // Switching alpha on maps ReleaseOnly to SkipBeta and any other level to
            // AlphaBetaRelease; switching it off maps SkipBeta to ReleaseOnly and any other level
            // to BetaRelease.
            get {
                return Level == TestSupport.AlphaBetaRelease || Level == TestSupport.SkipBeta;
            }
            set {
                if (value == UseAlpha)
                    return;
                int set = Level;
                if (value) {
                    if (set == TestSupport.ReleaseOnly)
                        set = TestSupport.SkipBeta;
                    else set = TestSupport.AlphaBetaRelease;
                }
                else if (set == TestSupport.SkipBeta)
                    set = TestSupport.ReleaseOnly;
                else
                    set = TestSupport.BetaRelease;
                Level = set;
            }
        }

        public PullProperty<bool?> pull_beta = new PullProperty<bool?>();
        /// <summary>
        /// Starts null, meaning not yet known, which Compat treats as available; ActualBeta stores
        /// the checked result.
        /// </summary>
        PullField<bool?> pullf_beta = new PullField<bool?>(null);

        private bool? compute_beta(IMarkDirty m) {
            return true;
        }

        /// <summary>
        /// Installs the passed SynchronizationContext on the current thread when one is given,
        /// checks betadir, then stores the result and reschedules Compat. A failed check leaves the
        /// result false, and failures while storing are ignored.
        /// </summary>
        private void ActualBeta(object o) {
            ThreadGather.Detect();
            SynchronizationContext finish = o as SynchronizationContext;
            if (finish != null)
                SynchronizationContext.SetSynchronizationContext(finish);
            bool ok = false;
            try {
                ok = Directory.Exists(TestSupport.betadir);
            }
            catch { }
            try {
                pullf_beta.Set(ok);
                TrackedJob.RunAsync(Compat);
            }
            catch { }
        }

        private void CheckBeta() {
            _Raise("BetaDetected");
        }

        public bool BetaDetected { get { return pull_beta.Get() ?? true; } }
        
        public PullProperty<bool?> pull_alpha = new PullProperty<bool?>();
        /// <summary>
        /// Looks for the enabletest.xml marker under alphadir, treating any exception as absent,
        /// and schedules Compat after each evaluation so the level follows detection.
        /// </summary>
        private bool? compute_alpha(IMarkDirty m) {
            bool alpha = false;
            try {
                alpha = File.Exists(Path.Combine(TestSupport.alphadir, "enabletest.xml"));
            }
            catch { }
            TrackedJob.RunAsync(Compat);
            return alpha;
        }

        private void CheckAlpha() {
            _Raise("AlphaDetected");
        }

        public bool AlphaDetected {
            get {
                // A value not yet computed (null) reports false.
                return pull_alpha.Get() == true ? true : false;
            }
            /* can never directly set */
        }

        PullProperty<bool> pull_should = new PullProperty<bool>();
        private bool compute_should(IMarkDirty m) {
            // Any test level above ReleaseOnly or detected alpha is enough; otherwise it follows
            // beta detection, with null counted as false.
            if (pullf_level.Get(m) > 0 || (pull_alpha.Get(m) == true))
                return true;
            return pull_beta.Get(m) ?? false;
        }

        private void CheckShouldPresent() {
            _Raise("ShouldPresent");
        }

        public bool ShouldPresent { get { return pull_should.Get(); } }

    }



}
