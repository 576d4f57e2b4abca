/*
 * Binding converter that passes values to the view unchanged and, on the way back, turns empty
 * text into null so a nullable source property can be cleared.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace CyteRo.source.common.converters
{
    public class NullableValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }

        // converts empty strings to null
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {

            // Tests the value's text form, so any value whose ToString is empty also becomes null.
            if (string.IsNullOrEmpty(value.ToString()))
                return null;

            return value;
        }
    }
}
