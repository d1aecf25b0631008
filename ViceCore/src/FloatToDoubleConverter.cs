/*
 * Widens a float to double for binding, and on the way back coerces the incoming value to float
 * with DataValue.Coerce; a value that is not a float on either path becomes zero.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace Vice.Core
{
    public class FloatToDoubleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is float)
                return (double)(float)value;
            return (double)0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            DataValue.Coerce(ref value, typeof(float));

            if (value is float)
                return (float)value;

            return (float)0;
        }
    }
}
