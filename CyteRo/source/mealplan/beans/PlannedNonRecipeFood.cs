/*
 * Represents a single ingredient planned in a meal without a recipe, with its amount and unit of
 * measure; ComponentText shows the ingredient name.
 */
#region

using CyteRo.source.common.beans;
using CyteRo.source.mealplan.interfaces;
using System;

#endregion

namespace CyteRo.source.mealplan.beans
{
    public class PlannedNonRecipeFood : MealPlanComponent
    {
        #region Properties

        public String IngredientID { get; set; }

        public String IngredientName { get; set; }

        public Quantity Amount { get; set; }

        public String UomID { get; set; }

        public String Uom { get; set; }

        #endregion

        #region Constructors

        public PlannedNonRecipeFood()
        {
            Amount = new Quantity();
        }

        /// <summary>
        /// Copies only the ingredient's ID and name; the amount starts as a new Quantity, and the
        /// unit fields stay null until they are set.
        /// </summary>
        public PlannedNonRecipeFood(Ingredient ingredient)
        {
            Amount = new Quantity();
            IngredientID = ingredient.ID;
            IngredientName = ingredient.Name;
        }

        #endregion

        #region Methods

        public String ComponentText
        {
            get { return IngredientName; }
        }

        #endregion
    }
}
