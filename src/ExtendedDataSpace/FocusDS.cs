/*
 * Provides the "focus" data space, which answers named focus queries by combining a process-wide
 * master focus collection with values from a wrapped provider (ord) and an optional presentationDS
 * provider found through ord's container. The master collection is built from XML pulled from
 * Repository.InProcess, and its generator is registered lazily the first time
 * GetMasterFocusSettings runs. GetValueOf handles a fixed set of names, some from the collection
 * and some forwarded to the presenter. Any other path is translated through the collection to a
 * setting's Path and read as a main value from ord. Writes are refused, lookups go to ord, and
 * most structural members throw. ResourceDS answers the "resource" space from WPF application
 * resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Reflection;

using System.Windows;

using CT;
using FocusCollection;
using BriveRex;

namespace ExtendedDataSpace
{
    [Provider]
    public class FocusDS : CTDataProviderBase
    {
        private CTDataProviderBase ord = null;
        private CTDataProviderBase presenter = null;

        public FocusDS(CTDataProviderBase b)
        {
            ord = b;

            if (ord != null && ord.MyContainer != null && ord.MyContainer.NS != null)
                presenter = ord.MyContainer.NS.FindNamespace("presentationDS", ord);
        }

        /// <summary>
        /// Registration guard. Checking for zero first avoids an increment on every later call, and
        /// only the caller whose increment returns 1 registers the generator.
        /// </summary>
        public static int mfsstarted = 0;


        internal static PullProperty<FocusCollection.FocusCollection> pull_masterfocuscollection =
            new PullProperty<FocusCollection.FocusCollection> { generate = compute_masterfocuscollection, MainThreadNotify = MarkDirty.DoNothing };
        public static FocusCollection.FocusCollection GetMasterFocusSettings(IHandle h)
        {
            if (mfsstarted == 0 && Interlocked.Increment(ref mfsstarted) == 1)
            {
                Repository.InProcess.SetGenerator<FocusCollection.FocusCollection>("MasterFocusCollection", pull_masterfocuscollection.Get);
            }
            return Repository.InProcess.Pull<FocusCollection.FocusCollection>(h, "MasterFocusCollection");
        }
        /// <summary>
        /// Never returns null. When no XML is available, it returns an empty collection.
        /// </summary>
        internal static FocusCollection.FocusCollection compute_masterfocuscollection(IMarkDirty m)
        {
            var xml = Repository.InProcess.Pull<XElement>(m, "FocusSettingsXml");
            var result = new FocusCollection.FocusCollection();
            if (xml != null) result.Populate(xml, false, true);
            return result;
        }

        [DataSpace("focus")]
        public static CTDataProviderBase mkfocusds(CTDataProviderBase mainf, CTDataProviderBase specif)
        {
            // A null main provider gives no data space. Otherwise the specific provider is
            // preferred when one is given.
            if (mainf == null) return null;
            return new FocusDS(specif ?? mainf);
        }

        /// <summary>
        /// Scans the collection in order and returns the Setting of the first entry whose Path
        /// equals s exactly, or null if none matches. It passes a null handle, so no change
        /// callback is attached.
        /// </summary>
        public static string MapToFocus(string s)
        {
            var fc = GetMasterFocusSettings(null);
            if (fc == null) return null;

            foreach (FocusSetting fs in fc)
            {
                if (fs.Path == s) return fs.Setting;
            }
            return null;
        }
        public override void RemoveHandlers(params Action[] handlers)
        {
            if (presenter != null) presenter.RemoveHandlers(handlers);
            if (ord != null) ord.RemoveHandlers(handlers);
        }

        public override object GetValueOf(IHandle cb, string path)
        {
            // Without ord, every path gives null, including the fixed names below.
            if (ord == null) return null;
            FocusCollection.FocusCollection fc;
            switch (path)
            {
                case "Task":
                    throw new Exception("focus:Task is no longer supported");
                case "StepNumber":
                    // Without a presenter, the step number defaults to 0.
                    if (presenter == null)
                        return 0;
                    else return presenter.GetValueOf(cb, path);
                case "Steps":
                {
                    fc = GetMasterFocusSettings(cb);
                    if (fc == null) return null;
                    var fs = fc["Task"];
                    if (fs == null) return null;
                    return fs.Matches.ToArray();
                }
                case "Step":
                {
                    // Both values are resolved through this same method. If the step number is not
                    // an int, index 0 is used. The index is clamped: with 3 steps, -1 gives the
                    // first and 5 gives the last.
                    var steps = GetValueOf(cb, "Steps") as IEnumerable<string>;
                    if (steps == null) return null;
                    var stepnumber = GetValueOf(cb, "StepNumber") as int?;
                    int theindex = 0;
                    if (stepnumber.HasValue) theindex = stepnumber.Value;
                    var l = steps.ToList();
                    if (theindex < 0) return steps.FirstOrDefault(); // If the index is negative, return the first one
                    if (theindex >= l.Count()) return steps.LastOrDefault(); // if the index is too big, return the last one
                    return l[theindex];
                }
                case "Role":
                case "Company":
                if (presenter == null) return null;
                return presenter.GetValueOf(cb, path);
                case "Roles":
                {                   
                    fc = GetMasterFocusSettings(cb);
                    if (fc == null) return null;
                    var fs = fc["Role"];
                    if (fs == null) return null;
                    return fs.Matches.AsEnumerable().ToList();
                }
                case "MainFormType":
                {
                    fc = GetMasterFocusSettings(cb);
                    if (fc == null) return null;
                    var foc = fc["Type"];
                    if (foc == null) return null;
                    // For each match of the Type setting, this looks up its sub-entry and keeps
                    // the Match of those flagged IsMain.
                    return foc.Matches.Select(s => foc[s]).Where(s => s.IsMain).Select(s => s.Match).ToArray();
                }
                case "Settings":
                    return GetMasterFocusSettings(cb);
                default:
                    break;
            }

            fc = GetMasterFocusSettings(cb);
            string wpath = null;
            if (fc != null)
            {
                var fs = fc[path];
                if (fs != null) wpath = fs.Path;
            }
            // An unknown path is returned as an Exception value rather than thrown, matching the
            // way callers test results with "is Exception".
            if (String.IsNullOrEmpty(wpath)) return new Exception("Unknown focus setting: " + path);
            path = wpath;

            return ord.GetMainValueOf(cb, path);
        }

        public override ITran MyType
        {
            get { throw new NotImplementedException(); }
        }

        public override object MyResolver
        {
            get { if (ord == null) return null; else return ord.MyResolver; }
        }

        public override IDataContainer MyContainer
        {
            get { if (ord == null) return null; else return ord.MyContainer; }
        }

        public override IScriptHandler Scripter
        {
            get { if (ord == null) return null; else return ord.Scripter; }
        }

        public override string Target
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Never writes. An Exception is always returned, and only its message depends on whether
        /// ord exists.
        /// </summary>
        public override object SetValueOf(string path, object val, SetFlags flgs)
        {
            if (ord == null) return new Exception("No context for setting values");
            return new Exception("Cannot write to path: " + path);
        }

        /// <summary>
        /// Referral tracking is not supported, so both add and drop report false.
        /// </summary>
        public override bool AddReferredToBy(CTDataProviderBase by, ISymbol via, OneShotEvent sig)
        {
            return false;
        }

        public override bool DropReferredToBy(CTDataProviderBase by, ISymbol via, OneShotEvent sig)
        {
            return false;
        }

        public override object SetStep(ISymbol s, object val, SetFlags flgs)
        {
            throw new NotImplementedException();
        }

        public override IPathCreator PathCreator
        {
            get { throw new NotImplementedException(); }
        }

        protected override object _GetStep(IHandle n, ISymbol s)
        {
            throw new NotImplementedException();
        }

        public override IListExpr ExtendedStep(string instr, out string outstr)
        {
            throw new NotImplementedException();
        }

        public override IEnumerable<CTDataProviderBase> LoadAllOfType(IHandle notif, ITran typ, char subtyp)
        {
            throw new NotImplementedException();
        }

        public override IEnumerable<CTDataProviderBase> LoadBackRef(IHandle notif, ISymbol symb)
        {
            throw new NotImplementedException();
        }

        public override ISymbol LookupSymbol(IHandle h, string s)
        {
            if (ord != null) return ord.LookupSymbol(h, s);
            throw new NotImplementedException();
        }

        public override ITran LookupTran(string s)
        {
            if (ord != null) return ord.LookupTran(s);
            throw new NotImplementedException();
        }

        /// <summary>
        /// Tries the base first, then ord, then the presenter. IsInstanceOfType is false for null,
        /// so a missing ord falls through.
        /// </summary>
        public override object UnWrap(Type t)
        {
            var r = base.UnWrap(t);
            if (r != null) return r;
            if (t.IsInstanceOfType(ord)) return ord;
            if (presenter != null && t.IsInstanceOfType(presenter)) return presenter;
            return null;
        }
    }

    [Provider]
    public class ResourceDS : CTDataProviderWrapper
    {
        public ResourceDS(CTDataProviderBase b) : base(b) { }

        [DataSpace("resource")]
        public static CTDataProviderBase mkit(CTDataProviderBase mainf, CTDataProviderBase specif)
        {
            return new ResourceDS(specif ?? mainf);
        }

        /// <summary>
        /// The wrapped provider is ignored here. The path is used as a resource key, and the result
        /// is null when there is no current Application or the key is not found.
        /// </summary>
        public override object GetValueOf(IHandle cb, string path)
        {
            Application a = Application.Current;
            if (a == null) return null;
            return a.TryFindResource(path);
        }
    }
}
