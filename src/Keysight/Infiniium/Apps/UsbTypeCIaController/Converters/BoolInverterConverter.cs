/*
 * Negates a bound bool in both directions for WPF bindings; values of any other type, including
 * null, pass through unchanged, so the converter is its own inverse.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Keysight.Infiniium.Apps.UsbTypeCIaController.Converters
{
    public class BoolInverterConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool)
                return !(bool) value;

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool)
                return !(bool) value;

            return value;
        }
    }
}
