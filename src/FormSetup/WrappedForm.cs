/*
 * Wraps one form for one profile inside a FormSetupView and exposes bindable flags derived from
 * the view's featured state: used, recommended, against factory and toggled. Each flag is a lazily
 * computed pull property whose generator reads the view and whose main-thread notifier raises the
 * matching property change. A change in the view's XML context refreshes all properties through a
 * weak reference, so the subscription does not keep the wrapper alive. Key combines form number,
 * profile and featured state for collection lookup.
 */
using System;
using FormClass;
using System.Xml.Linq;
using FocusCollection;
using CT;
using BriveRex;

namespace FormSetup
{
	public class WrappedForm : PropertyNotifier, IKeyedForCollection, IFormWrapper
    {
        private FormSetupView within;
        private XElement cx;

        /// <summary>
        /// Shared by every wrapper and built on first access from the in-process forms dictionary;
        /// compute_used treats it as always used, and the Used setter refuses to change it.
        /// </summary>
        private static Form _ff = null;

        public static Form FixedForm
        {
            get
            {
                if (_ff == null)
                    _ff = new Form(Repository.InProcess.Get<FormsDictionaryT>("FormsDict"));

                return _ff;
            }
        }

        public Form Form { get; private set; }

        /// <summary>
        /// Every constructor must call this before any flag is read, because the generators and
        /// notifiers are wired only here.
        /// </summary>
        private void Pulls()
        {
            pull_againstfactory.generate = compute_againstfactory;
            pull_againstfactory.MainThreadNotify = CheckAgainstFactory;

            pull_recommend.generate = compute_recommend;
            pull_recommend.MainThreadNotify = CheckRecommend;

            pull_toggled.generate = compute_toggled;
            pull_toggled.MainThreadNotify = CheckToggled;

            pull_used.generate = compute_used;
            pull_used.MainThreadNotify = CheckUsed;
        }

        private PullProperty<bool> pull_toggled = new PullProperty<bool>();
        private PullProperty<bool> pull_recommend = new PullProperty<bool>();
        private PullProperty<bool> pull_againstfactory = new PullProperty<bool>();
        internal PullProperty<bool> pull_used = new PullProperty<bool>();

        /// <summary>
        /// Records why compute_used returned false and is passed by ref into the view's usage
        /// lookup.
        /// </summary>
        private string whyfalse = null;

        public WrappedForm()
        {
            Pulls();
        }

        public WrappedForm(Form fi, FormSetupView fsv, Profile pfi)
        {
            // A profile is required because it feeds into Key and into every usage lookup and
            // write.
            if (pfi == null) throw new Exception("You must provide a profile for a WrappedForm identity");
            this.Form = fi;
            this.within = fsv;
            this.cx = fsv.DHContext;
            this.MyProfile = pfi;
            // The handler holds only a weak reference; once the wrapper has been collected, the
            // next change event unsubscribes the handler from the captured context.
            var weak = new WeakReference<WrappedForm>(this);
            var ctx = this.cx;
            EventHandler<XObjectChangeEventArgs> h = null;
            h = (s, e) =>
            {
                WrappedForm w;
                if (weak.TryGetTarget(out w)) w.cx_Changed(s, e);
                else ctx.Changed -= h;
            };
            this.cx.Changed += h;
            Pulls();
        }

        private void cx_Changed(object sender, XObjectChangeEventArgs e)
        {
            Raise();
        }

        public string MyStateSync
        {
            get { return within?.FeaturedStateSync; }
        }

        public Profile MyProfile { get;private set; }

        private void CheckToggled()
        {
            _Raise("Toggled");
        }

        private bool compute_toggled(IMarkDirty m)
        {
            if (within == null || Form == null) return false;
            string sta = within.pull_featuredstate.Get(m);
            if (string.IsNullOrWhiteSpace(sta)) return false;
            string pro = MyProfile != null ? MyProfile.ToString() : null;

            return within.FormUsageAltered(m,pro, sta, Form.Number);
        }

        public bool Toggled
        {
            get { return pull_toggled.Get(null); }
        }

        private void CheckRecommend()
        {
            _Raise("Recommended");
        }

