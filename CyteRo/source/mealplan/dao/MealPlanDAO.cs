/*
 * Loads and saves a meal plan in SQLite: planned meals keyed by date and meal slot, each with
 * recipes, non-recipe foods and restaurants in child tables that point back through meal_plan_id.
 * The readers run one query for the parent rows and then call the per-meal child readers for each
 * row, each opening its own connection, so N planned meals cost 3N further queries. The
 * single-component adders all follow one pattern inside a transaction: find or create the
 * planned_meals row for the date and meal, run any dependency step, insert the child row, then
 * commit or roll back. SaveMealPlan instead deletes everything for a date and rebuilds it from the
 * editor's collection. Every public method catches exceptions, hands them to
 * LogUtility.ProcessError and returns either the collection built so far or false, so callers
 * never see an exception.
 */
using CyteRo.source.common.beans;
using CyteRo.source.common.dao;
using CyteRo.source.common.utility;
using CyteRo.source.mealplan.beans;
using CyteRo.source.mealplan.interfaces;
using System;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Text;

namespace CyteRo.source.mealplan.dao {
    /// <summary>
    /// All members are static; the class holds no state between calls, and each method either opens
    /// its own connection or works on a transaction the caller passes in.
    /// </summary>
    class MealPlanDAO {
        /// <summary>
        /// These two table names are passed to CommonDAO.GetNewID with the ID column to generate a
        /// key for; the inserts into planned_non_recipe_food and planned_restaurants pass their
        /// table names as literals instead.
        /// </summary>
        const string TABLE_PLANNED_MEALS = "planned_meals";
        const string TABLE_PLANNED_RECIPES = "planned_recipes";

        /// <summary>
        /// The private constructor stops instantiation, so callers can only use the static methods.
        /// </summary>
        private MealPlanDAO() { }

        /// <summary>
        /// Returns the planned meals dated within startDate..endDate, both ends inclusive, ordered
        /// by date and then by the meal slot's meal_order. Each meal comes back with its recipes,
        /// non-recipe foods and restaurants already loaded.
        /// </summary>
        public static ObservableCollection<PlannedMeal> GetPlannedMeals(DateTime startDate, DateTime endDate) {
            ObservableCollection<PlannedMeal> plan = new ObservableCollection<PlannedMeal>();

            try {
                using (SQLiteConnection conn = CommonUtility.GetConnection()) {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("select pm.meal_plan_id meal_plan_id, ");
                    sb.Append("       pm.meal_id meal_id, ");
                    sb.Append("       pm.plan_date plan_date, ");
                    sb.Append("       pm.servings servings, ");
                    // trim() removes the note's leading and trailing spaces; a null note stays
                    // null.
                    sb.Append("       trim(pm.note) note, ");
                    sb.Append("       pm.external_calendar_event_id external_calendar_event_id, ");
                    sb.Append("       m.display_color display_color ");
                    sb.Append("from planned_meals pm ");
                    // The inner join leaves out any planned meal whose meal_id has no matching row
                    // in meals, and it supplies both the slot's colour and its meal_order for the
                    // sort.
                    sb.Append("inner join meals m on pm.meal_id = m.meal_id ");
                    // date() reduces both sides to the calendar day, so time parts are ignored: a
                    // start of the 3rd at 18:00 and an end of the 5th at 00:00 still match meals
                    // planned at any time on the 3rd, 4th and 5th.
                    sb.Append("where date(pm.plan_date) between date(@start_date) and date(@end_date) ");
                    sb.Append("order by pm.plan_date, m.meal_order ");

                    using (SQLiteCommand cmd = new SQLiteCommand(sb.ToString(), conn)) {
                        cmd.Parameters.Add(new SQLiteParameter("@start_date", startDate));
                        cmd.Parameters.Add(new SQLiteParameter("@end_date", endDate));

                        // The reader fetches columns by name, so the aliases in the select list
                        // above must match the names used below.
                        using (SQLiteCustomDataReader reader = new SQLiteCustomDataReader(cmd)) {
                            while (reader.Read()) {
                                PlannedMeal meal = new PlannedMeal();
                                meal.ID = reader.GetString("meal_plan_id");
                                meal.MealID = reader.GetString("meal_id");
                                meal.DatePlanned = reader.GetDateTime("plan_date");
                                meal.Servings = reader.GetNullableDouble("servings");
                                meal.Note = reader.GetString("note");
                                meal.ExternalCalendarEventID = reader.GetString("external_calendar_event_id");
                                string color = reader.GetString("display_color");
                                // A meal slot with no colour name leaves BackgroundColor at
                                // whatever PlannedMeal sets by default.
                                if (StringUtils.IsNotEmpty(color)) {
                                    meal.BackgroundColor = CommonUtility.GetColorFromName(color);
                                }

                                // Each child loader opens its own connection while this reader is
                                // still open. A failure in a child loader is logged inside that
                                // loader and gives an empty collection, so the meal is still
                                // added.
                                meal.Recipes = GetPlannedRecipes(meal.ID);
                                meal.NonRecipeFood = GetPlannedNonRecipeFood(meal.ID);
                                meal.Restaurants = GetPlannedRestaurants(meal.ID);

                                plan.Add(meal);
                            }
                        }
                    }
                }
            }
            catch (Exception e) {
                // Rows read before the exception stay in the returned collection, so a failure
                // partway through gives a partial plan rather than an empty one.
                LogUtility.ProcessError(e);
            }

            return plan;
        }

