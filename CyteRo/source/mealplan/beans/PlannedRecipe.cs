/*
 * Links a recipe by ID and name into a planned meal, with optional servings; ComponentText returns
 * the name.
 */
#region

using CyteRo.source.mealplan.interfaces;
using System;

#endregion

namespace CyteRo.source.mealplan.beans
{
    public class PlannedRecipe : MealPlanComponent
    {
        #region Properties

        public String ID { get; set; }

        public String Name { get; set; }

        public double? Servings { get; set; }

        #endregion

        #region Methods

        public String ComponentText
        {
            get { return Name; }
        }

        #endregion
    }
}
