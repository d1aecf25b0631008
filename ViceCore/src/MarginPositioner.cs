/*
 * Builds a Thickness with only left and top set, taken from the coordinates of a WPF Point or a
 * System.Drawing PointF, or from the width and height of a SizeF. Each coordinate is multiplied by
 * a scale read from the converter parameter.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Windows;

using D = System.Drawing;

namespace Vice.Core
{
    /// <summary>
    /// Converter meant to convert a position or size
    /// into a Thickness object with which to set a Margin with
    /// </summary>
    public class MarginPositioner : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var scale = 1f;
            // The scale may arrive as an invariant-culture string, as from markup, or as a float
            // or a double. A null or any other parameter type leaves it at 1. Example: PointF (10,
            // 4) with parameter "2" gives Thickness(20, 8, 0, 0).
            if (parameter != null)
            {
				if (parameter is string)
					Single.TryParse((string)parameter, NumberStyles.Float, CultureInfo.InvariantCulture, out scale);
				else if (parameter is float)
					scale = (float)parameter;
				else if (parameter is double)
					scale = (float)(double)parameter;
			}

            if (value is Point)
            {
                var p = (Point)value;
                return new Thickness(p.X * scale, p.Y * scale, 0, 0);
            }
            else if (value is D.PointF)
            {
                var p = (D.PointF)value;
                return new Thickness(p.X * scale, p.Y * scale, 0, 0);
            }
            else if (value is D.SizeF)
            {
                var s = (D.SizeF)value;
                return new Thickness(s.Width * scale, s.Height * scale, 0, 0);
            }

            // Any other value type, null included, yields null rather than a Thickness.
            return null;
        }

        // Conversion back is not supported
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
