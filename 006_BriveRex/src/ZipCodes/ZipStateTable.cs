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

		// The USPS three-digit zip prefixes of each state (first-last, inclusive).
		static readonly string prefixes = "AL350-369 AK995-999 AZ850-865 AR716-729 CA900-961 CO800-816 CT060-069 DE197-199 DC200-205 FL320-349 GA300-319,398-399 " +
			"HI967-968 ID832-838 IL600-629 IN460-479 IA500-528 KS660-679 KY400-427 LA700-714 ME039-049 MD206-219 MA010-027,055-055 MI480-499 MN550-567 " +
			"MS386-397 MO630-658 MT590-599 NE680-693 NV889-898 NH030-038 NJ070-089 NM870-884 NY005-005,100-149 NC270-289 ND580-588 OH430-459 OK730-749 " +
			"OR970-979 PA150-196 PR006-009 RI028-029 SC290-299 SD570-577 TN370-385 TX750-799,885-885 UT840-847 VT050-059 VA201-201,220-246 WA980-994 " +
			"WV247-268 WI530-549 WY820-831";

		/// <summary>Every zip code whose prefix belongs to one of the states (two-letter codes).</summary>
		public static HashSet<int> ZipsIn(IEnumerable<string> states)
		{
			var want = new HashSet<string>(states.Where(st => st != null).Select(st => st.ToUpperInvariant()));
			var zips = new HashSet<int>();
			foreach (var entry in prefixes.Split(' ').Where(e => want.Contains(e.Substring(0, 2))))
				foreach (var range in entry.Substring(2).Split(','))
					for (int p = int.Parse(range.Substring(0, 3)); p <= int.Parse(range.Substring(4)); p++)
						for (int z = p * 100; z < p * 100 + 100; z++)
							zips.Add(z);
			return zips;
		}
	}
}
