/*
 * A null-object data provider and a helper that syncs provider collections which may hold null
 * entries. PlaceHolding answers every lookup with null or an empty sequence, refuses every change,
 * and is its own Context. UpdateCollection swaps nulls on both sides for fresh PlaceHolding
 * instances so CTUtil.UpdateCollection only sees non-null items, then turns every PlaceHolding
 * left in the target back into null. GenericTransfer applies this to an updateable that is an
 * ObservableCollection.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CT;

namespace BriveRex
{
    public class PlaceHolding : CTDataProviderBase
    {
        public override object Context
        {
            get { return this; }
        }

        public override IDataContainer MyContainer
        {
            get { return null; }
        }

        public override object MyResolver
        {
            get { return null; }
        }

        public override ITran LookupTran(string s)
        {
            return null;
        }

        public override ISymbol LookupSymbol(IHandle h, string s)
        {
            return null;
        }

        public override IEnumerable<CTDataProviderBase> LoadAllOfType(IHandle notif, ITran typ, char subtyp)
        {
            return new CTDataProviderBase[0];
        }

        public override IEnumerable<CTDataProviderBase> LoadBackRef(IHandle notif, ISymbol symb)
        {
            return new CTDataProviderBase[0];
        }

        public override bool AddReferredToBy(CTDataProviderBase by, ISymbol via, OneShotEvent sig)
        {
            return false;
        }

        public override bool DropReferredToBy(CTDataProviderBase by, ISymbol via, OneShotEvent sig)
        {
            return false;
        }

        public override void RemoveHandlers(params Action[] handlers)
        {
        }

        public override IListExpr ExtendedStep(string instr, out string outstr)
        {
            outstr = null;
            return null;
        }

        protected override object _GetStep(IHandle n, ISymbol s)
        {
            return null;
        }

        public override object SetStep(ISymbol s, object val, SetFlags flgs)
        {
            // The failure is returned as an Exception object, not thrown.
            return new Exception("SetStep not implemented for PlaceHolder object");
        }        

        public override ITran MyType
        {
            get { return null; }
        }

        public override IPathCreator PathCreator
        {
            get { return null; }
        }

        public override string Target
        {
            get { return null; }
        }
        static public void UpdateCollection(ObservableCollection<CTDataProviderBase> servable, IEnumerable<CTDataProviderBase> withlist)
        {
            // Placeholders are used only when either side holds a null; otherwise the update goes
            // straight to CTUtil.
            if (servable.Contains(null) || withlist != null && withlist.Contains(null))
            {   // if we have any missing values insert placeholders
                // note this might trigger a recursive event.. indeed we know it will, its going to file one for every
                //   placeholder inserted, but since it changes nothing outside of our own control, there is no risk
                for (int i = 0; i < servable.Count; i++)
                {
                    if (servable[i] == null)
                        servable[i] = new PlaceHolding();
                }
                // Each null in the new list gets its own new instance, and a null list is passed
                // on as null.
                CTUtil.UpdateCollection(servable, withlist == null ? null : withlist.Select((ctdpb) => ctdpb ?? new PlaceHolding()));
                // Every PlaceHolding in the result becomes null again, including any passed in the
                // new list as a real item.
                for (int i = 0; i < servable.Count; i++)
                {
                    if (servable[i] is PlaceHolding)
                        servable[i] = null;
                }
            }
            else
                CTUtil.UpdateCollection(servable, withlist);
        }
        static public void GenericTransfer(IUpdateable<CTDataProviderBase> servable, IEnumerable<CTDataProviderBase> withlist)
        {
            ObservableCollection<CTDataProviderBase> os = servable as ObservableCollection<CTDataProviderBase>;
            // Any other IUpdateable implementation is left unchanged.
            if (os == null)
                return;
            UpdateCollection(os, withlist);
        }
    }
}
