/*
 * Acts as a termination check that asks the user before leaving when the form setup view reports
 * unsaved changes.
 */
using System;
using CommonExtensions;
using CT;
using System.Threading.Tasks;

namespace FormSetup
{
    public class Terminate : TerminationPoint
    {
        FormSetupView about;
        public Terminate(FormSetupView a)
        {
            this.about = a;
        }

        public override string Description
        {
            get
            {
                return "Outstanding form setup changes.";
            }
        }

        public override async Task<bool> Allow()
        {
            // Reads the view's modified flag, waiting up to five seconds for it to be computed.
            bool blocked = await new SyncEval<bool>(hi => about.pull_modified.Get(hi)).Get(TimeSpan.FromSeconds(5));
            if (!blocked)
                return true;

            // else...
            if (BriveRex.Message.Show("Unsaved changes to form setup have been detected. Do you want to go back and save them first?", "WARNING", System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.Yes)
                return false;

            return true;
        }

        public override async Task<bool> Proceed()
        {
            await Task.Delay(1);
            return true;
        }
    }

}
