/*
 * Fetches the master profile list for a target and company in the background and publishes it
 * through pullf_masterprofiles as "profile.state" strings. A version counter discards replies from
 * requests that a later call has superseded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Threading;
using FocusCollection;
using CT;
using BriveRex;
using System.Windows;
using CT.Net;
using MeldeTro;

namespace FormSetup
{
    public class ProfileSet
    {
        internal PullField<List<string>> pullf_masterprofiles = new PullField<List<string>>(new List<string>()) { MainThreadNotify = MarkDirty.DoNothing };

        private int profileRequestVersion;

        internal void GetMasterProfiles(string target, string company)
        {
            // Incremented before the empty check, so even a cleared request invalidates replies
            // still in flight.
            int version = Interlocked.Increment(ref profileRequestVersion);
            if (string.IsNullOrEmpty(target) || string.IsNullOrEmpty(company))
            {
                pullf_masterprofiles.Set(new List<string>());
                return;
            }

            new DataHClient().BeginGetProfilesByState(new AsyncScope<XElement> (n => { if (version == Volatile.Read(ref profileRequestVersion)) OnNewProfileInfo(n); }){OnException = 
                Error => Message.Show("Failed to get profile list: " + Error.Message)}, target, company, "**");
        }

        private void OnNewProfileInfo(XElement n)
        {
            try
            {
                // Each pr element expands to one entry per comma-separated state, e.g. value P
                // with states "CA,NV" gives "P.CA" and "P.NV".
                pullf_masterprofiles.Set(n.Elements("pr").SelectMany(nd => nd.Attribute("states").Value.Split(',').Select(onest => nd.Value + "." + onest)).ToList());
            }
            catch
            {
                // A missing states attribute makes .Value throw, and any such failure publishes an
                // empty list instead of keeping the previous one.
                pullf_masterprofiles.Set(new List<string>());
            }
        }
    }
}
