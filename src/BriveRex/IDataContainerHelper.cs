using System;
using CT;

namespace BriveRex
{
	/// <summary>
	/// Typed access to a data container's keys and associations.
	/// </summary>
	public static class IDataContainerHelper
	{
		/// <summary>The container's audit journal (its "journal" value), or null.</summary>
		public static System.Xml.Linq.XElement Journal(this IDataContainer dc, IHandle h)
		{
			return dc?.GetAssoc(h, "journal") as System.Xml.Linq.XElement;
		}

		/// <summary>
		/// The container is the one navigated in under h: h records the visit, and a discarded
		/// container (its folder gone) marks h indeterminate, so what runs under h stops there.
		/// True while the container is live.
		/// </summary>
		public static bool Activated(this IDataContainer dc, IHandle h)
		{
			if (dc == null) return false;
			h.RecordVisit(dc, "activated");
			if (!dc.Discarded) return true;
			if (h != null) h.Indeterminate = true;
			return false;
		}

		public static T GetKey<T>(this IDataContainer dc)
		{
			var k = dc?.GetKey(typeof(T));
			return k is T ? (T)k : default(T);
		}

		public static T Get<T>(this IDataContainer dc, string nm)
		{
			return Get<T>(dc, (IHandle)null, nm);
		}

		public static T Get<T>(this IDataContainer dc, IHandle h, string nm)
		{
			var o = dc?.GetAssoc(h, nm);
			return o is T ? (T)o : default(T);
		}

		public static T Get<T>(this IDataContainer dc, IMarkDirty m, string nm)
		{
			var o = dc?.GetAssoc(m, nm);
			return o is T ? (T)o : default(T);
		}

		public static void SetAssoc<T>(this IDataContainer dc, string nm, T v)
		{
			dc.SetAssoc(nm, (object)v);
		}

		/// <summary>The association under nm, made by make and stored when there is none yet.</summary>
		public static T GetOrCreate<T>(this IDataContainer dc, string nm, Func<T> make)
		{
			lock (dc)
			{
				var o = dc.GetAssoc((IHandle)null, nm);
				if (o is T) return (T)o;
				var t = make();
				dc.SetAssoc(nm, t);
				return t;
			}
		}

		/// <summary>A container that can't be saved: read-only, not writeable, or a sandbox or variation of another.</summary>
		public static bool IsUnsaveable(this IDataContainer dc, IMarkDirty m = null)
		{
			return dc == null || dc.IsReadOnly || !dc.Writeable || dc.master != null || dc.VariationOf != null;
		}

		public static bool TestOnly(IDataContainer dc, IMarkDirty m)
		{
			return dc != null && dc.TestOnly;
		}

		/// <summary>The container's data as xml: "norbelor" (minimal) or "full_norbelor".</summary>
		public static System.Xml.Linq.XElement AsXml(this IDataContainer dc, bool minimal)
		{
			return dc?.GetAssoc((IMarkDirty)null, minimal ? "norbelor" : "full_norbelor") as System.Xml.Linq.XElement;
		}

		/// <summary>The container's journal of changes.</summary>
		public static System.Xml.Linq.XElement Journal(this IDataContainer dc, IMarkDirty m)
		{
			return dc?.GetAssoc(m, "journal") as System.Xml.Linq.XElement;
		}
	}
}
