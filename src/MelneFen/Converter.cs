/*
 * Two one-way WPF value converters that both read a star GridLength clamped to 0..100. AltPercent
 * returns the complementary star length for a sibling row or column. PercentInvert turns the same
 * value into a Point whose Y is derived from it. Any input that is not a star GridLength yields a
 * default GridLength or Point.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace MelneFen
{
    [ValueConversion(typeof(GridLength), typeof(GridLength))]
    public class AltPercent : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || !(value is GridLength)) return new GridLength();
            GridLength g = (GridLength)value;
            if (!g.IsStar) return new GridLength();

            // The clamp treats the star value as a percentage share, so the complement below can
            // never go negative.
            double z = g.Value;
            if (z < 0) z = 0; if (z > 100) z = 100;

            // For example, 30* becomes 70* and 120* is clamped to 100, giving 0*.
            return new GridLength(100 - z, GridUnitType.Star);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Both converters are only meant for one-way bindings, so writing back throws.
            throw new NotSupportedException();
        }
        #endregion
    }

    [ValueConversion(typeof(GridLength), typeof(Point))]
    public class PercentInvert : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null || !(value is GridLength)) return new Point();
            GridLength g = (GridLength)value;
            if (!g.IsStar) return new Point();

            double z = g.Value;
            if (z < 0) z = 0; if (z > 100) z = 100;
            // X is fixed at 0.5. For example, 50* gives Y = 1 - 100/50 = -1, and 25* gives Y = -3.
            return new Point(0.5, 1 - (100 / z));
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }

}
