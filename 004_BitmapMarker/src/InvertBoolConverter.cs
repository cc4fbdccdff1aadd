/*
 * Negates boolean binding values in both directions; anything that is not a bool, null included,
 * passes through unchanged.
 */
using System;
using System.Windows.Data;

namespace BitmapMarker
{
    public class InvertBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool) return !(bool) value;
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The same negation as Convert, so a two-way binding round-trips the value.
            if (value is bool) return !(bool) value;
            return value;
        }
    }
}
