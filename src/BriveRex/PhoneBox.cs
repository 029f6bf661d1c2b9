/*
 * Text boxes for phone numbers. PhoneBox accepts only digit keys and binds through
 * SymedexPhoneConverter, which shows digits grouped 3-3-rest and stores bare digits. SMSBox swaps
 * in SMSConverter, which strips an "sms!+1" prefix for display and adds it back when storing. The
 * caret keeps its distance from the end of the text across reformatting: the distance is captured
 * in OnAnyKeyDown and restored after each text change.
 */
using System;
using System.Windows.Data;
using System.Windows;
using System.Windows.Input;
using System.Linq;
using System.Globalization;
using System.Windows.Controls;

using CTDev;
using CT;

namespace BriveRex
{
	using Math = System.Math;
    public class PhoneBox : BindableTextBox
    {
        public PhoneBox()
        {
            // 12 fits ten digits plus the two hyphens the converter inserts.
            MaxLength = 12;
            CTDev.CTDevSupport.PrepareDevelopment(this);
        }

        public override IValueConverter MyValueConverter
        {
            get {
                return new SymedexPhoneConverter();
            }
        }

        private int posfromright = -1;
        protected override void OnAnyKeyDown()
        {
            GetCaretFromRight();
        }

        private void GetCaretFromRight()
        {
            // Distance from the end of any selection to the end of the text; e.g. text "555-12"
            // with the caret at 5 gives 1.
            posfromright = Text.Length - SelectionStart - SelectionLength;
        }
        private void SetCaretFromRight()
        {
            SelectionLength = 0;
            // Measuring from the right keeps the caret after the same trailing digits when hyphens
            // appear or vanish before it; it is clamped at 0 if the text got shorter.
            SelectionStart = Math.Max(Text.Length - posfromright, 0);
        }

        protected override void KeyFilter(KeyEventArgs e)
        {
            // Keys for which IsDigit returns 0 are swallowed before they reach the text.
            if (BriveRex.BindableTextBox.IsDigit(e.Key) == 0)
            {
                e.Handled = true;
            }
        }

        private bool selfchanged = false;

        protected override void OnSelectionChanged(RoutedEventArgs e)
        {
            base.OnSelectionChanged(e);
            // Guards against re-entry from the SelectionStart assignment below.
            if (selfchanged)
                return;
            if (string.IsNullOrEmpty(Text))
                return;
            // Only a caret at position 0, in front of a non-digit first character, is moved past
            // that character.
            if (SelectionStart > 0)
                return;
            if (Char.IsDigit(Text[0]))
                return;

            selfchanged = true;
            try
            {
                SelectionStart = 1;
            }
            finally
            {
                selfchanged = false;
            }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            SetCaretFromRight();
        }

    }

    [ValueConversion(typeof(String), typeof(String))]
    public class SymedexPhoneConverter : IValueConverter
    {

        public virtual object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return null;
            var s = value.ToString();
            // Non-digits are dropped first, so punctuation already in the bound value is ignored.
            var ss = new string(s.Where(c => Char.IsDigit(c)).ToArray());
            if (ss.Length == 0)
                return null;
            var L = ss.Length;
            if (L <= 3)
                return ss;
            // Four to six digits, e.g. "5551" becomes "555-1".
            if (L <= 6)
                return ss.Insert(3, "-");
            // Example: "5551234567" becomes "555-123-4567"; the later hyphen goes in first so
            // index 3 still points at unshifted digits.
            return ss.Insert(6, "-").Insert(3, "-");
        }

        public virtual object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return null;
            var s = value.ToString();
            var ss = new string(s.Where(c => Char.IsDigit(c)).ToArray());
            if (ss.Length == 0)
                return null;
            PhoneBox phnb = parameter as PhoneBox;
            // Backoff is scheduled only when the binding passes a PhoneBox as the parameter and
            // the digits equal its rdb.Value.
            if (phnb != null && phnb.rdb.Value == ss)
                CT.TrackedJob.SchedBackground(phnb.Backoff);
            return ss;
        }
    }

    [ValueConversion(typeof(String), typeof(String))]
    public class SMSConverter : SymedexPhoneConverter
    {
        private string DePrefix(string s)
        {
            if (string.IsNullOrEmpty(s))
                return s;
            // Only a leading "sms!+1" is removed; the rest is then formatted like a phone number.
            if (s.StartsWith("sms!+1"))
                return s.Substring(6);
            return s;
        }

        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return null;
            var s = value.ToString();
            return base.Convert(DePrefix(s), targetType, parameter, culture);
        }

        public override object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return null;
            var s = value.ToString();
            var ss = new string(s.Where(c => Char.IsDigit(c)).ToArray());
            if (ss.Length == 0)
                return null;
            PhoneBox phnb = parameter as PhoneBox;
            // The stored value is compared with its prefix removed, so it can match the bare
            // digits in ss.
            if (phnb != null && DePrefix(phnb.rdb.Value) == ss)
                CT.TrackedJob.SchedBackground(phnb.Backoff);
            if (ss.Length < 10)  // it must be at least 10 to get prefixed.
                return ss;
            // Example: "555-123-4567" is stored as "sms!+15551234567".
            return "sms!+1"+ss;
        }

    }

    public class SMSBox : PhoneBox
    {
        public SMSBox()
        {
            CTDev.CTDevSupport.PrepareDevelopment(this);
        }

        public override IValueConverter MyValueConverter
        {
            get {
                return new SMSConverter();
            }
        }
    }
}
