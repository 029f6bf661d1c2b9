/*
 * Represents one form across all of a FormSetupView's profiles and holds a list of WrappedForm
 * children, one per profile. InUse is true when the featured state is set and any child reports
 * Used, and it recomputes through the same pull properties that the children use.
 */
using System.Collections.Generic;
using System.Linq;
using FormClass;
using FocusCollection;
using CT;
using BriveRex;

namespace FormSetup
{
    public class WrappedMainForm : PropertyNotifier, IFormWrapper, IKeyedForCollection
    {
        public Form Form { get { return f; } }
        private Form f;
        private FormSetupView within;

        public static WrappedMainForm MainDummy = new WrappedMainForm();

        private void Pulls()
        {
            pull_inuse.generate = compute_inuse;
            pull_inuse.MainThreadNotify = CheckInUse;

            pull_myprofiles.generate = compute_myprofiles;
            pull_myprofiles.MainThreadNotify = MarkDirty.DoNothing;
        }

        internal PullProperty<bool> pull_inuse = new PullProperty<bool>();

        public PullListProperty<WrappedForm> pull_myprofiles = new PullListProperty<WrappedForm>();

        public WrappedMainForm(){ 
            Pulls();
        }

        public WrappedMainForm(Form fi, FormSetupView fsv)
        {
            this.f = fi;
            this.within = fsv;
            Pulls();
        }

        private void CheckInUse()
        {
            _Raise("InUse");
        }

        private bool compute_inuse(IMarkDirty m)
        {
            if (f == null || within == null) return false;
            string sta = within.pull_featuredstate.Get(m);
            if (string.IsNullOrWhiteSpace(sta)) return false;
            var mp = pull_myprofiles.Get(m);
            // A null list, as produced when the view is missing, counts as not in use.
            if (mp == null) return false;
            return mp.Any(t => t.pull_used.Get(m));
        }

        public bool InUse
        {
            get { return pull_inuse.Get(null); }
        }

        public object Key
        {
            // Key leaves out the profile, e.g. form 12 in state CA gives "12.CA".
            get { return (Form?.Number ?? 0).ToString() + "." + (within?.FeaturedStateSync ?? string.Empty); }
        }

        private IEnumerable<WrappedForm> compute_myprofiles(IMarkDirty m)
        {
            // Each recompute builds fresh WrappedForm instances, one per profile the view returns;
            // a null view or a null profile list yields null.
            return within?.GetProfiles(m, this.Form, false)?.Select(a => new WrappedForm(Form, within, a))?.ToList();
        }
    }
}
