/*
 * Builds the display text for one recipe's use of an ingredient. FullUom joins an optional scale
 * quantity and unit with the base unit, and UsageText puts the quantity first and the recipe name
 * last, for example "1 2 oz can for Soup".
 */
namespace CyteRo.source.recipe.ingredients.view.beans
{
    using System.Text;
    using CyteRo.source.common.beans;
    using CyteRo.source.common.utility;

    public class IngredientRecipeUsage
    {
        public string RecipeName { get; set; }
        public Quantity Quantity { get; set; }
        public Quantity ScaleQty { get; set; }
        public string ScaleUom { get; set; }
        public string Uom { get; set; }
        public string FullUom
        {
            get
            {
                StringBuilder uom = new StringBuilder();

                // The scale quantity is written only when a scale unit exists. With ScaleQty 2,
                // ScaleUom "oz" and Uom "can" this gives "2 oz can"; with no scale unit it gives
                // just "can".
                if (StringUtils.IsNotEmpty(this.ScaleUom))
                {
                    uom.Append((string)this.ScaleQty);
                    uom.Append(" ");
                    uom.Append(this.ScaleUom);
                    uom.Append(" ");
                }

                if (StringUtils.IsNotEmpty(this.Uom))
                {
                    uom.Append(this.Uom);
                }

                return uom.ToString();
            }
        }

        public string UsageText
        {
            get
            {
                StringBuilder usageText = new StringBuilder();
                // The quantity is always written, through Quantity's explicit string conversion,
                // even when no unit text follows it.
                usageText.Append((string)this.Quantity);
                usageText.Append(" ");

                string uomText = this.FullUom;
                if (StringUtils.IsNotEmpty(uomText))
                {
                    usageText.Append(uomText);
                    usageText.Append(" ");
                }

                usageText.Append("for ");
                usageText.Append(this.RecipeName);

                return usageText.ToString();
            }
        }
    }
}
