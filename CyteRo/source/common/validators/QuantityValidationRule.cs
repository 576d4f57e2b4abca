using System;
using System.Globalization;
using System.Windows.Controls;

namespace CyteRo.source.common.validators
{
    public class QuantityValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Throws if the bound value is null.
            var str = value.ToString();
            // The parsed numbers are discarded. This rule only checks the format.
            double dbl = -1;
            int num = -1;

            //Quantities are allowed to be blank only if another field is set, so in
            //the xaml validations, we need to have a separate rule witht this check
            //so this check will just quanityRequiredValidation, and the calling
            //code with the bindings will have a separate quantityValidation using
            //this rule
            if (!String.IsNullOrWhiteSpace(str))
            {
                str = str.Trim();

                //Need to make these into string format other wise the replace won't work
                str = str.Replace("¼", " 1/4");
                str = str.Replace("½", " 1/2");
                str = str.Replace("¾", " 3/4");
                str = str.Trim();
            
                //Numbers can be an int (2), or a decimal (2.5) or a fraction (2 1/2, 1/2)
                if (str.Contains("/"))
                {
                    //We may have a number in front of the division
                    //IE 2 1/2, parts[0] = 2, parts[1]=1/2
                    if (str.Contains(" "))
                    {
                        // Exactly two space-separated parts are allowed. Extra tokens
                        // such as "2 1/2 x" are rejected.
                        string[] parts = str.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length != 2 || !Int32.TryParse(parts[0], out num))
                        {
                            return new ValidationResult(false, "Value must be a valid number.  You can use a decimal point or a slash '/' for fractions.");
                        }
                        //Set str to be the back end of "2 1/2", or it stays as is if we were just passed "1/2"
                        str = parts[1];
                    }
                
                    string[] fractionParts = str.Split('/');
                    // A zero denominator, or a string with more than one slash, is not valid.
                    if (fractionParts.Length == 2)
                    {
                        if (!Int32.TryParse(fractionParts[0], out num))
                        {
                            return new ValidationResult(false, "Value must be a valid number.  You can use a decimal point or a slash '/' for fractions.");
                        }
                        if (!Int32.TryParse(fractionParts[1], out num) || num == 0)
                        {
                            return new ValidationResult(false, "Value must be a valid number.  You can use a decimal point or a slash '/' for fractions.");
                        }
                    }
                    else
                    {
                        return new ValidationResult(false, "Value must be a valid number.  You can use a decimal point or a slash '/' for fractions.");
                    }
                }
                else if (str.Contains("."))
                {
                    if (!Double.TryParse(str, out dbl))
                    {
                        return new ValidationResult(false, "Value must be a valid number.  You can use a decimal point or a slash '/' for fractions.");
                    }
                }
                else
                {
                    if (!Int32.TryParse(str, out num))
                    {
                        return new ValidationResult(false, "Value must be a valid number.  You can use a decimal point or a slash '/' for fractions.");
                    }
                }
            }
            // Blank or whitespace-only input is always valid here. Whether a quantity is required
            // is checked by a separate rule.
            return new ValidationResult(true, null);
        }
    }
}