        /// <summary>
        /// Loads the recipes linked to one planned meal. The inner join drops links whose recipe
        /// row no longer exists, and with no ORDER BY the rows come back in whatever order SQLite
        /// returns them. No matching rows or an error both give an empty collection.
        /// </summary>
        private static ObservableCollection<PlannedRecipe> GetPlannedRecipes(string mealPlanID) {
            ObservableCollection<PlannedRecipe> recipes = new ObservableCollection<PlannedRecipe>();

            try {
                using (SQLiteConnection conn = CommonUtility.GetConnection()) {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("select r.recipe_id recipe_id, ");
                    sb.Append("       trim(r.recipe_name) recipe_name ");
                    sb.Append("from planned_recipes pr ");
                    sb.Append("inner join recipes r on pr.recipe_id = r.recipe_id ");
                    sb.Append("where pr.meal_plan_id = @meal_plan_id ");

                    using (SQLiteCommand cmd = new SQLiteCommand(sb.ToString(), conn)) {
                        cmd.Parameters.Add(new SQLiteParameter("@meal_plan_id", mealPlanID));

                        using (SQLiteCustomDataReader reader = new SQLiteCustomDataReader(cmd)) {
                            while (reader.Read()) {
                                PlannedRecipe recipe = new PlannedRecipe();
                                recipe.ID = reader.GetString("recipe_id");
                                recipe.Name = reader.GetString("recipe_name");

                                recipes.Add(recipe);
                            }
                        }
                    }
                }
            }
            catch (Exception e) {
                LogUtility.ProcessError(e);
            }

            return recipes;
        }

