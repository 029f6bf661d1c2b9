/*
 * XML helpers with forgiving defaults. AttributeVal returns an empty string for a missing element,
 * name or attribute. The annotation pair stores at most one annotation per type and reads it back,
 * or the type's default when none is set. XFrag wraps an optional holder element and treats a
 * missing holder as an empty fragment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Xml.Linq;

using CT;

namespace CommonExtensions
{
	public static class XElementExtensions
	{
		public static string AttributeVal(this XElement x, string nm)
		{
			if (x == null) return string.Empty;
			if (string.IsNullOrEmpty(nm)) return string.Empty;
			var a = x.Attribute(nm);
			if (a == null) return string.Empty;
			return a.Value;
		}
	}

	public static class XExtensions
	{
		public static void AddSingleAnnotation<T>(this XObject x, T added)
		{
			// Removes earlier annotations of type T first, so AnnotationValue<T> finds only the
			// one just added.
			x.RemoveAnnotations(typeof(T));
			x.AddAnnotation(added);
		}

		public static T AnnotationValue<T>(this XObject x)
		{
			var a = x.Annotation(typeof(T));
			if (a == null) return default(T);
			// The cast is safe because Annotation(typeof(T)) returns only an object of that type.
			return (T)a;
		}
	}

	public class XFrag
	{
		readonly XElement holder = null;
		public XFrag()
		{
		}
		public XFrag(XElement h)
		{
			holder = h;
		}
		public IEnumerable<XNode> Nodes
		{
			get
			{
				if (holder == null)
					return new XNode[0];
				return holder.Nodes();
			}
		}
		public XElement Container
		{
			get
			{
				// Without a holder, each call returns a new detached element, so changes made to
				// it are not kept.
				if (holder == null)
					return new XElement("x");
				return holder;
			}
		}
		/// <summary>
		/// XElement.IsEmpty is true only for an element with no content at all.
		/// </summary>
		public bool IsEmpty { get { if (holder == null) return true; return holder.IsEmpty; } }

		public XElement First
		{
			get
			{
				if (holder == null) return null;
				return holder.Elements().FirstOrDefault();
			}
		}

		/// <summary>
		/// Joins the XML of the child nodes without the holder's own tags, so an empty fragment
		/// gives an empty string.
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			foreach (var n in Nodes)
				sb.Append(n);
			return sb.ToString();
		}
	}

}
