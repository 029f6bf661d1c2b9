/*
 * A WPF text box that can block non-digit keys and reshapes bound text through a converter that
 * either keeps only digits or applies the AutoCap casing mode. DigitsOnly is true from its own
 * flag or from an InputScope named Digits or Number. Setting an AutoCap value calls Backoff. Each
 * key press resets the recorded caret, so OnTextChanged can put the caret back when the text
 * changes again for that key.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using CTDev;
namespace BriveRex
{
	using Math = System.Math;
	/// <summary>
	///     A TextBox that adapts to the ControlTower internal non-artifact data types.
	///     Optionally returns only digits, or applies automatic capitalisation.
	/// </summary>
	public class AlphaBox : BindableTextBox
	{
		[DevProperty]
		public bool DigitsOnly
		{
			get
			{
				// Either source turns digits-only on, so switching it off must clear both the flag
				// and the InputScope.
				return digsonly || (this.InputScope != null && this.InputScope.Names != null &&
				                     this.InputScope.Names.OfType<InputScopeName>()
				                         .Select(n => n.NameValue.ToString())
				                         .Any(s => s == "Digits" || s == "Number"));
			}
			set
			{
				if (value == DigitsOnly)
					return;
				if (!value)
				{
					digsonly = false;
					this.InputScope = null;
				}
				else
				{
					digsonly = true;
					Backoff();
				}
				_Raise("DigitsOnly");
			}
		}

		/// <summary>
		/// Holds only the explicit setting; the getter also checks InputScope.
		/// </summary>
		private bool digsonly = false;
		public AlphaBox()
		{
			CTDevSupport.PrepareDevelopment(this);
		}
		private int lastsel = -1;

		protected override void OnAnyKeyDown()
		{
			lastsel = -1;
		}
		protected override void OnTextChanged(System.Windows.Controls.TextChangedEventArgs e)
		{
			base.OnTextChanged(e);
			// The first change after a key press records the caret. A further change for the same
			// key, with AutoCap on, collapses the selection and returns the caret there, clamped
			// to the text length.
			if (lastsel == -1)
				lastsel = this.SelectionStart;
			else if (AutoCap != AutoCapMode.Off)
			{
				//Actual cursor position must be recalculated:
				this.SelectionLength = 0;
				// backup because we are overtyping
				this.SelectionStart = Math.Min(lastsel, this.Text.Length);
			}
		}
		protected override void KeyFilter(KeyEventArgs e)
		{
			// Keys for which IsDigit gives 0 are marked handled, so they never reach the text.
			if (DigitsOnly && IsDigit(e.Key) == 0)
			{
				e.Handled = true;
			}
		}

		public static void FormatChanged(System.Windows.DependencyObject ob, System.Windows.DependencyPropertyChangedEventArgs e)
		{
			AlphaBox w = ob as AlphaBox;
			if (w != null)
				w.Backoff();
		}

		[DevProperty(Enumerable = typeof(AutoCapMode))]
		public AutoCapMode AutoCap // Property
		{
			get { return (AutoCapMode)GetValue(AutoCapProperty); }
			set { SetValue(AutoCapProperty, value); }
		}

		// Using a DependencyProperty as the backing store for AutoCap.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty AutoCapProperty =
			DependencyProperty.Register("AutoCap", typeof(AutoCapMode), typeof(AlphaBox), new PropertyMetadata(AutoCapMode.Off, AlphaBox.FormatChanged));
		/// <summary>
		/// Off leaves text unchanged, while none lower-cases it.
		/// </summary>
		public enum AutoCapMode { Off, FirstOnly, Words, ALL, none };


		public override IValueConverter MyValueConverter
		{
			get
			{
				// A new converter is built on each get; it reads DigitsOnly and AutoCap at every
				// conversion.
				return new AlphaConverter(this);
			}
		}

		[ValueConversion(typeof(string), typeof(string))]
		public class AlphaConverter : IValueConverter
		{
			readonly AlphaBox abox;
			public AlphaConverter(AlphaBox b)
			{
				abox = b;
			}
			public virtual object Convert(object value,
				Type targetType,
				object parameter,
				System.Globalization.CultureInfo culture)
			{
				if (value == null)
					return null;
				string val = value.ToString();
				if (string.IsNullOrEmpty(val))
					return null;
				if (abox.DigitsOnly)
				{
					// For example, "a1-2b" becomes "12"; input with no digits gives null.
					string s = new string(val.Where(c => char.IsDigit(c)).ToArray());
					if (s.Length == 0)
						return null;
					return s;
				}
				else if (abox.AutoCap == AutoCapMode.Off)
					return val;
				else if (abox.AutoCap == AutoCapMode.ALL)
					return val.ToUpper();
				else if (abox.AutoCap == AutoCapMode.none)
					return val.ToLower();
				else if (abox.AutoCap == AutoCapMode.FirstOnly)
					return val.Substring(0, 1).ToUpper() + val.Substring(1);
				else if (abox.AutoCap == AutoCapMode.Words)
				{
					System.Text.StringBuilder sb = new System.Text.StringBuilder();
					// fc is true at the start and after any non-alphanumeric character. For
					// example, "hELLO wOrld-2x" becomes "Hello World-2x".
					bool fc = true;
					foreach (char c in val)
						if (char.IsLetterOrDigit(c))
						{
							if (fc)
							{
								fc = false;
								sb.Append(char.ToUpper(c));
							}
							else
								sb.Append(char.ToLower(c));
						}
						else
						{
							fc = true;
							sb.Append(c);
						}
					return sb.ToString();
				}
				else
				{
					return val;
				}
			}

			public object ConvertBack(object value,
				Type targetType,
				object parameter,
				System.Globalization.CultureInfo culture)
			{
				// Text going back to the source gets the same transform as text shown.
				return this.Convert(value, targetType, parameter, culture);
			}
		}

	}
}
