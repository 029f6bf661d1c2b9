/*
 * These WPF converters map server-side truthy values to display values and back. ServerTFConverter
 * turns a value into TrueValue or FalseValue via Cast.GetBoolean. In multi-binding it combines the
 * values with all, or with any when OR is set. ClientTFConverter reverses the direction: Convert
 * reports whether a value matches TrueValue, and ConvertBack applies the server mapping.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using CT;
using Policy;



namespace TorraVio
{
    public class ServerTFConverter : System.Windows.Data.IValueConverter, System.Windows.Data.IMultiValueConverter
    {
        public object TrueValue { get; protected set; }
        public object FalseValue { get; protected set; }
        public ServerTFConverter(object tval, object fval){TrueValue = tval; FalseValue = fval;}
        public bool OR { get; set; }
        public virtual object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (Policy.Cast.GetBoolean(value)) return TrueValue;
            else return FalseValue;
        }
        public virtual object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only an exact TrueValue match yields "1". Anything else gives null, not a false
            // marker.
            if (object .Equals(value,TrueValue))
                return "1";
            else
                return null;
        }

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null or empty array gives FalseValue even in AND mode, where All over no items
            // would be true.
            if (values == null || !values.Any()) return FalseValue;
            if (OR)
            {
                if (values.Any(Cast.GetBoolean)) return TrueValue;
            }
            else
                if (values.All(Cast.GetBoolean)) return TrueValue;
            return FalseValue;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // Multi-bindings must be one-way, because back conversion always throws.
            throw new Exception("ServerTFConverter can only be used OneWay when doing multibinding");
        }
    }

    public class ClientTFConverter : ServerTFConverter
    {
        public ClientTFConverter(object tval, object fval) : base(tval, fval){}
        public override object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Text equality is the fallback check. Example: TrueValue 1 (an int) and value "1"
            // fail Equals, but both give "1" from ToString, so the result is true.
            if (System.Object.Equals(value, TrueValue)) return true;
            else if (value == null || TrueValue == null) return false;
            else if (TrueValue.ToString().Equals(value.ToString())) return true;
            else return false;
        }
        public override object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value is passed through Cast.GetBoolean and comes back as TrueValue or
            // FalseValue.
            return base.Convert(value, targetType, parameter, culture);
        }

    }
}
