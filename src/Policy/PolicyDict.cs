/*
 * Extends the base dictionary with input remappings filled in once a target is acted on, plus an
 * Elevated value pulled lazily from the input points and announced by a raise.
 */
using CT;
using CTData;
using BriveRex;

namespace Policy
{
    public class PolicyDict : BasePolicyDict
    {
        public InputMappings remappings = new InputMappings();

        public PolicyDict()
        {
            // Must run in the constructor so Elevated has its generator before the first Get.
            Pulls2();
        }

        public override void ActOnTarget()
        {
            base.ActOnTarget();
            // Target is assigned before Populate so it fills against the current target.
            remappings.Target = Target;
            remappings.Populate();
        }

        protected override BareInputPoints InitInputPoints()
        {
            return new InputPoints() { indict = this };
        }

        #region Elevation
        PullProperty<InputPoints> pull_elevated = new PullProperty<InputPoints>();

        void Pulls2()
        {
            pull_elevated.generate = compute_elevated;
            pull_elevated.MainThreadNotify = CheckElevated;
        }

        InputPoints compute_elevated(IMarkDirty m)
        {
            // The as-cast gives null when the input points are not an InputPoints.
            return (pullf_inputpoints.Get(m) as InputPoints);
        }

        void CheckElevated()
        {
            _Raise("Elevated");
        }

        public InputPoints Elevated { get { return pull_elevated.Get(null); } }
        #endregion

    }
}
