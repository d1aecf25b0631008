/*
 * Maps a bool to one of two numbers given in the converter parameter as "false|true", parsed with
 * invariant culture. It maps a number back to whether it equals the true entry. Malformed input
 * yields 0.0 or false.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace Vice.Core
{
    public class BooleanToDoubleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool && parameter is string)
            {
                var v = (bool)value;
                var ed = ((string)parameter).Split('|');
                if (ed.Length == 2)
                {
                    var d = 0.0;
                    // The bool picks the index: false reads the left entry and true reads the
                    // right. For example, "0.3|1" gives 0.3 for false and 1.0 for true. An entry
                    // that fails to parse falls through to 0.0.
                    if (double.TryParse(ed[v ? 1 : 0], NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                        return d;
                }
            }
            return 0.0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double && parameter is string)
            {
                var v = (double)value;
                var ed = ((string)parameter).Split('|');
                if (ed.Length == 2)
                {
                    var d = 0.0;
                    // Only the right entry is consulted, using exact equality: with "0.3|1", a
                    // value of 1.0 gives true and every other value, 0.3 included, gives false.
                    if (double.TryParse(ed[1], NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                        return v == d;
                }
            }
            return false;
        }
    }
}
