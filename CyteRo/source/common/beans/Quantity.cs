using System;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using CyteRo.source.common.converters;

namespace CyteRo.source.common.beans {
    /// <summary>
    /// This bean is just a quantity field that understands fractions vs. decimals
    /// </summary>
    [Serializable]
    [TypeConverter(typeof(QuantityConverter))]
    public class Quantity {
        /// <summary>
        /// Mode decides which fields are live: fraction uses numerator and denominator, value uses
        /// only _value, empty uses none.
        /// </summary>
        private enum modes { empty, fraction, value }

        private int? _numerator;
        private int? _denominator;
        private double? _value;
        private modes _mode;

        /// <summary>
        /// Parameterless constructor to work with databinding
        /// </summary>
        public Quantity() {
        }

        /// <summary>
        /// Construct from a decimal
        /// </summary>
        /// <param name="value"></param>
        public Quantity(double? value) {
            // Goes through the string parser, so a double like 1.5 comes back as the fraction 3/2
            // rather than a plain value.
            if(value.HasValue) ParseQuantityString(value.Value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Construct from a numerator and denominator
        /// </summary>
        /// <param name="numerator"></param>
        /// <param name="denominator"></param>
        public Quantity(double? numerator, double? denominator) {
            if(numerator.HasValue) {
                // A denominator of 1 is parsed as a whole number, so 4 over 1 becomes the fraction
                // 4/1.
                if(denominator.HasValue && denominator.Value != 1) {
                    //can't have a decimal number in the numerator or denominator, it's just a value then
                    if(denominator.Value.ToString(CultureInfo.InvariantCulture).Contains(".") || numerator.Value.ToString(CultureInfo.InvariantCulture).Contains(".")) {
                        // A fractional part gives a single number, e.g. 1 / 2.5 = 0.4, which the
                        // parser turns into 2/5.
                        double? finalQuantity = numerator / denominator;
                        ParseQuantityString(finalQuantity.Value.ToString(CultureInfo.InvariantCulture));
                    } else {
                        // The parser uses int.Parse on both halves, so this path needs
                        // whole-number parts such as "3/4".
                        ParseQuantityString(numerator.Value.ToString(CultureInfo.InvariantCulture) + "/" + denominator.Value.ToString(CultureInfo.InvariantCulture));
                    }
                } else {
                    ParseQuantityString(numerator.Value.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Construct from a string
        /// </summary>
        /// <param name="value"></param>
        public Quantity(string value) {
            ParseQuantityString(value);
        }

        public bool HasValue { get { return _mode != modes.empty; } }

        /// <summary>
        /// In fraction mode this is the improper numerator, e.g. 7 for 2 1/3, not the mixed-number
        /// part.
        /// </summary>
        public double? NumeratorOrValue {
            get {
                if (_mode == modes.fraction) return _numerator;
                else if (_mode == modes.value) return _value;
                return null;
            }
        }

        public double? Denominator {
            get {
                if (_mode == modes.fraction) return _denominator;
                return null;
            }
        }

        /// <summary>
        /// Gets the quantity as a nice string, not broken fractions (eg. 1½ instead of 3/2)
        /// </summary>
        /// <returns>A nice string format of the quantity, fraction interpretted, if mtching a certain set of fractions, one-quarter, one-half, three-quarters</returns>
        private string GetQuantityString() {
            //if the fraction is 2 1/3, that's 7 / 3
            if(_mode == modes.fraction) {
                // Splits an improper fraction into whole and remainder, e.g. 7/3 gives whole 2 and
                // numerator 1, shown as "2 1/3".
                int whole = (int)Math.Floor((double)_numerator.Value / (double)_denominator.Value);
                int numerator = _numerator.Value - (whole * _denominator.Value);

                //Returned quantity string
                StringBuilder qtyStr = new StringBuilder();

                //If whole number part is > 0, add that first
                if(whole > 0) qtyStr.Append(whole);

                //if the fraction is left over after the whole numbers, clean it up a little to use real fraction characters
                if(numerator > 0) {
                    // Only quarters and halves get a single glyph; 5/4 becomes "1¼".
                    if((double)numerator / (double)_denominator.Value == 0.25) qtyStr.Append('¼');
                    else if((double)numerator / (double)_denominator.Value == 0.5) qtyStr.Append('½');
                    else if((double)numerator / (double)_denominator.Value == 0.75) qtyStr.Append('¾');
                    else {
                        // The space separates the whole part from the fraction; Trim drops it when
                        // there is no whole part.
                        qtyStr.Append(" ");
                        qtyStr.Append(numerator);
                        qtyStr.Append("/");
                        qtyStr.Append(_denominator);
                    }
                }

                //Return string
                return qtyStr.ToString().Trim();
            }

            //If the interpretted value is plain, no need to display as value/1, just return the single value
            else if(_mode == modes.value) return _value.Value.ToString(CultureInfo.InvariantCulture);

            // An empty quantity formats as null, not as an empty string.
            return null;
        }

        /// <summary>
        /// Parses a string qty value, ¼ ½ ¾ 1/2 1 2 3/4 1.55, into either a numerator and denominator or into a decimal
        /// </summary>
        /// <param name="value">THe value to parse</param>
        private void ParseQuantityString(string value) {
            //Clears out the old numerator, denominator, and value
            _mode = modes.empty;
            // Every parse starts from empty, so input that matches no branch leaves the object
            // empty.
            _numerator = null;
            _denominator = null;
            _value = null;

            //if value isn't blank, attempt to parse
            if (!String.IsNullOrWhiteSpace(value)) {
                // Each glyph gets a leading space so "1½" becomes "1 1/2" and goes through the
                // mixed-number path.
                value = value.Replace(new String('¼', 1), " 1/4");
                value = value.Replace(new String('½', 1), " 1/2");
                value = value.Replace(new String('¾', 1), " 3/4");
                value = value.Trim();

                if(value.Contains("/")) {
                    _mode = modes.fraction;

                    // Mixed-number input such as "2 1/3" is stored as the improper 7/3.
                    int whole = 0;
                    //Sometimes when typing they will put in "1-1/9" thinking the hyphen denotes the mixed number
                    //handle this case by removing the hyphen, but don't remove it from negatives, or it will throw
                    //the negative to a positive
                    if(value.Contains("-") && !value.StartsWith("-")) {
                        value = value.Replace("-", " ");
                        value = value.Trim();
                    }
                    //if value is a mixed number
                    if(value.Contains(" ")) {
                        string[] mixed = value.Split(new char[] { ' ' });
                        // Assumes one space between the whole part and the fraction; more text
                        // would not be read here.
                        whole = int.Parse(mixed[0]);
                        value = mixed[1];
                    }

                    string[] fraction = value.Split(new char[] { '/' });
                    //Safety check, don't accept fractions with 0 denominators

                    if(fraction.Length == 2 && fraction[1] != "0") {
                        // A zero denominator or a malformed split leaves both fields null and the
                        // next step throws.
                        _numerator = int.Parse(fraction[0]);
                        _denominator = int.Parse(fraction[1]);
                    }

                    //Add the whole values if you've got any
                    _numerator = _numerator + (whole * _denominator.Value);
                } else if(value.Contains(".")) {
                    // The decimal point found above is read as one in every culture.
                    double val = double.Parse(value, CultureInfo.InvariantCulture);

                    //These if statements convert back into fractions from numbers. The reason is, is if someone wants
                    //"five has 0.5 cups of super glue" that would be crappy. Auto-parse back to fraction so 1/2 shows
                    //in display.
                    int whole = (int)val;
                    // Exact comparison of the remainder only matches fractions that survive
                    // subtraction exactly, e.g. 2.5 - 2 = 0.5.
                    double remainder = val - whole;

                    if(remainder == 0.125) SetFraction(whole, 1, 8);
                    else if(remainder == 0.2) SetFraction(whole, 1, 5);
                    else if(remainder == 0.25) SetFraction(whole, 1, 4);
                    else if(remainder == 0.375) SetFraction(whole, 3, 8);
                    else if(remainder == 0.4) SetFraction(whole, 2, 5);
                    else if(remainder == 0.5) SetFraction(whole, 1, 2);
                    else if(remainder == 0.6) SetFraction(whole, 3, 5);
                    else if(remainder == 0.625) SetFraction(whole, 5, 8);
                    else if(remainder == 0.75) SetFraction(whole, 3, 4);
                    else if(remainder == 0.8) SetFraction(whole, 4, 5);
                    else if(remainder == 0.875) SetFraction(whole, 7, 8);
                    else {
                        // A remainder with no listed fraction keeps the decimal as-is, e.g. 1.33
                        // stays 1.33.
                        _mode = modes.value;
                        _value = val;
                    }
                }
                //Last but not least, if there's no decimal point, or forward slash in there, assume it is set to a proper whole number
                else {
                    // Whole numbers are kept as n/1 so they join fraction arithmetic.
                    _mode = modes.fraction;
                    _numerator = int.Parse(value);
                    _denominator = 1;
                }

                //If it's a fraction, reduce it and show it with a nice 2 2/3 mixed number if there's room
                if(_mode == modes.fraction) Reduce();
            }
        }

        /// <summary>
        /// Sets the fractionName into a numerator and denominator, and sets the mode to a fraction
        /// </summary>
        /// <param name="whole">The whole number part</param>
        /// <param name="numerator">The numerator to set</param>
        /// <param name="denominator">The denominator to set</param>
        private void SetFraction(int whole, int numerator, int denominator) {
            // Builds the improper form, e.g. whole 2 with 3/8 gives 19/8.
            _mode = modes.fraction;
            _numerator = (whole * denominator) + numerator;
            _denominator = denominator;
        }

        public string FormattedValue {
            get { return GetQuantityString(); }
            set { ParseQuantityString(value); }
        }

        /// <summary>
        /// Compares converted doubles, so 1/2 equals 0.5, and two empty quantities are equal.
        /// </summary>
        public override bool Equals(object obj) {
            if (obj == null) return false;

            Quantity other = obj as Quantity;
            if (other == null) return false;

            if (this.HasValue && other.HasValue) {
                if (((double?)this).Value == ((double?)other).Value) return true;
                return false;
            } else if (!this.HasValue && !other.HasValue) {
                return true;
            }

            return false;
        }

        public override int GetHashCode() {
            // Fraction mode leaves _value null, so every fraction hashes to 0; that matches Equals
            // but collides often.
            if (!_value.HasValue) return 0;
            return (int)((double?)this).Value;
        }

        #region operator overloading

        /// <summary>
        /// Adding two fractions keeps exact fractions; any value operand falls back to double
        /// arithmetic, and an empty operand throws.
        /// </summary>
        public static Quantity operator +(Quantity a, Quantity b) {
            // return the values as a fraction if they are both fractions
            if (a._mode == modes.fraction && b._mode == modes.fraction) {
                // Zero shortcut returns the other side unchanged instead of building a product
                // denominator.
                if (a._numerator == 0) return new Quantity((double?)b._numerator, (double?)b._denominator);
                if (b._numerator == 0) return new Quantity((double?)a._numerator, (double?)a._denominator);
                return new Quantity(
                    (((double?)a._numerator * (double?)b._denominator) + ((double?)b._numerator * (double?)a._denominator)),
                    (double?)a._denominator * (double?)b._denominator);
            }

            // if not, return the value
            return new Quantity(((double?)a).Value + ((double?)b).Value);
        }

        /// <summary>
        /// The result is reduced by the parser, e.g. 1/2 - 1/3 = (3 - 2)/6 = 1/6.
        /// </summary>
        public static Quantity operator -(Quantity a, Quantity b) {
            // return the values as a fraction if they are both fractions
            if (a._mode == modes.fraction && b._mode == modes.fraction) {
                // 0 minus b is the negation of b.
                if (a._numerator == 0) return new Quantity((double?)b._numerator * -1, (double?)b._denominator);
                if (b._numerator == 0) return new Quantity((double?)a._numerator, (double?)a._denominator);
                return new Quantity(
                    (((double?)a._numerator * (double?)b._denominator) - ((double?)b._numerator * (double?)a._denominator)),
                    (double?)a._denominator * (double?)b._denominator);
            }

            // if not, return the value
            return new Quantity(((double?)a).Value - ((double?)b).Value);
        } 

        /// <summary>
        /// Cross products are reduced when parsed, e.g. 2/3 * 3/4 = 6/12 = 1/2.
        /// </summary>
        public static Quantity operator *(Quantity a, Quantity b) {
            // return the values as a fraction if they are both fractions
            if (a._mode == modes.fraction && b._mode == modes.fraction) {
                return new Quantity(
                    ((double?)a._numerator * (double?)b._numerator),
                    ((double?)a._denominator * (double?)b._denominator));
            }

            // if not, return the value
            return new Quantity(((double?)a).Value * ((double?)b).Value);
        }

        /// <summary>
        /// Divides by multiplying by the reciprocal; a zero numerator in b gives a zero
        /// denominator.
        /// </summary>
        public static Quantity operator /(Quantity a, Quantity b) {
            // return the values as a fraction if they are both fractions
            if (a._mode == modes.fraction && b._mode == modes.fraction) {
                return new Quantity(
                    ((double?)a._numerator * (double?)b._denominator),
                    ((double?)a._denominator * (double?)b._numerator));
            }

            // if not, return the value
            return new Quantity(((double?)a).Value / ((double?)b).Value);
        }

        /// <summary>
        /// Implicit conversion operator, auto-divides upon converting to a double
        /// </summary>
        /// <param name="f">The Quantity to convert</param>
        public static implicit operator double?(Quantity f) {
            // Returns null for an empty quantity, but a null Quantity reference throws here.
            if (f._mode == modes.fraction) {
                double? numerator = f._numerator;
                double? denominator = f._denominator;
                if (numerator.HasValue && denominator.HasValue) return numerator.Value / denominator.Value;
                else return null;
            }

            return f._value;
        }

        /// <summary>
        /// Implicit conversion operator so it can write directly from a string to an object
        /// </summary>
        /// <param name="value">The String to convert</param>
        public static implicit operator string(Quantity value) {
            if (value != null) return value.GetQuantityString();
            return null;
        }

        /// <summary>
        /// Implicit operator so it can  parse from a string to an object directly
        /// </summary>
        /// <param name="value">The string quantity value</param>
        /// <returns></returns>
        public static implicit operator Quantity(string value) {
            return new Quantity(value);
        }
        #endregion

        #region Greatest Common Divisor conversion algorithm from http://en.wikipedia.org/wiki/Euclidean_algorithm
        /// <summary>
        /// Euclid's algorithm; r ends as the GCD, e.g. 6/12 gives r = 6 and 1/2. A sign is kept
        /// through %, so a negative denominator can result.
        /// </summary>
        private void Reduce() {
            //Assume the first integer is the numerator, the second the denominator
            int a = _numerator.Value;
            int b = _denominator.Value;
            int r = 0;

            //Do the GCD
            while (b != 0) {
                r = b;
                b = a % b;
                a = r;
            }

            //Update the Numerator and Denominator of the object
            _numerator = _numerator.Value / r;
            _denominator = _denominator.Value / r;
        }
        #endregion

        /// <summary>
        /// Copy so that children can be seperate
        /// </summary>
        /// <returns>A copy of the current object to prevent two recipes having the same storage for a quantity object</returns>
        public Quantity Copy() {
            // Object initializer can set private fields since it runs inside the class.
            return new Quantity { 
                _numerator = this._numerator,
                _denominator = this._denominator,
                _value = this._value,
                _mode = this._mode
            };
        }
    }
}
