/*
 * WPF one-way converter that hides an element when the bound boolean is true and shows it when
 * false.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace CyteRo.source.common.converters
{
    public class BooleanToVisibilityOppositeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Non-boolean input, including null, returns UnsetValue, so the binding uses its
            // fallback or default value instead of failing.
            if (!(value is bool))
                return DependencyProperty.UnsetValue;

            return ((bool)value) ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
