/*
 * Loads the profile-by-state XML for a target and company and answers two queries from it: every
 * known state, and the sorted profiles offered in one state. Property change notices tell bound
 * views to query again once the reply arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CT;
using System.Xml.Linq;

namespace FormSetup
{
    public interface IProfStates : System.ComponentModel.INotifyPropertyChanged
    {
        List<string> AllStates { get; }
        List<string> ProfilesForState(string st2);

    }
    public class StaticProfStates : PropertyNotifier, IProfStates
    {
        public string target;
        public string company;

        List<string> allstates = new List<string>();
        XElement profile_states = null;

        public void Load()
        {
            // Both fields must be set before Load; otherwise nothing is requested and both queries
            // stay empty.
            if (string.IsNullOrEmpty(target) || string.IsNullOrEmpty(company))
                return;

            new BriveRex.DataHClient().BeginGetProfilesByState(new MeldeTro.AsyncScope<XElement>(OnReply) { RetryCount = 1, Critical = new CT.Net.WebManager.ARIProvider(CT.ErrorManagement.AbortRetryIgnore), OnException = exx => CT.ErrorManagement.DoMessageNotification("Error retrieving state's profiles: " + exx.Message) }, target, company, "**");
        }

        void OnReply(XElement x)
        {
            profile_states = x;
            this._Raise("ProfilesForState");
            // States from all pr elements are split on commas and de-duplicated, e.g. "CA,NV" and
            // "NV,OR" give CA, NV, OR.
            allstates = profile_states.Elements("pr").Attributes("states").SelectMany(a => a.Value.Split(',')).Distinct().ToList();
            this._Raise("AllStates");
        }

        public List<string> AllStates { get { return allstates; } }

        public List<string> ProfilesForState(string st2)
        {
            if (profile_states == null) return new List<string>();

            // Keeps states attributes whose text contains st2 and returns the values of their
            // parent pr elements.
            List<string> v1 = profile_states.Elements("pr").Attributes("states").Where(a => a.Value.Contains(st2)).Select(t => t.Parent.Value).ToList();
            v1.Sort();
            return v1;
        }
    }
}
