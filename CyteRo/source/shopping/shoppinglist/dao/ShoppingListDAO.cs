/*
 * Builds grocery shopping lists from the meal plan, stores them in SQLite and reads them back for
 * editing and for item viewing. BuildShoppingList pulls scaled recipe ingredients and non-recipe
 * foods for a date range and merges them with remind-me items into entries.
 * GroupEntriesIntoDepartments then files those entries under the departments loaded by
 * GetShoppingListDepartments. SaveShoppingList replaces all saved grocery lists and planned
 * recipes in one transaction, writing each entry with its recipe-ingredient and remind-me source
 * rows. GetSavedShoppingList rebuilds up to two stores by matching those source rows to entries
 * through their entry IDs, and GetAllShoppingLists groups saved titles by department name for
 * viewing. Each method that runs a query catches exceptions, logs them through LogUtility and
 * returns what it had built, or false for saves.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using CyteRo.source.common.utility;
using CyteRo.source.common.dao;
using CyteRo.source.shopping.shoppinglist.beans;
using CyteRo.source.common.beans;
using CyteRo.source.shopping.shoppinglist.interfaces;
using CyteRo.source.recipe.common.beans;
using System.Data.SQLite;
using CyteRo.source.shopping.enums;

namespace CyteRo.source.shopping.shoppinglist.dao
{
    /// <summary>
    /// This class does the basic DAO functionality for building shopping lists.  It needs to gather all the 
    /// ingredients for recipes in a meal plan, gather all the ingredients in non-recipe food in a meal plan,
    /// combine those together, and then group them by grouping them.
    /// </summary>
    class ShoppingListDAO
    {
        /// <summary>
        /// Table names passed to CommonDAO.GetNewID so each generated key belongs to the right
        /// table; the SQL strings spell the table names out themselves.
        /// </summary>
        private const String TABLE_SHOPPING_LISTS = "shopping_lists";
        private const String TABLE_SHOPPING_LIST_ENTRIES = "shopping_list_entries";
        private const String TABLE_SHOPPING_LIST_ENTRY_RECIPE_INGREDIENTS = "shopping_list_entry_recipe_ingredients";
        private const String TABLE_SHOPPING_LIST_ENTRY_REMIND_ME_ITEMS = "shopping_list_entry_remind_me_items";
        /// <summary>
        /// Private constructor: every member is static, so the class is used without instances.
        /// </summary>
        private ShoppingListDAO() { }

        #region Data methods to build shopping lists from stored data and convert to working data
        /// <summary>
        /// Converts a plain ol' recipe item to a shopping list recipe item.
        /// </summary>
        /// <param name="recipeItem">The plain ol' recipeItem.</param>
        /// <returns>Returns a shopping list recipe item.</returns>
        public static ShoppingListRecipe BuildShoppingListRecipe(RecipeItem recipeItem)
        {
            // Only the ID and display text are copied from the recipe item; DatePlanned is not set
            // here and must be filled by the caller if it is needed.
            return new ShoppingListRecipe() { RecipeID = recipeItem.ID, Name = recipeItem.Text };
        }

        /// <summary>
        /// Returns an observable collection of recipe meal plan items between the starting and ending date inclusive.
        /// </summary>
        /// <param name="startDate">The starting date.</param>
        /// <param name="endDate">The ending date.</param>
        /// <returns>Returns an observable collection of meal plan recipe items.</returns>
        public static ObservableCollection<ShoppingListRecipe> GetRecipesForDateRange(DateTime startDate, DateTime endDate)
        {
            // Each planned recipe becomes a ShoppingListRecipe carrying its plan date, which
            // SaveShoppingListRecipes later stores as date_planned.
            ObservableCollection<ShoppingListRecipe> list = new ObservableCollection<ShoppingListRecipe>();
            try
            {
                using (SQLiteConnection connection = CommonUtility.GetConnection())
                {
                    StringBuilder commandString = new StringBuilder();
                    // One row per recipe per planned meal, so a recipe planned on three different
                    // days appears three times, each with its own date.
                    commandString.Append("select r.recipe_id recipe_id, ");
                    commandString.Append("       r.recipe_name recipe_name, ");
                    commandString.Append("       pm.plan_date plan_date ");
                    commandString.Append("from planned_meals pm ");
                    commandString.Append("inner join planned_recipes pr on pm.meal_plan_id = pr.meal_plan_id ");
                    commandString.Append("inner join recipes r on pr.recipe_id = r.recipe_id ");
                    // BETWEEN includes both the start and the end date.
                    commandString.Append("where pm.plan_date between @start_date and @end_date ");
                    // Sorts by the third and second selected columns: plan_date first, then
                    // recipe_name within a day.
                    commandString.Append("order by 3, 2 ");
                    using (SQLiteCommand sqlCommand = new SQLiteCommand(commandString.ToString(), connection))
                    {
                        sqlCommand.Parameters.Add(new SQLiteParameter("@start_date", startDate));
                        sqlCommand.Parameters.Add(new SQLiteParameter("@end_date", endDate));
                        using (SQLiteCustomDataReader reader = new SQLiteCustomDataReader(sqlCommand))
                        {
                            while (reader.Read())
                            {
                                ShoppingListRecipe recipe = new ShoppingListRecipe();
                                recipe.RecipeID = reader.GetString("recipe_id");
                                recipe.Name = reader.GetString("recipe_name");
                                recipe.DatePlanned = reader.GetDateTime("plan_date");
                                list.Add(recipe);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // On any failure the error is logged and the rows read so far are returned, so an
                // empty collection can mean either no planned recipes or a failed query.
                LogUtility.ProcessError(e);
            }
            return list;
        }

        /// <summary>
        /// Builds a shopping list for all ingredients within the specified time period, where only the ingredients 
        /// are entered in the list, so no information is associated with the ingredients.
        /// </summary>
        /// <param name="startDate">The beginning date.</param>
        /// <param name="endDate">The ending date.</param>
        /// <returns>Returns an observable collection of shopping list ingredients.</returns>
        public static ObservableCollection<ShoppingListEntry> BuildShoppingList(ShoppingListStore store, DateTime startDate, DateTime endDate)
        {
            // Ingredients are merged first-fit: each one joins the first existing entry whose
            // CanAdd accepts it, otherwise it starts a new entry. Entry order therefore follows
            // the order in which the query rows arrive, and the search is linear over all entries
            // built so far.
            ObservableCollection<ShoppingListEntry> list = new ObservableCollection<ShoppingListEntry>();
            // CompileShoppingListEntriesFromMealPlan logs its own database errors and returns a
            // partial or empty collection, so this loop never sees a query exception.
            foreach (ShoppingListIngredient ingredient in CompileShoppingListEntriesFromMealPlan(startDate, endDate))
            {
                // Stays null when no existing entry accepts the ingredient, which is the signal to
                // create a new entry below.
                ShoppingListEntry entry = null;
                foreach (ShoppingListEntry e in list)
                {
                    if (e.CanAdd(ingredient))
                    {
                        entry = e;
                        break;
                    }
                }
                if (entry == null)
                {
                    // The first ingredient of an entry goes through the constructor together with
                    // the store passed in; later matching ingredients are attached with AddSource.
                    entry = new ShoppingListEntry(store, ingredient);
                    list.Add(entry);
                }
                else
                {
                    entry.AddSource(ingredient);
                }
            }
            // Remind-me items are merged only after every meal-plan ingredient is placed, so an
            // item can join an ingredient entry or an earlier remind-me entry.
            foreach (ShoppingListRemindMeItem rem in RemindMeItemDAO.BuildRemindMeItems())
            {
                ShoppingListEntry entry = null;
                // An item with no ingredient ID never searches for a match and always gets its own
                // entry, even if another item or ingredient carries the same name.
                if (StringUtils.IsNotEmpty(rem.IngredientID))
                {
                    foreach (ShoppingListEntry e in list)
                    {
                        if (e.CanAdd(rem))
                        {
                            entry = e;
                            break;
                        }
                    }
                }
                if (entry == null)
                {
                    entry = new ShoppingListEntry(store, rem);
                    list.Add(entry);
                }
                else
                {
                    entry.AddSource(rem);
                }
            }
            // The entries are not grouped into departments yet; GroupEntriesIntoDepartments does
            // that as a separate step.
            return list;
        }

        /// <summary>
        /// Compiles the shopping list entries from the meal plan during the specified time period.
        /// </summary>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        /// <returns>Returns an observable collection of shopping list ingredients.</returns>
        private static ObservableCollection<ShoppingListIngredient> CompileShoppingListEntriesFromMealPlan(DateTime startDate, DateTime endDate)
        {
            // Collects recipe ingredients and non-recipe foods into one collection; recipe rows
            // are the ShoppingListRecipeIngredient subtype, so both kinds share this
            // ShoppingListIngredient collection.
            ObservableCollection<ShoppingListIngredient> list = new ObservableCollection<ShoppingListIngredient>();
            try
            {
                // First query: one row for each ingredient of each recipe in each planned meal
                // within the range, so the same ingredient can appear several times and is only
                // combined later by BuildShoppingList.
                StringBuilder commandString = new StringBuilder();
                commandString.Append("select pm.plan_date plan_date, ");
                commandString.Append("       riv.recipe_ingredient_id recipe_ingredient_id, ");
                commandString.Append("       r.recipe_id recipe_id, ");
                commandString.Append("       r.recipe_name recipe_name, ");
                commandString.Append("       riv.ingredient_id ingredient_id, ");
                commandString.Append("       riv.ingredient_name ingredient_name, ");
                commandString.Append("       riv.ingredient_stocked ingredient_stocked, ");
                commandString.Append("       riv.scale_uom_id scale_uom_id, ");
                commandString.Append("       riv.scale_uom scale_uom, ");
                commandString.Append("       riv.uom_id uom_id, ");
                commandString.Append("       riv.uom uom, ");
                // The amount is scaled to the planned servings as (planned servings × numerator) /
                // (denominator × recipe servings). For a recipe serving 4 that lists 3/2 cup,
                // planned for 6 servings, this gives 18/8, that is 2.25 cups; with no planned
                // servings the recipe's own 4 is used, giving 12/8, the unscaled 1.5.
                commandString.Append("       case when r.servings is null then 1 ");
                commandString.Append("            when pm.servings is null then r.servings ");
                commandString.Append("            else pm.servings end * riv.amount_numerator amount_numerator, ");
                // When the recipe has no serving count, both factors become 1 and the planned
                // servings are ignored, so the recipe amount is used as written. A decimal amount
                // is stored without a denominator, which counts as 1 here.
                commandString.Append("       ifnull(riv.amount_denominator, 1) * ifnull(r.servings, 1) amount_denominator, ");
                commandString.Append("       riv.scale_qty_numerator scale_qty_numerator, ");
                commandString.Append("       riv.scale_qty_denominator scale_qty_denominator, ");
                commandString.Append("       riv.department_id department_id ");
                commandString.Append("from planned_meals pm ");
                commandString.Append("inner join planned_recipes pr on pm.meal_plan_id = pr.meal_plan_id ");
                commandString.Append("inner join recipes r on pr.recipe_id = r.recipe_id ");
                commandString.Append("inner join recipe_ingredients_v riv on r.recipe_id = riv.recipe_id ");
                commandString.Append("where pm.plan_date between @start_date and @end_date ");
                // ifnull treats a missing non-purchased flag as 0, so only ingredients explicitly
                // flagged as non-purchased are left off the list.
                commandString.Append("  and ifnull(riv.ingredient_non_purchased, 0) = 0 ");
                using (SQLiteConnection connection = CommonUtility.GetConnection())
                {
                    using (SQLiteCommand sqlCommand = new SQLiteCommand(commandString.ToString(), connection))
                    {
                        sqlCommand.Parameters.Add(new SQLiteParameter("@start_date", startDate));
                        sqlCommand.Parameters.Add(new SQLiteParameter("@end_date", endDate));
                        using (SQLiteCustomDataReader reader = new SQLiteCustomDataReader(sqlCommand))
                        {
                            while (reader.Read())
                            {
                                // The recipe subtype carries the recipe ingredient ID, recipe
                                // link, scale quantity and department, which SaveShoppingListStore
                                // writes out when the entry is saved.
                                ShoppingListRecipeIngredient ingredient = new ShoppingListRecipeIngredient();
                                ingredient.RecipeIngredientID = reader.GetString("recipe_ingredient_id");
                                ingredient.RecipeID = reader.GetString("recipe_id");
                                ingredient.RecipeName = reader.GetString("recipe_name");
                                ingredient.PlannedDate = reader.GetDateTime("plan_date");
                                ingredient.IngredientID = reader.GetString("ingredient_id");
                                ingredient.IngredientName = reader.GetString("ingredient_name");
                                ingredient.IngredientStocked = reader.GetBoolean("ingredient_stocked");
                                // OriginalRecipeQuantity and Quantity are two separate Quantity
                                // objects built from the same scaled values; the original one is
                                // what SaveShoppingListStore stores and what
                                // PopulateSavedShoppingList rebuilds both from.
                                ingredient.OriginalRecipeQuantity = new Quantity(reader.GetNullableDouble("amount_numerator"), reader.GetNullableDouble("amount_denominator"));
                                ingredient.Quantity = new Quantity(reader.GetNullableDouble("amount_numerator"), reader.GetNullableDouble("amount_denominator"));
                                ingredient.ScaleQty = new Quantity(reader.GetNullableDouble("scale_qty_numerator"), reader.GetNullableDouble("scale_qty_denominator"));
                                ingredient.ScaleUomID = reader.GetString("scale_uom_id");
                                ingredient.ScaleUom = reader.GetString("scale_uom");
                                ingredient.UomID = reader.GetString("uom_id");
                                ingredient.Uom = reader.GetString("uom");
                                ingredient.DepartmentID = reader.GetString("department_id");
                                list.Add(ingredient);
                            }
                        }
                    }
                }
                // Second query: non-recipe foods planned in the range. They get no servings
                // scaling, department or scale quantity, and become plain ShoppingListIngredient
                // objects, which SaveShoppingListStore does not write as source rows.
                commandString = new StringBuilder();
                commandString.Append("select pm.plan_date plan_date, ");
                commandString.Append("       i.ingredient_id ingredient_id, ");
                commandString.Append("       i.ingredient_name ingredient_name, ");
                commandString.Append("       i.stocked stocked, ");
                commandString.Append("       pnrf.uom_id uom_id, ");
                commandString.Append("       u.uom uom, ");
                commandString.Append("       pnrf.amount_numerator amount_numerator, ");
                commandString.Append("       pnrf.amount_denominator amount_denominator ");
                commandString.Append("from planned_meals pm ");
                commandString.Append("inner join planned_non_recipe_food pnrf on pm.meal_plan_id = pnrf.meal_plan_id ");
                commandString.Append("inner join ingredients i on pnrf.ingredient_id = i.ingredient_id ");
                // The left join keeps a food whose unit ID matches no row in uoms; its Uom is then
                // read from a null column.
                commandString.Append("left outer join uoms u on pnrf.uom_id = u.uom_id ");
                commandString.Append("where pm.plan_date between @start_date and @end_date ");
                // Same non-purchased filter as above, here read directly from the ingredients
                // table.
                commandString.Append("  and ifnull(i.non_purchased, 0) = 0 ");
                using (SQLiteConnection connection = CommonUtility.GetConnection())
                {
                    using (SQLiteCommand sqlCommand = new SQLiteCommand(commandString.ToString(), connection))
                    {
                        sqlCommand.Parameters.Add(new SQLiteParameter("@start_date", startDate));
                        sqlCommand.Parameters.Add(new SQLiteParameter("@end_date", endDate));
                        using (SQLiteCustomDataReader reader = new SQLiteCustomDataReader(sqlCommand))
                        {
                            while (reader.Read())
                            {
                                ShoppingListIngredient ingredient = new ShoppingListIngredient();
                                ingredient.PlannedDate = reader.GetDateTime("plan_date");
                                ingredient.IngredientID = reader.GetString("ingredient_id");
                                ingredient.IngredientName = reader.GetString("ingredient_name");
                                ingredient.IngredientStocked = reader.GetBoolean("stocked");
                                ingredient.Quantity = new Quantity(reader.GetNullableDouble("amount_numerator"), reader.GetNullableDouble("amount_denominator"));
                                ingredient.UomID = reader.GetString("uom_id");
                                ingredient.Uom = reader.GetString("uom");
                                list.Add(ingredient);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Both queries share one try block: if the second fails, the recipe rows already
                // read by the first are still returned.
                LogUtility.ProcessError(e);
            }
            return list;
        }

        /// <summary>
        /// This method compiles shopping list entries from a recipe.
        /// </summary>
        /// <param name="recipe">The recipe.</param>
        /// <returns>Returns a list of shopping list ingredients.</returns>
        public static List<ShoppingListRecipeIngredient> CompileShoppingListEntriesFromRecipe(ShoppingListRecipe recipe)
        {
            // Rows for a single recipe with no meal plan behind them, so PlannedDate is left unset
            // on every ingredient.
            List<ShoppingListRecipeIngredient> list = new List<ShoppingListRecipeIngredient>();
            try
            {
                StringBuilder commandString = new StringBuilder();
                commandString.Append("select riv.recipe_ingredient_id recipe_ingredient_id, ");
                commandString.Append("       r.recipe_id recipe_id, ");
                commandString.Append("       r.recipe_name recipe_name, ");
                commandString.Append("       riv.ingredient_id ingredient_id, ");
                commandString.Append("       riv.ingredient_name ingredient_name, ");
                commandString.Append("       riv.ingredient_stocked ingredient_stocked, ");
                commandString.Append("       riv.scale_uom_id scale_uom_id, ");
                commandString.Append("       riv.scale_uom scale_uom, ");
                commandString.Append("       riv.uom_id uom_id, ");
                commandString.Append("       riv.uom uom, ");
                // Numerator and denominator are both multiplied by the recipe's servings, so the
                // value equals the written amount: 3/2 with 4 servings becomes 12/8, still 1.5.
                // The fraction has the same denominator the meal-plan query would produce, but no
                // planned servings can change the numerator.
                commandString.Append("       case when r.servings is null then 1 ");
                commandString.Append("            else r.servings end * riv.amount_numerator amount_numerator, ");
                commandString.Append("       ifnull(riv.amount_denominator, 1) * ifnull(r.servings, 1) amount_denominator, ");
                commandString.Append("       riv.scale_qty_numerator scale_qty_numerator, ");
                commandString.Append("       riv.scale_qty_denominator scale_qty_denominator, ");
                commandString.Append("       riv.department_id department_id ");
                commandString.Append("from recipes r ");
                commandString.Append("inner join recipe_ingredients_v riv on r.recipe_id = riv.recipe_id ");
                commandString.Append("where r.recipe_id = @recipe_id ");
                // Non-purchased ingredients are skipped here just as in the meal-plan query.
                commandString.Append("  and ifnull(riv.ingredient_non_purchased, 0) = 0 ");
                using (SQLiteConnection connection = CommonUtility.GetConnection())
                {
                    using (SQLiteCommand sqlCommand = new SQLiteCommand(commandString.ToString(), connection))
                    {
                        // A recipe ID that matches no recipe simply yields an empty list.
                        sqlCommand.Parameters.Add(new SQLiteParameter("@recipe_id", recipe.RecipeID));
                        using (SQLiteCustomDataReader reader = new SQLiteCustomDataReader(sqlCommand))
                        {
                            while (reader.Read())
                            {
                                ShoppingListRecipeIngredient ingredient = new ShoppingListRecipeIngredient();
                                ingredient.RecipeIngredientID = reader.GetString("recipe_ingredient_id");
                                ingredient.RecipeID = reader.GetString("recipe_id");
                                ingredient.RecipeName = reader.GetString("recipe_name");
                                ingredient.IngredientID = reader.GetString("ingredient_id");
                                ingredient.IngredientName = reader.GetString("ingredient_name");
                                ingredient.IngredientStocked = reader.GetBoolean("ingredient_stocked");
                                ingredient.OriginalRecipeQuantity = new Quantity(reader.GetNullableDouble("amount_numerator"), reader.GetNullableDouble("amount_denominator"));
                                ingredient.Quantity = new Quantity(reader.GetNullableDouble("amount_numerator"), reader.GetNullableDouble("amount_denominator"));
                                ingredient.ScaleQty = new Quantity(reader.GetNullableDouble("scale_qty_numerator"), reader.GetNullableDouble("scale_qty_denominator"));
                                ingredient.ScaleUomID = reader.GetString("scale_uom_id");
                                ingredient.ScaleUom = reader.GetString("scale_uom");
                                ingredient.UomID = reader.GetString("uom_id");
                                ingredient.Uom = reader.GetString("uom");
                                ingredient.DepartmentID = reader.GetString("department_id");
                                list.Add(ingredient);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtility.ProcessError(e);
            }
            return list;
        }
        #endregion

        #region Data methods to handle loading shopping list departments and grouping entries by department
        /// <summary>
        /// Builds a list of the shopping list departments ordered by names.
        /// </summary>
        /// <returns>An observable collection of shopping list departments.</returns>
        public static ObservableCollection<ShoppingListDepartment> GetShoppingListDepartments()
        {
            // Departments are returned in name order, the order in which
            // GroupEntriesIntoDepartments will later fill them.
            ObservableCollection<ShoppingListDepartment> list = new ObservableCollection<ShoppingListDepartment>();
            try
            {
                using (SQLiteConnection connection = CommonUtility.GetConnection())
                {
                    StringBuilder commandString = new StringBuilder();
                    commandString.Append("select d.department_id department_id, ");
                    commandString.Append("       d.department_name department_name ");
                    commandString.Append("from departments d ");
                    // Only departments not tied to a specific shopping list are loaded. This
                    // method adds no department of its own, while GroupEntriesIntoDepartments
                    // needs one with ID "-1" among those it receives.
                    commandString.Append("where d.shopping_list_id is null ");
                    commandString.Append("order by d.department_name ");
                    using (SQLiteCommand sqlCommand = new SQLiteCommand(commandString.ToString(), connection))
                    {
                        using (SQLiteCustomDataReader reader = new SQLiteCustomDataReader(sqlCommand))
                        {
                            while (reader.Read())
                            {
                                ShoppingListDepartment item = new ShoppingListDepartment();
                                item.DepartmentID = reader.GetString("department_id");
                                item.DepartmentName = reader.GetString("department_name");
                                list.Add(item);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtility.ProcessError(e);
            }
            return list;
        }

        /// <summary>
        /// Groups shopping list entries into their departments.
        /// </summary>
        /// <param name="departments">The list of departments.</param>
        /// <param name="entries">The list of entries.</param>
        public static void GroupEntriesIntoDepartments(ObservableCollection<ShoppingListDepartment> departments, ObservableCollection<ShoppingListEntry> entries)
        {
            // Keyed by department ID; a duplicate ID in departments makes Dictionary.Add throw
            // ArgumentException, which nothing here catches.
            Dictionary<String, ShoppingListDepartment> map = new Dictionary<string, ShoppingListDepartment>();
            foreach (ShoppingListDepartment department in departments)
            {
                map.Add(department.DepartmentID, department);
            }
            foreach (ShoppingListEntry entry in entries)
            {
                // An entry with a null or empty department ID is filed under "-1". Any key, "-1"
                // included, that is not among the departments makes the indexer throw
                // KeyNotFoundException.
                ShoppingListDepartment item = map[StringUtils.IsNotEmpty(entry.DepartmentID) ? entry.DepartmentID : "-1"];
                // The Contains check lets the method run again over the same entries without
                // adding duplicates; an entry already present keeps its DepartmentName, and an
                // entry is not removed from a department it was filed under before.
                if (!item.Entries.Contains(entry))
                {
                    entry.DepartmentName = item.DepartmentName;
                    item.Entries.Add(entry);
                }
            }
        }
        #endregion

        #region Data methods to store and retrieve shopping lists
        /// <summary>
        /// Encodes the state of the shopping list page into bytes that can be decoded later.
        /// </summary>
        /// <param name="state">The shopping list page state.</param>
        /// <returns>Returns an array of bytes.</returns>
        private static byte[] EncodeShoppingListPageState(ShoppingListPageState state)
        {
            // Serializes the whole object graph reachable from state into memory; the result is
            // only ever read back by DecodeShoppingListPageState.
            byte[] bytes;
            using (var ms = new MemoryStream())
            {
                // BinaryFormatter writes every object reachable from state, so each type in that
                // graph must be marked serializable or Serialize throws SerializationException.
                BinaryFormatter binaryFormatter = new BinaryFormatter();
                binaryFormatter.Serialize(ms, state);
                bytes = ms.ToArray();
            }
            return bytes;
        }
        
        /// <summary>
        /// This method gives back objects from an array of bytes that was encoded by the above method.  It is useful, for example,
        /// when you have to insert the objects into a database in a single column without having to create lookup tables.
        /// </summary>
        /// <param name="bytes">An array of bytes encoded by the above method.</param>
        /// <returns>Returns an array of deserialized objects.</returns>
        private static ShoppingListPageState DecodeShoppingListPageState(byte[] bytes)
        {
            ShoppingListPageState state = null;
            // Null or empty input gives null rather than an exception.
            if (bytes != null && bytes.Length > 0)
            {
                using (MemoryStream memStream = new MemoryStream(bytes))
                {
                    BinaryFormatter binForm = new BinaryFormatter();
                    // The cast throws InvalidCastException if the bytes hold an object of some
                    // other type.
                    state = (ShoppingListPageState)binForm.Deserialize(memStream);
                }
            }
            return state;
        }

        /// <summary>
        /// This method clones a shopping list page state.
        /// </summary>
        /// <param name="state">The shopping list page state to clone.</param>
        /// <returns>Returns a cloned shopping list page state.</returns>
        public static ShoppingListPageState Clone(ShoppingListPageState state)
        {
            // The round trip through bytes yields a deep copy: no object in the result is shared
            // with state, and fields marked NonSerialized come back at their default values.
            return DecodeShoppingListPageState(EncodeShoppingListPageState(state));
        }

        /// <summary>
        /// This method saves a shopping list.
        /// </summary>
        /// <param name="state">The saved shopping list page state describing the current lists of stores and recipes.</param>
        /// <returns>Returns true if the list was saved properly; otherwise, returns false.</returns>
        public static Boolean SaveShoppingList(ShoppingListPageState state)
        {
            // success starts true so a state with no stores and no recipes still commits the
            // deletes, leaving nothing saved.
            Boolean success = true;
            try
            {
                using (SQLiteConnection connection = CommonUtility.GetConnection())
                {
                    // Everything from the deletes to the last insert runs in this one transaction,
                    // so any failure leaves the previously saved list untouched.
                    using (SQLiteTransaction trans = connection.BeginTransaction())
                    {
                        StringBuilder commandString = new StringBuilder();
                        // The two source tables and shopping_list_recipes are emptied completely,
                        // for every list, while entries and lists are deleted only where the list
                        // is a grocery list; entries of non-grocery lists stay.
                        commandString.Append("delete from shopping_list_entry_recipe_ingredients;");
                        commandString.Append("delete from shopping_list_entry_remind_me_items;");
                        // Child rows go before the rows they reference, and the entry delete finds
                        // grocery lists through shopping_lists, so it must run before those lists
                        // are removed.
                        commandString.Append("delete from shopping_list_entries where shopping_list_id in (select shopping_list_id from shopping_lists where is_grocery = 1);");
                        commandString.Append("delete from shopping_list_recipes;");
                        commandString.Append("delete from shopping_lists where is_grocery = 1;");
                        // All five deletes run as one multi-statement command inside the
                        // transaction.
                        using (SQLiteCustomCommand sqlCommand = new SQLiteCustomCommand(commandString.ToString(), connection, trans))
                        {
                            sqlCommand.ExecuteNonQuery();
                        }
                        // A store with an empty ID is skipped. Store1 and Store2 must not be null:
                        // a null store throws here, and the catch below turns that into false.
                        if (StringUtils.IsNotEmpty(state.Store1.ID))
                        {
                            success = SaveShoppingListStore(trans, state.Store1);
                        }
                        if (success && StringUtils.IsNotEmpty(state.Store2.ID))
                        {
                            success = SaveShoppingListStore(trans, state.Store2);
                        }
                        // Each step runs only if the steps before it succeeded; the first false
                        // skips the rest and rolls back.
                        if (success)
                        {
                            // Recipes are saved whether or not either store had an ID.
                            success = SaveShoppingListRecipes(trans, state.Recipes);
                        }
                        if (success)
                        {
                            trans.Commit();
                        }
                        else
                        {
                            trans.Rollback();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception leaves the using block without Commit, and disposing an uncommitted
                // SQLiteTransaction rolls it back.
                LogUtility.ProcessError(e);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// This method saves the specified shopping list store.
        /// </summary>
        /// <param name="trans">The transaction in which to save.</param>
        /// <param name="store">The store to save.</param>
        /// <returns>Returns true if the store was saved properly; otherwise, returns false.</returns>
        private static Boolean SaveShoppingListStore(SQLiteTransaction trans, ShoppingListStore store)
        {
            // Writes one grocery list row for the store, then one row per entry and one child row
            // per recipe-ingredient or remind-me source, all on the caller's transaction.
            try
            {
                StringBuilder commandString = new StringBuilder();
                commandString.Append("INSERT INTO shopping_lists (");
                commandString.Append("    shopping_list_id, store_name, store_id, is_grocery) ");
                commandString.Append("values (");
                commandString.Append("    @shopping_list_id, @store_name, @store_id, 1) ");
                // The list ID is generated through the same transaction that all inserts of this
                // save use.
                String shoppingListID = CommonDAO.GetNewID(trans, TABLE_SHOPPING_LISTS, "shopping_list_id");
                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(commandString.ToString(), trans.Connection, trans))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@shopping_list_id", shoppingListID));
                    cmd.Parameters.Add(new SQLiteParameter("@store_name", store.Name));
                    cmd.Parameters.Add(new SQLiteParameter("@store_id", store.ID));                  
                    cmd.ExecuteNonQuery();
                    // store.ShoppingListID is set as soon as the insert runs, before the
                    // transaction is committed.
                    store.ShoppingListID = shoppingListID;
                }
                commandString = new StringBuilder();
                commandString.Append("INSERT INTO shopping_list_entries (");
                commandString.Append("     entry_id, shopping_list_id, title, ");
                commandString.Append("     completed, entry_order, department_name, ");
                commandString.Append("     department_id, date_added, added_by_device) ");
                commandString.Append("values (");
                commandString.Append("     @entry_id, @shopping_list_id, @title, ");
                commandString.Append("     @completed, @entry_order, @department_name, ");
                commandString.Append("     @department_id, @date_added, @added_by_device) ");
                StringBuilder commandString2 = new StringBuilder();
                commandString2.Append("INSERT INTO shopping_list_entry_recipe_ingredients (");
                commandString2.Append("     entry_source_recipe_id, entry_id, recipe_ingredient_id, ");
                commandString2.Append("     plan_date, orig_recipe_qty_numerator, orig_recipe_qty_denominator) ");
                commandString2.Append("values (");
                commandString2.Append("     @entry_source_recipe_id, @entry_id, @recipe_ingredient_id, ");
                commandString2.Append("     @plan_date, @orig_recipe_qty_numerator, @orig_recipe_qty_denominator) ");
                StringBuilder commandString3 = new StringBuilder();
                commandString3.Append("INSERT INTO shopping_list_entry_remind_me_items (");
                commandString3.Append("     entry_source_remind_me_id, entry_id, remind_me_id) ");
                commandString3.Append("values (");
                commandString3.Append("     @entry_source_remind_me_id, @entry_id, @remind_me_id) ");
                using (SQLiteCustomCommand sqlCommand = new SQLiteCustomCommand(commandString.ToString(), trans.Connection, trans))
                {
                    using (SQLiteCustomCommand sqlCommand2 = new SQLiteCustomCommand(commandString2.ToString(), trans.Connection, trans))
                    {
                        using (SQLiteCustomCommand sqlCommand3 = new SQLiteCustomCommand(commandString3.ToString(), trans.Connection, trans))
                        {
                            // Each of the three insert commands is built once with empty
                            // parameters and reused, changing only the values for each row;
                            // @shopping_list_id stays fixed for the whole store.
                            sqlCommand.Parameters.Add(new SQLiteParameter("@entry_id"));
                            sqlCommand.Parameters.Add(new SQLiteParameter("@shopping_list_id", shoppingListID));
                            sqlCommand.Parameters.Add(new SQLiteParameter("@title"));
                            sqlCommand.Parameters.Add(new SQLiteParameter("@completed"));
                            sqlCommand.Parameters.Add(new SQLiteParameter("@entry_order"));
                            sqlCommand.Parameters.Add(new SQLiteParameter("@department_name"));
                            sqlCommand.Parameters.Add(new SQLiteParameter("@department_id"));
                            sqlCommand.Parameters.Add(new SQLiteParameter("@date_added"));
                            sqlCommand.Parameters.Add(new SQLiteParameter("@added_by_device"));

                            sqlCommand2.Parameters.Add(new SQLiteParameter("@entry_source_recipe_id"));
                            sqlCommand2.Parameters.Add(new SQLiteParameter("@entry_id"));                            
                            sqlCommand2.Parameters.Add(new SQLiteParameter("@recipe_ingredient_id"));
                            sqlCommand2.Parameters.Add(new SQLiteParameter("@plan_date"));
                            sqlCommand2.Parameters.Add(new SQLiteParameter("@orig_recipe_qty_numerator"));
                            sqlCommand2.Parameters.Add(new SQLiteParameter("@orig_recipe_qty_denominator"));

                            sqlCommand3.Parameters.Add(new SQLiteParameter("@entry_source_remind_me_id"));
                            sqlCommand3.Parameters.Add(new SQLiteParameter("@entry_id"));
                            sqlCommand3.Parameters.Add(new SQLiteParameter("@remind_me_id"));

                            // Device ID and timestamp are taken once, so every entry of this store
                            // gets the same date_added and added_by_device.
                            String deviceID = CommonUtility.GetDeviceID();
                            DateTime dateAdded = DateTime.Now;
                            // Running count across all departments, starting at 1, stored as
                            // entry_order; PopulateSavedShoppingList reads entries back in this
                            // order. A store with 3 entries in its first department and 2 in its
                            // second gets orders 1 to 5.
                            int i = 0;
                            foreach (ShoppingListDepartment department in store.EntriesByDept)
                            {
                                foreach (ShoppingListEntry entry in department.Entries)
                                {
                                    i++;
                                    String entryID = CommonDAO.GetNewID(trans, TABLE_SHOPPING_LIST_ENTRIES, "entry_id");
                                    // An entry counts as complete if it was checked off or needs
                                    // no purchase. Complete entries save EntryTextSourceQuantity
                                    // as their title, open ones EntryText;
                                    // PopulateSavedShoppingList later strips a leading quantity
                                    // from whichever title was saved.
                                    Boolean isComplete = entry.IsCompleted || !entry.NeedsPurchased;
                                    sqlCommand.Parameters["@entry_id"].Value = entryID;
                                    sqlCommand.Parameters["@title"].Value = isComplete ? entry.EntryTextSourceQuantity : entry.EntryText;
                                    // Stored as "1" or "0"; the loaders compare the column to 1
                                    // with GetLong.
                                    sqlCommand.Parameters["@completed"].Value = isComplete ? "1" : "0";
                                    sqlCommand.Parameters["@entry_order"].Value = i;
                                    sqlCommand.Parameters["@department_name"].Value = department.DepartmentName;
                                    // Department "-1", the bucket for entries without a
                                    // department, is stored as NULL instead of as a real
                                    // department ID.
                                    if (department.DepartmentID == "-1")
                                    {
                                        sqlCommand.Parameters["@department_id"].Value = DBNull.Value;
                                    }
                                    else
                                    {
                                        sqlCommand.Parameters["@department_id"].Value = department.DepartmentID;
                                    }
                                    sqlCommand.Parameters["@date_added"].Value = dateAdded;
                                    sqlCommand.Parameters["@added_by_device"].Value = deviceID;
                                    sqlCommand.ExecuteNonQuery();
                                    // Each source becomes a child row pointing at the entry
                                    // inserted just above, which is why the entry insert has to
                                    // run first.
                                    foreach (ShoppingListEntrySource source in entry.SourceList)
                                    {
                                        // ShoppingListRecipeIngredient is tested before
                                        // ShoppingListIngredient because recipe ingredients are
                                        // also ShoppingListIngredient objects, as
                                        // CompileShoppingListEntriesFromMealPlan shows; swapping
                                        // the two checks would send them to the branch that saves
                                        // nothing.
                                        if (source is ShoppingListRecipeIngredient)
                                        {
                                            Console.WriteLine("Source is ShoppingListRecipeIngredient: " + source.EntrySourceText);
                                            ShoppingListRecipeIngredient ingredient = (ShoppingListRecipeIngredient)source;
                                            String entrySourceRecipeID = CommonDAO.GetNewID(trans, TABLE_SHOPPING_LIST_ENTRY_RECIPE_INGREDIENTS, "entry_source_recipe_id");
                                            sqlCommand2.Parameters["@entry_source_recipe_id"].Value = entrySourceRecipeID;
                                             sqlCommand2.Parameters["@entry_id"].Value = entryID;
                                            sqlCommand2.Parameters["@recipe_ingredient_id"].Value = ingredient.RecipeIngredientID;
                                            sqlCommand2.Parameters["@plan_date"].Value = ingredient.PlannedDate;
                                            // The original quantity is stored as NumeratorOrValue
                                            // and Denominator, and on load becomes both the
                                            // Quantity and OriginalRecipeQuantity of the source.
                                            sqlCommand2.Parameters["@orig_recipe_qty_numerator"].Value = ingredient.OriginalRecipeQuantity.NumeratorOrValue;
                                            sqlCommand2.Parameters["@orig_recipe_qty_denominator"].Value = ingredient.OriginalRecipeQuantity.Denominator;
                                            sqlCommand2.ExecuteNonQuery();
                                        }
                                        else if (source is ShoppingListIngredient)
                                        {
                                            // Non-recipe foods get no row of their own; the entry
                                            // title is all that persists of them.
                                            Console.WriteLine("Source is ShoppingListIngredient: " + source.EntrySourceText);
                                            ShoppingListIngredient ingredient = (ShoppingListIngredient)source;
                                            // nothing to save
                                        }
                                        else if (source is ShoppingListRemindMeItem)
                                        {
                                            Console.WriteLine("Source is ShoppingListRemindMeItem: " + source.EntrySourceText);
                                            ShoppingListRemindMeItem remItem = (ShoppingListRemindMeItem)source;
                                            // Remind-me sources keep only the link to the
                                            // remind-me item; its name, ingredient and department
                                            // are joined back in when the list is loaded.
                                            String entrySourceRemindMeID = CommonDAO.GetNewID(trans, TABLE_SHOPPING_LIST_ENTRY_REMIND_ME_ITEMS, "entry_source_remind_me_id");
                                            sqlCommand3.Parameters["@entry_source_remind_me_id"].Value = entrySourceRemindMeID;
                                            sqlCommand3.Parameters["@entry_id"].Value = entryID;
                                            sqlCommand3.Parameters["@remind_me_id"].Value = remItem.ID;
                                            sqlCommand3.ExecuteNonQuery();
                                        }
                                        else
                                        {
                                            Console.WriteLine("Source is something else!: " + source.EntrySourceText);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                // Returning false makes SaveShoppingList roll back the whole save, including the
                // store row and entries already inserted here.
                Console.WriteLine("   ERROR! " + e.Message);
                LogUtility.ProcessError(e);
                return false;
            }
        }

        /// <summary>
        /// This method saves the specified shopping list recipes.
        /// </summary>
        /// <param name="trans">The transaction in which to save.</param>
        /// <param name="shoppingListRecipes">An observable collection of shopping list recipes.</param>
        /// <returns>Returns true if the recipes were saved properly; otherwise, returns false.</returns>
        private static Boolean SaveShoppingListRecipes(SQLiteTransaction trans, ObservableCollection<ShoppingListRecipe> shoppingListRecipes)
        {
            try
            {
                StringBuilder commandString = new StringBuilder();
                commandString.Append("INSERT INTO shopping_list_recipes (");
                commandString.Append("     shopping_list_recipe_id, recipe_id, date_planned) ");
                commandString.Append("values (");
                commandString.Append("     @shopping_list_recipe_id, @recipe_id, @date_planned) ");
                // One reused command inserts a row with a fresh ID for each recipe. An empty
                // collection inserts nothing and still returns true; a null collection throws in
                // the foreach and returns false.
                using (SQLiteCustomCommand sqlCommand = new SQLiteCustomCommand(commandString.ToString(), trans.Connection, trans))
                {
                    sqlCommand.Parameters.Add(new SQLiteParameter("@shopping_list_recipe_id"));
                    sqlCommand.Parameters.Add(new SQLiteParameter("@recipe_id"));
                    sqlCommand.Parameters.Add(new SQLiteParameter("@date_planned"));
                    foreach (ShoppingListRecipe recipe in shoppingListRecipes)
                    {
                        String shoppingListRecipeID = CommonDAO.GetNewID(trans, "shopping_list_recipes", "shopping_list_recipe_id");
                        sqlCommand.Parameters["@shopping_list_recipe_id"].Value = shoppingListRecipeID;
                        sqlCommand.Parameters["@recipe_id"].Value = recipe.RecipeID;
                        sqlCommand.Parameters["@date_planned"].Value = recipe.DatePlanned;
                        sqlCommand.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                LogUtility.ProcessError(e);
                return false;
            }
        }

        /// <summary>
        /// This method retrieves the last saved shopping list stored in the database.
        /// </summary>
        /// <returns>Returns the last saved shopping list page state that contains the last saved shopping list between the start and end date.</returns>
        public static ShoppingListPageState GetSavedShoppingList()
        {
            ShoppingListPageState state = new ShoppingListPageState();
            try
            {
                using (SQLiteConnection connection = CommonUtility.GetConnection())
                {
                    StringBuilder commandString = new StringBuilder();
                    // Only grocery lists, sorted by store name: the first row becomes Store1, the
                    // second Store2, and any further lists are ignored.
                    commandString.Append("select shopping_list_id, store_id, store_name ");
                    commandString.Append("from shopping_lists ");
                    commandString.Append("where is_grocery = 1 ");
                    commandString.Append("order by store_name ");
                    using (SQLiteCommand sqlCommand = new SQLiteCommand(commandString.ToString(), connection))
                    {
                        using (SQLiteCustomDataReader reader = new SQLiteCustomDataReader(sqlCommand))
                        {
                            if (reader.Read())
                            {
                                state.Store1 = new ShoppingListStore();
                                state.Store1.ID = reader.GetString("store_id");
                                state.Store1.Name = reader.GetString("store_name");
                                state.Store1.ShoppingListID = reader.GetString("shopping_list_id");
                            }
                            if (reader.Read())
                            {
                                state.Store2 = new ShoppingListStore();
                                state.Store2.ID = reader.GetString("store_id");
                                state.Store2.Name = reader.GetString("store_name");
                                state.Store2.ShoppingListID = reader.GetString("shopping_list_id");
                            }
                        }
                    }
                }
                // A store that was not found is replaced with an empty ShoppingListStore with its
                // departments, so callers can read Store1 and Store2 and file entries into them.
                if (state.Store1 != null)
                {
                    // PopulateSavedShoppingList gets its own connection and runs only after the
                    // reader and connection above have been disposed.
                    PopulateSavedShoppingList(state.Store1);
                }
                else
                {
                    state.Store1 = new ShoppingListStore();
                    state.Store1.GroupEntriesByDepartment();
                }
                if (state.Store2 != null)
                {
                    PopulateSavedShoppingList(state.Store2);
                }
                else
                {
                    state.Store2 = new ShoppingListStore();
                    state.Store2.GroupEntriesByDepartment();
                }
                // Recipes are read independently of the stores, so they load even when no grocery
                // list was saved.
                state.Recipes = GetShoppingListRecipes();
            }
            catch (Exception e)
            {
                // On failure the state keeps whatever was set before the exception, which may
                // leave either store or Recipes unset.
                LogUtility.ProcessError(e);
            }
            return state;
        }

        /// <summary>
        /// This method populates a shopping list from stored data.
        /// </summary>
        /// <param name="store">The store to populate, which is already supposed to have its shopping list id populated.</param>
        private static void PopulateSavedShoppingList(ShoppingListStore store)
        {
            try
            {
                // Maps saved entry IDs to the rebuilt entries so the source rows read below can be
                // attached to the right entry.
                Dictionary<String, ShoppingListEntry> map = new Dictionary<string,ShoppingListEntry>();
                using (SQLiteConnection connection = CommonUtility.GetConnection())
                {
                    StringBuilder commandString = new StringBuilder();
                    commandString.Append("select entry_id, title, completed, ");
                    commandString.Append("       entry_order, department_id, department_name ");
                    commandString.Append("from shopping_list_entries ");
                    commandString.Append("where shopping_list_id = @shopping_list_id ");
                    commandString.Append("order by entry_order ");
                    using (SQLiteCommand sqlCommand = new SQLiteCommand(commandString.ToString(), connection))
                    {
                        sqlCommand.Parameters.Add(new SQLiteParameter("@shopping_list_id", store.ShoppingListID));
                        using (SQLiteCustomDataReader reader = new SQLiteCustomDataReader(sqlCommand))
                        {
                            while (reader.Read())
                            {
                                // The saved title goes into IngredientName with its quantity
                                // prefix still on it; that prefix is stripped at the end, after
                                // the sources have been attached.
                                ShoppingListEntry entry = new ShoppingListEntry(store);
                                String entryID = reader.GetString("entry_id");
                                entry.IngredientName = reader.GetString("title");
                                // Any stored value other than 1 reads as not completed.
                                entry.IsCompleted = reader.GetLong("completed") == 1;
                                entry.DepartmentID = reader.GetString("department_id");
                                entry.DepartmentName = reader.GetString("department_name");
                                store.Entries.Add(entry);
                                map.Add(entryID, entry);
                            }
                        }
                    }
                    // Reads every recipe-ingredient source in the table, not only this store's;
                    // rows whose entry ID is not in map belong to the other list and are skipped.
                    commandString = new StringBuilder();
                    commandString.Append("select sleri.entry_source_recipe_id entry_source_recipe_id, ");
                    commandString.Append("       sleri.entry_id entry_id, ");
                    commandString.Append("       sleri.plan_date plan_date, ");
                    commandString.Append("       sleri.recipe_ingredient_id recipe_ingredient_id, ");
                    commandString.Append("       r.recipe_id recipe_id, ");
                    commandString.Append("       r.recipe_name recipe_name, ");
                    commandString.Append("       riv.ingredient_id ingredient_id, ");
                    commandString.Append("       riv.ingredient_name ingredient_name, ");
                    commandString.Append("       riv.ingredient_stocked ingredient_stocked, ");
                    commandString.Append("       riv.scale_uom_id scale_uom_id, ");
                    commandString.Append("       riv.scale_uom scale_uom, ");
                    commandString.Append("       riv.uom_id uom_id, ");
                    commandString.Append("       riv.uom uom, ");
                    commandString.Append("       sleri.orig_recipe_qty_numerator orig_recipe_qty_numerator, ");
                    commandString.Append("       sleri.orig_recipe_qty_denominator orig_recipe_qty_denominator, ");
                    commandString.Append("       riv.scale_qty_numerator scale_qty_numerator, ");
                    commandString.Append("       riv.scale_qty_denominator scale_qty_denominator, ");
                    commandString.Append("       riv.department_id department_id ");
                    commandString.Append("from shopping_list_entry_recipe_ingredients sleri ");
                    // The inner joins drop a source whose recipe ingredient or recipe no longer
                    // exists, so such an entry comes back with fewer sources.
                    commandString.Append("inner join recipe_ingredients_v riv on sleri.recipe_ingredient_id = riv.recipe_ingredient_id ");
                    commandString.Append("inner join recipes r on r.recipe_id = riv.recipe_id ");
                    using (SQLiteCommand sqlCommand = new SQLiteCommand(commandString.ToString(), connection))
                    {
                        using (SQLiteCustomDataReader reader = new SQLiteCustomDataReader(sqlCommand))
                        {
                            while (reader.Read())
                            {
                                ShoppingListRecipeIngredient ingredient = new ShoppingListRecipeIngredient();
                                // The saved source and entry IDs are kept on the ingredient; the
                                // entry ID is what finds its entry just below.
                                ingredient.ShoppingListEntrySourceRecipeID = reader.GetString("entry_source_recipe_id");
                                ingredient.ShoppingListEntryID = reader.GetString("entry_id");
                                ingredient.RecipeIngredientID = reader.GetString("recipe_ingredient_id");
                                ingredient.RecipeID = reader.GetString("recipe_id");
                                ingredient.RecipeName = reader.GetString("recipe_name");
                                ingredient.PlannedDate = reader.GetDateTime("plan_date");
                                ingredient.IngredientID = reader.GetString("ingredient_id");
                                ingredient.IngredientName = reader.GetString("ingredient_name");
                                ingredient.IngredientStocked = reader.GetBoolean("ingredient_stocked");
                                ingredient.OriginalRecipeQuantity = new Quantity(reader.GetNullableDouble("orig_recipe_qty_numerator"), reader.GetNullableDouble("orig_recipe_qty_denominator"));
                                // The stored original quantity seeds both Quantity and
                                // OriginalRecipeQuantity, as two separate objects.
                                ingredient.Quantity = new Quantity(reader.GetNullableDouble("orig_recipe_qty_numerator"), reader.GetNullableDouble("orig_recipe_qty_denominator"));
                                ingredient.ScaleQty = new Quantity(reader.GetNullableDouble("scale_qty_numerator"), reader.GetNullableDouble("scale_qty_denominator"));
                                ingredient.ScaleUomID = reader.GetString("scale_uom_id");
                                ingredient.ScaleUom = reader.GetString("scale_uom");
                                ingredient.UomID = reader.GetString("uom_id");
                                ingredient.Uom = reader.GetString("uom");
                                ingredient.DepartmentID = reader.GetString("department_id");
                                ShoppingListEntry entry;
                                if (map.TryGetValue(ingredient.ShoppingListEntryID, out entry))
                                {
                                    // InitializeFrom runs for every matching source, each time
                                    // before AddSource attaches it to the entry.
                                    entry.InitializeFrom(ingredient);
                                    entry.AddSource(ingredient);
                                }
                            }
                        }
                    }
                    // Remind-me sources are read the same way; the left joins keep items with no
                    // ingredient or department, leaving those names null.
                    commandString = new StringBuilder();
                    commandString.Append("select slermi.entry_source_remind_me_id entry_source_remind_me_id, ");
                    commandString.Append("       slermi.entry_id entry_id, ");
                    commandString.Append("       slermi.remind_me_id remind_me_id, ");
                    commandString.Append("       rmi.ingredient_id ingredient_id, ");
                    commandString.Append("       i.ingredient_name ingredient_name, ");
                    commandString.Append("       rmi.item_name item_name, ");
                    commandString.Append("       rmi.department_id department_id, ");
                    commandString.Append("       d.department_name department_name, ");
                    commandString.Append("       rmi.default_price default_price ");
                    commandString.Append("from shopping_list_entry_remind_me_items slermi ");
                    commandString.Append("inner join remind_me_items rmi on slermi.remind_me_id = rmi.remind_me_id ");
                    commandString.Append("left outer join ingredients i on rmi.ingredient_id = i.ingredient_id ");
                    commandString.Append("left outer join departments d on rmi.department_id = d.department_id ");
                    using (SQLiteCommand sqlCommand = new SQLiteCommand(commandString.ToString(), connection))
                    {
                        using (SQLiteCustomDataReader reader = new SQLiteCustomDataReader(sqlCommand))
                        {
                            while (reader.Read())
                            {
                                ShoppingListRemindMeItem item = new ShoppingListRemindMeItem();
                                item.ShoppingListEntrySourceRemindMeID = reader.GetString("entry_source_remind_me_id");
                                item.ShoppingListEntryID = reader.GetString("entry_id");
                                item.ID = reader.GetString("remind_me_id");
                                item.ItemName = reader.GetString("item_name");
                                item.IngredientID = reader.GetString("ingredient_id");
                                item.IngredientName = reader.GetString("ingredient_name");
                                item.DepartmentID = reader.GetString("department_id");
                                item.DepartmentName = reader.GetString("department_name");
                                // The default price is read as nullable, so an item without one
                                // carries null rather than zero.
                                item.DefaultPrice = reader.GetNullableDouble("default_price");
                                ShoppingListEntry entry;
                                if (map.TryGetValue(item.ShoppingListEntryID, out entry))
                                {
                                    entry.InitializeFrom(item);
                                    entry.AddSource(item);
                                }
                            }
                        }
                    }
                }
                // Removes the quantity prefix that SaveShoppingListStore wrote into the title, so
                // IngredientName holds the name alone. The rounded purchase quantity is tried
                // first, and a match skips the source quantity check; if it printed as "2" and the
                // title were "2 lemons", the name becomes "lemons". A title that starts with
                // neither prefix is kept whole.
                foreach (ShoppingListEntry entry in store.Entries)
                {
                    if (entry.NeedPurchaseQuantityRounded != null)
                    {
                        if (entry.IngredientName.StartsWith(entry.NeedPurchaseQuantityRounded.ToString() + " "))
                        {
                            entry.IngredientName = entry.IngredientName.Substring((entry.NeedPurchaseQuantityRounded.ToString() + " ").Length);
                            continue;
                        }
                    }
                    if (entry.SourceQuantity.HasValue && entry.IngredientName.StartsWith(entry.SourceQuantity.FormattedValue + " "))
                    {
                        entry.IngredientName = entry.IngredientName.Substring((entry.SourceQuantity.FormattedValue + " ").Length);
                    }
                }
                // Groups the rebuilt entries by department; if anything above throws, this call is
                // skipped and the store keeps its loaded entries ungrouped.
                store.GroupEntriesByDepartment();
            }
            catch (Exception e)
            {
                LogUtility.ProcessError(e);
            }
        }

        /// <summary>
        /// This method retrieves shopping list recipes.
        /// </summary>
        /// <returns>Returns an observable collection of shopping list recipes.</returns>
        private static ObservableCollection<ShoppingListRecipe> GetShoppingListRecipes()
        {
            ObservableCollection<ShoppingListRecipe> list = new ObservableCollection<ShoppingListRecipe>();
            try
            {
                using (SQLiteConnection connection = CommonUtility.GetConnection())
                {
                    // Reads every saved recipe, since SaveShoppingList deletes the whole table
                    // before inserting the current set; rows whose recipe has been deleted are
                    // dropped by the inner join, and results come in planned-date order.
                    StringBuilder commandString = new StringBuilder();
                    commandString.Append("select slr.shopping_list_recipe_id shopping_list_recipe_id, ");
                    commandString.Append("       slr.recipe_id recipe_id, ");
                    commandString.Append("       r.recipe_name recipe_name, ");
                    commandString.Append("       slr.date_planned date_planned ");
                    commandString.Append("from shopping_list_recipes slr ");
                    commandString.Append("inner join recipes r on slr.recipe_id = r.recipe_id ");
                    commandString.Append("order by date_planned ");
                    using (SQLiteCommand sqlCommand = new SQLiteCommand(commandString.ToString(), connection))
                    {
                        using (SQLiteCustomDataReader reader = new SQLiteCustomDataReader(sqlCommand))
                        {
                            while (reader.Read())
                            {
                                ShoppingListRecipe recipe = new ShoppingListRecipe();
                                recipe.RecipeID = reader.GetString("recipe_id");
                                recipe.Name = reader.GetString("recipe_name");
                                recipe.DatePlanned = reader.GetDateTime("date_planned");
                                list.Add(recipe);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtility.ProcessError(e);
            }
            return list;
        }
        #endregion

        #region Data methods to load shopping list for shopping list item viewing
        /// <summary>
        /// This method gets a list of all shopping lists.
        /// </summary>
        /// <returns>Returns an observable collection of shopping list stores, each populated (or not) with all the appropriate departments and entries.</returns>
        public static ObservableCollection<ShoppingListStore> GetAllShoppingLists(ShoppingListItemViewMode mode)
        {
            ObservableCollection<ShoppingListStore> list = new ObservableCollection<ShoppingListStore>();
            try
            {
                using (SQLiteConnection connection = CommonUtility.GetConnection())
                {
                    StringBuilder commandString = new StringBuilder();
                    // Every saved list, grocery or not, sorted by store name regardless of case.
                    commandString.Append("select shopping_list_id, store_id, store_name ");
                    commandString.Append("from shopping_lists ");
                    commandString.Append("order by lower(store_name) ");
                    using (SQLiteCommand sqlCommand = new SQLiteCommand(commandString.ToString(), connection))
                    {
                        using (SQLiteCustomDataReader reader = new SQLiteCustomDataReader(sqlCommand))
                        {
                            while (reader.Read())
                            {
                                ShoppingListStore store = new ShoppingListStore();
                                store.ID = reader.GetString("store_id");
                                store.Name = reader.GetString("store_name");
                                store.ShoppingListID = reader.GetString("shopping_list_id");
                                // Each store is filled while this reader is still open, through
                                // the connection PopulateDepartmentsAndEntries gets from
                                // CommonUtility.GetConnection.
                                PopulateDepartmentsAndEntries(store, mode);
                                list.Add(store);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors inside PopulateDepartmentsAndEntries are caught there, so only a failure
                // of this query itself stops the loop early.
                LogUtility.ProcessError(e);
            }
            return list;
        }

        /// <summary>
        /// This method populates the specified shopping list store with all its entries and departments.
        /// </summary>
        /// <param name="list">The list.</param>
        private static void PopulateDepartmentsAndEntries(ShoppingListStore list, ShoppingListItemViewMode mode)
        {
            try
            {
                using (SQLiteConnection connection = CommonUtility.GetConnection())
                {
                    StringBuilder commandString = new StringBuilder();
                    commandString.Append("SELECT entry_id, title, ");
                    commandString.Append("       completed, entry_order, department_name, ");
                    commandString.Append("       store_name, shopping_list_id ");
                    commandString.Append("FROM shopping_list_entries_v1 ");
                    // WHERE 1=1 lets each optional filter below start with AND, whichever of them
                    // end up being added.
                    commandString.Append("WHERE 1=1 ");
                    List<SQLiteParameter> parameters = new List<SQLiteParameter>();
                    // AllItems adds no completion filter; AlreadyGot selects completed = "1" and
                    // any other mode selects "0".
                    if (mode != ShoppingListItemViewMode.AllItems)
                    {
                        commandString.Append("AND completed = @completed ");
                        parameters.Add(new SQLiteParameter("@completed", mode == ShoppingListItemViewMode.AlreadyGot ? "1" : "0"));
                    }
                    // A store marked IsAll skips the list filter and so collects entries from
                    // every list, limited only by the grocery and completion filters.
                    if (!list.IsAll)
                    {
                        commandString.Append("AND shopping_list_id = @shopping_list_id ");
                        parameters.Add(new SQLiteParameter("@shopping_list_id", list.ShoppingListID));
                    }
                    // A null IsGrocery leaves grocery and non-grocery lists mixed; true or false
                    // keeps only one kind.
                    if (list.IsGrocery != null)
                    {
                        commandString.Append("AND is_grocery = @is_grocery ");
                        parameters.Add(new SQLiteParameter("@is_grocery", list.IsGrocery.Value ? "1" : "0"));
                    }
                    commandString.Append("ORDER BY entry_order ");
                    using (SQLiteCommand sqlCommand = new SQLiteCommand(commandString.ToString(), connection))
                    {
                        // Parameters were collected only for the filters that were appended,
                        // keeping the SQL and its parameter list in step.
                        sqlCommand.Parameters.AddRange(parameters.ToArray());
                        using (SQLiteCustomDataReader reader = new SQLiteCustomDataReader(sqlCommand))
                        {
                            // Departments are keyed by name, not ID, and are created in the order
                            // their first entry appears by entry_order, so EntriesByDept follows
                            // entry order rather than name order. With IsAll set, same-named
                            // departments from different lists merge into one.
                            Dictionary<String, ShoppingListDepartment> deptMap = new Dictionary<String, ShoppingListDepartment>();
                            while (reader.Read())
                            {
                                ShoppingListEntry entry = new ShoppingListEntry(list);
                                String entryID = reader.GetString("entry_id");
                                // The title is used as saved, quantity prefix included; unlike
                                // PopulateSavedShoppingList, no sources are loaded and nothing is
                                // stripped.
                                entry.IngredientName = reader.GetString("title");
                                entry.IsCompleted = reader.GetLong("completed") == 1;
                                entry.DepartmentName = reader.GetString("department_name");
                                list.Entries.Add(entry);
                                ShoppingListDepartment department = null;
                                deptMap.TryGetValue(entry.DepartmentName, out department);
                                if (department == null)
                                {
                                    department = new ShoppingListDepartment();
                                    department.Store = list;
                                    department.DepartmentName = entry.DepartmentName;
                                    // Each department is linked to this store and appended to
                                    // EntriesByDept the first time its name is seen.
                                    list.EntriesByDept.Add(department);
                                    deptMap.Add(department.DepartmentName, department);
                                }
                                department.Entries.Add(entry);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // On failure the store keeps the entries and departments added before the error.
                LogUtility.ProcessError(e);
            }
        }
        #endregion
    }
}
