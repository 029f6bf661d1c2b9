/*
 * Provides WPF binding converters. They cover relative business-day text, substitution into a
 * parameter template, sorting a sequence by a named property, complementing a star grid length,
 * and date formatting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CT;
using System.Windows.Data;
using System.Windows;
using Policy;
using System.Reflection;
using System.Globalization;
using System.Windows.Markup;
using System.Windows.Controls;

namespace BriveRex
{
    using Conversion = System.Convert;
    [ValueConversion(typeof(DateTime?), typeof(string))]
    public class DateRelative : IValueConverter
    {
        public static string GetRelative(DateTime cv)
        {
            // i counts business days from now to cv and is negative for past dates. For example,
            // -3 gives "3 days ago" and 5 gives "in 5 days".
            int i = NoCalendar.Calendar.BizDaysBetween(null,DateTime.Now, cv);
            
            if (i < -1) return (i * -1).ToString() + " days ago";
            else if (i == -1) return "yesterday";
            else if (i == 0) return "today";
            else if (i == 1) return "tomorrow";
            else return "in " + i + " days";
        }
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only string targets are handled. Any other target type, a null value, or a value
            // that is not a DateTime yields null.
            if (targetType == typeof(string))
            {
                if (value == null) return null;
                DateTime? dtv = value as DateTime?;
                if (value is DateTime) dtv = (DateTime)value;
                if (!dtv.HasValue) return null;
                return GetRelative(dtv.Value);
            }
            else
            {
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // ConvertBack applies the same forward conversion, so it produces relative text, not a
            // date.
            return Convert(value, targetType, parameter, culture);
        }
    }

    [ValueConversion(typeof(string), typeof(string))]
    public class FormattingConverter : IValueConverter
    {
        /// <summary>
        /// Every "[value]" in the parameter is replaced by the value's text. "Total: [value]" with
        /// 5 gives "Total: 5". A null value becomes an empty string, and a missing parameter yields
        /// an empty string.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string pstr = parameter as string;
            if (string.IsNullOrEmpty(pstr)) return string.Empty;
            string val = Conversion.ToString(value);
            return pstr.Replace("[value]", val);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new InvalidOperationException();
        }
    }

    [ValueConversion(typeof(System.Collections.IEnumerable), typeof(System.Collections.IEnumerable))]
    public class SortingConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string pstr = parameter as string;
            // The input comes back unchanged when there is no parameter, the value is not a
            // sequence, the property is missing, or the property type is not IComparable.
            if (string.IsNullOrEmpty(pstr)) return value;
            var ie = value as System.Collections.IEnumerable;
            if (ie == null) return value;
            var items = ie.OfType<object>();
            if (!items.Any()) return items;
            var list = new List<object>(items.Where(a => { return a != null; }));
            // With fewer than two non-null items, the filtered sequence is returned unsorted,
            // nulls included. Otherwise the result is a new list with nulls removed.
            if (list.Count < 2) return items;
            var first = list.First();
            Type type = first.GetType();
            // The property is looked up on the first non-null item's type and then read from every
            // item in the list.
            PropertyInfo tprop = type.GetProperty(pstr);
            if (tprop == null) return value;
            if (tprop.PropertyType.GetInterface("IComparable") == null) return value;
            list.Sort(
                new Comparison<object>(
                    delegate(object a, object b)
                    {
                        // Each comparison reads the property again by reflection. A null value
                        // sorts before any non-null value.
                        return System.Collections.Comparer.Default.Compare(tprop.GetValue(a, null), tprop.GetValue(b, null));
                    }
                ));
            return list;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new InvalidOperationException();
        }
    }

    [ValueConversion(typeof(GridLength), typeof(GridLength))]
    public class GridLengthComplement : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A non-GridLength target yields null. A null value, a value of another type, or a
            // non-star length yields 100*.
            if (targetType != typeof(GridLength)) return null;
            var r = new GridLength(100, GridUnitType.Star);
            if (value == null) return r;
            if (value is GridLength)
            {
                r = (GridLength)value;
            }
            else if (value is GridLength?)
            {
                var g = value as GridLength?;
                if (g.HasValue) r = g.Value;
            }
            else
            {
                return r;
            }
            if (!r.IsStar) return new GridLength(100, GridUnitType.Star);
            double d = r.Value;
            // The star value is clamped to the range 0 to 100 before subtracting, so 30* gives 70*
            // and 150* gives 0*. ConvertBack applies the same step, so 70* maps back to 30*.
            if (d > (double)100) d = (double)100;
            else if (d < (double)0) d = (double)0;
            return new GridLength(((double)100 - d), GridUnitType.Star);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Convert(value, targetType, parameter, culture);
        }
    }

    [ValueConversion(typeof(DateTime), typeof(string))]
    [ValueConversion(typeof(DateTime?), typeof(string))]
    public class DateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            DateTime d = value.ToDate();
            // DateTime.MinValue is treated as no date and shown as null. UTC times are shown in
            // local time.
            if (d == DateTime.MinValue) return null;
            if (d.Kind == DateTimeKind.Utc) d = d.ToLocalTime();
            if ((parameter != null && parameter is string) && !string.IsNullOrEmpty(parameter as string))
            {
                // A non-empty string parameter is used as a DateTime format string, such as
                // "yyyy-MM-dd". Without one, the short date pattern of the current culture is
                // used.
                return d.ToString(parameter.ToString());
            }
            else return d.ToShortDateString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string s = value as string;
            DateTime d;
            if(DateTime.TryParse(s,out d))
                return d;
            // Text that does not parse returns UnsetValue, so the binding leaves its source
            // untouched.
            return DependencyProperty.UnsetValue;
        }
    }
}
