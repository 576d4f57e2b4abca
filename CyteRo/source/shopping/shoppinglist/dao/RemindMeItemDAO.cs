using System;
using System.Text;
using System.Collections.ObjectModel;

using System.Data.SQLite;

using CyteRo.source.common.beans;
using CyteRo.source.common.dao;
using CyteRo.source.common.utility;
using CyteRo.source.shopping.shoppinglist.beans;
using CyteRo.source.shopping.grocery.dao;

namespace CyteRo.source.shopping.shoppinglist.dao
{
    /// <summary>
    /// This class handles database interactions for the "remind me" shopping list items.
    /// </summary>
    /// 
    internal class RemindMeItemDAO
    {
        /// <summary>
        /// Private constructor since this is a static only class.
        /// </summary>
        /// 
        private RemindMeItemDAO()
        {
        }

        #region Item Database Interactions

        /// <summary>
        /// This method will retrieve and return the list of remind me items from the database.
        /// </summary>
        /// <returns>Collection consisting of set of remind me items.</returns>
        /// 
        public static ObservableCollection<ShoppingListRemindMeItem> BuildRemindMeItems()
        {
            ObservableCollection<ShoppingListRemindMeItem> remindMeItems = new ObservableCollection<ShoppingListRemindMeItem>();

            // Any failure is logged and the method returns whatever rows were read up to that
            // point, possibly an empty collection, so callers cannot tell an empty table from an
            // error.
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sqlStatement = new StringBuilder();
                    sqlStatement.Append("select rmi.remind_me_id remind_me_id, ");
                    sqlStatement.Append("       rmi.ingredient_id ingredient_id, ");
                    sqlStatement.Append("       i.ingredient_name ingredient_name, ");
                    sqlStatement.Append("       rmi.item_name item_name, ");
                    sqlStatement.Append("       rmi.department_id department_id, ");
                    sqlStatement.Append("       d.department_name department_name, ");
                    sqlStatement.Append("       rmi.default_price default_price ");
                    sqlStatement.Append("from remind_me_items rmi ");
                    // Left outer joins keep items that have no linked ingredient or no department;
                    // for those rows the name columns come back null.
                    sqlStatement.Append("left outer join ingredients i on rmi.ingredient_id = i.ingredient_id ");
                    sqlStatement.Append("left outer join departments d on rmi.department_id = d.department_id ");
                    // Sorts by the linked ingredient's name when there is one and by the item's
                    // own name otherwise, ignoring case, so linked and free-text items are mixed
                    // in one alphabetical list rather than grouped.
                    sqlStatement.Append("order by lower(ifnull(ingredient_name, item_name)) ");

                    using (SQLiteCommand selectCommand = new SQLiteCommand(sqlStatement.ToString(), conn))
                    {
                        using (SQLiteCustomDataReader rdr = new SQLiteCustomDataReader(selectCommand))
                        {
                            while(rdr.Read())
                            {
                                ShoppingListRemindMeItem remindMeItem = new ShoppingListRemindMeItem();

                                remindMeItem.ID = rdr.GetString("remind_me_id");
                                remindMeItem.ItemName = rdr.GetString("item_name");
                                remindMeItem.IngredientID = rdr.GetString("ingredient_id");
                                remindMeItem.IngredientName = rdr.GetString("ingredient_name");
                                remindMeItem.DepartmentID = rdr.GetString("department_id");
                                remindMeItem.DepartmentName = rdr.GetString("department_name");
                                // The price is read as nullable because an item may have no usual
                                // price; reading it as a plain double would fail or turn a missing
                                // price into a number.
                                remindMeItem.DefaultPrice = rdr.GetNullableDouble("default_price");

                                remindMeItems.Add(remindMeItem);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                LogUtility.ProcessError(exc);
            }

            return remindMeItems;
        }

        /// <summary>
        /// This method will save the provided remind me item adding a new remind me item to the database if necessary,
        /// otherwise, it will simply update the existing remind me item.
        /// </summary>
        /// <param name="remindMeItem">Remind me item to save.</param>
        /// <returns>True if successfully saved the provided remind me item otherwise, false.</returns>
        /// 
        public static bool SaveRemindMeItem(ShoppingListRemindMeItem remindMeItem)
        {
            bool success = false;

            using (SQLiteConnection conn = CommonUtility.GetConnection())
            {
                using (SQLiteTransaction trans = conn.BeginTransaction())
                {
                    // A department typed by name but not yet resolved to an ID is looked up or
                    // created inside the same transaction, so a failed insert or update also rolls
                    // back a newly created department.
                    if ((StringUtils.IsNotEmpty(remindMeItem.DepartmentName)) &&
                        (StringUtils.IsEmpty(remindMeItem.DepartmentID)))
                    {
                        // This must run before the insert or update below, because both write
                        // DepartmentID; reversing the order would save the item without its
                        // department.
                        remindMeItem.DepartmentID = GroceryStoreDAO.LookupOrCreateDepartment(trans, remindMeItem.DepartmentName);
                    }

                    // An empty ID marks an item never saved; a filled ID means the row exists and
                    // is updated in place.
                    if (StringUtils.IsNotEmpty(remindMeItem.ID))
                    {
                        success = UpdateRemindMeItem(trans, remindMeItem);
                    }
                    else
                    {
                        success = InsertRemindMeItem(trans, remindMeItem);
                    }

                    // Insert and update catch their own exceptions and report failure through the
                    // return value, so this check is the only thing that decides between commit
                    // and rollback.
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
        /// This method will insert the provided remind me item into the database and assign its resulting ID to it.
        /// </summary>
        /// <param name="trans">Transaction to handle database updates occurring in this method.</param>
        /// <param name="remindMeItem">Remind me item to insert.</param>
        /// <returns>True if successfully inserted the remind me item, otherwise false.</returns>
        /// 
        public static bool InsertRemindMeItem(SQLiteTransaction trans, ShoppingListRemindMeItem remindMeItem)
        {
            try
            {
                StringBuilder sqlStatement = new StringBuilder();
                sqlStatement.Append("insert into remind_me_items ( ");
                sqlStatement.Append("     remind_me_id, ingredient_id, item_name, ");
                sqlStatement.Append("     department_id, default_price) ");
                sqlStatement.Append("values (");
                sqlStatement.Append("     @remind_me_id, @ingredient_id, @item_name, ");
                sqlStatement.Append("     @department_id, @default_price) ");

                // The new ID is taken inside the same transaction as the insert, so a rollback
                // leaves no row behind that carries it.
                String remindMeID = CommonDAO.GetNewID(trans, "remind_me_items", "remind_me_id");

                using (SQLiteCustomCommand insertStatement = new SQLiteCustomCommand(sqlStatement.ToString(), trans.Connection, trans))
                {
                    insertStatement.Parameters.Add(new SQLiteParameter("@remind_me_id", remindMeID));
                    insertStatement.Parameters.Add(new SQLiteParameter("@ingredient_id", remindMeItem.IngredientID));
                    insertStatement.Parameters.Add(new SQLiteParameter("@item_name", remindMeItem.ItemName));
                    insertStatement.Parameters.Add(new SQLiteParameter("@department_id", remindMeItem.DepartmentID));
                    insertStatement.Parameters.Add(new SQLiteParameter("@default_price", remindMeItem.DefaultPrice));

                    insertStatement.ExecuteNonQuery();

                    // The ID is set on the item only after the insert has run, so a failed insert
                    // leaves the ID empty and a later save tries an insert again instead of an
                    // update.
                    remindMeItem.ID = remindMeID;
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
        /// This method will update the provided remind me item in the database.
        /// </summary>
        /// <param name="trans">Transaction to handle database updates occurring in this method.</param>
        /// <param name="remindMeItem">Remind me item to update.</param>
        /// <returns>True if successfully updated the remind me item otherwise, false.</returns>
        /// 
        public static bool UpdateRemindMeItem(SQLiteTransaction trans, ShoppingListRemindMeItem remindMeItem)
        {
            try
            {
                StringBuilder sqlStatement = new StringBuilder();
                sqlStatement.Append("update remind_me_items set ");
                sqlStatement.Append("     ingredient_id = @ingredient_id, ");
                sqlStatement.Append("     item_name = @item_name, ");
                sqlStatement.Append("     department_id = @department_id, ");
                sqlStatement.Append("     default_price = @default_price ");
                // If no row has this ID the update changes nothing and the method still returns
                // true.
                sqlStatement.Append("where remind_me_id = @remind_me_id ");

                using (SQLiteCustomCommand updateStatement = new SQLiteCustomCommand(sqlStatement.ToString(), trans.Connection, trans))
                {
                    updateStatement.Parameters.Add(new SQLiteParameter("@ingredient_id", remindMeItem.IngredientID));
                    updateStatement.Parameters.Add(new SQLiteParameter("@item_name", remindMeItem.ItemName));
                    updateStatement.Parameters.Add(new SQLiteParameter("@department_id", remindMeItem.DepartmentID));
                    updateStatement.Parameters.Add(new SQLiteParameter("@default_price", remindMeItem.DefaultPrice));
                    updateStatement.Parameters.Add(new SQLiteParameter("@remind_me_id", remindMeItem.ID));

                    updateStatement.ExecuteNonQuery();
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
        /// This method will delete the remind me item with the given remindMeID from the database.
        /// </summary>
        /// <param name="remindMeID">ID of the remind me item to delete.</param> 
        /// <returns>True if successfully deleted the remind me item, otherwise false.</returns>
        /// 
        public static bool DeleteRemindMeItem(string remindMeID)
        {
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sqlStatement = new StringBuilder();
                    // Rows in the preference and shopping-list-entry tables that refer to the item
                    // are deleted before the item itself, so none of them is left pointing at a
                    // missing item.
                    sqlStatement.Append("delete from grocery_shopping_preferences where remind_me_id = @remind_me_id; ");
                    sqlStatement.Append("delete from shopping_list_entry_remind_me_items where remind_me_id = @remind_me_id; ");
                    sqlStatement.Append("delete from remind_me_items where remind_me_id = @remind_me_id ");

                    // The three deletes run as one command on a plain connection, not inside a
                    // transaction, so a failure partway can leave the earlier deletes already
                    // applied.
                    using (SQLiteCustomCommand deleteStatement = new SQLiteCustomCommand(sqlStatement.ToString(), conn))
                    {
                        deleteStatement.Parameters.Add(new SQLiteParameter("@remind_me_id", remindMeID));

                        deleteStatement.ExecuteNonQuery();
                    }
                }

                // True is returned even when no row matched the given ID.
                return true;
            }
            catch (Exception exc)
            {
                LogUtility.ProcessError(exc);

                return false;
            }
        }

        /// <summary>
        /// This method will update the department of the given remind me item.
        /// </summary>
        /// <param name="remindMeID">ID of the remind me item to update.</param>
        /// <param name="departmentID">Department to update the remind me item with.</param>
        /// <returns>True if successfully updated the remind me item, otherwise false.</returns>
        /// 
        public static bool UpdateRemindMeItemDepartment(string remindMeID, string departmentID)
        {
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sqlStatement = new StringBuilder();
                    sqlStatement.Append("update remind_me_items set ");
                    sqlStatement.Append("     department_id = @department_id ");
                    sqlStatement.Append("where remind_me_id = @remind_me_id ");

                    // This runs on its own connection with no transaction, so it cannot be rolled
                    // back together with other changes.
                    using (SQLiteCustomCommand updateStatement = new SQLiteCustomCommand(sqlStatement.ToString(), conn))
                    {
                        updateStatement.Parameters.Add(new SQLiteParameter("@department_id", departmentID));
                        updateStatement.Parameters.Add(new SQLiteParameter("@remind_me_id", remindMeID));

                        updateStatement.ExecuteNonQuery();
                    }
                }

                // True is returned even when no item has the given ID, since the number of rows
                // changed is not checked.
                return true;
            }
            catch (Exception exc)
            {
                LogUtility.ProcessError(exc);

                return false;
            }
        }

        /// <summary>
        /// This method will update the default price of the remind me shopping list item associated with the given shopping list entry.
        /// </summary>
        /// <param name="trans">Transaction to handle database updates occurring in this method.</param>
        /// <param name="entry">ShoppingListEntry whose default price should be updated.</param>
        /// <returns>True if successfully updated the default price of the remind me item, otherwise false.</returns>
        /// 
        public static bool UpdateDefaultPrice(SQLiteTransaction trans, ShoppingListEntry entry)
        {
            try
            {
                StringBuilder sqlStatement = new StringBuilder();
                sqlStatement.Append("update remind_me_items set ");
                sqlStatement.Append("       default_price = @default_price ");
                sqlStatement.Append("where remind_me_id = @remind_me_id");


                using (SQLiteCustomCommand updateStatement = new SQLiteCustomCommand(sqlStatement.ToString(), trans.Connection, trans))
                {
                    // The price and the ID both come from the shopping list entry, so the change
                    // reaches the remind me item that the entry is linked to.
                    updateStatement.Parameters.Add(new SQLiteParameter("@default_price", entry.DefaultPrice));
                    updateStatement.Parameters.Add(new SQLiteParameter("@remind_me_id", entry.RemindMeID));

                    updateStatement.ExecuteNonQuery();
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
    }
}
