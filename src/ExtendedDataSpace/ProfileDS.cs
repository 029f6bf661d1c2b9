/*
 * Wraps the main folder of the given providers so that profile property names are mapped to real
 * property paths by the CompanyFocusSource taken from the session. Lookup and setting both first
 * rewrite setting[n] aliases, then try the path with a Wr suffix before the plain one, and hand
 * the result to the wrapped provider. Reading instead pulls the head of the path from the resolver
 * and turns string lists or TwoPartState lists into Shova choice lists, shaped by optional dotted
 * modifiers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonExtensions;
using static ExtendedDataSpace.ContainerDS;
using CT;
using BriveRex;

namespace ExtendedDataSpace
{
    /// <summary>
    /// The point of this dataspace is to permit a user to interrogate and edit the information in the user-specific properties
    /// that the profile provides, itself encapsulating that in the WIMM-property behind it.
    /// </summary>
    [Provider]
    public class ProfileDS : CTDataProviderWrapper
    {
        /// <summary>
        /// Stays null when the provider or its session is missing; every lookup, set and get then
        /// returns null.
        /// </summary>
        CompanyFocusSource resolver;
        public ProfileDS(CTDataProviderBase b) : base(b)
        {
            if (b == null) return;
            var s = b.Session;
            if (s == null) return;
            resolver = s.Get<CompanyFocusSource>("CompanyFocusSource");
        }

        #region Pluperfect Lookup

        /// <summary>
        /// Make a profile data space around the main folder of the providers given
        /// </summary>
        /// <param name="mainf"></param>
        /// <param name="specif"></param>
        /// <returns></returns>
        [DataSpace("profile")]
        public static CTDataProviderBase mkit(CTDataProviderBase mainf, CTDataProviderBase specif)
        {
            // Only the main folder found among the two providers is wrapped; with none, no data
            // space is made.
            CTDataProviderBase back = ListDS.FindMainFolder(new CTDataProviderBase[] { mainf, specif });
            if (back == null) return null;
            return new ProfileDS(back);
        }

        #endregion

        #region ILookupSymbol

        public override ISymbol LookupSymbol(IHandle h, string s)
        {
            if (string.IsNullOrWhiteSpace(s) || resolver == null) return null;
            TranslateSetting(h, ref s);
            // The Wr variant wins when the resolver knows it, so a name with both forms always
            // resolves to the Wr path.
            string nuPath = resolver.GetPropPath(s + "Wr") ?? resolver.GetPropPath(s);
            if (nuPath == null) return null;
            return wrapped.LookupSymbol(nuPath);
        }

        public override ISymbol SymbolFor(IHandle cb, string path)
        {
            return LookupSymbol(cb, path);
        }

        #endregion
        #region IDataContainer

        public override object SetValueOf(string path, object val, CT.SetFlags flgsin)
        {
            if(string.IsNullOrEmpty(path) || wrapped == null || resolver == null) return null;
            TranslateSetting(null, ref path);
            path = resolver.GetPropPath(path + "Wr") ?? resolver.GetPropPath(path);
            if (path == null) return null;
            return wrapped.SetValueOf(path, val, flgsin);
        }

        void TranslateSetting(IHandle cb, ref string path)
        {
            // Only paths starting with setting[ are rewritten; setting[0] always becomes State.
            if(!path.StartsWith("setting[")) return;
            path = path.Replace("setting[0]", "State"); // synonym
            List<string> order = resolver.profileOrder(cb);
            // Indexes from 1 map to the profile order shifted by one: with order [Region, Office],
            // setting[2].x becomes Office.x. Indexes beyond the order's length stay untouched.
            for(int i = 1; i <= order.Count; ++i)
            {
                path = path.Replace("setting[" + i + "]", order[i - 1]);
            }
        }

        /// <summary>
        /// We are a container only in the sense that our time varying object acts like the "live" thing, delegating downstream.
        /// </summary>
        /// <param name="cb"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public override object GetValueOf(IHandle cb, string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (resolver == null) return null;
            TranslateSetting(cb, ref path);
            string[] sumtin = path.Split('.');
            string headOfPath = sumtin[0];
            // Only the first dotted segment is pulled; the remaining segments are read as list
            // modifiers, not as a deeper path.
            object x = resolver.Pull(cb, headOfPath);
            if (x == null) return null;
            string s = x as string;
            if (s != null)
            {
                // A string has no sub-fields, so any suffix gives an Exception object, returned
                // rather than thrown.
                if (sumtin.Length > 1) return new Exception("Illegal path");
                return s;
            }

            List<CommonExtensions.Shova> shv_back = new List<CommonExtensions.Shova>();
            bool DangerousForDisposed = false;
            List<string> strl = x as List<string>;
            if (strl != null)
            {
                shv_back = strl.Select(k =>new CommonExtensions.Shova { DataValue = k, ShowValue = k }).ToList();
            }
            else
            {
                List<TwoPartState> x_ = x as List<TwoPartState>;
                // Values that are neither string, List<string> nor List<TwoPartState> give null.
                if (x_ == null) return null;
                shv_back = x_.Select(k => new CommonExtensions.Shova { DataValue = k.Abbrev, ShowValue = k.Full }).ToList();
            }
            
            if (sumtin.Length > 1)
            {
                // Recognised modifiers are addcurrent, addblank, tostream and Active; each is
                // counted once whatever its repeats.
                var hs = new HashSet<string>(sumtin.Skip(1));
                bool isAll = hs.Remove("addcurrent");
                bool addBlank = hs.Remove("addblank");
                DangerousForDisposed = hs.Remove("tostream");
                bool isActive = hs.Remove("Active");
                // One unknown modifier makes the whole result null.
                if (hs.Any()) return null;
                // The blank choice goes first, and only when no empty data value is already
                // present.
                if (addBlank && !shv_back.Any(t=>string.IsNullOrEmpty(t.DataValue)))
                    shv_back.Insert(0, new CommonExtensions.Shova { ShowValue = "", DataValue = "" });
                if (isAll)
                {
                    string cur = string.Empty;
                    object curObj = null;
                    if (headOfPath.EndsWith("s"))
                    {
                        // A plural head is read back as its singular from the resolver, e.g.
                        // States gives State; other heads ask the wrapped provider.
                        string singular = headOfPath.TrimEnd('s');
                        curObj = resolver.Pull(cb, singular);
                    }
                    else if(wrapped != null) curObj = wrapped.GetValueOf(cb, headOfPath);
                    if (curObj != null && curObj is Exception) curObj = null;
                    if (curObj != null) cur = curObj.ToString();
                    // The current value is appended, flagged NonConforming, only when absent from
                    // the choices; with no current value that is an empty entry unless one exists.
                    if (!shv_back.Any(t => string.Equals(t.DataValue, cur)))
                        shv_back.Add(new CommonExtensions.Shova { ShowValue = cur, DataValue = cur, NonConforming = true });
                }
            }
            // With tostream the list is returned as a stream built from the choices instead of the
            // list itself.
            if (DangerousForDisposed) return CommonExtensions.Shova.BuildStream(shv_back);
            return shv_back;
        }

        #endregion

    }
}
