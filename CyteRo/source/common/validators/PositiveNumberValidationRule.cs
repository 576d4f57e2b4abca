/*
 * WPF validation rule that accepts a blank value when IsRequired is false, and otherwise any text
 * that parses as a double of zero or more.
 */
using CyteRo.source.common.utility;
using System;
using System.Globalization;
using System.Windows.Controls;

namespace CyteRo.source.common.validators
{
    public class PositiveNumberValidationRule : ValidationRule
    {
        public bool IsRequired { get; set; }
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string str = value.ToString();
            double dbl = -1;
            
            //Handle the IsRequired flag
            if (!IsRequired && StringUtils.IsEmpty(str))
            {
                return new ValidationResult(true, null);
            }

            if (!Double.TryParse(str, out dbl))
            {
                return new ValidationResult(false, "Value must be a number");
            }

            // Zero passes, so "positive" here means non-negative; "-0.5" fails with the message
            // below.
            if (dbl < 0)
            {
                return new ValidationResult(false, "Value must be positive");
            }

            return new ValidationResult(true, null);
        }
    }
}
