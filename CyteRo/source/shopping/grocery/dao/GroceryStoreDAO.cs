/*
 * Reads and writes grocery stores, their department ordering and the per-item store preferences
 * kept in a SQLite database, as static methods that each open their own connection from
 * CommonUtility.GetConnection. Read methods fill ObservableCollection or List results row by row
 * and, on any exception, log it through LogUtility.ProcessError and return whatever was collected
 * so far. The Save entry points open a transaction and hand it to the Insert or Update methods,
 * which join it through trans.Connection, so callers that already hold a transaction can call
 * those directly. The delete methods issue several semicolon-separated statements in one command
 * so that dependent rows are cleared before the parent row.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Data.SQLite;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Controls.Primitives;
using CyteRo.source.shopping.grocery.beans;
using CyteRo.source.shopping.shoppinglist.dao;
using CyteRo.source.common.beans;
using CyteRo.source.common.dao;
using CyteRo.source.common.utility;
using CyteRo.source.recipe.ingredients.dao;
using CyteRo.source.shopping.shoppinglist.beans;

namespace CyteRo.source.shopping.grocery.dao {
    /// <summary>
    /// Static-only data access for stores and departments; no state is kept between calls, and each
    /// call reads the database afresh.
    /// </summary>
    internal class GroceryStoreDAO {

        /// <summary>
        /// The private constructor keeps the class from being instantiated, since every member is
        /// static.
        /// </summary>
        private GroceryStoreDAO() {
        }

        /// <summary>
        /// Returns every store sorted by name, with PreferenceOrder left null for stores that have
        /// no rank; on a database error the collection comes back empty or partly filled instead of
        /// throwing.
        /// </summary>
        public static ObservableCollection<GroceryStore> GetStores() {
            var stores = new ObservableCollection<GroceryStore>();
            try {
                var sql = new StringBuilder();
                sql.Append("select store_id, store_name, preference_order ");
                sql.Append("from grocery_stores ");
                sql.Append("order by store_name ");

                using (var conn = CommonUtility.GetConnection()) {
                    using (var cmd = new SQLiteCommand(sql.ToString(), conn)) {
                        using (var reader = new SQLiteCustomDataReader(cmd)) {
                            while (reader.Read()) {
                                var store = new GroceryStore();
                                store.ID = reader.GetString("store_id");
                                store.Name = reader.GetString("store_name");
                                // The column is nullable because SavePreferredStores resets it to
                                // null for every store except the primary and secondary ones.
                                store.PreferenceOrder = reader.GetNullableInt16("preference_order");
                                stores.Add(store);
                            }
                        }
                    }
                }
            }
            catch (Exception exc) {
                LogUtility.ProcessError(exc);
            }
            return stores;
        }

        /// <summary>
        /// Builds the department pick list for a store: every department not tied to a shopping
        /// list, in the store's saved order, with unranked departments after the ranked ones.
        /// </summary>
        public static ObservableCollection<SelectItem<string>> GetDepartments(string storeID) {
            var sql = new StringBuilder();
            sql.Append("SELECT d.department_id, d.department_name ");
            sql.Append("FROM departments d ");
            sql.Append("LEFT OUTER JOIN grocery_department_order gdo ");
            // A positional parameter, filled by the object array passed to CommonDAO.BuildLOV
            // below.
            sql.Append("     on gdo.store_id = ? ");
            sql.Append("     and gdo.department_id = d.department_id ");
            // Departments linked to a shopping list are left out, so only the shared departments
            // are listed.
            sql.Append("WHERE d.shopping_list_id is null ");
            // Departments with no order row for this store get 999999999, which puts them after
            // any ranked one; for example, orders 2 and 1 plus two unranked departments named
            // Bakery and Dairy sort as 1, 2, Bakery, Dairy.
            sql.Append("ORDER BY CASE WHEN gdo.department_order ISNULL THEN 999999999 ");
            sql.Append("              ELSE gdo.department_order END, ");
            sql.Append("         d.department_name ");

            return CommonDAO.BuildLOV<string>(
                sql.ToString(),
                new object[] { StringUtils.IsNotEmpty(storeID) ? storeID : "-1" });
        }

        /// <summary>
        /// Same selection and ordering as GetDepartments, but returns full department objects
        /// carrying the store's hidden flag for editing the layout.
        /// </summary>
        public static ObservableCollection<GroceryStoreDepartment> GetStoreDepartments(string storeID) {
            var departments = new ObservableCollection<GroceryStoreDepartment>();
            try {
                var sql = new StringBuilder();
                sql.Append("SELECT d.department_id, d.department_name, gdo.hidden ");
                sql.Append("FROM departments d ");
                sql.Append("LEFT OUTER JOIN grocery_department_order gdo ");
                sql.Append("     on gdo.store_id = @store_id ");
                sql.Append("     and gdo.department_id = d.department_id ");
                sql.Append("WHERE d.shopping_list_id is null ");
                sql.Append("ORDER BY CASE WHEN gdo.department_order ISNULL THEN 999999999 ");
                sql.Append("              ELSE gdo.department_order END, ");
                sql.Append("         d.department_name ");

                using (var conn = CommonUtility.GetConnection()) {
                    using (var cmd = new SQLiteCommand(sql.ToString(), conn)) {
                        // Unlike GetDepartments there is no "-1" substitute; a null store ID makes
                        // the SQL equality test unknown for every row, so no order rows join and
                        // all departments sort by name.
                        cmd.Parameters.Add(new SQLiteParameter("@store_id", storeID));
                        using (var reader = new SQLiteCustomDataReader(cmd)) {
                            while (reader.Read()) {
                                var department = new GroceryStoreDepartment();
                                department.ID = reader.GetString("department_id");
                                department.Name = reader.GetString("department_name");
                                // hidden comes from the outer join, so it is null for any
                                // department that has no order row for this store.
                                department.IsHidden = reader.GetBoolean("hidden");
                                departments.Add(department);
                            }
                        }
                    }
                }
            }
            catch (Exception exc) {
                LogUtility.ProcessError(exc);
            }
            return departments;
        }

        /// <summary>
        /// Returns the preference rows in which store2ID is the preferred store and store1ID the
        /// less preferred one, meaning the items the user has chosen to buy at the second store
        /// rather than the first.
        /// </summary>
        public static List<StoreIngredientPreference> GetStore2Preferences(string store1ID, string store2ID) {
            var preferences = new List<StoreIngredientPreference>();
            try {
                using (var conn = CommonUtility.GetConnection()) {
                    var sql = new StringBuilder();
                    sql.Append("select * ");
                    sql.Append("from grocery_shopping_preferences ");
                    // The named parameters are bound by name, so the order in which they are added
                    // below does not matter.
                    sql.Append("where preferred_store_id = @store_2_id and less_preferred_store_id = @store_1_id ");
                    using (var cmd = new SQLiteCommand(sql.ToString(), conn)) {
                        cmd.Parameters.Add(new SQLiteParameter("@store_1_id", store1ID));
                        cmd.Parameters.Add(new SQLiteParameter("@store_2_id", store2ID));
                        using (var reader = new SQLiteCustomDataReader(cmd)) {
                            while (reader.Read()) {
                                var preference = new StoreIngredientPreference();
                                preference.IngredientID = reader.GetString("ingredient_id");
                                preference.PurchasingUomID = reader.GetString("purchasing_uom_id");
                                preference.RemindMeID = reader.GetString("remind_me_id");
                                preference.PreferredStoreID = reader.GetString("preferred_store_id");
                                preference.LessPreferredStoreID = reader.GetString("less_preferred_store_id");
                                preferences.Add(preference);
                            }
                        }
                    }
                }
            }
            catch (Exception exc) {
                LogUtility.ProcessError(exc);
            }
            return preferences;
        }

        /// <summary>
        /// Replaces the stored department order for one store with the order of the given
        /// collection, inside one transaction.
        /// </summary>
        public static bool SaveDepartmentOrder(string storeID, ObservableCollection<GroceryStoreDepartment> departments) {
            bool result = false;
            try {
                using (var conn = CommonUtility.GetConnection()) {
                    using (var trans = conn.BeginTransaction()) {
                        var sql = new StringBuilder();
                        // All existing rows for the store are removed first so departments dropped
                        // from the collection do not keep a stale rank.
                        sql.Append("delete from grocery_department_order where store_id =  @store_id; ");

                        using (var cmd = new SQLiteCustomCommand(sql.ToString(), trans.Connection, trans)) {
                            cmd.Parameters.Add(new SQLiteParameter("@store_id", storeID));
                            cmd.ExecuteNonQuery();
                            // Because the delete sets result, an empty collection still commits,
                            // leaving the store with no order rows and its departments sorted by
                            // name on the next read.
                            result = true;
                        }

                        sql = new StringBuilder();
                        sql.Append("insert into grocery_department_order (store_id, department_id, department_order, hidden) ");
                        sql.Append("values (@store_id, @department_id, @department_order, @hidden) ");
                        
                        // One prepared command is reused for every department; only the three
                        // changing parameter values are reassigned on each pass.
                        using (var cmd = new SQLiteCustomCommand(sql.ToString(), trans.Connection, trans)) {
                            cmd.Parameters.Add(new SQLiteParameter("@store_id", storeID));
                            cmd.Parameters.Add(new SQLiteParameter("@department_id"));
                            cmd.Parameters.Add(new SQLiteParameter("@department_order"));
                            cmd.Parameters.Add(new SQLiteParameter("@hidden"));

                            // Ranks start at 1 and follow the collection's order, so the first
                            // department gets 1, the second 2, and so on.
                            int order = 1;
                            foreach (var department in departments) {
                                cmd.Parameters["@department_id"].Value = department.ID;
                                cmd.Parameters["@department_order"].Value = order++;
                                cmd.Parameters["@hidden"].Value = department.IsHidden;
                                cmd.ExecuteNonQuery();
                                result = true;
                            }
                        }

                        if (result) {
                            // Without a commit the transaction is rolled back when disposed; a
                            // null collection throws in the loop, reaching the catch with nothing
                            // committed.
                            trans.Commit();
                        }
                    }
                }
                return true;
            }
            catch (Exception exc) {
                LogUtility.ProcessError(exc);
                return false;
            }
        }

        /// <summary>
        /// Records that an item should be bought at preferredStore instead of lessPreferredStore,
        /// replacing any earlier choice between the same two stores in either direction.
        /// </summary>
        public static bool SaveStorePreference(ShoppingListEntry entry, ShoppingListStore preferredStore, ShoppingListStore lessPreferredStore) {
            try {
                using (var conn = CommonUtility.GetConnection()) {
                    using (var trans = conn.BeginTransaction()) {
                        var sql = new StringBuilder();
                        sql.Append("delete ");
                        sql.Append("from grocery_shopping_preferences ");
                        // Matching both store columns against both IDs removes the row whichever
                        // way round it was saved, so the two stores never hold conflicting
                        // preferences for the same item.
                        sql.Append("where preferred_store_id in (@preferred_store_id, @less_preferred_store_id) ");
                        sql.Append("  and less_preferred_store_id in (@preferred_store_id, @less_preferred_store_id) ");
                        // The item is identified by the first non-empty key in the order purchase
                        // unit, ingredient, remind-me item; only that key narrows the delete.
                        if (StringUtils.IsNotEmpty(entry.PurchaseUomID)) {
                            sql.Append("  and purchasing_uom_id = @purchasing_uom_id ");
                        }
                        else if (StringUtils.IsNotEmpty(entry.IngredientID)) {
                            sql.Append("  and ingredient_id = @ingredient_id ");
                        }
                        else if (StringUtils.IsNotEmpty(entry.RemindMeID)) {
                            sql.Append("  and remind_me_id = @remind_me_id ");
                        }
                        else {
                            // An entry with none of the three keys cannot be matched, so the
                            // method returns false and the transaction is disposed uncommitted.
                            return false;
                        }
                        sql.Append("; ");

                        // The insert runs in the same command text as the delete, after it, and
                        // stores all three keys from the entry even though only one was used to
                        // match.
                        sql.Append("insert into grocery_shopping_preferences (");
                        sql.Append("     grocery_ingredient_preference_id, ");
                        sql.Append("     ingredient_id, purchasing_uom_id, remind_me_id, ");
                        sql.Append("     preferred_store_id, less_preferred_store_id) ");
                        sql.Append("values (");
                        sql.Append("     @grocery_ingredient_preference_id, ");
                        sql.Append("     @ingredient_id, @purchasing_uom_id, @remind_me_id, ");
                        sql.Append("     @preferred_store_id, @less_preferred_store_id) ");

                        // The new key is generated through the open transaction before the command
                        // is built.
                        var newID = CommonDAO.GetNewID(trans, "grocery_shopping_preferences", "grocery_ingredient_preference_id");

                        using (var cmd = new SQLiteCustomCommand(sql.ToString(), conn)) {
                            cmd.Parameters.Add(new SQLiteParameter("@grocery_ingredient_preference_id", newID));
                            cmd.Parameters.Add(new SQLiteParameter("@ingredient_id", entry.IngredientID));
                            cmd.Parameters.Add(new SQLiteParameter("@purchasing_uom_id", entry.PurchaseUomID));
                            cmd.Parameters.Add(new SQLiteParameter("@remind_me_id", entry.RemindMeID));
                            cmd.Parameters.Add(new SQLiteParameter("@preferred_store_id", preferredStore.ID));
                            cmd.Parameters.Add(new SQLiteParameter("@less_preferred_store_id", lessPreferredStore.ID));
                            cmd.ExecuteNonQuery();
                        }

                        trans.Commit();
                    }
                }
                // True means the delete and insert ran without an exception; the early return
                // above is the only non-exception path to false.
                return true;
            }
            catch (Exception exc) {
                LogUtility.ProcessError(exc);
                return false;
            }
        }

        /// <summary>
        /// Inserts or updates a store in its own transaction, chosen by whether the store already
        /// has an ID, and commits only when the chosen method reports success.
        /// </summary>
        public static bool SaveGroceryStore(GroceryStore store) {
            bool result = false;
            using (var conn = CommonUtility.GetConnection()) {
                using (var trans = conn.BeginTransaction()) {
                    if (StringUtils.IsNotEmpty(store.ID)) {
                        // UpdateGroceryStore and InsertGroceryStore catch their own exceptions and
                        // return false, which leads to the rollback below.
                        result = GroceryStoreDAO.UpdateGroceryStore(trans, store);
                    }
                    else {
                        result = GroceryStoreDAO.InsertGroceryStore(trans, store);
                    }

                    if (result) {
                        trans.Commit();
                    }
                    else {
                        trans.Rollback();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Inserts a store within the caller's transaction and, on success, writes the generated
        /// key back to store.ID so the caller can use it right away.
        /// </summary>
        public static bool InsertGroceryStore(SQLiteTransaction trans, GroceryStore store) {
            try {
                var sql = new StringBuilder();
                sql.Append("insert into grocery_stores ( ");
                sql.Append("     store_id, store_name, preference_order) ");
                sql.Append("values (");
                sql.Append("     @store_id, @store_name, @preference_order) ");

                string newID = CommonDAO.GetNewID(trans, "grocery_stores", "store_id");

                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sql.ToString(), trans.Connection, trans)) {
                    cmd.Parameters.Add(new SQLiteParameter("@store_id", newID));
                    cmd.Parameters.Add(new SQLiteParameter("@store_name", store.Name));
                    cmd.Parameters.Add(new SQLiteParameter("@preference_order", store.PreferenceOrder));
                    cmd.ExecuteNonQuery();
                    // The ID is set only after the insert has run; if it throws, store.ID keeps
                    // its empty value.
                    store.ID = newID;
                }
                return true;
            }
            catch (Exception exc) {
                LogUtility.ProcessError(exc);
                return false;
            }
        }

        /// <summary>
        /// Updates the name and rank of an existing store within the caller's transaction; a store
        /// ID that matches no row still returns true, since the affected row count is not checked.
        /// </summary>
        public static bool UpdateGroceryStore(SQLiteTransaction trans, GroceryStore store) {
            try {
                var sql = new StringBuilder();
                sql.Append("update grocery_stores set ");
                sql.Append("     store_name = @store_name, ");
                sql.Append("     preference_order = @preference_order ");
                sql.Append("where store_id = @store_id ");

                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sql.ToString(), trans.Connection, trans)) {
                    cmd.Parameters.Add(new SQLiteParameter("@store_name", store.Name));
                    cmd.Parameters.Add(new SQLiteParameter("@preference_order", store.PreferenceOrder));
                    cmd.Parameters.Add(new SQLiteParameter("@store_id", store.ID));
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception exc) {
                LogUtility.ProcessError(exc);
                return false;
            }
        }

        /// <summary>
        /// Removes a store and the rows that refer to it: its department order, its pricing and
        /// every preference naming it as either store.
        /// </summary>
        public static bool DeleteGroceryStore(string storeID) {
            try {
                using (var conn = CommonUtility.GetConnection()) {
                    var sql = new StringBuilder();
                    sql.Append("delete from grocery_department_order where store_id =  @store_id; ");
                    sql.Append("delete from grocery_store_pricing where store_id =  @store_id; ");
                    sql.Append("delete from grocery_shopping_preferences where preferred_store_id =  @store_id or less_preferred_store_id = @store_id; ");
                    // The store row itself is deleted last, after the dependent rows above.
                    sql.Append("delete from grocery_stores where store_id = @store_id");
                    using (var cmd = new SQLiteCustomCommand(sql.ToString(), conn)) {
                        cmd.Parameters.Add(new SQLiteParameter("@store_id", storeID));
                        cmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception exc) {
                LogUtility.ProcessError(exc);
                return false;
            }
        }

        /// <summary>
        /// Makes primaryStore rank 1 and secondaryStore rank 2 and clears the rank of every other
        /// store.
        /// </summary>
        public static bool SavePreferredStores(ShoppingListStore primaryStore, ShoppingListStore secondaryStore) {
            try {
                using (var conn = CommonUtility.GetConnection()) {
                    var sql = new StringBuilder();
                    sql.Append("update grocery_stores ");
                    // All ranks are cleared first, so at most the two given stores end up ranked;
                    // passing null or empty-ID stores leaves every store unranked.
                    sql.Append("set preference_order = null; ");
                    if (primaryStore != null && StringUtils.IsNotEmpty(primaryStore.ID)) {
                        sql.Append("update grocery_stores ");
                        sql.Append("set preference_order = 1 ");
                        sql.Append("where store_id = @primary_store_id; ");
                    }
                    if (secondaryStore != null && StringUtils.IsNotEmpty(secondaryStore.ID)) {
                        sql.Append("update grocery_stores ");
                        sql.Append("set preference_order = 2 ");
                        // If both arguments carry the same ID, this later statement wins and that
                        // store ends with rank 2.
                        sql.Append("where store_id = @secondary_store_id; ");
                    }    
                    using (var cmd = new SQLiteCustomCommand(sql.ToString(), conn)) {
                        // Each parameter is added only when its statement was appended above,
                        // matching the placeholders that appear in the command text.
                        if (primaryStore != null && StringUtils.IsNotEmpty(primaryStore.ID)) {
                            cmd.Parameters.Add(new SQLiteParameter("@primary_store_id", primaryStore.ID));
                        }
                        if (secondaryStore != null && StringUtils.IsNotEmpty(secondaryStore.ID)) {
                            cmd.Parameters.Add(new SQLiteParameter("@secondary_store_id", secondaryStore.ID));
                        }
                        cmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception exc) {
                LogUtility.ProcessError(exc);
                return false;
            }
        }

        /// <summary>
        /// Inserts or updates a department in its own transaction, keyed on whether department.ID
        /// is set, and commits only on success.
        /// </summary>
        public static bool SaveDepartment(GroceryStoreDepartment department) {
            bool result = false;
            using (var conn = CommonUtility.GetConnection()) {
                using (var trans = conn.BeginTransaction()) {
                    if (StringUtils.IsNotEmpty(department.ID)) {
                        result = GroceryStoreDAO.UpdateDepartment(trans, department);
                    }
                    else {
                        result = GroceryStoreDAO.InsertDepartment(trans, department);
                    }

                    if (result) {
                        trans.Commit();
                    }
                    else {
                        trans.Rollback();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Creation is delegated to IngredientDAO.CreateDepartment; success is judged solely by
        /// whether a non-empty ID comes back, and that ID is kept on the department.
        /// </summary>
        public static bool InsertDepartment(SQLiteTransaction trans, GroceryStoreDepartment department) {
            department.ID = IngredientDAO.CreateDepartment(trans, department.Name);
            return StringUtils.IsNotEmpty(department.ID);
        }

        /// <summary>
        /// Renames a department within the caller's transaction; errors are logged and reported as
        /// false so SaveDepartment rolls back.
        /// </summary>
        public static bool UpdateDepartment(SQLiteTransaction trans, GroceryStoreDepartment department) {
            try {
                var sql = new StringBuilder();
                sql.Append("update departments set ");
                sql.Append("     department_name = @department_name ");
                sql.Append("where department_id = @department_id ");

                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sql.ToString(), trans.Connection, trans)) {
                    cmd.Parameters.Add(new SQLiteParameter("@department_name", department.Name));
                    cmd.Parameters.Add(new SQLiteParameter("@department_id", department.ID));
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception exc) {
                LogUtility.ProcessError(exc);
                return false;
            }
        }

        /// <summary>
        /// Deletes a department after clearing the references to it on ingredients, remind-me items
        /// and shopping list entries and removing its order rows for every store.
        /// </summary>
        public static bool DeleteDepartment(string departmentID) {
            try {
                using (var conn = CommonUtility.GetConnection()) {
                    var sql = new StringBuilder();
                    // The referencing rows are kept and only their department is set to null, so
                    // those items become unassigned instead of being deleted.
                    sql.Append("update ingredients set department_id = null where department_id = @department_id; ");
                    sql.Append("update remind_me_items set department_id = null where department_id = @department_id; ");
                    sql.Append("update shopping_list_entries set department_id = null where department_id = @department_id; ");
                    sql.Append("delete from grocery_department_order where department_id =  @department_id; ");
                    sql.Append("delete from departments where department_id = @department_id");
                    using (var cmd = new SQLiteCustomCommand(sql.ToString(), conn)) {
                        cmd.Parameters.Add(new SQLiteParameter("@department_id", departmentID));
                        cmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception exc) {
                LogUtility.ProcessError(exc);
                return false;
            }
        }

        /// <summary>
        /// Stand-alone form of the lookup: wraps the transactional overload, committing when an ID
        /// is found or created and rolling back and returning null otherwise.
        /// </summary>
        public static string LookupOrCreateDepartment(string departmentName) {
            using (var conn = CommonUtility.GetConnection()) {
                using (var trans = conn.BeginTransaction()) {
                    var departmentID = LookupOrCreateDepartment(trans, departmentName);
                    if (StringUtils.IsNotEmpty(departmentID)) {
                        trans.Commit();
                        return departmentID;
                    }
                    else {
                        trans.Rollback();
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Finds a shared department by name, ignoring case, and creates it within the caller's
        /// transaction when none exists; returns null or empty if creation fails.
        /// </summary>
        public static string LookupOrCreateDepartment(SQLiteTransaction trans, string departmentName) {
            // Both sides are lowercased so "Dairy" matches a stored "dairy"; departments tied to a
            // shopping list are not considered.
            var sql = "select department_id from departments where lower(department_name) = ? and shopping_list_id is null";
            // departmentName must not be null, since ToLower on a null string throws before the
            // query runs.
            var obj = CommonDAO.LookupSingleValue(trans, sql, new object[] { departmentName.ToLower() });
            var departmentID = (string)obj;
            // Only when no match is found does the method insert, so repeated calls with the same
            // name in any letter case return the same department.
            if (StringUtils.IsEmpty(departmentID)) {
                var department = new GroceryStoreDepartment();
                department.Name = departmentName;
                if (InsertDepartment(trans, department)) {
                    departmentID = department.ID;
                }
            }
            return departmentID;
        }

    }
}
