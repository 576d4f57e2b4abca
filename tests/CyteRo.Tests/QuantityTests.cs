/*
 * Checks Quantity, the amount type used in recipes and shopping lists. It covers parsing typed
 * text into reduced fractions or decimals, the fraction display, arithmetic that stays exact until
 * a decimal takes part, the amount box's validation rule, and rebuilding an amount from a stored
 * numerator and denominator.
 */
using System.Globalization;
using CyteRo.source.common.beans;
using CyteRo.source.common.validators;
using Xunit;

namespace CyteRo.Tests
{
    /// <summary>
    /// Quantity carries every recipe amount, the recipe page's scaling and the shopping list sums.
    /// </summary>
    public class QuantityTests
    {
        [Fact]
        public void ScalingARecipeAndBackRestoresItsAmounts()
        {
            // As the recipe page scales: each amount and the running factor are multiplied.
            Quantity amount = "1 1/2";
            Quantity factor = new Quantity(1);
            foreach (Quantity scale in new[] { new Quantity(2), new Quantity(0.5), new Quantity("2/3") })
            {
                amount *= scale;
                factor *= scale;
            }
            Assert.Equal("1", amount.FormattedValue);
            Assert.Equal("2/3", factor.FormattedValue);
            Assert.Equal("1½", (amount / factor).FormattedValue);
        }

        [Fact]
        public void TypedAmountsParseToReducedFractionsOrDecimals()
        {
            // 6/4 reduces to 3/2 and shows as 1½, while a third stays as "2 1/3".
            Assert.Equal("1½", new Quantity("6/4").FormattedValue);
            Assert.Equal("2 1/3", new Quantity("2 1/3").FormattedValue);
            // A hyphen between the whole part and the fraction reads like a space.
            Assert.Equal("1¾", new Quantity("1-3/4").FormattedValue);
            // 1¼ is held as the improper fraction 5/4.
            Assert.Equal(new double?[] { 5, 4 }, new[] { new Quantity("1¼").NumeratorOrValue, new Quantity("1¼").Denominator });
            // A decimal becomes a fraction only when its part after the point is a listed one.
            Assert.Equal(new double?[] { 13, 8 }, new[] { new Quantity("1.625").NumeratorOrValue, new Quantity("1.625").Denominator });
            // A null denominator is how a decimal is told apart from a fraction.
            Assert.Equal(new double?[] { 1.33, null }, new[] { new Quantity("1.33").NumeratorOrValue, new Quantity("1.33").Denominator });
            // Text of only whitespace gives a Quantity with no value.
            Assert.False(new Quantity(" ").HasValue);
        }

        [Fact]
        public void TheAmountBoxRefusesWhatQuantityCannotRead()
        {
            QuantityValidationRule rule = new QuantityValidationRule();
            Assert.True(rule.Validate("2 1/2", CultureInfo.CurrentCulture).IsValid);
            // A zero denominator, two slashes and trailing text are each refused.
            Assert.All(new[] { "1/0", "1/2/3", "2 1/2 x" }, text => Assert.False(rule.Validate(text, CultureInfo.CurrentCulture).IsValid));
        }

        [Fact]
        public void FractionArithmeticStaysExactAndDecimalsFallBackToValues()
        {
            // 1/3 + 1/6 = 3/6, reduced to 1/2 and shown as ½.
            Assert.Equal("½", (new Quantity("1/3") + new Quantity("1/6")).FormattedValue);
            // 2/4 − 3/4 = −1/4, read through the double? conversion as −0.25.
            Assert.Equal(-0.25, (double?)(new Quantity("1/2") - new Quantity("3/4")));
            Assert.Equal("1½", (new Quantity("3/4") / new Quantity("1/2")).FormattedValue);
            // Zero plus a fraction keeps the fraction.
            Assert.Equal("1/3", (new Quantity("0") + new Quantity("1/3")).FormattedValue);
            // 1.33 + 0.5 = 1.83; one decimal operand makes the result a plain value with no
            // denominator.
            Quantity mixed = new Quantity("1.33") + new Quantity("1/2");
            Assert.Equal(new double?[] { 1.83, null }, new[] { mixed.NumeratorOrValue, mixed.Denominator });
        }

        [Fact]
        public void StoredNumeratorAndDenominatorRebuildTheAmount()
        {
            // 3/2 shows as 1½, and 4/1 shows as the whole number 4.
            Assert.Equal("1½", new Quantity(3, 2).FormattedValue);
            Assert.Equal("4", new Quantity(4, 1).FormattedValue);
            // 1 / 2.5 = 0.4 = 2/5, so a decimal denominator comes out in whole terms.
            Assert.Equal("2/5", new Quantity(1, 2.5).FormattedValue);
            Assert.Equal(1.33, new Quantity(1.33, null).NumeratorOrValue);
            // Planned servings of 1.5 scale a whole amount to a decimal numerator (ShoppingListDAO).
            Assert.Equal(0.1875, (double?)new Quantity(1.5, 8));
        }
    }
}
