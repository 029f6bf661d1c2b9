/*
 * Signals that a polynomial root could not be bracketed.
 */
using System;

namespace CommonExtensions
{
	public class RootBracketingException : Exception
	{
		public RootBracketingException() : base("Failed to bracket a solution for the root of a polynomial")
		{
		}
	}
}
