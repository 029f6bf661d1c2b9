/*
 * Polls the pull-property tracking snapshot and fires the cleanup of every entry that needs it as
 * one OneShotEvent. It then rechecks in five seconds after a cleaning, or in ten otherwise.
 */
using System.Linq;

using CT;
namespace BelroRel
{
   public class PullStaleCheck
   {
      public PullStaleCheck()
      {
         // Constructing the object starts a loop that Docheck reschedules on every path.
         CT.TrackedJob.RunDelayed(Docheck, normalinterval);
      }

      const int normalinterval = 10 * 1000;

      void Docheck()
      {
         var bunchofthem = PullPropTracking.Snapshot();
         if (bunchofthem.Any())
         {
            var already = new OneShotEvent();
            foreach (var x in bunchofthem)
            {
               if (x.NeedsCleaning)
                  already.Add(x.CleanCalc);
            }
            if (already.Any())
            {
               already.Fire();
               // re-examine these.
               CT.TrackedJob.RunDelayed(Docheck, 5 * 1000);
               return;
            }
         }
         CT.TrackedJob.RunDelayed(Docheck, normalinterval);
      }
   }
}
