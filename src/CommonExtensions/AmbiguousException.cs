/*
 * Thrown when a lookup matches several candidates.
 */
using System;
using System.Collections.Generic;
using CT;

namespace CommonExtensions
{
	public class AmbiguousException : Exception
	{
		public AmbiguousException(string s, List<ITran> trans) : base(s)
		{
			// Keeps the caller's list itself, not a copy.
			Alternates = trans;
		}
		public List<ITran> Alternates { get; private set; }
	}
}
