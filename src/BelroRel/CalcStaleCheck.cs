/*
 * Periodically scans a data container's objects for calculated values flagged as needing cleaning,
 * and runs their clean-up actions on the enhanced sync context. A CalcStaleCheck registers itself
 * on the container and keeps rescheduling its own check. The delay is shorter after a pass that
 * found work, and the checks stop once the container is discarded. listactivationrecord holds a
 * nullable flag whose event fires only when the value actually changes.
 */
using CT;
using BriveRex;
using Norbelor;
using System;
using System.Collections.Generic;
using System.Linq;
namespace BelroRel
{

    public class listactivationrecord
    {
        /// <summary>
        /// The event fires only when the new value differs from the stored one, so null to false
        /// counts as a change, while assigning the same value again does nothing.
        /// </summary>
        public bool? v { get { return _v; } set { bool? ov = value; bool? nv = _v; if (ov!=nv) { _v = value; ch.Fire(); } } }
        bool? _v = null;
        public OneShotEvent ch = new OneShotEvent();
    }

    public class CalcStaleCheck
    {
        public IDataContainer MyContainer { get; private set; }
        const int normalinterval = 10000;
        /// <summary>
        /// Captured when the object is created; the constructor throws if it is null, because every
        /// later check is scheduled through it.
        /// </summary>
        private EnhancedSyncContext mysynch = EnhancedSyncContext.Cur();
        public CalcStaleCheck(IDataContainer idc)
        {
            if (mysynch == null) throw new Exception("CalcStaleCheck requires an enhanced sync context");
            // A null container leaves the checker inert: nothing is registered and no check is
            // scheduled.
            MyContainer = idc; if (MyContainer == null) return;
            MyContainer.SetAssoc("CalcStaleCheck",this);
            mysynch.RunDelayed(Docheck, normalinterval);
        }
        private void Docheck()
        {
            // Returning here without rescheduling ends the polling loop for good.
            if (MyContainer.Discarded) return;
            var fobs = (IDataContainerHelper.Get<object[]>(MyContainer, "AllObjects")??new object[0]).OfType<ObjNode>().ToList();
            var som = fobs.Any();
            if (som)
            {
                OneShotEvent news = new OneShotEvent();
                foreach (var onn in fobs)
                {
                    List<DatNode> lstn = null;
                    // The values are copied under the lock so the scan below runs without holding
                    // it.
                    using (new betterlock(onn.datnodes))
                    {
                        lstn = onn.datnodes.Values.ToList();
                    }
                    if (!lstn.Any()) continue;
                    foreach (var dn in lstn)
                    {
                        var ppr = dn.pull_value;
                        if (ppr == null) continue;
                        // Actions are only collected here and are fired together after the whole
                        // scan.
                        if (ppr.NeedsCleaning) news.Add(ppr.CleanCalc);
                    }
                };
                if (news.Any())
                {
                    news.Fire();
                    // A pass that found work is followed by a 5000 delay instead of normalinterval
                    // (10000).
                    mysynch.RunDelayed(Docheck, 5000);
                    return;
                }
            }
            mysynch.RunDelayed(Docheck, normalinterval);
        }

    }

}
