/*
 * WPF binding converter that shows the negation of a boolean source, and works one way only.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace CyteRo.source.common.converters
{
    public class BooleanToOppositeBoolConverter : IValueConverter
    {
        /// <summary>
        /// Throws unless the binding target type is bool. The value is cast directly, so a source
        /// that is not a boolean throws as well.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (targetType != typeof(bool))
                throw new InvalidOperationException("The target must be a boolean");

            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
