/*
 * Extends a shopping list ingredient with the recipe it came from and that recipe's original
 * quantity. RecipeText builds a one-line label from these, and the EntrySourceText override
 * returns it as the entry's source text.
 */
using System;
using System.Text;
using CyteRo.source.common.beans;
using CyteRo.source.common.utility;

namespace CyteRo.source.shopping.shoppinglist.beans
{
    [Serializable]
    public class ShoppingListRecipeIngredient : ShoppingListIngredient
    {
        public string ShoppingListEntrySourceRecipeID { get; set; }
        public string RecipeIngredientID { get; set; }
        public string RecipeID { get; set; }
        public string RecipeName { get; set; }
        public Quantity OriginalRecipeQuantity { get; set; }

        public ShoppingListRecipeIngredient()
        {
            // Created up front so RecipeText can cast it to a string on a fresh instance.
            OriginalRecipeQuantity = new Quantity();
        }

        public string RecipeText
        {
            get
            {
                StringBuilder txt = new StringBuilder();
                txt.Append(RecipeName);
                txt.Append(" (");
                txt.Append((string)OriginalRecipeQuantity);
                string fullUom = FullUom;
                // With no unit, the ingredient name is used instead. For example, "Soup (2 cups)"
                // with a unit, or "Soup (2 carrot)" without one.
                if (StringUtils.IsNotEmpty(fullUom))
                {
                    txt.Append(" ");
                    txt.Append(fullUom);
                }
                else
                {
                    txt.Append(" ");
                    txt.Append(IngredientName);
                }
                txt.Append(") on ");
                // Gives the full weekday name, abbreviated month and day without a leading zero.
                txt.Append( string.Format("{0:dddd MMM d}", PlannedDate));
                return txt.ToString();
            }
        }

        public override string EntrySourceText
        {
            get
            {
                return RecipeText;
            }
        }

    }
}