        private bool compute_recommend(IMarkDirty m)
        {
            if (within == null || Form == null) return false;
            return within.IsRecommended(m, Form.Number);
        }

        public bool Recommended
        {
            get { return pull_recommend.Get(null); }
        }

        private void CheckAgainstFactory()
        {
            _Raise("AgainstFactory");
        }

        private bool compute_againstfactory(IMarkDirty m)
        {
            // True when the current usage differs from the recommendation, e.g. recommended but
            // unused, or used but not recommended.
            return pull_recommend.Get(m) != pull_used.Get(m);
        }

        public bool AgainstFactory
        {
            get { return pull_againstfactory.Get(null); }
        }

        public bool CanEdit
        {
            get
            {
                return true;
            }
        }

        private bool compute_used(IMarkDirty m)
        {
            // The fixed form counts as used whatever the state or profile.
            if (Form == FixedForm)
                return true;

            if (Form == null || within == null)
            {
                whyfalse = "Form or 'within' null.";
                return false;
            }

            string sta = within.pull_featuredstate.Get(m);
            if (string.IsNullOrWhiteSpace(sta))
            {
                whyfalse = "Featured state blank.";
                return false;
            }

            // Forms that auto opt in count as used without consulting stored usage.
            if (AlwaysOffered(m)) return true;

            string pro = MyProfile != null ? MyProfile.ToString() : null;

            // A null lookup result counts as unused.
            return within.LookupFormUsage(m, pro, sta, Form.Number, ref whyfalse) ?? false;
        }

        private void CheckUsed()
        {
            _Raise("Used");
        }

        public bool Used
        {
            get
            {
                return pull_used.Get(null);
            }

            set
            {
                // Assigning the current value does nothing.
                if (value == this.Used) return;

                // Rejected changes re-raise Used, so a bound control returns to the computed
                // value.
                if (Form == null || MyProfile == null || within == null || Form == FixedForm)
                {
                    RaiseUsed();
                    return;
                }
                string sta = within.FeaturedStateSync;
                if (string.IsNullOrWhiteSpace(sta))
                {
                    RaiseUsed();
                    return;
                }

                // Auto opt-in forms cannot be switched off here; the raise resets the control to
                // true.
                if (AlwaysOfferedSync)
                    RaiseUsed(); // reset it
                else
                    within.Set1FormUsage(MyProfile.ToString(), sta, Form.Number, value);
            }
        }

        public void RaiseUsed()
        {
            // Runs the notifier as a background job rather than raising the change directly.
            TrackedJob.SchedBackground(CheckUsed); // just cause it to hit
        }

        private void Raise()
        {
            TrackedJob.SchedBackground(raiseall);
        }

        public object Key
        {
            get
            {
                int n = 0;
                // The form number counts only when a context exists; e.g. form 12, profile "A.B"
                // and state CA give "12A.B.CA".
                if (cx != null && Form != null) n = Form.Number;
                string sx = MyProfile == null ? string.Empty : MyProfile.ToString();
                string sta = within == null ? null : within.FeaturedStateSync;
                return n.ToString() + sx + "." + (sta ?? string.Empty);
            }
        }

        public static bool AutoOptIn(IMarkDirty m, Form f)
        {
            if (f == null) return false;
            // Auto opt-in requires step number zero and the default-form flag to be set.
            return f.pull_stepnumber.Get(m) == 0 && f.pull_defaultform.Get(m);
        }

        /// <summary>
        /// Has no form, view or profile, so every computed flag is false.
        /// </summary>
        public static WrappedForm Dummy = new WrappedForm();

        public bool AlwaysOffered(IMarkDirty m)
        {
            return AutoOptIn(m, Form);
        }

        /// <summary>
        /// Same rule as AlwaysOffered, but it reads the pull fields' Current values instead of
        /// calling Get with a dirty marker.
        /// </summary>
        public bool AlwaysOfferedSync
        {
            get
            {
                var f = Form;
                if (f == null) return false;
                if (f.pull_stepnumber.Current != 0) return false;
                return f.pull_defaultform.Current;
            }
        }
	}
}
