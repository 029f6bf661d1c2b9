/*
 * Wraps actions together with an owning data container so they can be started and stopped through
 * TrackedJob. Add and Remove each build a new PoolPumpAction from whatever GetOwner returns at
 * that moment. Equals and GetHashCode compare the owner by reference and the delegate through
 * Compare.
 */
using System;
using CT;
using BriveRex;
using static CT.CompareActions;

namespace Norbelor
{
    public class PoolPumpAction
    {
        public IDataContainer inc;
        public Action a;

        public PoolPumpAction(IDataContainer wi, Action ai)
        {
            inc = wi;
            a = ai;
        }

        public void Doit()
        {
            try
            {
                a();
            }
            catch (Exception ex)
            {
                // Copied to a local so the scheduled lambda keeps the owner as it was when the
                // failure happened, even if inc is later reassigned.
                var owner = inc;
                // With no owner the exception goes back to the job runner; otherwise it is
                // recorded on the owner in a later scheduled step.
                if (owner == null) throw;
                TrackedJob.SchedAfter(() => owner.AddError(ex));
            }
        }

        public override bool Equals(object obj)
        {
            if (this == obj) return true;
            var thatpo = obj as PoolPumpAction;
            if (this == null || thatpo == null) return false;
            if (inc != thatpo.inc) return false;
            return Compare.Equals(a, thatpo.a);
        }

        public override int GetHashCode()
        {
            if (this == null) return 0;
            if (inc == null) return Compare.GetHashCode(a);
            return inc.GetHashCode() + Compare.GetHashCode(a);
        }

        public override string ToString()
        {
            return "Pump action " + a.Method + " on " + a.Target + " in " + inc;
        }
    }

    public class PoolPump
    {
        /// <summary>
        /// By default there is no owner, so a failing action's exception is rethrown.
        /// </summary>
        public System.Func<IDataContainer> GetOwner = () => null;

        public void Add(Action a)
        {
            TrackedJob.RunAsync(new PoolPumpAction(GetOwner(), a).Doit);
        }

        public void Remove(Action a)
        {
            TrackedJob.StopJob(new PoolPumpAction(GetOwner(), a).Doit);
        }
    }
}
