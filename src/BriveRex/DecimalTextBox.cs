/*
 * A TextBox that keeps a two-way bound string DecimalValue holding only digits, '.' and '-', while
 * showing that value with thousands separators. Each edit goes through DecimalTextBox_TextChanged:
 * accept checks the raw text against DecPlaces, and the edit is then either undone by a deferred
 * Revert to lasttext or stored in DecimalValue, whose change callback rewrites Text through
 * Format. The entered flag stops the handler from re-validating the Text writes it causes itself.
 * The caret survives reformatting by counting the valid characters before it and mapping that
 * count back with FormattedPosition.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CT;

namespace BriveRex
{
    public class DecimalTextBox : TextBox
    {
        /// <summary>
        /// Text is reformatted through ValueChanged as soon as the value changes, but by default a
        /// binding only pushes the value to its source when focus leaves.
        /// </summary>
        public static readonly DependencyProperty DecimalValueProperty =
                    DependencyProperty.Register("DecimalValue", typeof(string),
                    typeof(DecimalTextBox), new FrameworkPropertyMetadata(null,
                        FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                                                new PropertyChangedCallback(ValueChanged),
                                                new CoerceValueCallback(coerceToDecimal), true,
                                                 System.Windows.Data.UpdateSourceTrigger.LostFocus));

        /// <summary>
        /// No default is given, so the value is the byte default 0 and accept rejects any digit
        /// after the point until DecPlaces is set.
        /// </summary>
        public static readonly DependencyProperty DecPlacesProperty =
            DependencyProperty.Register("DecPlaces",
                typeof(byte), typeof(DecimalTextBox),
                new PropertyMetadata( new PropertyChangedCallback(decplaceschanged)));

        /// <summary>
        /// Drops every character except digits, '.' and '-', then groups the integer part while
        /// keeping its counted leading zeros, e.g. "1234567.5" gives "1,234,567.5", and "0" gives
        /// "0" because zero formats to an empty string under '#' and the counted zero puts it back.
        /// </summary>
        public static string Format(string orig)
        {
            if (string.IsNullOrEmpty(orig)) return null;
            orig = new String(orig.ToCharArray().Where(c => ValidChar(c)).ToArray());
            bool neg = orig.StartsWith("-");
            orig = orig.TrimStart('-');
            // Only the first two sections are used, so "1.2.3" comes back as "1.2".
            string[] sections = orig.Split('.');
            if (sections[0].Length > 0)
            {
                string leadzeros = sections[0];
                int zeros = leadzeros.Length;
                leadzeros = leadzeros.TrimStart('0');
                zeros -= leadzeros.Length;
                decimal udec;
                decimal.TryParse(sections[0], out udec);
                sections[0] = new string('0', zeros) + udec.ToString("#,#,#,#,#");
            }
            if (sections.Length < 2) return (neg ? "-" : "") + sections[0];
            return  (neg ? "-" : "") + sections[0] + "." + sections[1];
        }
        /// <summary>
        /// Returns false when the edit must be undone; on success dval is the text without commas,
        /// e.g. "-1,234.5" with places 2 gives "-1234.5", while "1-2" fails because text sits
        /// before the sign; empty input is accepted with a null dval.
        /// </summary>
        public bool accept(string s, byte places, out string dval)
        {
            dval = null;
            if (string.IsNullOrEmpty(s))
                return true;
            // anything but digits and number punctuation - bad, revert
            if (s.ToCharArray().Any(c => !ValidFormatChar(c)))
                return false;
            string us = new String(s.ToCharArray().Where(c => ValidChar(c)).ToArray());

            // sign not in front or more than one sign - bad, revert
            string[] dnsplit = us.Split('-');
            if (dnsplit.Length > 2) return false;
            if (dnsplit.Length == 2)
            {
                if (dnsplit[0].Length != 0) return false;
                // The unsigned part replaces slot 0 so the decimal-point check below sees it
                // without the sign.
                dnsplit[0] = dnsplit[1];
            }

            string[] dpsplit = dnsplit[0].Split('.');
            // more than one decimal point - bad, revert
            // too many decimal digits - bad, revert
            if (dpsplit.Length > 2 || (dpsplit.Length == 2 && dpsplit[1].Length > places))
                return false;
            dval = us;
            return true;
        }

        public string DecimalValue
        {
            get { return GetValue(DecimalValueProperty) as string; }
            set { SetValue(DecimalValueProperty, value); }
        }
        /// <summary>
        /// Runs for every change of DecimalValue, whether it comes from the binding or from the
        /// text handler, and re-renders Text.
        /// </summary>
        private static void ValueChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            DecimalTextBox dtb = obj as DecimalTextBox;
            if (dtb!=null) dtb.ValChanged();
        }

        private static object coerceToDecimal(DependencyObject obj, object val)
        {
            return val;
        }

        protected static void decplaceschanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            DecimalTextBox dtb = obj as DecimalTextBox;
            if (dtb!=null)
            {
                bool downgrading = (byte)args.NewValue < (byte)args.OldValue;
                if (downgrading)
                {
                }
            }
        }

        public byte DecPlaces
        {
            get { return (byte)GetValue(DecPlacesProperty); }
            set {
                if (DecPlaces == value) return;
                SetValue(DecPlacesProperty, value);
            }
        }
        /// <summary>
        /// lasttext is set together with Text so it always holds the last accepted formatted text
        /// that Reversion restores.
        /// </summary>
        private void ValChanged()
        {
            string decval = DecimalValue;
            Text = lasttext = Format(decval);
        }
        private string lasttext = null;
        /// <summary>
        /// Raw caret position of the user's last selection; -1 until one is seen.
        /// </summary>
        private int lastsel = -1;
        /// <summary>
        /// True while the control writes Text itself, so those writes are neither validated nor
        /// recorded as user selections.
        /// </summary>
        private bool entered = false;
        public DecimalTextBox() : base()
        {
            TextChanged += DecimalTextBox_TextChanged;
            SelectionChanged += DecimalTextBox_SelectionChanged;
            // The limit counts commas too.
            this.MaxLength = 16;
        }

        private void DecimalTextBox_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (!entered) lastsel = this.SelectionStart;
        }
        /// <summary>
        /// Queued at Background priority, so Text is restored only after the current TextChanged
        /// handler has returned.
        /// </summary>
        private void Revert(int topos) 
        {
            Dispatcher.BeginInvoke(
                new Action(() => Reversion(topos)),
                System.Windows.Threading.DispatcherPriority.Background);
        }
        /// <summary>
        /// entered is set so restoring Text is not treated as a new edit; a caret past the restored
        /// text is clamped to its end, and a negative position leaves the caret where the Text
        /// write put it.
        /// </summary>
        private void Reversion(int topos) 
        {
            bool wasentered = entered;
            entered = true;
            try
            {
                int npos = topos;
                this.Text = lasttext;
                if (npos >= 0)
                {
                    if (npos <= this.Text.Length) this.SelectionStart = lastsel = npos;
                    else this.SelectionStart = lastsel = this.Text.Length;
                }
            }
            finally
            {
                entered = wasentered;
            }
        }

        public static bool ValidChar(char c)
        {
            if (Char.IsDigit(c)) return true;
            return (c == '.' || c == '-');
        }
        public static bool ValidFormatChar(char c)
        {
            if (c == ',') return true;
            return ValidChar(c);
        }

        /// <summary>
        /// Turns a count i of valid characters into a caret index in formatted text: for "1,234"
        /// and i = 2 the walk takes '1' and ',' and stops at '2', so Count is 2 and the result is
        /// 3, just after "1,2".
        /// </summary>
        public static int FormattedPosition(string tx, int i)
        {
            if (i <= 0) return i;
            if (i == int.MaxValue) return tx.Length;
            return
                tx.ToCharArray().TakeWhile(c => ValidChar(c) ? (--i > 0) : (i > 0)).Count()+1;
        }
    
        public void DecimalTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (entered) return;
            entered = true;
            try
            {
                // A null Text clears the value and puts the caret at the start.
                if (Text == null)
                {
                    DecimalValue = null;
                    lastsel = 0;
                    return;
                }
                int pos = SelectionStart;
                string nval = null;
                if (!accept(Text, DecPlaces, out nval))
                {
                    // The caret steps back one place, assuming one character was just typed.
                    if (pos > 0) --pos;
                    Revert(pos);
                }
                else if (string.Equals(nval, DecimalValue) &&
                    (lasttext==null || lasttext.Length < Text.Length))
                {
                    if (pos > 0) --pos;
                    Revert(pos);
                    return;
                }
                else
                {
                    // The caret becomes a count of valid characters before it; a caret at the end
                    // becomes int.MaxValue so it stays at the end after grouping.
                    if (pos >= 0)
                    {
                        if (pos < Text.Length)
                        {
                            if (pos==0);
                            else pos = Text.Substring(0, pos).ToCharArray().Count(c => ValidChar(c));
                        }
                        else 
                            pos = int.MaxValue;
                    }
                    // A changed value rewrites Text through ValueChanged while entered is still
                    // true, so the nested TextChanged returns at once.
                    DecimalValue = nval;
                    int npos = FormattedPosition(Text, pos);
                    this.SelectionStart = lastsel = npos;
                }
            }
            finally
            {
                entered = false;
            }
        }
    }
}
