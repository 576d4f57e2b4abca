/*
 * Holds one meal scheduled on a date: its planned recipes, non-recipe foods and restaurants, plus
 * servings, colour, note and an external calendar event ID. The constructor fills all three lists
 * with empty observable collections. CalendarText flattens the lists and the note into the label
 * text for one calendar entry.
 */
#region

using CyteRo.source.common.utility;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows.Media;

#endregion

namespace CyteRo.source.mealplan.beans
{
    public class PlannedMeal
    {
        #region Properties

        public String ID { get; set; }

        public String MealID { get; set; }

        public DateTime DatePlanned { get; set; }

        public double? Servings { get; set; }

        public Color BackgroundColor { get; set; }

        public String Note { get; set; }

        public String ExternalCalendarEventID { get; set; }

        public ObservableCollection<PlannedRecipe> Recipes { get; set; }

        public ObservableCollection<PlannedNonRecipeFood> NonRecipeFood { get; set; }

        public ObservableCollection<Restaurant> Restaurants { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Starts all three collections empty, so CalendarText and callers can iterate them
        /// straight away; the setters can still replace them later.
        /// </summary>
        public PlannedMeal()
        {
            Recipes = new ObservableCollection<PlannedRecipe>();
            NonRecipeFood = new ObservableCollection<PlannedNonRecipeFood>();
            Restaurants = new ObservableCollection<Restaurant>();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Builds one line per item in a fixed order: restaurant names, then non-recipe food names,
        /// then recipe names, then the note when StringUtils.IsNotEmpty accepts it. A newline is
        /// added only when the builder already holds text, so a null or empty first name adds no
        /// separator. For example, restaurant "Cafe" plus note "late" gives "Cafe\nlate".
        /// </summary>
        public String CalendarText
        {
            get
            {
                StringBuilder builder = new StringBuilder();
                foreach (Restaurant restaurant in Restaurants)
                {
                    if (builder.Length > 0)
                    {
                        builder.Append("\n");
                    }
                    builder.Append(restaurant.Name);
                }
                foreach (PlannedNonRecipeFood plannedNonRecipeFood in NonRecipeFood)
                {
                    if (builder.Length > 0)
                    {
                        builder.Append("\n");
                    }
                    builder.Append(plannedNonRecipeFood.IngredientName);
                }
                foreach (PlannedRecipe plannedRecipe in Recipes)
                {
                    if (builder.Length > 0)
                    {
                        builder.Append("\n");
                    }
                    builder.Append(plannedRecipe.Name);
                }
                if (StringUtils.IsNotEmpty(Note))
                {
                    if (builder.Length > 0)
                    {
                        builder.Append("\n");
                    }
                    builder.Append(Note);
                }
                // With no items and no accepted note, the label falls back to "???" rather than an
                // empty string.
                if (builder.Length == 0)
                {
                    builder.Append("???");
                }
                return builder.ToString();
            }
        }

        #endregion
    }
}
