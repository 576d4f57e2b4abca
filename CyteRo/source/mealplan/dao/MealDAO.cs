/*
 * Reads, adds, changes, deletes and renumbers rows of the SQLite meals table, mapping each row to
 * and from a MealOfDay. Each public entry point opens its own connection through
 * CommonUtility.GetConnection. SaveMeal and SaveMealOrder open a transaction and pass it to
 * InsertMeal or UpdateMeal, which run their command on that transaction's connection. Caught
 * exceptions go to LogUtility.ProcessError and come back as an empty or partial list or as false,
 * so callers check the return value rather than catching.
 */
using System;
using CyteRo.source.common.utility;
using CyteRo.source.common.dao;
using System.Collections.ObjectModel;
using System.Text;
using System.Data.SQLite;
using CyteRo.source.mealplan.beans;

namespace CyteRo.source.mealplan.dao {
    class MealDAO {
        /// <summary>
        /// The private constructor stops instances from being made, leaving only the static
        /// methods.
        /// </summary>
        private MealDAO () { }

        /// <summary>
        /// Returns all meals ordered by meal_order; if reading fails partway, the list still holds
        /// the rows read before the failure.
        /// </summary>
        public static ObservableCollection<MealOfDay> GetMealsOfDay () {
            ObservableCollection<MealOfDay> meals = new ObservableCollection<MealOfDay>();
            try {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("select m.meal_id meal_id, ");
                    sb.Append("       m.meal_name meal_name, ");
                    sb.Append("       m.meal_order meal_order, ");
                    sb.Append("       m.display_color display_color ");
                    sb.Append("from meals m ");
                    sb.Append("order by m.meal_order ");

                    using (SQLiteCommand cmd = new SQLiteCommand(sb.ToString(), conn))
                    {
                        using (SQLiteCustomDataReader reader = new SQLiteCustomDataReader(cmd))
                        {
                            while (reader.Read())
                            {
                                MealOfDay meal = new MealOfDay();

                                meal.ID = reader.GetString("meal_id");
                                meal.Name = reader.GetString("meal_name");
                                meal.Order = reader.GetInt16("meal_order");
                                string colorName = reader.GetString("display_color");
                                // An empty color name leaves DisplayColor as MealOfDay holds it,
                                // since no color is looked up.
                                if (StringUtils.IsNotEmpty(colorName))
                                {
                                    meal.DisplayColor = CommonUtility.GetColorFromName(colorName);
                                }

                                meals.Add(meal);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) {
                // After logging, the caller gets whatever was collected, so a failure can look
                // like an empty table.
                LogUtility.ProcessError(ex);
            }
            return meals;
        }

        public static bool SaveMeal(MealOfDay meal)
        {
            bool ok = false;

            using (SQLiteConnection conn = CommonUtility.GetConnection())
            {
                using (SQLiteTransaction trans = conn.BeginTransaction())
                {
                    // A non-empty ID means the row already exists and is updated; an empty ID
                    // inserts a new row, and InsertMeal stores the generated ID back on the meal.
                    if (StringUtils.IsNotEmpty(meal.ID))
                    {
                        ok = UpdateMeal(trans, meal);
                    }
                    else
                    {
                        ok = InsertMeal(trans, meal);
                    }

                    // The commit or rollback decision rests on the single bool, so a failed insert
                    // or update writes nothing.
                    if (ok)
                    {
                        trans.Commit();
                    }
                    else
                    {
                        trans.Rollback();
                    }
                }
            }
            return ok;
        }

        /// <summary>
        /// The caller owns trans and must commit it; this method only adds the insert to it and
        /// reports success.
        /// </summary>
        public static bool InsertMeal(SQLiteTransaction trans, MealOfDay meal)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("insert into meals ( ");
                sb.Append("     meal_id, meal_name, meal_order, display_color) ");
                sb.Append("values (");
                sb.Append("     @meal_id, @meal_name, @meal_order, @display_color) ");

                // The new ID is generated inside the same transaction as the insert that uses it.
                string mealId = CommonDAO.GetNewID(trans, "meals", "meal_id");
                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), trans.Connection, trans))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@meal_id", mealId));
                    cmd.Parameters.Add(new SQLiteParameter("@meal_name", meal.Name));
                    cmd.Parameters.Add(new SQLiteParameter("@meal_order", meal.Order));
                    cmd.Parameters.Add(new SQLiteParameter("@display_color", meal.DisplayColor));
                    cmd.ExecuteNonQuery();
                    // The ID is set only after the insert succeeds, so a failed insert leaves
                    // meal.ID empty and a later SaveMeal inserts again.
                    meal.ID = mealId;
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }

        /// <summary>
        /// Rewrites name, order and color for the row with meal.ID; it returns true even when no
        /// row matches, since the affected-row count is not checked.
        /// </summary>
        public static bool UpdateMeal(SQLiteTransaction trans, MealOfDay meal)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("update meals set ");
                sb.Append("     meal_name = @meal_name, ");
                sb.Append("     meal_order = @meal_order, ");
                sb.Append("     display_color = @display_color ");
                sb.Append("where meal_id = @meal_id ");

                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), trans.Connection, trans))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@meal_name", meal.Name));
                    cmd.Parameters.Add(new SQLiteParameter("@meal_order", meal.Order));
                    cmd.Parameters.Add(new SQLiteParameter("@display_color", meal.DisplayColor));
                    cmd.Parameters.Add(new SQLiteParameter("@meal_id", meal.ID));
                    cmd.ExecuteNonQuery();
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }

        /// <summary>
        /// Runs on its own connection without a transaction, and returns true whenever the
        /// statement runs, whether or not a row matched.
        /// </summary>
        public static bool DeleteMeal(string mealID)
        {
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("delete from meals where meal_id = @meal_id; ");

                    using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sb.ToString(), conn))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@meal_id", mealID));
                        cmd.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
                return false;
            }
        }

        /// <summary>
        /// Renumbers the meals 1, 2, 3… in the collection's order, in memory and in the database,
        /// within one transaction.
        /// </summary>
        public static bool SaveMealOrder(ObservableCollection<MealOfDay> meals)
        {
            bool ok = true;
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    using (SQLiteTransaction trans = conn.BeginTransaction())
                    {
                        // The first pass moves every row into a range from 1000 up. For example,
                        // meals currently ordered 2, 1, 3 become 1000, 1001, 1002, and then 1, 2,
                        // 3 in the second pass. While a row is given a value 1 to n, the rows not
                        // yet renumbered hold 1000 or more, so no two rows share a value when
                        // there are fewer than 1000 meals.
                        int orderNum = 1000;
                        foreach (MealOfDay meal in meals) {
                            meal.Order = orderNum;
                            if (!MealDAO.UpdateMeal(trans, meal))
                            {
                                // Returning here disposes the transaction uncommitted, so the
                                // database keeps its old order, but the meals already visited keep
                                // their changed Order values in memory.
                                return false;
                            }
                            orderNum++;
                        }

                        orderNum = 1;
                        foreach (MealOfDay meal in meals)
                        {
                            meal.Order = orderNum;
                            if (!MealDAO.UpdateMeal(trans, meal))
                            {
                                return false;
                            }
                            orderNum++;
                        }

                        if (ok)
                        {
                            trans.Commit();
                        }
                    }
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
