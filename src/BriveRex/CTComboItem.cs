using System;
using System.Collections.Generic;
using System.Linq;
using CT;
using CommonExtensions;

namespace BriveRex
{
	/// <summary>
	/// One choice of a combo: what is shown and what is stored in the data.
	/// </summary>
	public class CTComboItem : PropertyNotifier
	{
		public string datavalue;
		public string showvalue;
		bool selected;

		public string DataValue { get { return datavalue; } set { if (datavalue == value) return; datavalue = value; _Raise("DataValue"); } }
		public string ShowValue { get { return showvalue; } set { if (showvalue == value) return; showvalue = value; _Raise("ShowValue"); } }
		public bool Selected { get { return selected; } set { if (selected == value) return; selected = value; _Raise("Selected"); } }
	}

	/// <summary>
	/// Reads an item stream into choices. Two forms are understood: the packed stream of
	/// Shova.BuildStream, whose first character is the separator ("|a|b", or "2|A|a|B|b" for shown and
	/// stored pairs), and the older "AB=Apple,Blue=AvengersBlue", shown text before '=' and stored
	/// value after it.
	/// </summary>
	public static class ComboBuiltIns
	{
		/// <summary>
		/// Never null: no stream gives no choices.
		/// </summary>
		public static List<CTComboItem> Resolve(string itemstream)
		{
			if (string.IsNullOrEmpty(itemstream)) return new List<CTComboItem>();
			bool packed = !char.IsLetterOrDigit(itemstream[0]) || (itemstream.Length > 2 && itemstream[0] == '2' && !char.IsLetterOrDigit(itemstream[1]));
			if (packed)
				return Shova.GetSimple(itemstream).Select(s => new CTComboItem { showvalue = s.ShowValue, datavalue = s.DataValue }).ToList();
			return itemstream.Split(',').Select(kv =>
			{
				int eq = kv.IndexOf('=');
				if (eq < 0) return new CTComboItem { showvalue = kv, datavalue = kv };
				return new CTComboItem { showvalue = kv.Substring(0, eq), datavalue = kv.Substring(eq + 1) };
			}).ToList();
		}
	}
}
