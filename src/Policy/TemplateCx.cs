/*
 * Wraps a data provider together with a control template, three strings and an IDocSpot, and gives
 * the wrapper value equality. Equals and GetHashCode use the same fields, and bname is in neither.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CommonExtensions;
using CT;
using CTData;
using BriveRex;

namespace Policy
{
	public class TemplateCx : CTDataProviderWrapper, IgnoreKey
	{
		/// <summary>
		/// Internal fields, so they are set inside the assembly; among the public properties only T
		/// has a setter.
		/// </summary>
		internal ControlTemplate t = null;
		internal string d = null;
		internal string f = null;
		internal string pram = null;
		internal IDocSpot _docspot = null;
		internal string bname = null;

		public TemplateCx(CTDataProviderBase b)
			: base(b)
		{
		}

		public ControlTemplate T { get { return t; } set { t = value; } }
		public string D { get { return d; } }
		public string F { get { return f; } }
		public string B { get { return bname; } }
		public string P { get { return pram; } }
		public IDocSpot DocSpot { get { return _docspot; } }

		/// <summary>
		/// d, f and pram are compared as string values; the template, the doc spot and the wrapped
		/// provider are compared by ==.
		/// </summary>
		public override bool Equals(object obj)
		{
			var o = obj as TemplateCx;
			if (o == null) return false;
			if (!String.Equals(d, o.d))
				return false;
			if (!String.Equals(f, o.f))
				return false;
			if (_docspot != o._docspot)
				return false;
			if (t != o.t)
				return false;
			if (pram != o.pram)
				return false;
			return wrapped == o.wrapped;
		}

		public override int GetHashCode()
		{
			// Adds up the hash codes of the fields Equals checks, skipping nulls; an overflowing
			// sum wraps in the default unchecked context.
			int hc = 0;
			if (t != null) hc += t.GetHashCode();
			if (d != null) hc += d.GetHashCode();
			if (f != null) hc += f.GetHashCode();
			if (pram != null) hc += pram.GetHashCode();
			if (_docspot != null) hc += _docspot.GetHashCode();
			if (wrapped != null) hc += wrapped.GetHashCode();
			return hc;
		}
	}
}
