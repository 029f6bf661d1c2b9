/*
 * Builds a chain of names for a circular calculation, formatted into one multi-line message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CommonExtensions
{
	public class CircularityException : Exception
	{
		/// <summary>
		/// The entry from the constructor comes first, and each AddCall appends after it.
		/// </summary>
		public List<string> calls = new List<string>();

		public CircularityException(string s)
		{
			calls.Add(s);
		}
		public void AddCall(string s)
		{
			calls.Add(s);
		}
		public override string Message
		{
			get
			{
				// For calls [a, b] this yields "Math circularity: a", then a new line "called by
				// b".
				StringBuilder sb = new StringBuilder("Math circularity: " + calls.First());
				foreach (var c in calls.Skip(1))
					sb.AppendLine().Append("called by " + c);
				return sb.ToString();
			}
		}
	}
}
