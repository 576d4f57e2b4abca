/*
 * Reads, saves and deletes catalog ingredients, resolves typed ingredient names to IDs for recipe
 * saving, lists where an ingredient is used and which purchasing units it has, and inserts shared
 * departments. Each read builds one SQL statement, runs it on a fresh connection and maps each row
 * to a bean; errors are logged and the rows read so far are returned. Writes that take a
 * transaction leave commit or rollback to the caller and signal failure by false or null.
 * SaveIngredient opens and finishes its own transaction, while the single-column updates and the
 * delete run on a plain connection.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Linq;
using System.Text;

using CyteRo.source.common.beans;
using CyteRo.source.common.dao;
using CyteRo.source.common.utility;
using CyteRo.source.recipe.ingredients.view.beans;
using CyteRo.source.shopping.grocery.dao;
using CyteRo.source.shopping.shoppinglist.beans;

namespace CyteRo.source.recipe.ingredients.dao
{
    /// <summary>
    /// Data access for the ingredient catalog and the departments ingredients are filed under.
    /// Every method opens its own connection or works in the transaction the caller passes.
    /// </summary>
    public class IngredientDAO
    {
        /// <summary>
        /// Filter for GetIngredients; Used and Unused look only at recipe ingredient lines, not at
        /// side dishes, meal plans or remind me items.
        /// </summary>
        public enum IngredientFilterMode
        {
            All,
            Used,
            Unused
        }

        /// <summary>
        /// Private so the class is only used through its static methods.
        /// </summary>
        private IngredientDAO()
        {
        }

        #region Ingredients

        /// <summary>
        /// Used and Unused split the catalog by whether any recipe lists the ingredient.
        /// </summary>
        public static ObservableCollection<Ingredient> GetIngredients(IngredientFilterMode filterMode)
        {
            switch (filterMode)
            {
                case IngredientFilterMode.Used:
                    // The clause text is spliced in after the department join, so it must begin
                    // with "where" and end with a space before "order by".
                    return GetIngredients("where i.ingredient_id in (select ingredient_id from recipe_ingredients) ", null);
                case IngredientFilterMode.Unused:
                    return GetIngredients("where i.ingredient_id not in (select ingredient_id from recipe_ingredients) ", null);
                default:
                    return GetIngredients("", null);
            }
        }

        /// <summary>
        /// Returns null when no ingredient has the ID.
        /// </summary>
        public static Ingredient GetIngredient(String ingredientID)
        {
            // The clause uses the @ingredient_id placeholder, which the private overload binds
            // because the ID argument is not null. FirstOrDefault also gives null when the query
            // failed and was logged.
            return GetIngredients("where i.ingredient_id = @ingredient_id ", ingredientID).FirstOrDefault();
        }

        /// <summary>
        /// Errors are logged and give the rows read so far, sorted by name ignoring case.
        /// </summary>
        private static ObservableCollection<Ingredient> GetIngredients(String whereClause, String ingredientID)
        {
            // Created before the try so callers always get a collection.
            ObservableCollection<Ingredient> ingredients = new ObservableCollection<Ingredient>();

            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sql = new StringBuilder();
                    sql.Append("select i.ingredient_id ingredient_id, ");
                    sql.Append("       i.ingredient_name ingredient_name, ");
                    sql.Append("       i.non_purchased non_purchased, ");
                    sql.Append("       i.stocked stocked, ");
                    sql.Append("       i.department_id department_id, ");
                    sql.Append("       d.department_name department_name ");
                    sql.Append("from ingredients i ");
                    // Outer join so an ingredient with no department is still listed, with a null
                    // department name.
                    sql.Append("left outer join departments d on i.department_id = d.department_id ");
                    // Empty for all ingredients; otherwise one of the where clauses built by the
                    // public overloads.
                    sql.Append(whereClause);
                    // lower() makes the sort ignore case, so "apple", "Banana", "cherry" come out
                    // in that order rather than with "Banana" first.
                    sql.Append("order by lower(i.ingredient_name) ");

                    using (SQLiteCommand cmd = new SQLiteCommand(sql.ToString(), conn))
                    {
                        // Only the by-ID clause has a placeholder, so the parameter is added only
                        // when an ID is given; the filter modes pass null.
                        if (ingredientID != null)
                        {
                            cmd.Parameters.Add(new SQLiteParameter("@ingredient_id", ingredientID));
                        }

                        using (SQLiteCustomDataReader rdr = new SQLiteCustomDataReader(cmd))
                        {
                            while (rdr.Read())
                            {
                                Ingredient ingredient = new Ingredient();
                                ingredient.ID = rdr.GetString("ingredient_id");
                                ingredient.Name = rdr.GetString("ingredient_name");
                                ingredient.NonPurchased = rdr.GetBoolean("non_purchased");
                                ingredient.Stocked = rdr.GetBoolean("stocked");
                                ingredient.DepartmentID = rdr.GetString("department_id");
                                ingredient.DepartmentName = rdr.GetString("department_name");
                                ingredients.Add(ingredient);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                LogUtility.ProcessError(exc);
            }

            return ingredients;
        }

        /// <summary>
        /// A department typed by name only is looked up or created in the same transaction, so a
        /// failed save also drops a department it created.
        /// </summary>
        public static bool SaveIngredient(Ingredient ingredient)
        {
            // Starts true so an ingredient that needs no department lookup goes straight to the
            // insert or update.
            bool success = true;

            using (SQLiteConnection conn = CommonUtility.GetConnection())
            {
                using (SQLiteTransaction trans = conn.BeginTransaction())
                {
                    // A department is resolved only when a name was typed and no ID is set; an
                    // ingredient that already has a department ID keeps it.
                    if (StringUtils.IsNotEmpty(ingredient.DepartmentName) && StringUtils.IsEmpty(ingredient.DepartmentID))
                    {
                        ingredient.DepartmentID = GroceryStoreDAO.LookupOrCreateDepartment(trans, ingredient.DepartmentName);
                        // An empty ID back from the lookup stops the save before the ingredient
                        // row is touched.
                        success = StringUtils.IsNotEmpty(ingredient.DepartmentID);
                    }

                    if (success)
                    {
                        // The ID picks the statement: an ingredient loaded from the table is
                        // updated, a new one inserted.
                        success = StringUtils.IsNotEmpty(ingredient.ID) ? UpdateIngredient(trans, ingredient) : InsertIngredient(trans, ingredient);
                    }

                    // Commit only when every step succeeded; any false rolls back the department
                    // and ingredient changes together.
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

            return success;
        }

        /// <summary>
        /// The new ID is set on the ingredient only after the insert ran.
        /// </summary>
        private static bool InsertIngredient(SQLiteTransaction trans, Ingredient ingredient)
        {
            try
            {
                StringBuilder sql = new StringBuilder();
                sql.Append("insert into ingredients ( ");
                sql.Append("     ingredient_id, ingredient_name, non_purchased, ");
                sql.Append("     stocked, department_id) ");
                sql.Append("values (");
                sql.Append("     @ingredient_id, @ingredient_name, @non_purchased, ");
                sql.Append("     @stocked, @department_id) ");

                // The ID comes from CommonDAO in the caller's transaction.
                String ingredientID = CommonDAO.GetNewID(trans, "ingredients", "ingredient_id");

                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sql.ToString(), trans.Connection, trans))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@ingredient_id", ingredientID));
                    cmd.Parameters.Add(new SQLiteParameter("@ingredient_name", ingredient.Name));
                    // Booleans are passed as bool parameters; GetIngredients reads them back with
                    // GetBoolean.
                    cmd.Parameters.Add(new SQLiteParameter("@non_purchased", ingredient.NonPurchased));
                    cmd.Parameters.Add(new SQLiteParameter("@stocked", ingredient.Stocked));
                    cmd.Parameters.Add(new SQLiteParameter("@department_id", ingredient.DepartmentID));
                    cmd.ExecuteNonQuery();

                    ingredient.ID = ingredientID;
                }

                return true;
            }
            catch (Exception exc)
            {
                LogUtility.ProcessError(exc);
                return false;
            }
        }

        /// <summary>
        /// Updates the four editable columns by ID. The row count is not read, so the result is
        /// true whenever the statement runs.
        /// </summary>
        private static bool UpdateIngredient(SQLiteTransaction trans, Ingredient ingredient)
        {
            try
            {
                StringBuilder sql = new StringBuilder();
                sql.Append("update ingredients set ");
                sql.Append("     ingredient_name = @ingredient_name, ");
                sql.Append("     non_purchased = @non_purchased, ");
                sql.Append("     stocked = @stocked, ");
                sql.Append("     department_id = @department_id ");
                sql.Append("where ingredient_id = @ingredient_id ");

                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sql.ToString(), trans.Connection, trans))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@ingredient_name", ingredient.Name));
                    cmd.Parameters.Add(new SQLiteParameter("@non_purchased", ingredient.NonPurchased));
                    cmd.Parameters.Add(new SQLiteParameter("@stocked", ingredient.Stocked));
                    cmd.Parameters.Add(new SQLiteParameter("@department_id", ingredient.DepartmentID));
                    cmd.Parameters.Add(new SQLiteParameter("@ingredient_id", ingredient.ID));
                    cmd.ExecuteNonQuery();
                }

                return true;
            }
            catch (Exception exc)
            {
                LogUtility.ProcessError(exc);
                return false;
            }
        }

        /// <summary>
        /// An ingredient still named by a recipe, side dish, planned meal or remind me item is kept
        /// and the user told why. Otherwise its purchasing units, with their conversions, prices and
        /// store preferences, go with it.
        /// </summary>
        public static bool DeleteIngredient(String ingredientID)
        {
            try
            {
                StringBuilder sql = new StringBuilder();
                sql.Append("select ingredient_name from ingredients i ");
                // Positional placeholder, filled by LookupSingleValue's value argument.
                sql.Append("where ingredient_id = ? ");
                sql.Append("  and (exists (select 1 from recipe_ingredients where ingredient_id = i.ingredient_id) ");
                sql.Append("       or exists (select 1 from recipe_side_dishes where side_ingredient_id = i.ingredient_id) ");
                sql.Append("       or exists (select 1 from planned_non_recipe_food where ingredient_id = i.ingredient_id) ");
                sql.Append("       or exists (select 1 from remind_me_items where ingredient_id = i.ingredient_id)) ");
                // The name comes back only when the ingredient exists and at least one of the four
                // tables names it. Null means unused or not found, and either way the delete goes
                // ahead.
                String usedName = (String)CommonDAO.LookupSingleValue(sql.ToString(), ingredientID);
                if (usedName != null)
                {
                    DialogUtility.ShowError("Cannot Delete Ingredient", usedName + " is used by a recipe, a meal plan or a remind me item, so it cannot be deleted.");
                    return false;
                }

                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    sql = new StringBuilder();
                    // Prices and shopping preferences point at the ingredient's purchasing units,
                    // so they are deleted before purchasing_uoms: if they ran later, their
                    // subqueries would find no units and leave the rows behind.
                    sql.Append("delete from grocery_store_pricing where purchasing_uom_id in (select purchasing_uom_id from purchasing_uoms where ingredient_id = @ingredient_id); ");
                    // Preferences are removed whether they are tied to the ingredient directly or
                    // through one of its purchasing units.
                    sql.Append("delete from grocery_shopping_preferences where ingredient_id = @ingredient_id ");
                    sql.Append("   or purchasing_uom_id in (select purchasing_uom_id from purchasing_uoms where ingredient_id = @ingredient_id); ");
                    sql.Append("delete from purchasing_conversions where ingredient_id = @ingredient_id; ");
                    sql.Append("delete from purchasing_uoms where ingredient_id = @ingredient_id; ");
                    // The ingredient row goes last, after every row that refers to it.
                    sql.Append("delete from ingredients where ingredient_id = @ingredient_id ");

                    using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sql.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@ingredient_id", ingredientID));
                        cmd.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception exc)
            {
                LogUtility.ProcessError(exc);
                return false;
            }
        }

        /// <summary>
        /// Matches the name ignoring case; with no match an ingredient of that name is created.
        /// Returns null when creation fails.
        /// </summary>
        public static String LookupOrCreateIngredient(SQLiteTransaction trans, String ingredientName)
        {
            // Both sides are lowered, so "Flour" finds a stored "flour" and no second ingredient
            // is made.
            String ingredientID = (String)CommonDAO.LookupSingleValue(trans,
                "select ingredient_id from ingredients where lower(ingredient_name) = ?",
                ingredientName.ToLower());

            // With no match, a new ingredient is inserted with only its name set, inside the
            // caller's transaction so a rollback removes it too.
            if (StringUtils.IsEmpty(ingredientID))
            {
                Ingredient ingredient = new Ingredient();
                ingredient.Name = ingredientName;
                if (InsertIngredient(trans, ingredient))
                {
                    // Left null when the insert fails, which AutoCreateIngredientDependencies
                    // reports as an error.
                    ingredientID = ingredient.ID;
                }
            }

            return ingredientID;
        }

        /// <summary>
        /// Writes one column on its own connection, outside any transaction.
        /// </summary>
        public static bool SaveStocked(String ingredientID, bool stocked)
        {
            return UpdateIngredientColumn(ingredientID, "stocked", stocked);
        }

        /// <summary>
        /// A null department leaves the ingredient in no department.
        /// </summary>
        public static bool SaveDepartment(String ingredientID, String departmentID)
        {
            return UpdateIngredientColumn(ingredientID, "department_id", departmentID);
        }

        /// <summary>
        /// columnName goes into the SQL text as written, and the two callers pass fixed names; the
        /// value and the ID are bound as parameters.
        /// </summary>
        private static bool UpdateIngredientColumn(String ingredientID, String columnName, object value)
        {
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sql = new StringBuilder();
                    sql.Append("update ingredients set " + columnName + " = @value ");
                    sql.Append("where ingredient_id = @ingredient_id ");

                    using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sql.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@value", value));
                        cmd.Parameters.Add(new SQLiteParameter("@ingredient_id", ingredientID));
                        cmd.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception exc)
            {
                LogUtility.ProcessError(exc);
                return false;
            }
        }

        #endregion

        #region Ingredient details

        /// <summary>
        /// One line per recipe ingredient row naming the ingredient, by recipe name.
        /// </summary>
        public static ObservableCollection<IngredientRecipeUsage> GetRecipesUsingIngredient(String ingredientID)
        {
            ObservableCollection<IngredientRecipeUsage> usages = new ObservableCollection<IngredientRecipeUsage>();

            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sql = new StringBuilder();
                    sql.Append("select r.recipe_name recipe_name, ");
                    sql.Append("       ri.amount_numerator amount_numerator, ");
                    sql.Append("       ri.amount_denominator amount_denominator, ");
                    sql.Append("       ri.scale_qty_numerator scale_qty_numerator, ");
                    sql.Append("       ri.scale_qty_denominator scale_qty_denominator, ");
                    sql.Append("       su.uom scale_uom, ");
                    sql.Append("       u.uom uom ");
                    sql.Append("from recipe_ingredients ri ");
                    // Inner join, so a line whose recipe row is missing is left out; a recipe
                    // listing the ingredient on two lines appears twice.
                    sql.Append("inner join recipes r on ri.recipe_id = r.recipe_id ");
                    sql.Append("left outer join uoms u on ri.uom_id = u.uom_id ");
                    sql.Append("left outer join uoms su on ri.scale_uom_id = su.uom_id ");
                    sql.Append("where ri.ingredient_id = @ingredient_id ");
                    // Sorted by recipe name, ignoring case.
                    sql.Append("order by lower(r.recipe_name) ");

                    using (SQLiteCommand cmd = new SQLiteCommand(sql.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@ingredient_id", ingredientID));

                        using (SQLiteCustomDataReader rdr = new SQLiteCustomDataReader(cmd))
                        {
                            while (rdr.Read())
                            {
                                // One usage per line, with amount, scale quantity and units; the
                                // ingredient's name is not read, since the caller asked by ID.
                                IngredientRecipeUsage usage = new IngredientRecipeUsage();
                                usage.RecipeName = rdr.GetString("recipe_name");
                                usage.Quantity = new Quantity(rdr.GetNullableDouble("amount_numerator"), rdr.GetNullableDouble("amount_denominator"));
                                usage.ScaleQty = new Quantity(rdr.GetNullableDouble("scale_qty_numerator"), rdr.GetNullableDouble("scale_qty_denominator"));
                                usage.ScaleUom = rdr.GetString("scale_uom");
                                usage.Uom = rdr.GetString("uom");
                                usages.Add(usage);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                LogUtility.ProcessError(exc);
            }

            return usages;
        }

        /// <summary>
        /// The units the ingredient has been bought in, as saved with its purchasing info.
        /// </summary>
        public static ObservableCollection<PurchasingUom> GetPurchaseUomsForIngredient(String ingredientID)
        {
            // Created before the try so a failed query still returns a collection.
            ObservableCollection<PurchasingUom> purchasingUoms = new ObservableCollection<PurchasingUom>();

            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sql = new StringBuilder();
                    sql.Append("select pu.purchasing_uom_id purchasing_uom_id, ");
                    sql.Append("       pu.ingredient_id ingredient_id, ");
                    sql.Append("       i.ingredient_name ingredient_name, ");
                    sql.Append("       pu.scale_qty_numerator scale_qty_numerator, ");
                    sql.Append("       pu.scale_qty_denominator scale_qty_denominator, ");
                    sql.Append("       pu.scale_uom_id scale_uom_id, ");
                    sql.Append("       su.uom scale_uom, ");
                    sql.Append("       pu.uom_id uom_id, ");
                    sql.Append("       u.uom uom, ");
                    sql.Append("       pu.default_price default_price ");
                    sql.Append("from purchasing_uoms pu ");
                    // Inner join on ingredients, so a unit row whose ingredient is gone is not
                    // listed.
                    sql.Append("inner join ingredients i on pu.ingredient_id = i.ingredient_id ");
                    sql.Append("left outer join uoms u on pu.uom_id = u.uom_id ");
                    sql.Append("left outer join uoms su on pu.scale_uom_id = su.uom_id ");
                    sql.Append("where pu.ingredient_id = @ingredient_id ");
                    // Sorted by unit, then by scale unit, ignoring case; SQLite sorts nulls first,
                    // so units with no name lead.
                    sql.Append("order by lower(u.uom), lower(su.uom) ");

                    using (SQLiteCommand cmd = new SQLiteCommand(sql.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@ingredient_id", ingredientID));

                        using (SQLiteCustomDataReader rdr = new SQLiteCustomDataReader(cmd))
                        {
                            while (rdr.Read())
                            {
                                PurchasingUom purchasingUom = new PurchasingUom();
                                purchasingUom.ID = rdr.GetString("purchasing_uom_id");
                                purchasingUom.IngredientID = rdr.GetString("ingredient_id");
                                purchasingUom.IngredientName = rdr.GetString("ingredient_name");
                                purchasingUom.ScaleQty = new Quantity(rdr.GetNullableDouble("scale_qty_numerator"), rdr.GetNullableDouble("scale_qty_denominator"));
                                purchasingUom.ScaleUomID = rdr.GetString("scale_uom_id");
                                purchasingUom.ScaleUom = rdr.GetString("scale_uom");
                                purchasingUom.UomID = rdr.GetString("uom_id");
                                purchasingUom.Uom = rdr.GetString("uom");
                                // Nullable, so a unit without a default price reads as null rather
                                // than 0.
                                purchasingUom.DefaultPrice = rdr.GetNullableDouble("default_price");
                                purchasingUoms.Add(purchasingUom);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                LogUtility.ProcessError(exc);
            }

            return purchasingUoms;
        }

        #endregion

        #region Departments

        /// <summary>
        /// Inserts a shared department (one tied to no shopping list) and returns its new ID, or
        /// null on failure, when the caller must roll back.
        /// </summary>
        public static String CreateDepartment(SQLiteTransaction trans, String departmentName)
        {
            try
            {
                StringBuilder sql = new StringBuilder();
                // Only ID and name are written, and the name is not checked against existing
                // departments, so the same name can be inserted twice.
                sql.Append("insert into departments (department_id, department_name) ");
                sql.Append("values (@department_id, @department_name) ");

                // The new ID is taken in the caller's transaction before the insert.
                String departmentID = CommonDAO.GetNewID(trans, "departments", "department_id");

                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sql.ToString(), trans.Connection, trans))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@department_id", departmentID));
                    cmd.Parameters.Add(new SQLiteParameter("@department_name", departmentName));
                    cmd.ExecuteNonQuery();
                }

                return departmentID;
            }
            catch (Exception exc)
            {
                LogUtility.ProcessError(exc);
                return null;
            }
        }

        #endregion
    }
}
