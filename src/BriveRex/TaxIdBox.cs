using System;
using System.Linq;
using System.Windows.Data;

namespace BriveRex
{
	/// <summary>
	/// Shows the digits of a tax id grouped by dashes after the given digit counts ("2" gives
	/// 12-3456789, "3,5" gives 123-45-6789) and stores the bare digits.
	/// </summary>
	public class TaxIdConverter : IValueConverter
	{
		readonly int[] dashes;
		public TaxIdConverter(params int[] dashes) { this.dashes = dashes; }
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			var ss = ConvertBack(value, targetType, parameter, culture) as string;
			if (ss == null) return null;
			foreach (var at in dashes.Reverse())
				if (ss.Length > at) ss = ss.Insert(at, "-");
			return ss;
		}
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value == null) return null;
			var ss = new string(value.ToString().Where(char.IsDigit).ToArray());
			return ss.Length == 0 ? null : ss;
		}
	}

	/// <summary>A company tax id (EIN, 12-3456789).</summary>
	public class TaxIdBox : BindableTextBox
	{
		public TaxIdBox() { MaxLength = 10; CTDev.CTDevSupport.PrepareDevelopment(this); }
		public override IValueConverter MyValueConverter { get { return new TaxIdConverter(2); } }
	}

	/// <summary>A personal tax id (SSN, 123-45-6789).</summary>
	public class SocialBox : BindableTextBox
	{
		public SocialBox() { MaxLength = 11; CTDev.CTDevSupport.PrepareDevelopment(this); }
		public override IValueConverter MyValueConverter { get { return new TaxIdConverter(3, 5); } }
	}
}
