using System;
using System.Collections.Generic;
using System.Linq;
using ZipCodes;

namespace BriveRex
{
	/// <summary>The state of a zip code, through the zip store (and so the zip service).</summary>
	public static class ZipStateTable
	{
		/// <summary>The state, or null while the zip is being looked up; whenready is called when the answer comes.</summary>
		public static string GetStateFor(int zip, Action whenready)
		{
			return ZipStore.FindZip(whenready, zip)?.State;
		}

		/// <summary>The zip codes looked up so far (ZipStore.KnownZips) that lie in one of the states (two-letter codes).</summary>
		public static HashSet<int> ZipsIn(IEnumerable<string> states)
		{
			var want = new HashSet<string>(states.Where(st => st != null), StringComparer.OrdinalIgnoreCase);
			lock (ZipStore.KnownZips)
				return new HashSet<int>(ZipStore.KnownZips.Values.Where(zi => zi.citycountystate != null && zi.citycountystate.Any(c => c.State != null && want.Contains(c.State))).Select(zi => zi.zip));
		}
	}
}
