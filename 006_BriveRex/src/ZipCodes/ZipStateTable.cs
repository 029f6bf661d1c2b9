using System;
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
	}
}
