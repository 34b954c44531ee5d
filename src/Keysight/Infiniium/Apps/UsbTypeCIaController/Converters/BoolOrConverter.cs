/*
 * Combines multi-binding values with a logical OR for WPF bindings: only values that are the bool
 * true count, so non-bools are ignored, an empty array yields false, and converting back is
 * refused.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Keysight.Infiniium.Apps.UsbTypeCIaController.Converters
{
    internal class BoolOrConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            bool anyTrue = values.Any(value => value is bool && (bool) value);

            return anyTrue;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("BoolOrConverter is a OneWay converter.");
        }
    }
}
