/*
 * Loads a recipe's ingredient lines with their ingredient and unit names joined in, and saves an
 * edited list back inside a transaction the caller owns. Saving first deletes the rows the list
 * dropped, along with their shopping list links. It then walks the list in order. Each line gets
 * the recipe ID and a fresh order number, has its typed ingredient and unit names resolved to IDs
 * (created when new), and is inserted or updated depending on whether it already has an ID. Every
 * save step reports failure by returning false rather than throwing, and the save stops at the
 * first one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Text;
using CyteRo.source.common.beans;
using CyteRo.source.common.dao;
using CyteRo.source.common.utility;
using CyteRo.source.recipe.common.beans;
using CyteRo.source.recipe.ingredients.dao;

namespace CyteRo.source.recipe.common.dao
{
    /// <summary>
    /// Reads and writes the ingredient lines of a recipe (recipe_ingredients).
    /// </summary>
    class RecipeIngredientDAO
    {
        /// <summary>
        /// Private so the class is only used through its static methods.
        /// </summary>
        private RecipeIngredientDAO()
        {
        }

        /// <summary>
        /// The recipe's lines in their saved order. Errors are logged and give the lines read so far.
        /// </summary>
        public static ObservableCollection<RecipeIngredient> GetIngredients(String recipeID)
        {
            // Created before the try so the caller gets a collection, possibly empty, even when
            // the query fails.
            ObservableCollection<RecipeIngredient> ingredients = new ObservableCollection<RecipeIngredient>();

            try
            {
                // A fresh connection per call, outside any transaction, disposed when the read
                // ends.
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sql = new StringBuilder();
                    sql.Append("select ri.recipe_ingredient_id recipe_ingredient_id, ");
                    sql.Append("       ri.recipe_id recipe_id, ");
                    sql.Append("       ri.ingredient_id ingredient_id, ");
                    sql.Append("       i.ingredient_name ingredient_name, ");
                    sql.Append("       ri.amount_numerator amount_numerator, ");
                    sql.Append("       ri.amount_denominator amount_denominator, ");
                    sql.Append("       ri.uom_id uom_id, ");
                    sql.Append("       u.uom uom, ");
                    sql.Append("       ri.scale_qty_numerator scale_qty_numerator, ");
                    sql.Append("       ri.scale_qty_denominator scale_qty_denominator, ");
                    sql.Append("       ri.scale_uom_id scale_uom_id, ");
                    sql.Append("       su.uom scale_uom, ");
                    sql.Append("       ri.preparation preparation, ");
                    sql.Append("       ri.ingredient_order ingredient_order ");
                    sql.Append("from recipe_ingredients ri ");
                    // Outer joins keep a line whose ingredient or unit row is gone; its name
                    // columns then come back null instead of the line being dropped.
                    sql.Append("left outer join ingredients i on ri.ingredient_id = i.ingredient_id ");
                    sql.Append("left outer join uoms u on ri.uom_id = u.uom_id ");
                    // The uoms table is joined twice under two aliases, once for the amount's unit
                    // and once for the scale unit, since a line can name two different units.
                    sql.Append("left outer join uoms su on ri.scale_uom_id = su.uom_id ");
                    sql.Append("where ri.recipe_id = @recipe_id ");
                    // Lines come back sorted by the order number SaveRecipeIngredients assigns, so
                    // the list shows them as last saved.
                    sql.Append("order by ri.ingredient_order ");

                    using (SQLiteCommand cmd = new SQLiteCommand(sql.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@recipe_id", recipeID));

                        using (SQLiteCustomDataReader rdr = new SQLiteCustomDataReader(cmd))
                        {
                            while (rdr.Read())
                            {
                                RecipeIngredient ingredient = new RecipeIngredient();
                                ingredient.ID = rdr.GetString("recipe_ingredient_id");
                                ingredient.RecipeID = rdr.GetString("recipe_id");
                                ingredient.IngredientID = rdr.GetString("ingredient_id");
                                ingredient.IngredientName = rdr.GetString("ingredient_name");
                                // The numerator and denominator columns are read as nullable
                                // doubles and paired into a Quantity; they are the same pair
                                // SaveRecipeIngredient writes from NumeratorOrValue and
                                // Denominator.
                                ingredient.Amount = new Quantity(rdr.GetNullableDouble("amount_numerator"), rdr.GetNullableDouble("amount_denominator"));
                                ingredient.UomID = rdr.GetString("uom_id");
                                ingredient.Uom = rdr.GetString("uom");
                                ingredient.ScaleQty = new Quantity(rdr.GetNullableDouble("scale_qty_numerator"), rdr.GetNullableDouble("scale_qty_denominator"));
                                ingredient.ScaleUomID = rdr.GetString("scale_uom_id");
                                ingredient.ScaleUom = rdr.GetString("scale_uom");
                                ingredient.Preparation = rdr.GetString("preparation");
                                ingredient.Order = rdr.GetLong("ingredient_order");
                                ingredients.Add(ingredient);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
            }

            return ingredients;
        }

        /// <summary>
        /// Lines keep their IDs, so shopping list entries built from them stay linked: lines no
        /// longer on the recipe are deleted with those links, the others are updated, and new
        /// ones inserted. Order is renumbered from 1 in list order. A false return leaves the
        /// caller's transaction to be rolled back.
        /// </summary>
        public static bool SaveRecipeIngredients(SQLiteTransaction trans, Recipe recipe)
        {
            try
            {
                // IDs of the lines that stay; lines added in the editor have no ID yet and are not
                // in this list.
                List<String> keptIDs = new List<String>();
                foreach (RecipeIngredient ingredient in recipe.Ingredients)
                {
                    if (StringUtils.IsNotEmpty(ingredient.ID))
                    {
                        keptIDs.Add(ingredient.ID);
                    }
                }

                // Subquery naming this recipe's rows that are no longer in the list, with one
                // placeholder per kept ID. For kept IDs "5" and "9" it reads "... not in (@id0,
                // @id1)". With no kept IDs the list is empty, and SQLite takes "not in ()" as
                // true, so every row of the recipe is selected.
                StringBuilder removed = new StringBuilder();
                removed.Append("select recipe_ingredient_id from recipe_ingredients ");
                removed.Append("where recipe_id = @recipe_id and recipe_ingredient_id not in (");
                for (int i = 0; i < keptIDs.Count; i++)
                {
                    removed.Append(i > 0 ? ", " : "").Append("@id" + i);
                }
                removed.Append(")");

                StringBuilder sql = new StringBuilder();
                // The link rows go first: the second statement removes the very rows the subquery
                // selects, so in the other order the subquery would find nothing and the links
                // would remain. Both statements use the same placeholders, so one parameter set
                // serves them.
                sql.Append("delete from shopping_list_entry_recipe_ingredients where recipe_ingredient_id in (" + removed + "); ");
                sql.Append("delete from recipe_ingredients where recipe_ingredient_id in (" + removed + "); ");

                // Runs on the connection of the caller's transaction, so the deletes are undone
                // with the rest if the save is rolled back.
                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sql.ToString(), trans.Connection, trans))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@recipe_id", recipe.ID));
                    for (int i = 0; i < keptIDs.Count; i++)
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@id" + i, keptIDs[i]));
                    }
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                // Nothing below runs after a failed delete; the caller learns of it through the
                // false return.
                return false;
            }

            // Numbers are reassigned from 1 on every save, so gaps or duplicates left from editing
            // disappear; three lines get 1, 2 and 3 whatever they held before.
            int order = 1;
            foreach (RecipeIngredient ingredient in recipe.Ingredients)
            {
                // Set on each line before it is written, so a line added in the editor gets the
                // recipe it is saved under.
                ingredient.RecipeID = recipe.ID;
                ingredient.Order = order++;

                // Names are resolved before the row is written because the insert or update stores
                // the IDs this sets. The first failing line stops the loop; lines already written
                // stay in the transaction until the caller rolls back.
                if (!AutoCreateIngredientDependencies(trans, ingredient) || !SaveRecipeIngredient(trans, ingredient))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Resolves the typed ingredient and unit names into IDs, creating any that are new. A line
        /// without an ingredient name fails the save.
        /// </summary>
        private static bool AutoCreateIngredientDependencies(SQLiteTransaction trans, RecipeIngredient ingredient)
        {
            // The ID is worked out again from the typed name on every save, so a line whose name
            // was edited now points to the ingredient of the new name, and any ID it held is
            // dropped. An empty name gives a null ID and the error below.
            ingredient.IngredientID = StringUtils.IsNotEmpty(ingredient.IngredientName) ? IngredientDAO.LookupOrCreateIngredient(trans, ingredient.IngredientName) : null;
            if (StringUtils.IsEmpty(ingredient.IngredientID))
            {
                // Shown to the user here, unlike the SQL errors of the other methods, which go to
                // the log.
                DialogUtility.ShowError("Could not create ingredient " + ingredient.IngredientName);
                return false;
            }

            // Each unit is optional: an empty name sets its ID to null, so clearing a unit in the
            // editor clears it in the row.
            ingredient.UomID = StringUtils.IsNotEmpty(ingredient.Uom) ? CommonDAO.LookupOrCreateUom(trans, ingredient.Uom) : null;
            ingredient.ScaleUomID = StringUtils.IsNotEmpty(ingredient.ScaleUom) ? CommonDAO.LookupOrCreateUom(trans, ingredient.ScaleUom) : null;
            // Fails only when a unit name was given but no ID came back, since an empty name with
            // a null ID is simply a line without that unit.
            if ((StringUtils.IsNotEmpty(ingredient.Uom) && StringUtils.IsEmpty(ingredient.UomID)) ||
                (StringUtils.IsNotEmpty(ingredient.ScaleUom) && StringUtils.IsEmpty(ingredient.ScaleUomID)))
            {
                DialogUtility.ShowError("Could not create uom for ingredient " + ingredient.IngredientName);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Inserts a line without an ID, taking a new one, and updates the others.
        /// </summary>
        private static bool SaveRecipeIngredient(SQLiteTransaction trans, RecipeIngredient ingredient)
        {
            try
            {
                // A line with an ID already has a row from an earlier save; an empty ID means the
                // line was added since.
                bool insert = StringUtils.IsEmpty(ingredient.ID);

                StringBuilder sql = new StringBuilder();
                if (insert)
                {
                    sql.Append("insert into recipe_ingredients ( ");
                    sql.Append("     recipe_ingredient_id, recipe_id, ingredient_id, ");
                    sql.Append("     amount_numerator, amount_denominator, uom_id, ");
                    sql.Append("     scale_qty_numerator, scale_qty_denominator, scale_uom_id, ");
                    sql.Append("     preparation, ingredient_order) ");
                    sql.Append("values (");
                    sql.Append("     @recipe_ingredient_id, @recipe_id, @ingredient_id, ");
                    sql.Append("     @amount_numerator, @amount_denominator, @uom_id, ");
                    sql.Append("     @scale_qty_numerator, @scale_qty_denominator, @scale_uom_id, ");
                    sql.Append("     @preparation, @ingredient_order) ");
                }
                else
                {
                    sql.Append("update recipe_ingredients set ");
                    sql.Append("     recipe_id = @recipe_id, ");
                    sql.Append("     ingredient_id = @ingredient_id, ");
                    sql.Append("     amount_numerator = @amount_numerator, ");
                    sql.Append("     amount_denominator = @amount_denominator, ");
                    sql.Append("     uom_id = @uom_id, ");
                    sql.Append("     scale_qty_numerator = @scale_qty_numerator, ");
                    sql.Append("     scale_qty_denominator = @scale_qty_denominator, ");
                    sql.Append("     scale_uom_id = @scale_uom_id, ");
                    sql.Append("     preparation = @preparation, ");
                    sql.Append("     ingredient_order = @ingredient_order ");
                    sql.Append("where recipe_ingredient_id = @recipe_ingredient_id ");
                }

                // The new ID is taken in the same transaction as the insert that uses it.
                String recipeIngredientID = insert ? CommonDAO.GetNewID(trans, "recipe_ingredients", "recipe_ingredient_id") : ingredient.ID;

                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sql.ToString(), trans.Connection, trans))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@recipe_ingredient_id", recipeIngredientID));
                    cmd.Parameters.Add(new SQLiteParameter("@recipe_id", ingredient.RecipeID));
                    cmd.Parameters.Add(new SQLiteParameter("@ingredient_id", ingredient.IngredientID));
                    cmd.Parameters.Add(new SQLiteParameter("@amount_numerator", ingredient.Amount.NumeratorOrValue));
                    cmd.Parameters.Add(new SQLiteParameter("@amount_denominator", ingredient.Amount.Denominator));
                    cmd.Parameters.Add(new SQLiteParameter("@uom_id", ingredient.UomID));
                    cmd.Parameters.Add(new SQLiteParameter("@scale_qty_numerator", ingredient.ScaleQty.NumeratorOrValue));
                    cmd.Parameters.Add(new SQLiteParameter("@scale_qty_denominator", ingredient.ScaleQty.Denominator));
                    cmd.Parameters.Add(new SQLiteParameter("@scale_uom_id", ingredient.ScaleUomID));
                    cmd.Parameters.Add(new SQLiteParameter("@preparation", ingredient.Preparation));
                    cmd.Parameters.Add(new SQLiteParameter("@ingredient_order", ingredient.Order));
                    cmd.ExecuteNonQuery();

                    // Set only after the statement ran, so a failed insert leaves the line without
                    // an ID and the next save tries an insert again.
                    ingredient.ID = recipeIngredientID;
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }
    }
}
