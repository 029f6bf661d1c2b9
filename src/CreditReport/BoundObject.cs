/*
 * Base class for objects whose properties mirror values held by a CTDataProviderBase. A BoundData
 * read asks the provider for its path and passes a Handle wrapping Doubt. When that handle fires,
 * the cached value is marked stale and both the named property change and the extra handlers from
 * the constructor are raised. Equality follows the provider: the same provider instance, or
 * providers with equal Context.
 */
using System;
using System.Windows;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;

using System.Xml.Serialization;
using System.Xml.XPath;

using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;using System.Text;
using System.Net.Security;


using CT;
using BriveRex;

namespace CreditReport
{
	public class BoundObject : PropertyNotifier , IKeyed
	{
		private event Action OtherHandlers;
		private void RaiseOthers() { if (OtherHandlers!=null) OtherHandlers(); }
		internal CTDataProviderBase provider = null;
		#region Backfit IKeyed support from BriveRex
		public object Key 
		{
			get 
			{ 
				if (provider==null) return null; 
				return provider.Key; 
			}
		}
		public override int GetHashCode()
		{
			// Objects with no provider or a null provider key all hash to 0.
			if (provider==null) return 0; if (provider.Key==null) return 0; return provider.Key.GetHashCode();
		}
		public override bool Equals(object obj)
		{
			if (object.ReferenceEquals(this, obj)) return true;
			var b = obj as BoundObject;
			if (b==null) return false; // can't handle compares to strangers
			// This also makes two objects that both have a null provider equal.
			if (object.ReferenceEquals(provider, b.provider)) return true;
			if (provider==null || b.provider==null) return false;
			// can just be pointing to the same keyed thing.
			return object.Equals(provider.Context, b.provider.Context);
		}
		#endregion
		public BoundObject (CTDataProviderBase p, System.Action oth)
		{
			provider=p;
			// The extra handler runs on every Doubt, after the property-specific notification.
			if (oth!=null) OtherHandlers+=oth;
		}
		public CTDataProviderBase Context { get { return provider; } }
		#region Bound Properties
		public class BoundData<T>
		{
			private string pname;
			private string path;
			public BoundObject within=null;
			private bool valid=false;
			private T value=default(T);
			public BoundData(string ipname, string pth) { pname=ipname; path=pth; }
			private void Doubt() 
			{
				valid=false;
				within._Raise(pname);
				within.RaiseOthers();
			}
			internal virtual object converter(object val, Type t) { return Convert.ChangeType(val,t);}
			public T Value
			{ 
				get
				{
					if (within==null) throw new Exception ("Forgot to initialize the 'within' property of BoundData");
					if (!valid)
					{
						Handle mycb = new Handle(Doubt);
						var got = within.provider.GetValueOf(mycb,path);
						// While the provider reports the value as indeterminate, the previous
						// cached value is returned (default(T) on a first read) and valid stays
						// false, so the next read asks again.
						if (mycb.Indeterminate) return value;
						// Convert.ChangeType turns the provider's untyped value into T; BoundLink
						// and BoundLinks replace this step to build provider links instead.
						value = (T)converter(got,(typeof(T))); // convert the variant to the typed value.
						valid=true;
					}
					return value;
				}
				set 
				{
					if (within==null) throw new Exception ("Forgot to initialize the 'within' property of BoundData");
					// A write arriving before any successful read is dropped; Doubt is queued in
					// the background so bindings get a change notice and re-read.
					if (!valid)
					{
						TrackedJob.SchedBackground(Doubt); // gotta wait until the get is done to process this!
						return;
					}
					// An unchanged value skips the provider write entirely.
					if (object.Equals (value,this.value)) return; // nothing changed.
					// Clearing valid before the write makes the next get read the stored value
					// back from the provider.
					valid=false;
					within.provider.SetValueOf(path,value);
				}
			}
		}
		public class BoundLink : BoundData<CTDataProviderBase>
		{
			public BoundLink(string ipname, string pth) : base (ipname, pth) {}
			internal override object converter (object val, Type t)
			{
				CTDataProviderBase[] asarray = within.provider.ConvertToList(val);
				// Only the first provider in the converted list is kept, or null when the list is
				// null or empty.
				if (asarray==null) return null; return asarray.FirstOrDefault();
			}
		}
		public class BoundLinks : BoundData<List<CTDataProviderBase>>
		{
			public BoundLinks(string ipname, string pth) : base (ipname, pth) {}
			internal override object converter (object val, Type t)
			{
				CTDataProviderBase[] asarray = within.provider.ConvertToList(val);
				// A null conversion becomes an empty list, so Borrowers-style properties return an
				// empty list rather than null.
				if (asarray==null) return new List<CTDataProviderBase>();
				return new List<CTDataProviderBase>(asarray);
			}
		}
		#endregion
	}
    
}
