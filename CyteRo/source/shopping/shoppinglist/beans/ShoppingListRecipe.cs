/*
 * Serializable record of a planned recipe: recipe and ingredient IDs, a name and the planned date.
 */
using System;

namespace CyteRo.source.shopping.shoppinglist.beans
{
    [Serializable]
    public class ShoppingListRecipe
    {
        public string RecipeID { get; set; }
        public string IngredientID { get; set; }
        public string Name { get; set; }
        public DateTime DatePlanned { get; set; }
    }
}