        /// <summary>
        /// Loads the loose ingredients linked to one planned meal. The inner join requires the
        /// ingredient to exist. The left outer join on uoms keeps rows whose uom_id is null or
        /// unmatched, and for those Uom reads as null.
        /// </summary>
        private static ObservableCollection<PlannedNonRecipeFood> GetPlannedNonRecipeFood(string mealPlanID) {
            ObservableCollection<PlannedNonRecipeFood> nonRecipeFood = new ObservableCollection<PlannedNonRecipeFood>();

            try {
                using (SQLiteConnection conn = CommonUtility.GetConnection()) {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("select i.ingredient_id ingredient_id, ");
                    sb.Append("       trim(i.ingredient_name) ingredient_name, ");
                    sb.Append("       pnrf.amount_numerator amount_numerator, ");
                    sb.Append("       pnrf.amount_denominator amount_denominator, ");
                    sb.Append("       pnrf.uom_id uom_id, ");
                    sb.Append("       u.uom uom ");
                    sb.Append("from planned_non_recipe_food pnrf ");
                    sb.Append("inner join ingredients i on pnrf.ingredient_id = i.ingredient_id ");
                    sb.Append("left outer join uoms u on pnrf.uom_id = u.uom_id ");
                    sb.Append("where pnrf.meal_plan_id = @meal_plan_id ");

                    using (SQLiteCommand cmd = new SQLiteCommand(sb.ToString(), conn)) {
                        cmd.Parameters.Add(new SQLiteParameter("@meal_plan_id", mealPlanID));

                        using (SQLiteCustomDataReader reader = new SQLiteCustomDataReader(cmd)) {
                            while (reader.Read()) {
                                PlannedNonRecipeFood ingredient = new PlannedNonRecipeFood();
                                ingredient.IngredientID = reader.GetString("ingredient_id");
                                ingredient.IngredientName = reader.GetString("ingredient_name");
                                // The amount is stored as two nullable columns.
                                // InsertPlannedNonRecipeFood writes them back from
                                // Amount.NumeratorOrValue and Amount.Denominator, so the two
                                // methods round-trip the same pair of values.
                                ingredient.Amount = new Quantity(reader.GetNullableDouble("amount_numerator"), reader.GetNullableDouble("amount_denominator"));
                                ingredient.UomID = reader.GetString("uom_id");
                                ingredient.Uom = reader.GetString("uom");

                                nonRecipeFood.Add(ingredient);
                            }
                        }
                    }
                }
            }
            catch (Exception e) {
                LogUtility.ProcessError(e);
            }

            return nonRecipeFood;
        }

        /// <summary>
        /// Loads the restaurants linked to one planned meal. The inner join on restaurants drops
        /// links to deleted restaurants, and as in the other child loaders, an error gives an empty
        /// collection.
        /// </summary>
        private static ObservableCollection<Restaurant> GetPlannedRestaurants(string mealPlanID) {
            ObservableCollection<Restaurant> restaurants = new ObservableCollection<Restaurant>();

            try {
                using (SQLiteConnection conn = CommonUtility.GetConnection()) {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("select r.restaurant_id restaurant_id, ");
                    sb.Append("       trim(r.restaurant_name) restaurant_name ");
                    sb.Append("from planned_restaurants pr ");
                    sb.Append("inner join restaurants r on pr.restaurant_id = r.restaurant_id ");
                    sb.Append("where pr.meal_plan_id = @meal_plan_id ");

                    using (SQLiteCommand cmd = new SQLiteCommand(sb.ToString(), conn)) {
                        cmd.Parameters.Add(new SQLiteParameter("@meal_plan_id", mealPlanID));

                        using (SQLiteCustomDataReader reader = new SQLiteCustomDataReader(cmd)) {
                            while (reader.Read()) {
                                Restaurant restaurant = new Restaurant();
                                restaurant.ID = reader.GetString("restaurant_id");
                                restaurant.Name = reader.GetString("restaurant_name");

                                restaurants.Add(restaurant);
                            }
                        }
                    }
                }
            }
            catch (Exception e) {
                LogUtility.ProcessError(e);
            }

            return restaurants;
        }

        /// <summary>
        /// Moves one planned meal to newDate on its own connection, with no transaction. Its child
        /// rows follow automatically because they are keyed by meal_plan_id, not by date. The
        /// affected row count is not checked, so an unknown ID still returns true.
        /// </summary>
        public static bool UpdateMealPlanDate(string mealPlanID, DateTime newDate) {
            try {
                using (SQLiteConnection conn = CommonUtility.GetConnection()) {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("update planned_meals ");
                    sb.Append("set plan_date = @plan_date ");
                    sb.Append("where meal_plan_id = @meal_plan_id ");

                    using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), conn)) {
                        cmd.Parameters.Add(new SQLiteParameter("@plan_date", newDate));
                        cmd.Parameters.Add(new SQLiteParameter("@meal_plan_id", mealPlanID));

                        cmd.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception e) {
                LogUtility.ProcessError(e);
                return false;
            }
        }

