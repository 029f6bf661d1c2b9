using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using CT;

namespace CT
{
	/// <summary>
	/// This object has no references to anything outside of listeners on a collection. It just triggers
	/// handle events in the collection's listeners. Use for a collection for which hasn't done a proper bind
	/// a collectionbinder.ApplySense on any enumerable will attach if the item was ONotify
	/// </summary>
	public class collectionbinder
	{
		INotifyCollectionChanged on;
		IHandle h;
		/// <summary>
		/// Only collections that raise change notifications are watched. The new binder is
		/// referenced only through the collection's event.
		/// </summary>
		public static void ApplySensing(IEnumerable enu, IHandle fullhandle)
		{
			INotifyCollectionChanged inot = enu as INotifyCollectionChanged;
			if (inot == null) return;
			new collectionbinder(inot, fullhandle);
		}
		public collectionbinder(INotifyCollectionChanged ion, IHandle hon)
		{
			on = ion;
			h = hon;
			on.CollectionChanged += on_CollectionChanged;
		}
		/// <summary>
		/// Two binders are equal when they watch the same collection.
		/// </summary>
		public override bool Equals(object obj)
		{
			collectionbinder cb = obj as collectionbinder;
			if (cb == null) return false;
			return on == cb.on;
		}
		public override int GetHashCode()
		{
			return on.GetHashCode();
		}
		void on_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Works once: the binder unsubscribes on the first change and drops its references.
			// The set, seeded with null, skips null handlers and runs a delegate shared by several
			// of them only once.
			on.CollectionChanged -= on_CollectionChanged;
			HashSet<Action> already = new HashSet<Action>();
			already.Add(null);
			Action act=h.FastChanged;
			if (already.Add(act)) act();
			act=h.Changed;
			if (already.Add(act)) act();
			act=h.Ready;
			if (already.Add(act)) act();
			h = null;
			on = null;
		}
	}
}
