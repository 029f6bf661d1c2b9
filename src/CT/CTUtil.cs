using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Threading;

namespace CT
{
	// This static holds a collection of strictly utility and self-contained functions, which i don't know whwere else to put
	public static class CTUtil
	{
		/// <summary>
		/// Only types IsIKeyed reports as true get a keyed list. Both false and null, the latter
		/// meaning IKeyed without IKeyedForCollection, get a plain ObservedList.
		/// </summary>
		public static object CreateObservableCollection(Type T)
		{
			if (TransferOptimize.IsIKeyed(T)==true)
			{
				Type byKey=observablebykey.MakeGenericType(new Type[] { T });
				return Activator.CreateInstance(byKey);
			}
			else
			{
				Type obs = observabletemplate.MakeGenericType(new Type[] { T });
				return Activator.CreateInstance(obs);
			}
		}


		/// <summary>
		/// This methods makes the first argument have the same values as the source. It does this by Key comparison, and minimum changes. It returns true if any change is made
		/// </summary>
		public static Boolean _UpdateCollection<TContained>(ObservableCollection<TContained> a, IEnumerable<TContained> b,
			Func<Object, Object> getkey, Boolean mustbeinmainthread)
		{
			// The retry on the main thread passes true for mustbeinmainthread, so if it still is
			// not on the main thread it returns false instead of dispatching again.
			if (!TrackedJob.IsInMainThread())
			{
				if (mustbeinmainthread) return false;
				if (!TrackedJob.CanDispatch) return false;
				return TrackedJob.GetInMainThread(() => _UpdateCollection(a, b, getkey, true));
			}

			// A null source empties a.
			if (b==null)
			{
				if (a.Any())
				{
					a.Clear();
					return true;
				}
				return false;
			}
			Boolean ismod = false;
			Dictionary<Object, int> kdict = new Dictionary<Object, int>();
			List<TContained> newadds = new List<TContained>();
			// mark off model keys
			foreach (TContained tom in b)
			{
				Object o = getkey(tom);
				// When b repeats a key, only its first item counts.
				if (kdict.ContainsKey(o)) continue;
				kdict.Add(o, 0);
				newadds.Add(tom);
			}
			Int32 index = 0;
			// remove anything in a not in model, mark off existing keys in kdict by 1
			while (index < a.Count)
			{
				TContained o = a[index];
				Object h = getkey(o);
				int i = 0;
				// Items whose key is not in b, or whose key was already met earlier in a (mark 1),
				// are removed, so a is left with unique keys all present in b.
				if (!kdict.TryGetValue(h, out i) || i != 0)
				{
					a.RemoveAt(index);
					ismod = true;
					continue;
				}
				index++;
				kdict[h] = 1;
			}
			// add new keys
			index = 0;
			foreach (TContained tom in newadds)
			{
				// at this stage if a new value we know it is not in a
				Object h = getkey(tom);
				// A mark of 0 means the key is not in a yet, so the item is appended. The mark is
				// then replaced by the key's position in b.
				if (kdict[h] == 0)
				{
					a.Add(tom);
					ismod = true;
				}
				// mark off position of key in model -- NOTE that since we put all items in newadds in a
				// this works out to be what would be the case if we round trip by replacing whole thing
				kdict[h] = index++;
			}
			index = 0;
			// put the collection in model order
			while (index < a.Count)
			{
				TContained o = a[index];
				// HEADS UP -- this assumes that there are no duplicates in either a or b. The CTList can guarantee that for b
				Object h = getkey(o);
				int i = kdict[h];
				if (i == index)
				{
					index++;
					continue;
				}
				// Slots before index already hold their final items, so a smaller target can only
				// come from a key that occurs twice.
				if (i < index)
				{
					// something seriously wrong
					throw new Exception("Unexpected partial order condition in observablecollection update");
					// or there are unexpected duplicates
				}
				// These two moves swap the item at index with the one at its target slot i; when i
				// is index+1, the first move alone does it. index does not advance, so the item
				// swapped in is checked next. For [C,A,B] with targets A0, B1, C2, this gives
				// [B,A,C] and then [A,B,C].
				a.Move(i, index);
				ismod = true;
				if (i != index + 1) a.Move(index + 1, i);
			}
			return ismod;

		}

		public static Object getikey(Object from)
		{
			IKeyed ikd = from as IKeyed;
			if (ikd == null) return null;
			return ikd.Key;
		}
		public static Boolean UpdateCollection<TContained>(this ObservableCollection<TContained> a, IEnumerable<TContained> b) where TContained : IKeyed
		{
			return _UpdateCollection <TContained> (a, b, getikey, false);
		}
		public static Boolean UpdateValueCollection<T>(this ObservableCollection<T> a, IEnumerable<T> b)
		{
			// Values serve as their own keys, so equal values count as one item.
			return _UpdateCollection (a, b, (x => x), false);
		}
		static Type observabletemplate = typeof(ObservedList<>);
		static Type observablebykey = typeof(ObservedByKey<>);

		public static class TransferOptimize
		{
			static Dictionary<Type, Boolean?> ikeyed = new Dictionary<Type, Boolean?>();
			/// <summary>
			/// Returns false for IgnoreKey or non-IKeyed types, true for IKeyedForCollection, and
			/// null for IKeyed alone. Results are cached per type. The lock is not held while a
			/// result is computed, so two threads may both compute and store the same value.
			/// </summary>
			public static Boolean? IsIKeyed(Type t)
			{
				lock (ikeyed)
				{
					if (ikeyed.ContainsKey(t))
					{
						return ikeyed[t];
					}
				}
				Boolean? gotit = false;
				if (typeof(IgnoreKey).IsAssignableFrom(t)){}
				else if (typeof(IKeyed).IsAssignableFrom(t)){
					gotit = null;
					if(typeof(IKeyedForCollection).IsAssignableFrom(t)) gotit= true;
				}
					
				lock (ikeyed){
					ikeyed[t] = gotit;
				}
				return gotit;
			}

		}
		public class ObservedList<T> : ObservableCollection<T>, IUpdateable<T>, IOneShot
		{
			public virtual Boolean TransferFrom(IEnumerable<T> source)
			{
				return UpdateValueCollection(this, source);
			}
			public ObservedList()
			{
				if (TransferOptimize.IsIKeyed(typeof(T))==null)
				{
					ErrorManagement.LogToDebugger(0, "WARNING", "ObservedList of type "+typeof(T)+" created which is IKey'ed but not IKeyedForCollection\r\n");
				}
			}
			OneShotEvent forchange = null;
			/// <summary>
			/// CompareExchange installs only one OneShotEvent, so only the thread that installs it
			/// subscribes to CollectionChanged, and every collection change fires forchange.
			/// </summary>
			public bool Add(Action a)
			{
				if (a == null) return false;
				if (forchange == null)
				{
					if (Interlocked.CompareExchange(ref forchange, new OneShotEvent(), null) == null)
					{
						CollectionChanged += ObservedList_CollectionChanged;
					}
				}
				return forchange.Add(a);
			}

			void ObservedList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
			{
				forchange.Fire();
			}
		}

		public class ObservedByKey<T> : ObservedList<T> where T:IKeyedForCollection
		{
			public override bool TransferFrom(IEnumerable<T> source)
			{
				return UpdateCollection(this, source);
			}
		}

	}
}
