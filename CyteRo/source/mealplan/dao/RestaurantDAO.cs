/*
 * Reads, renames, creates and deletes rows of the SQLite restaurants table. Each static method
 * opens and disposes its own connection from CommonUtility.GetConnection and binds values as named
 * parameters. Each method also catches every exception and passes it to LogUtility.ProcessError,
 * reporting failure through a null or false result instead of throwing. Only creation uses an
 * explicit transaction.
 */
#region

using CyteRo.source.common.beans;
using CyteRo.source.common.dao;
using CyteRo.source.common.utility;
using CyteRo.source.mealplan.beans;
using System;
using System.Data.SQLite;
using System.Text;

#endregion

namespace CyteRo.source.mealplan.dao
{
    internal class RestaurantDAO
    {
        #region Constructors

        /// <summary>
        /// The private constructor means the class is used only through its static methods.
        /// </summary>
        private RestaurantDAO()
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns a Restaurant filled from the first matching row, or null when no row has the ID
        /// or when an error was logged.
        /// </summary>
        public static Restaurant GetRestaurant(string restaurantID)
        {
            Restaurant restaurant = null;
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder strSQLCommand = new StringBuilder();
                    strSQLCommand.Append("select r.restaurant_id restaurant_id, ");
                    strSQLCommand.Append("       r.restaurant_name restaurant_name, ");
                    strSQLCommand.Append("       r.category_id category_id ");
                    strSQLCommand.Append("from restaurants r ");
                    strSQLCommand.Append("where r.restaurant_id = @restaurant_id ");
                    using (SQLiteCommand command = new SQLiteCommand(strSQLCommand.ToString(), conn))
                    {
                        command.Parameters.Add(new SQLiteParameter("@restaurant_id", restaurantID));
                        using (SQLiteCustomDataReader reader = new SQLiteCustomDataReader(command))
                        {
                            if (reader.Read())
                            {
                                restaurant = new Restaurant();
                                restaurant.ID = reader.GetString("restaurant_id");
                                restaurant.Name = reader.GetString("restaurant_name");
                                restaurant.CategoryID = reader.GetString("category_id");
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                LogUtility.ProcessError(exception);
            }
            return restaurant;
        }

        /// <summary>
        /// Uses the select item's Label as the new name and its Value as the ID. Returns true
        /// whenever the update runs without an exception, even if no row had that ID, because the
        /// affected-row count is not checked.
        /// </summary>
        public static bool RenameRestaurant(SelectItem<string> restaurantSelectItem)
        {
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder strSQLCommand = new StringBuilder();
                    strSQLCommand.Append("update restaurants ");
                    strSQLCommand.Append("set restaurant_name = @restaurant_name ");
                    strSQLCommand.Append("where restaurant_id = @restaurant_id ");
                    using (SQLiteCustomCommand command = new SQLiteCustomCommand(strSQLCommand.ToString(), conn))
                    {
                        command.Parameters.Add(new SQLiteParameter("@restaurant_name", restaurantSelectItem.Label));
                        command.Parameters.Add(new SQLiteParameter("@restaurant_id", restaurantSelectItem.Value));
                        command.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                LogUtility.ProcessError(exception);
                return false;
            }
        }

        /// <summary>
        /// Returns the new restaurant's ID, or null on any logged error. The insert leaves the
        /// category unset.
        /// </summary>
        public static string CreateRestaurant(string name)
        {
            string restaurantID = null;
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    using (SQLiteTransaction dbTransaction = conn.BeginTransaction())
                    {
                        StringBuilder strSQLCommand = new StringBuilder();
                        strSQLCommand.Append("insert into restaurants ( ");
                        strSQLCommand.Append("     restaurant_id, restaurant_name) ");
                        strSQLCommand.Append("values (");
                        strSQLCommand.Append("     @restaurant_id, @restaurant_name) ");
                        // GetNewID is given the open transaction, so any work it does on the
                        // connection takes part in the same transaction as the insert.
                        string newRestaurantID = CommonDAO.GetNewID(dbTransaction, "restaurants", "restaurant_id");
                        using (SQLiteCustomCommand command = new SQLiteCustomCommand(strSQLCommand.ToString(), dbTransaction.Connection, dbTransaction))
                        {
                            command.Parameters.Add(new SQLiteParameter("@restaurant_id", newRestaurantID));
                            command.Parameters.Add(new SQLiteParameter("@restaurant_name", name));
                            command.ExecuteNonQuery();
                            // This is assigned only after the insert succeeds, so an exception
                            // from the insert leaves the result null.
                            restaurantID = newRestaurantID;
                        }
                        // If anything throws before this commit, disposing the uncommitted
                        // transaction rolls the insert back.
                        dbTransaction.Commit();
                    }
                }
            }
            catch (Exception exception)
            {
                LogUtility.ProcessError(exception);
            }
            return restaurantID;
        }

        public static bool DeleteRestaurant(string restaurantID)
        {
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder strSQLCommand = new StringBuilder();
                    strSQLCommand.Append("delete from planned_restaurants where restaurant_id = @restaurant_id; ");
                    strSQLCommand.Append("delete from restaurants where restaurant_id = @restaurant_id; ");
                    // This cleanup is not limited to meals that used this restaurant: it removes
                    // every planned meal left empty in this way, matched by meal_plan_id. For
                    // example, a meal whose only item was the deleted restaurant and whose note is
                    // null is removed here.
                    strSQLCommand.Append("delete ");
                    strSQLCommand.Append("from planned_meals ");
                    strSQLCommand.Append("where note is null ");
                    strSQLCommand.Append("  and meal_plan_id not in (select meal_plan_id from planned_recipes) ");
                    strSQLCommand.Append("  and meal_plan_id not in (select meal_plan_id from planned_restaurants) ");
                    strSQLCommand.Append("  and meal_plan_id not in (select meal_plan_id from planned_non_recipe_food) ");
                    using (SQLiteCustomCommand command = new SQLiteCustomCommand(strSQLCommand.ToString(), conn))
                    {
                        command.Parameters.Add(new SQLiteParameter("@restaurant_id", restaurantID));
                        command.ExecuteNonQuery();
                    }
                }
                // True means the command ran without an exception; the number of deleted rows is
                // not checked.
                return true;
            }
            catch (Exception exception)
            {
                LogUtility.ProcessError(exception);
                return false;
            }
        }

        #endregion
    }
}
