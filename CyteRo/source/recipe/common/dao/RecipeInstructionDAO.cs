/*
 * Loads a recipe's instruction steps in order and rewrites them inside a transaction the caller
 * owns. Saving deletes all of the recipe's step rows, then inserts each non-blank step from the
 * list with a fresh ID and an order number counted from 1. The new ID, the recipe ID and the order
 * are written back onto each stored step object. Failure at any point is logged and reported by a
 * false return.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Text;
using CyteRo.source.common.dao;
using CyteRo.source.common.utility;
using CyteRo.source.recipe.common.beans;

namespace CyteRo.source.recipe.common.dao
{
    /// <summary>
    /// Reads and writes the numbered steps of a recipe (recipe_instructions).
    /// </summary>
    class RecipeInstructionDAO
    {
        /// <summary>
        /// Private so the class is only used through its static methods.
        /// </summary>
        private RecipeInstructionDAO()
        {
        }

        /// <summary>
        /// The recipe's steps in order. Errors are logged and give the steps read so far.
        /// </summary>
        public static ObservableCollection<RecipeInstruction> GetInstructions(String recipeID)
        {
            // Created before the try so a failed query still returns a collection, possibly empty.
            ObservableCollection<RecipeInstruction> instructions = new ObservableCollection<RecipeInstruction>();

            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sql = new StringBuilder();
                    sql.Append("select recipe_instruction_id, recipe_id, instruction_text, instruction_order ");
                    sql.Append("from recipe_instructions ");
                    sql.Append("where recipe_id = @recipe_id ");
                    // Sorted by the order SaveRecipeInstructions writes, which starts at 1 and has
                    // no gaps.
                    sql.Append("order by instruction_order ");

                    using (SQLiteCommand cmd = new SQLiteCommand(sql.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@recipe_id", recipeID));

                        using (SQLiteCustomDataReader rdr = new SQLiteCustomDataReader(cmd))
                        {
                            while (rdr.Read())
                            {
                                RecipeInstruction instruction = new RecipeInstruction();
                                instruction.ID = rdr.GetString("recipe_instruction_id");
                                instruction.RecipeID = rdr.GetString("recipe_id");
                                instruction.Text = rdr.GetString("instruction_text");
                                instruction.Order = rdr.GetLong("instruction_order");
                                instructions.Add(instruction);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
            }

            return instructions;
        }

        /// <summary>
        /// Delete-then-insert, as nothing else refers to a step: every save rewrites the recipe's
        /// steps with new IDs, numbered from 1 in list order. Blank steps, such as the empty one
        /// the editor starts with, are not stored. A false return leaves the caller's transaction
        /// to be rolled back.
        /// </summary>
        public static bool SaveRecipeInstructions(SQLiteTransaction trans, Recipe recipe)
        {
            try
            {
                // Removes every step of the recipe, including ones still in the list; they are
                // inserted again below with new IDs.
                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand("delete from recipe_instructions where recipe_id = @recipe_id", trans.Connection, trans))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@recipe_id", recipe.ID));
                    cmd.ExecuteNonQuery();
                }

                // Built once and reused for each step's command, with only the parameter values
                // changing.
                StringBuilder sql = new StringBuilder();
                sql.Append("insert into recipe_instructions ( ");
                sql.Append("     recipe_instruction_id, recipe_id, instruction_text, instruction_order) ");
                sql.Append("values (");
                sql.Append("     @recipe_instruction_id, @recipe_id, @instruction_text, @instruction_order) ");

                int order = 1;
                foreach (RecipeInstruction instruction in recipe.Instructions)
                {
                    // Skipped steps take no order number: "Mix", "", "Bake" are stored as 1 "Mix"
                    // and 2 "Bake". A skipped step object keeps whatever ID and order it had.
                    if (!StringUtils.IsNotBlank(instruction.Text))
                    {
                        continue;
                    }

                    instruction.RecipeID = recipe.ID;
                    // Counted only over stored steps, so the numbers match the rows written.
                    instruction.Order = order++;
                    // Each step takes a new ID on the caller's transaction before its insert.
                    String instructionID = CommonDAO.GetNewID(trans, "recipe_instructions", "recipe_instruction_id");

                    using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sql.ToString(), trans.Connection, trans))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@recipe_instruction_id", instructionID));
                        cmd.Parameters.Add(new SQLiteParameter("@recipe_id", instruction.RecipeID));
                        cmd.Parameters.Add(new SQLiteParameter("@instruction_text", instruction.Text));
                        cmd.Parameters.Add(new SQLiteParameter("@instruction_order", instruction.Order));
                        cmd.ExecuteNonQuery();
                    }

                    // Set after the insert ran, so the object carries the ID of its current row.
                    instruction.ID = instructionID;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Steps inserted before the failure stay in the transaction until the caller rolls
                // back.
                LogUtility.ProcessError(ex);
                return false;
            }
        }
    }
}
