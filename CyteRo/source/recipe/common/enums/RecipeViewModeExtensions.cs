/*
 * Maps each recipe view mode to its display name, the table and columns that hold its group
 * values, the recipes column or expression it filters on, and a new tree node for it.
 * Alphabetical, and any mode not named in a switch, gets "None" as its name and null everywhere
 * else, which makes it non-grouping. The three predicates sort grouping modes into plain,
 * hierarchical (Category and Source) and range (Price and PrepTime) kinds.
 */
using CyteRo.source.recipe.common.beans;

namespace CyteRo.source.recipe.common.enums {
    /// <summary>
    /// Names and lookup tables behind each recipe view mode. RecipeDAO builds its SQL from these:
    /// a grouping mode's table holds BaseColumnName + "_id", "_name" and "_order" columns (ranges also
    /// "_low" and "_high", hierarchies "parent_" + BaseColumnName + "_id").
    /// </summary>
    public static class RecipeViewModeExtensions {
        public static string DisplayName(this RecipeViewMode recipeViewMode) {
            switch (recipeViewMode) {
                case RecipeViewMode.Alphabetical: return "Alphabetical";
                case RecipeViewMode.Category: return "Category";
                case RecipeViewMode.Source: return "Source";
                case RecipeViewMode.Difficulty: return "Difficulty";
                case RecipeViewMode.Rating: return "Rating";
                case RecipeViewMode.Price: return "Price";
                case RecipeViewMode.PrepTime: return "Prep Time";
                default: return "None";
            }
        }

        /// <summary>
        /// For Price this is "price_range", so its table's columns are price_range_id,
        /// price_range_name, price_range_order and so on.
        /// </summary>
        public static string BaseColumnName(this RecipeViewMode recipeViewMode) {
            switch (recipeViewMode) {
                case RecipeViewMode.Category: return "category";
                case RecipeViewMode.Source: return "source";
                case RecipeViewMode.Difficulty: return "difficulty";
                case RecipeViewMode.Rating: return "rating";
                case RecipeViewMode.Price: return "price_range";
                case RecipeViewMode.PrepTime: return "prep_time_range";
                default: return null;
            }
        }

        /// <summary>
        /// Table holding the mode's group values; null exactly where BaseColumnName is null.
        /// </summary>
        public static string ValueTableName(this RecipeViewMode recipeViewMode) {
            switch (recipeViewMode) {
                case RecipeViewMode.Category: return "recipe_categories";
                case RecipeViewMode.Source: return "recipe_sources";
                case RecipeViewMode.Difficulty: return "recipe_difficulties";
                case RecipeViewMode.Rating: return "recipe_ratings";
                case RecipeViewMode.Price: return "recipe_price_ranges";
                case RecipeViewMode.PrepTime: return "recipe_prep_time_ranges";
                default: return null;
            }
        }

        /// <summary>
        /// Derived from BaseColumnName: Difficulty gives "difficulty_name", and a mode without a
        /// base gives null.
        /// </summary>
        public static string ValueColumnName(this RecipeViewMode recipeViewMode) {
            string baseColumnName = recipeViewMode.BaseColumnName();
            return baseColumnName == null ? null : baseColumnName + "_name";
        }

        /// <summary>
        /// The recipes column (or expression) a folder of this mode filters on.
        /// </summary>
        public static string RecipeFilterColumnName(this RecipeViewMode recipeViewMode) {
            switch (recipeViewMode) {
                case RecipeViewMode.Category: return "r.category_id";
                case RecipeViewMode.Source: return "r.source_id";
                case RecipeViewMode.Difficulty: return "r.difficulty_id";
                // Rating filters on the rating value itself rather than on an ID column.
                case RecipeViewMode.Rating: return "r.rating";
                // The entered price wins; the calculated price is used only when no price was
                // entered.
                case RecipeViewMode.Price: return "coalesce(r.entered_price, r.calculated_price)";
                // Total prep time in minutes: 1 hr 30 min gives 90. A missing hour or minute value
                // counts as 0, and a total of 0 turns into null, so a recipe with no prep time
                // matches no range.
                case RecipeViewMode.PrepTime: return "nullif(ifnull(r.prep_time_hrs, 0) * 60 + ifnull(r.prep_time_min, 0), 0)";
                default: return null;
            }
        }

        /// <summary>
        /// True for exactly the modes that have a base column name.
        /// </summary>
        public static bool IsGrouping(this RecipeViewMode recipeViewMode) {
            return recipeViewMode.BaseColumnName() != null;
        }

        public static bool IsHeirarchical(this RecipeViewMode recipeViewMode) {
            return recipeViewMode == RecipeViewMode.Category || recipeViewMode == RecipeViewMode.Source;
        }

        public static bool IsRange(this RecipeViewMode recipeViewMode) {
            return recipeViewMode == RecipeViewMode.Price || recipeViewMode == RecipeViewMode.PrepTime;
        }

        /// <summary>
        /// A new folder node for this mode, or null for a mode without folders.
        /// </summary>
        public static RecipeTreeComposite GetNodeInstance(this RecipeViewMode recipeViewMode) {
            // Each call returns a new node, so callers can fill it without touching others.
            switch (recipeViewMode) {
                case RecipeViewMode.Category: return new RecipeCategory();
                case RecipeViewMode.Source: return new RecipeSource();
                case RecipeViewMode.Difficulty: return new RecipeDifficulty();
                case RecipeViewMode.Rating: return new RecipeRating();
                case RecipeViewMode.Price: return new RecipePriceRange();
                case RecipeViewMode.PrepTime: return new RecipePrepTimeRange();
                default: return null;
            }
        }
    }
}
