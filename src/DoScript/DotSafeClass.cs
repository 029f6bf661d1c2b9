using System;

namespace DoScript
{
	public class DotSafeClass
	{
		/// <summary>
		/// Represents a "safe" objects in a script that is expecting an object. It allows 
		/// only one level of dot notation, and then returns an equivalent safe object.
		/// We do not support nested access.
		/// 
		/// At the time of its creation, these objects always have access to a wrapped object,
		/// because this class is only created for standard types, embracing lists, dates,
		/// and a few our our own (eg GoldProcess, LvcError). If the source of the object
		/// (created elsewhere) is actually indeterminate, an exception is thrown at THAT
		/// time regarding the value to be wrapped.
		/// 
		/// However, we need to allow for the possibility of accessing a member or property
		/// or property with a non-existent name or values, and for these (meaning "no
		/// underlying object) we need to return a safe class, makable by calling the
		/// 'Avert' method on a valid safe class. So the wrapped object CAN be null. In that case,
		/// creating another saveclass via Avert will return another dot safe object but with no
		/// underlying value, correctly returning a equality of false, a conversion to null,
		/// zero, etc, ... and generally interoperable with things that don't have this peculiar
		/// safety layer in the way.
		/// </summary>
		public object wrapped;
		public DotSafeClass(object w) { wrapped = w; }
		/// <summary>
		/// Gives the empty safe object used for names with no underlying value; on an empty object
		/// it returns itself.
		/// </summary>
		public object Avert()
		{
			if (wrapped == null) return this;
			return new DotSafeClass(null);
		}
		public override string ToString()
		{
			// A missing value shows as an empty string, so scripts can print it without a null
			// check.
			if (wrapped == null) return string.Empty; // simple coversion, empty string means losing
														// any information about what the underlying
														// type is, as would be traditional for dotnet.
			return wrapped.ToString();
		}
		public override bool Equals(object obj)
		{
			var ds = obj as DotSafeClass;
			// Compares wrapped values, so two empty safe objects are equal, and a safe object
			// equals a plain value it wraps.
			if (ds != null) return object.Equals(wrapped, ds.wrapped);
			return object.Equals(wrapped, obj);
		}
		public override int GetHashCode()
		{
			// Matches Equals: an empty safe object and the wrapped value hash alike.
			if (wrapped == null) return 0;
			return wrapped.GetHashCode();
		}
	}
}
