/*
 * A digit-by-digit date editor that keeps a single character selected, skips over delimiters and
 * clears the whole value on Delete or Backspace. Typing into an empty box seeds today's date.
 * SymedexDateConverter shows values stored in DataStandards.DateFormat as local "MM-dd" or
 * "MM-dd-yyyy" text. Going back, it parses the edited text and, when the result is invalid, tries
 * RepairTime to adjust other digits; if that fails it queues Backoff to restore the stored value
 * and caret. When OmitYear is set, the year 2004 stands in.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Data;
using CT;
using System.Linq;
using CTDev;

namespace BriveRex
{
	public class DateBox : BindableTextBox
	{
		/// <summary>
		/// Setting SelectionStart or SelectionLength inside OnSelectionChanged raises the event
		/// again; this flag stops the recursion.
		/// </summary>
		bool selfchanged = false;
		/// <summary>
		/// Set by PreviewKey when the Left arrow is pressed, so selection moves step toward the
		/// start.
		/// </summary>
		bool goingleft = false;
		public static readonly DependencyProperty OmitYearProperty = DependencyProperty.Register("OmitYear", typeof(bool),
			typeof(DateBox), new PropertyMetadata(new PropertyChangedCallback(OmitYearChanged)));

		public DateBox()
		{
			CTDevSupport.PrepareDevelopment(this); // here is where you hook up anything CTDev needs to work with this class.
		}

		protected override void OnSelectionChanged(RoutedEventArgs e)
		{
			base.OnSelectionChanged(e);
			if (selfchanged) return;
			selfchanged = true;
			try
			{
				if (Text == null || Text.Length < 1) return;
				if (SelectionStart == Text.Length) SelectionStart = Text.Length - 1;
				// A caret at the end moves onto the last character. When moving left with a
				// collapsed selection it steps back one place, and one character is then selected.
				// If that character is a delimiter, the start moves one place in the direction of
				// travel.
				if (SelectionLength == 0 && goingleft && SelectionStart > 0) SelectionStart--;
				SelectionLength = 1;
				if (SelectedText.Length == 1 && !Char.IsDigit(SelectedText[0])) // Please Stay Away From That Delimiter!
				{
					if (goingleft)
					{
						if (SelectionStart > 0) SelectionStart--;
					}
					else if (SelectionStart < (Text.Length - 2)) SelectionStart++;
				}
			}
			finally { selfchanged = false; }
		}

		public override IValueConverter MyValueConverter
		{
			get { return new SymedexDateConverter(); }
		}

		/// <summary>
		/// Acts only on an empty box and a non-zero char. It builds today's date at noon, with 2004
		/// as the year under OmitYear, and puts the typed char first. If that does not parse, a
		/// "MM-dd-yyyy" copy is repaired at position 1, which adjusts the other month digit. For
		/// example a 1 typed in July gives "17", which becomes "10". If the repair also fails, the
		/// unmodified date is stored.
		/// </summary>
		private void PrepareCurrent(char first)
		{
			if (first == (char)0) return;
			if (!String.IsNullOrEmpty(Text)) return;
			var now = DateTime.Now; // stay in touch with regional settings
			var nowhere = new DateTime(OmitYear ? 2004 : now.Year, now.Month, now.Day, 12, 0, 0).ToUniversalTime();
			var whoami = nowhere.ToString(DataStandards.DateFormat);
			string t = first.ToString() + whoami.Substring(1); // take advantage of the leap year
			DateTime eh;
			if (!DateTime.TryParseExact(t, DataStandards.DateFormat, null, System.Globalization.DateTimeStyles.None, out eh))
			{
				// last resort, boil out the troublesome parts
				var doah = first.ToString() + nowhere.ToString("MM-dd-yyyy").Substring(1);
				if (SymedexDateConverter.RepairTime(doah, 1, out eh))
				{
					rdb.Value = eh.ToString(DataStandards.DateFormat);
					TrackedJob.SchedBackground(() => SelectionStart = 1);
				}
				else rdb.Value = whoami;
			}
			else
			{
				rdb.Value = t;
				TrackedJob.SchedBackground(() => SelectionStart = 1);
			}
		}

		protected override void PreviewKey(KeyEventArgs e)
		{
			// Delete and Backspace clear the whole value rather than one character, because the
			// fixed layout has no partial erase.
			goingleft = e.Key == System.Windows.Input.Key.Left;
			if (e.Key == Key.Delete || e.Key == Key.Back)
			{
				rdb.Value = null;
				e.Handled = true;
				return;
			}
		}

		/// <summary>
		/// Letters that begin English month names map to the month's first digit: January to
		/// September start with 0, and October to December (O, N, D) start with 1.
		/// </summary>
		private char MonthInitial(Key k)
		{
			switch (k)
			{
				case Key.A: case Key.F: case Key.J: case Key.M: case Key.S: return '0';
				case Key.D: case Key.O: case Key.N: return '1';
				default: return (char)0;
			}
		}

		protected override void KeyFilter(KeyEventArgs e)
		{
			// Once there is text, only a single selected character may be overtyped. A non-digit
			// key is always rejected, after seeding the date when the box is empty. A digit in an
			// empty box seeds the date instead of being inserted.
			if (!String.IsNullOrEmpty(Text) && SelectionLength != 1)
			{ // avoid mystery erasures, and stay away from that delimiter!
				e.Handled = true;
				return;
			}
			var c = IsDigit(e.Key);
			if (c == (char)0)
			{
				if (String.IsNullOrEmpty(Text))
				{
					PrepareCurrent(MonthInitial(e.Key));
				}
				e.Handled = true;
				return;
			}
			if (String.IsNullOrEmpty(Text))
			{
				PrepareCurrent(c);
				e.Handled = true;
				return;
			}
		}

		public bool OmitYear
		{
			get { return (bool)GetValue(OmitYearProperty); }
			set { SetValue(OmitYearProperty, value); }
		}

		/// <summary>
		/// Re-raises the value immediately and only queues the caret restore, so the caret is set
		/// after the text has been reloaded.
		/// </summary>
		internal void Backoff(int pos)
		{
			rdb.RaiseV(); // try to encapuslate the count
			ForcePosition(pos);
		}

		internal void ForcePosition(int pos)
		{
			// have to do this twice!
			TrackedJob.SchedBackground(() => SelectionStart = pos);
		}

		private static void OmitYearChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			var db = o as DateBox;
			// Toggling OmitYear uses the inherited Backoff() so the date is redisplayed in the
			// other format.
			if (db != null) db.Backoff();
		}

		[ValueConversion(typeof(string), typeof(string))]
		public class SymedexDateConverter : IValueConverter
		{
			public const string MD = "MM-dd";

			public const string MDY = "MM-dd-yyyy";

			public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				var db = parameter as DateBox;
				if (value == null || db == null) return null;
				var v = value.ToString();
				if (v.Length == 0) return null;
				var dateformat = db.OmitYear ? MD : MDY;
				DateTime dt;
				// The stored text is read as UTC and shown in local time; unparseable input
				// becomes null, which leaves the box empty.
				if (!DateTime.TryParseExact(v, DataStandards.DateFormat, null,
					System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out dt))
					return null;
				return dt.ToLocalTime().ToString(dateformat);
			}

			public static bool Bad(string k, out DateTime tm)
			{
				// Parses with the current culture, treating the text as local time. A parse
				// failure or a year below DataStandards.MinimumYear counts as bad.
				if (!DateTime.TryParse(k, null, System.Globalization.DateTimeStyles.AssumeLocal | System.Globalization.DateTimeStyles.AdjustToUniversal, out tm)) return true;
				if (tm.Year < DataStandards.MinimumYear) return true;
				return false;
			}

			public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				if (value == null) return null;
				var db = parameter as DateBox;
				if (db == null) return null;
				var v = value.ToString();
				if (v.Length == 0) return null;
				if (db.OmitYear) v += "-2004";
				// Noon is used so that converting to UTC keeps the same calendar day for any
				// offset under twelve hours.
				v += " 12:00:00";
				var safe = false;
				int onpos = 0;
				DateTime tm;
				if (Bad(v, out tm))
				{
					// The caret sits just past the digit that was typed, so RepairTime treats the
					// character before it as the one that made the date invalid.
					onpos = db.SelectionStart;
					if (!RepairTime(v, onpos, out tm))
					{
						TrackedJob.SchedBackground(() => db.Backoff(onpos));
						return db.rdb.Value;
					}
					safe = true;
				}
				tm = tm.ToUniversalTime();
				if (safe) TrackedJob.SchedBackground(() => db.ForcePosition(onpos));
				return tm.ToString(DataStandards.DateFormat);
			}

			private enum DateMods
			{
				/// <summary>
				/// These are character indices in "MM-dd-yyyy"; indices 2 and 5 are the delimiters
				/// and have no entry.
				/// </summary>
				MonthHi = 0, MonthLow, DayHi = 3, DayLow, Millenium = 6, Century, Decade, YearLow
			}

			/// <summary>
			/// Adjusts a different digit so the date built around the just-typed one becomes valid.
			/// For example, a 29 February in a year ending in 23 hits DayLow at index 4, and the
			/// year's last two digits become 04, which gives a leap year. Indices past 9 fall in
			/// the time part and are not repaired.
			/// </summary>
			public static bool RepairTime(string k, int onpos, out DateTime tm)
			{
				tm = DateTime.MinValue;
				if (String.IsNullOrEmpty(k) || onpos <= 0) return false;
				onpos--;
				var came = k[onpos];
				if (onpos > 9) return false; // can't step backwards
				switch ((DateMods)onpos)
				{
					case DateMods.MonthHi: k = k.Remove(1, 1).Insert(1, came == '0' ? "1" : "0"); break;
					case DateMods.MonthLow: case DateMods.YearLow: k = k.Remove(3, 2).Insert(3, "28"); break;
					case DateMods.DayHi: k = k.Remove(4, 1).Insert(4, came == '0' ? "1" : "0"); break;
					case DateMods.DayLow: case DateMods.Century: k = k.Remove(8, 2).Insert(8, "04"); break;
					case DateMods.Millenium: k = k.Remove(7, 3).Insert(7, came == '1' ? "804" : "004"); break;
					case DateMods.Decade: k = k.Remove(9, 1).Insert(9, "02468".Contains(came) ? "4" : "2"); break;
					default: return false;
				}
				return !Bad(k, out tm);
			}
		}
	}
}
