/*
 * Value converters that turn numbers, flags and collections into Visibility or bool for bindings.
 * RangeToVis shows an integer only when it falls inside an inclusive range given as the converter
 * parameter. VisibilityConverter reduces a value to true or false, by truthiness or, with Plural,
 * by holding more than one item. It optionally inverts that result and returns a bool or
 * Visible/Collapsed, depending on the target type. Its multi-value form maps each value the same
 * way and combines them with a postfix expression taken from the parameter.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using CT;

namespace BriveRex
{
    using Conversion = System.Convert;
    [ValueConversion(typeof(int), typeof(Visibility))]
    public class RangeToVis : IValueConverter
    {
        /// <summary>
        /// The parameter is 'min:max' with inclusive bounds; a missing or unparsable side is open,
        /// a single number means exactly that value, and any third part is ignored. So '2:5' hides
        /// 1 and 6 but shows 3, ':5' shows anything up to 5, '3' shows only 3, and no parameter
        /// always shows.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            int v = System.Convert.ToInt32(value);
            string prm = System.Convert.ToString(parameter);
            if (string.IsNullOrEmpty(prm))
                return Visibility.Visible;
            List<int?> ns = prm.Split(':').Select((string k) => { 
                int? ret = null; 
                int n = 0;
                if (int.TryParse(k, out n))
                    ret = n;
                return ret; 
            }).Take(2).ToList();
            // Split always yields at least one part here, so a lone bound is copied to act as both
            // minimum and maximum.
            if (ns.Count < 2)
                ns.Add(ns[0]);
            if (ns[0].HasValue && ns[0].Value > v || ns[1].HasValue && ns[1].Value < v)
                return Visibility.Collapsed;
            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    [ValueConversion(typeof(bool), typeof(Visibility))]
    public class VisibilityConverter : IValueConverter, IMultiValueConverter
    {
        /// <summary>
        /// Shared instances for plain and inverted use.
        /// </summary>
        public static VisibilityConverter Basic = new VisibilityConverter();
        public static VisibilityConverter BasicInverted = new VisibilityConverter() { Invert = true };

        public bool Invert { get; set; }
        public bool Plural { get; set; }
        /// <summary>
        /// When set and that object is in design mode, both conversions return true or Visible
        /// whatever the input.
        /// </summary>
        public DependencyObject TestForDesign { get; set; }

        /// <summary>
        /// True for a sequence with at least two items, which includes any string of two or more
        /// characters. Also true for a convertible number above 1, with a failed conversion
        /// counting as false. Null and all other values give false.
        /// </summary>
        static bool plurality(object value)
        {
            bool ret = false;
            if (value == null) { }
            else if (value is IEnumerable)
            {
                IEnumerable v = value as IEnumerable;
                ret = v.OfType<object>().Skip(1).Any();
            }
            else if (value is IConvertible)
            {
                // Conversion is the alias for System.Convert, needed because this class's own
                // Convert methods hide that name.
                try { ret = Conversion.ToInt64(value) > 1; }
                catch { ret = false; }
            }
            return ret;
        }
        /// <summary>
        /// Checked in order: null and UnsetValue are false, a Visibility is true only when Visible,
        /// and booleans are taken as they are. A value whose text is empty is false and strings are
        /// parsed. Other sequences are true when non-empty, other convertibles go through
        /// ToBoolean, and any remaining object is true.
        /// </summary>
        static bool tologic(object value)
        {
            bool ret = false;
            if (value == null) { }
            else if (value == DependencyProperty.UnsetValue) { }
            else if (value is System.Windows.Visibility)
            {
                ret = ((Visibility)value) == Visibility.Visible;
            }
            else if (value is bool)
                ret = (bool)value;
            else if (value is bool?)
            {
                bool? b = value as bool?;
                if (b.HasValue && b.HasValue)
                    ret = b.Value;
            }
            else if (string.IsNullOrEmpty(value.ToString()))
            { }
            else if (value is string)
            {
                string s = value as string;
                // Strings that are not 'true' or 'false' in any case are tried as numbers, where
                // non-zero is true, and then as 'Y'. So '2' and 'Y' give true while '0.0' and
                // 'yes' give false.
                if (!bool.TryParse(s, out ret))
                {
                    ret = false;
                    decimal d;
                    if (decimal.TryParse(s, System.Globalization.NumberStyles.Any, null, out d))
                        ret = Conversion.ToBoolean(d);
                    else if (s == "true" || s == "Y")
                        ret = true;
                }
            }
            else if (value is IEnumerable)
            {
                IEnumerable v = value as IEnumerable;
                ret = v.OfType<object>().Any();
            }
            else if (value is IConvertible)
            {
                try { ret = Conversion.ToBoolean(value); }
                catch { ret = false; }
            }
            else ret = true;

            return ret;
        }
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (TestForDesign != null && System.ComponentModel.DesignerProperties.GetIsInDesignMode(TestForDesign))
            {
                if (targetType == typeof(bool))
                    return true;
                return Visibility.Visible;
            }
            bool v = false;
            if (Plural) v = plurality(value);
            else v = tologic(value);
            // Invert is applied after Plural or truthiness and before the return type is chosen.
            if (Invert)
                v = !v;
            if (targetType == typeof(bool))
                return v;
            if (v)
                return Visibility.Visible;
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Runs the forward conversion, so a Visibility coming back is true only when Visible,
            // then inverted if Invert is set.
            return Convert(value, targetType, parameter, culture);
        }
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (TestForDesign != null && System.ComponentModel.DesignerProperties.GetIsInDesignMode(TestForDesign))
            {
                if (targetType == typeof(bool))
                    return true;
                return Visibility.Visible;
            }
            bool ret = false;

            if (values != null)
            {
                bool[] vals = null;
                if (Plural) vals = values.Select((object v) => plurality(v)).ToArray();
                else vals = values.Select((object v) => tologic(v)).ToArray();
                // A non-string parameter counts as no expression, which makes the result true only
                // when every value is true.
                string expr = parameter as string;
                ret = AsExpression(vals, expr);
            }

            // Because inversion comes last, no values or an empty result give true when Invert is
            // set.
            if (Invert)
                ret = !ret;
            if (targetType == typeof(bool))
                return ret;
            if (ret)
                return Visibility.Visible;
            return Visibility.Collapsed;
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Evaluates expr in postfix form. Digits 0 to 9 push the value at that index, or false
        /// past the end. '+' ors and '*' ands the top two, '!' negates the top, and operators short
        /// of operands and all other characters are skipped. For values false, true, false, '01+2*'
        /// ors false and true to true, pushes false, and ands to false.
        /// </summary>
        bool AsExpression(bool[] vals, string expr)
        {
            if (vals == null || !vals.Any())
                return false;
            if (string.IsNullOrEmpty(expr))
                return vals.All((bool t) => t);
            Stack<bool> stak = new Stack<bool>();

            foreach (char c in expr)
                switch (c)
                {
                    case '0':
                        stak.Push(vals.Length != 0 ? vals[0] : false);
                        break;
                    case '1':
                        stak.Push(vals.Length > 1 ? vals[1] : false);
                        break;
                    case '2':
                        stak.Push(vals.Length > 2 ? vals[2] : false);
                        break;
                    case '3':
                        stak.Push(vals.Length > 3 ? vals[3] : false);
                        break;
                    case '4':
                        stak.Push(vals.Length > 4 ? vals[4] : false);
                        break;
                    case '5':
                        stak.Push(vals.Length > 5 ? vals[5] : false);
                        break;
                    case '6':
                        stak.Push(vals.Length > 6 ? vals[6] : false);
                        break;
                    case '7':
                        stak.Push(vals.Length > 7 ? vals[7] : false);
                        break;
                    case '8':
                        stak.Push(vals.Length > 8 ? vals[8] : false);
                        break;
                    case '9':
                        stak.Push(vals.Length > 9 ? vals[9] : false);
                        break;
                    case '+':
                        if (stak.Count > 1)
                            stak.Push(stak.Pop() | stak.Pop());
                        break;
                    case '*':
                        if (stak.Count > 1)
                            stak.Push(stak.Pop() & stak.Pop());
                        break;
                    case '!':
                        if (stak.Count > 0)
                            stak.Push(!stak.Pop());
                        break;
                }

            // An expression that pushed nothing gives false.
            if (stak.Any())
                return stak.Pop();
            return false;
        }
    }
}
