using System;
using System.ComponentModel;
using System.Globalization;
using CyteRo.source.common.beans;

namespace CyteRo.source.common.converters
{
    /// <summary>
    /// Lets bindings show a Quantity as text and set one from text, through Quantity's own string
    /// conversions; text that is not a quantity throws, which the bindings report as invalid.
    /// </summary>
    public class QuantityConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            return value is string ? (Quantity)(string)value : base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            return destinationType == typeof(string) && value is Quantity ? (string)(Quantity)value : base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
