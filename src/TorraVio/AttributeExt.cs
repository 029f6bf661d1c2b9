/*
 * Helpers for LINQ to XML: parse an attribute as an integer, returning 0 when it is missing or
 * unparsable, and check whether any listed elements share a parent.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;

namespace TorraVio
{
	public static class AttributeExt
	{
		public static int AsInteger(this XAttribute x)
		{
			if (x == null) return 0;
			int n = 0;
			if (!int.TryParse(x.Value, out n)) return 0;
			return n;
		}

		public static bool SameScoped(this List<XElement> l)
		{
			if (l == null || l.Count < 2) return false;
			var n = l.GroupBy(s => s.Parent).Count();
			return (n < l.Count);
		}
	}
}
