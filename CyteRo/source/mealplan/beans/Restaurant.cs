/*
 * Holds a restaurant's ID, name and category ID for use in a planned meal; ComponentText returns
 * the name.
 */
#region

using CyteRo.source.mealplan.interfaces;
using System;

#endregion

namespace CyteRo.source.mealplan.beans
{
    public class Restaurant : MealPlanComponent
    {
        #region Properties

        public String ID { get; set; }

        public String Name { get; set; }

        public String CategoryID { get; set; }

        #endregion

        #region Methods

        public String ComponentText
        {
            get { return Name; }
        }

        #endregion
    }
}
