/*
 * Combines multi-binding values with a logical AND for WPF bindings: any value that isn't a bool
 * counts as true, so an empty array or one of only non-bools yields true, and converting back is
 * refused.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Keysight.Infiniium.Apps.UsbTypeCIaController.Converters
{
    internal class BoolAndConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            bool allTrue = values.All(value => !(value is bool) || (bool) value);

            return allTrue;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("BoolAndConverter is a OneWay converter.");
        }
    }
}