        /// <summary>
        /// Runs on the caller's transaction and its connection, so the caller decides whether to
        /// commit or roll back; trans must not be null. Exceptions become a false return, so the
        /// caller has to check the result before committing.
        /// </summary>
        public static bool UpdateMealPlanExternalCalendarEventID(string mealPlanID, string externalCalendarEventID, SQLiteTransaction trans) {
            try {
                StringBuilder sb = new StringBuilder();
                sb.Append("update planned_meals ");
                sb.Append("set external_calendar_event_id = @external_calendar_event_id ");
                sb.Append("where meal_plan_id = @meal_plan_id ");

                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), trans.Connection, trans)) {
                    cmd.Parameters.Add(new SQLiteParameter("@external_calendar_event_id", externalCalendarEventID));
                    cmd.Parameters.Add(new SQLiteParameter("@meal_plan_id", mealPlanID));

                    cmd.ExecuteNonQuery();
                }

                return true;
            }
            catch (Exception e) {
                LogUtility.ProcessError(e);
                return false;
            }
        }

        /// <summary>
        /// Sets plannedMeal.ID to the planned_meals row with exactly this plan_date and meal_id,
        /// inserting a new row with a fresh ID when none exists. Returns false only when the insert
        /// fails. The lookup sits outside the try, so an exception there reaches the caller's catch
        /// instead.
        /// </summary>
        private static bool LookupOrCreatePlannedMeal(SQLiteTransaction trans, PlannedMeal plannedMeal) {
            StringBuilder sb = new StringBuilder();
            sb.Append("select meal_plan_id ");
            sb.Append("from planned_meals ");
            // Unlike GetPlannedMeals, this compares plan_date for exact equality, so the same day
            // with a different time does not match and leads to a second row.
            sb.Append("where plan_date = ? ");
            sb.Append("  and meal_id = ? ");

            // The positional ? placeholders are filled in array order: the date first, then the
            // meal ID.
            plannedMeal.ID = (string)CommonDAO.LookupSingleValue(trans, sb.ToString(), new object[] { plannedMeal.DatePlanned, plannedMeal.MealID });

            if (StringUtils.IsEmpty(plannedMeal.ID)) {
                try {
                    sb = new StringBuilder();
                    sb.Append("insert into planned_meals ( ");
                    sb.Append("     meal_plan_id, plan_date, meal_id, ");
                    sb.Append("     servings, note, external_calendar_event_id) ");
                    sb.Append("values (");
                    sb.Append("     @meal_plan_id, @plan_date, @meal_id, ");
                    sb.Append("     @servings, @note, @external_calendar_event_id) ");

                    // The new key is generated inside the same transaction, before the insert that
                    // uses it.
                    string newID = CommonDAO.GetNewID(trans, TABLE_PLANNED_MEALS, "meal_plan_id");

                    using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), trans.Connection, trans)) {
                        cmd.Parameters.Add(new SQLiteParameter("@meal_plan_id", newID));
                        cmd.Parameters.Add(new SQLiteParameter("@plan_date", plannedMeal.DatePlanned));
                        cmd.Parameters.Add(new SQLiteParameter("@meal_id", plannedMeal.MealID));
                        cmd.Parameters.Add(new SQLiteParameter("@servings", plannedMeal.Servings));
                        cmd.Parameters.Add(new SQLiteParameter("@note", plannedMeal.Note));
                        cmd.Parameters.Add(new SQLiteParameter("@external_calendar_event_id", plannedMeal.ExternalCalendarEventID));

                        // The insert copies servings, note and external event ID from the
                        // instance. A planned meal found by the lookup keeps its stored values,
                        // and these fields are ignored.
                        cmd.ExecuteNonQuery();

                        // Implant new ID into instance
                        plannedMeal.ID = newID;
                    }
                }
                catch (Exception e) {
                    LogUtility.ProcessError(e);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Adds one recipe to a meal slot on a date, creating the planned meal first if needed.
        /// Both writes share one transaction, so a failed recipe insert also undoes a planned meal
        /// created in the same call.
        /// </summary>
        public static bool AddRecipeToMealPlan(PlannedMeal plannedMeal, PlannedRecipe recipe) {
            bool result = false;

            try {
                using (SQLiteConnection conn = CommonUtility.GetConnection()) {
                    using (SQLiteTransaction trans = conn.BeginTransaction()) {
                        result = LookupOrCreatePlannedMeal(trans, plannedMeal);
                        if (result) {
                            result = InsertPlannedRecipe(trans, plannedMeal, recipe);
                        }

                        // Commit happens only when both steps returned true. Otherwise the
                        // rollback removes a planned_meals row that would be left with no recipe.
                        if (result) {
                            trans.Commit();
                        }
                        else {
                            trans.Rollback();
                        }
                    }
                }

                return true;
            }
            catch (Exception e) {
                LogUtility.ProcessError(e);
                return false;
            }
        }

        /// <summary>
        /// Needs plannedMeal.ID to be set already, normally by LookupOrCreatePlannedMeal. There is
        /// no duplicate check, so adding the same recipe twice gives two link rows.
        /// </summary>
        private static bool InsertPlannedRecipe(SQLiteTransaction trans, PlannedMeal plannedMeal, PlannedRecipe recipe) {
            try {
                StringBuilder sb = new StringBuilder();
                sb.Append("insert into planned_recipes ( ");
                sb.Append("     planned_recipe_id, meal_plan_id, recipe_id) ");
                sb.Append("values (");
                sb.Append("     @planned_recipe_id, @meal_plan_id, @recipe_id) ");

                string newID = CommonDAO.GetNewID(trans, TABLE_PLANNED_RECIPES, "planned_recipe_id");

                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), trans.Connection, trans)) {
                    cmd.Parameters.Add(new SQLiteParameter("@planned_recipe_id", newID));
                    cmd.Parameters.Add(new SQLiteParameter("@meal_plan_id", plannedMeal.ID));
                    cmd.Parameters.Add(new SQLiteParameter("@recipe_id", recipe.ID));

                    cmd.ExecuteNonQuery();
                }

                return true;
            }
            catch (Exception e) {
                LogUtility.ProcessError(e);
                return false;
            }
        }

        /// <summary>
        /// Turns the free-text unit into a uom_id through CommonDAO.LookupOrCreateUom, which can
        /// add a unit inside the caller's transaction. With no unit text, UomID is set to null, so
        /// the row is stored without a unit and the reader's left join returns a null Uom. An empty
        /// ID back from the lookup returns false and stops the add.
        /// </summary>
        private static bool AutoCreateNonRecipeFoodDependencies(SQLiteTransaction trans, PlannedNonRecipeFood plannedIngredient) {
            if (StringUtils.IsNotEmpty(plannedIngredient.Uom)) {
                plannedIngredient.UomID = CommonDAO.LookupOrCreateUom(trans, plannedIngredient.Uom);
                if (StringUtils.IsEmpty(plannedIngredient.UomID)) {
                    return false;
                }
            }
            else {
                plannedIngredient.UomID = null;
            }

            return true;
        }

        /// <summary>
        /// Adds one loose ingredient in three gated steps on one transaction: the planned meal,
        /// then the unit, then the link row. Each step runs only if the one before succeeded, so a
        /// unit created for a failed add is rolled back with everything else.
        /// </summary>
        public static bool AddNonRecipeFoodToMealPlan(PlannedMeal plannedMeal, PlannedNonRecipeFood plannedIngredient) {
            bool result = false;

            try {
                using (SQLiteConnection conn = CommonUtility.GetConnection()) {
                    using (SQLiteTransaction trans = conn.BeginTransaction()) {
                        result = LookupOrCreatePlannedMeal(trans, plannedMeal);
                        if (result) {
                            result = AutoCreateNonRecipeFoodDependencies(trans, plannedIngredient);
                        }
                        if (result) {
                            result = InsertPlannedNonRecipeFood(trans, plannedMeal, plannedIngredient);
                        }

                        if (result) {
                            trans.Commit();
                        }
                        else {
                            trans.Rollback();
                        }
                    }
                }

                return true;
            }
            catch (Exception e) {
                LogUtility.ProcessError(e);
                return false;
            }
        }

        /// <summary>
        /// Inserts the link row for a loose ingredient, using the planned meal's ID and the UomID
        /// that AutoCreateNonRecipeFoodDependencies resolved. No duplicate check is made.
        /// </summary>
        private static bool InsertPlannedNonRecipeFood(SQLiteTransaction trans, PlannedMeal plannedMeal, PlannedNonRecipeFood plannedIngredient) {
            try {
                StringBuilder sb = new StringBuilder();
                sb.Append("insert into planned_non_recipe_food ( ");
                sb.Append("     planned_ingredient_id, meal_plan_id, ingredient_id, ");
                sb.Append("     amount_numerator, amount_denominator, uom_id) ");
                sb.Append("values (");
                sb.Append("     @planned_ingredient_id, @meal_plan_id, @ingredient_id, ");
                sb.Append("     @amount_numerator, @amount_denominator, @uom_id) ");

                string newID = CommonDAO.GetNewID(trans, "planned_non_recipe_food", "planned_ingredient_id");

                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), trans.Connection, trans)) {
                    cmd.Parameters.Add(new SQLiteParameter("@planned_ingredient_id", newID));
                    cmd.Parameters.Add(new SQLiteParameter("@meal_plan_id", plannedMeal.ID));
                    cmd.Parameters.Add(new SQLiteParameter("@ingredient_id", plannedIngredient.IngredientID));
                    // NumeratorOrValue fills the numerator column, and Denominator may be null.
                    // GetPlannedNonRecipeFood rebuilds the Quantity from the same two columns.
                    cmd.Parameters.Add(new SQLiteParameter("@amount_numerator", plannedIngredient.Amount.NumeratorOrValue));
                    cmd.Parameters.Add(new SQLiteParameter("@amount_denominator", plannedIngredient.Amount.Denominator));
                    cmd.Parameters.Add(new SQLiteParameter("@uom_id", plannedIngredient.UomID));

                    cmd.ExecuteNonQuery();
                }

                return true;
            }
            catch (Exception e) {
                LogUtility.ProcessError(e);
                return false;
            }
        }

        /// <summary>
        /// Adds one restaurant to a meal slot on a date using the same find-or-create, insert, and
        /// commit-or-rollback sequence as AddRecipeToMealPlan.
        /// </summary>
        public static bool AddRestaurantToMealPlan(PlannedMeal plannedMeal, Restaurant restaurant) {
            bool result = false;

            try {
                using (SQLiteConnection conn = CommonUtility.GetConnection()) {
                    using (SQLiteTransaction trans = conn.BeginTransaction()) {
                        result = LookupOrCreatePlannedMeal(trans, plannedMeal);
                        if (result) {
                            result = InsertPlannedRestaurant(trans, plannedMeal, restaurant);
                        }

                        if (result) {
                            trans.Commit();
                        }
                        else {
                            trans.Rollback();
                        }
                    }
                }

                return true;
            }
            catch (Exception e) {
                LogUtility.ProcessError(e);
                return false;
            }
        }

        /// <summary>
        /// Inserts the link row for a restaurant; plannedMeal.ID must already be set. Adding the
        /// same restaurant twice gives two rows.
        /// </summary>
        private static bool InsertPlannedRestaurant(SQLiteTransaction trans, PlannedMeal plannedMeal, Restaurant restaurant) {
            try {
                StringBuilder sb = new StringBuilder();
                sb.Append("insert into planned_restaurants ( ");
                sb.Append("     planned_restaurant_id, meal_plan_id, restaurant_id) ");
                sb.Append("values (");
                sb.Append("     @planned_restaurant_id, @meal_plan_id, @restaurant_id) ");

                string newID = CommonDAO.GetNewID(trans, "planned_restaurants", "planned_restaurant_id");

                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), trans.Connection, trans)) {
                    cmd.Parameters.Add(new SQLiteParameter("@planned_restaurant_id", newID));
                    cmd.Parameters.Add(new SQLiteParameter("@meal_plan_id", plannedMeal.ID));
                    cmd.Parameters.Add(new SQLiteParameter("@restaurant_id", restaurant.ID));

                    cmd.ExecuteNonQuery();
                }

                return true;
            }
            catch (Exception e) {
                LogUtility.ProcessError(e);
                return false;
            }
        }

        public static bool DeleteMealPlan(string mealPlanID) {
            try {
                using (SQLiteConnection conn = CommonUtility.GetConnection()) {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("delete from planned_recipes where meal_plan_id = @meal_plan_id; ");
                    sb.Append("delete from planned_non_recipe_food where meal_plan_id = @meal_plan_id; ");
                    sb.Append("delete from planned_restaurants where meal_plan_id = @meal_plan_id; ");
                    sb.Append("delete from planned_meals where meal_plan_id = @meal_plan_id ");

                    using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), conn)) {
                        cmd.Parameters.Add(new SQLiteParameter("@meal_plan_id", mealPlanID));

                        cmd.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception e) {
                LogUtility.ProcessError(e);
                return false;
            }
        }

        /// <summary>
        /// Builds the editor's view of one date: one entry for every meal slot in meal_order,
        /// planned or not. Each planned slot is filled with its components. Slots with no plan come
        /// back with an empty MealPlanID and no components.
        /// </summary>
        public static ObservableCollection<MealPlanMeal> GetEditorMealPlan(DateTime date) {
            ObservableCollection<MealPlanMeal> list = new ObservableCollection<MealPlanMeal>();

            try {
                using (SQLiteConnection conn = CommonUtility.GetConnection()) {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("select m.meal_id meal_id, ");
                    sb.Append("       m.meal_name meal_name, ");
                    sb.Append("       pm.meal_plan_id meal_plan_id, ");
                    sb.Append("       pm.servings servings, ");
                    sb.Append("       pm.note note, ");
                    sb.Append("       pm.external_calendar_event_id external_calendar_event_id ");
                    sb.Append("from meals m ");
                    // The date test sits in the ON clause, not in WHERE, so slots with nothing
                    // planned still return a row with null plan columns. Matching is exact on
                    // plan_date, the same test SaveMealPlan uses.
                    sb.Append("left outer join planned_meals pm on m.meal_id = pm.meal_id and pm.plan_date = @plan_date ");
                    sb.Append("order by m.meal_order ");

                    using (SQLiteCommand cmd = new SQLiteCommand(sb.ToString(), conn)) {
                        cmd.Parameters.Add(new SQLiteParameter("@plan_date", date));

                        using (SQLiteCustomDataReader reader = new SQLiteCustomDataReader(cmd)) {
                            while (reader.Read()) {
                                MealPlanMeal meal = new MealPlanMeal();
                                meal.ID = reader.GetString("meal_id");
                                meal.Name = reader.GetString("meal_name");
                                meal.MealPlanID = reader.GetString("meal_plan_id");
                                meal.Servings = reader.GetNullableDouble("servings");
                                meal.Note = reader.GetString("note");
                                meal.ExternalCalendarEventID = reader.GetString("external_calendar_event_id");
                                // Shows the note editor only for slots that already have note
                                // text.
                                meal.IsNoteVisible = StringUtils.IsNotEmpty(meal.Note);

                                if (StringUtils.IsNotEmpty(meal.MealPlanID)) {
                                    // Components are added in a fixed order, restaurants first,
                                    // then loose ingredients, then recipes, whatever order they
                                    // were added in.
                                    foreach (Restaurant restaurant in GetPlannedRestaurants(meal.MealPlanID)) {
                                        meal.Components.Add(restaurant);
                                    }

                                    foreach (PlannedNonRecipeFood nonRecipeFood in GetPlannedNonRecipeFood(meal.MealPlanID)) {
                                        meal.Components.Add(nonRecipeFood);
                                    }

                                    foreach (PlannedRecipe recipe in GetPlannedRecipes(meal.MealPlanID)) {
                                        meal.Components.Add(recipe);
                                    }
                                }

                                list.Add(meal);
                            }
                        }
                    }
                }
            }
            catch (Exception e) {
                LogUtility.ProcessError(e);
            }

            return list;
        }

        /// <summary>
        /// Replaces the whole plan for one date. It deletes every planned meal on that exact date
        /// together with its children, then recreates planned meals and component links from the
        /// editor's collection, committing only if every insert succeeds.
        /// </summary>
        public static bool SaveMealPlan(ObservableCollection<MealPlanMeal> mealPlan, DateTime date) {
            bool result = false;

            try {
                using (SQLiteConnection conn = CommonUtility.GetConnection()) {
                    using (SQLiteTransaction trans = conn.BeginTransaction()) {
                        StringBuilder sb = new StringBuilder();
                        // Child rows are deleted before planned_meals because each subquery finds
                        // the date's meal_plan_ids in planned_meals. Deleting the parents first
                        // would empty those subqueries and leave orphaned child rows behind.
                        sb.Append("delete from planned_recipes where meal_plan_id in (select meal_plan_id from planned_meals where plan_date = @plan_date); ");
                        sb.Append("delete from planned_non_recipe_food where meal_plan_id in (select meal_plan_id from planned_meals where plan_date = @plan_date); ");
                        sb.Append("delete from planned_restaurants where meal_plan_id in (select meal_plan_id from planned_meals where plan_date = @plan_date); ");
                        sb.Append("delete from planned_meals where meal_plan_id in (select meal_plan_id from planned_meals where plan_date = @plan_date) ");

                        using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), conn)) {
                            cmd.Parameters.Add(new SQLiteParameter("@plan_date", date));

                            cmd.ExecuteNonQuery();

                            // Setting result here means an editor collection with nothing to save
                            // still reaches the commit, and the date is left with no plan.
                            result = true;
                        }


                        foreach (MealPlanMeal meal in mealPlan) {
                            // A slot is saved only if it has components or a note. A slot with
                            // just a note gets a planned_meals row with no children, and an empty
                            // slot gets no row at all.
                            if (meal.Components.Count > 0 || StringUtils.IsNotEmpty(meal.Note)) {
                                PlannedMeal plannedMeal = new PlannedMeal();
                                // Servings and the external calendar event ID come from the editor
                                // entry, so the new rows keep them even though the old rows were
                                // deleted.
                                plannedMeal.DatePlanned = date;
                                plannedMeal.MealID = meal.ID;
                                plannedMeal.Servings = meal.Servings;
                                plannedMeal.Note = meal.Note;
                                plannedMeal.ExternalCalendarEventID = meal.ExternalCalendarEventID;

                                // After the delete, this lookup normally finds nothing and inserts
                                // a fresh row with a new meal_plan_id, so IDs for this date change
                                // on every save.
                                result = LookupOrCreatePlannedMeal(trans, plannedMeal);
                                if (!result) {
                                    break;
                                }

                                // Components of any other type match no branch, so they are
                                // skipped and leave result unchanged.
                                foreach (MealPlanComponent component in meal.Components) {
                                    if (component is PlannedRecipe) {
                                        PlannedRecipe recipe = (PlannedRecipe)component;
                                        result = InsertPlannedRecipe(trans, plannedMeal, recipe);
                                    }
                                    else if (component is PlannedNonRecipeFood) {
                                        PlannedNonRecipeFood food = (PlannedNonRecipeFood)component;
                                        result = InsertPlannedNonRecipeFood(trans, plannedMeal, food);
                                    }
                                    else if (component is Restaurant) {
                                        Restaurant restaurant = (Restaurant)component;
                                        result = InsertPlannedRestaurant(trans, plannedMeal, restaurant);
                                    }

                                    // Stops at the first component that fails to insert, and the
                                    // meal loop stops with it, so nothing is committed.
                                    if (!result) {
                                        break;
                                    }
                                }
                                if (!result) {
                                    break;
                                }
                            }
                        }

                        // With no commit, disposing the transaction rolls it back, so a failure
                        // partway through leaves the date as it was before the save.
                        if (result) {
                            trans.Commit();
                        }
                    }
                }

                return true;
            }
            catch (Exception e) {
                LogUtility.ProcessError(e);
                return false;
            }
        }

        /// <summary>
        /// Sets external_calendar_event_id to null on every planned meal for every date, in one
        /// statement and with no transaction.
        /// </summary>
        public static bool ClearExternalCalendarReferences() {
            try {
                using (SQLiteConnection conn = CommonUtility.GetConnection()) {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("update planned_meals set external_calendar_event_id = null ");

                    using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), conn)) {
                        cmd.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception e) {
                LogUtility.ProcessError(e);
                return false;
            }
        }
    }
}
