/*
 * One-way converter that shows both "New" and "Corrected" versions as "Current", matching on the
 * value's ToString. Any other value, and null, passes through unchanged.
 */
namespace DralaLio
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using FormClass;
    using CT;
    using CTData;


    public class SimplifyVersionChoice : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return value;
            switch (value.ToString())
            {
                case "New":
                    return "Current";
                case "Corrected":
                    return "Current";
            }
            return value;
        }

        /// <summary>
        /// Conversion back is unsupported, so bindings must be one-way.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
