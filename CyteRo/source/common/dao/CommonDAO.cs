/*
 * Reads and writes shared lookup data in SQLite: value/label lists, single-value queries,
 * settings, units of measure and per-device IDs. Public methods without a transaction open their
 * own connection and transaction, commit only on success and log failures. The transaction
 * overloads let callers combine several steps into one commit. The LookupSingleValue overloads
 * feed the other methods, and CreateUom takes its key from GetNewID inside the same transaction,
 * so the sequence bump and the insert commit or roll back together.
 */
using CyteRo.source.common.beans;
using CyteRo.source.common.converters;
using CyteRo.source.common.enums;
using CyteRo.source.common.utility;
using System;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Text;

namespace CyteRo.source.common.dao
{
    class CommonDAO
    {
        /// <summary>
        /// Every member is static, so the class is never instantiated.
        /// </summary>
        private CommonDAO()
            : base()
        {
        }

        /// <summary>
        /// Maps each row to a SelectItem, using column 0 cast to T as the value and column 1 as the
        /// label. Any failure, such as a cast or query error, is logged, and the items read so far
        /// are returned. Callers therefore get an empty or partial list instead of an exception.
        /// </summary>
        public static ObservableCollection<SelectItem<T>> BuildLOV<T>(String sql, params object[] parameters)
        {
            ObservableCollection<SelectItem<T>> selectItemList = new ObservableCollection<SelectItem<T>>();
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    {
                        // The parameters are unnamed, so they bind to the ? placeholders in the
                        // order given.
                        foreach (Object param in parameters)
                        {
                            SQLiteParameter sqliteParam = new SQLiteParameter();
                            sqliteParam.Value = param;
                            cmd.Parameters.Add(sqliteParam);
                        }

                        using (SQLiteDataReader reader = new SQLiteCustomDataReader(cmd))
                        {
                            while (reader.Read())
                            {
                                selectItemList.Add(new SelectItem<T>((T)reader[0], reader.GetString(1)));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtility.ProcessError(e);
            }

            return selectItemList;
        }

        /// <summary>
        /// Lists unit ids and names as string-valued items, sorted case-insensitively by name.
        /// </summary>
        public static ObservableCollection<SelectItem<String>> GetUoms()
        {
            StringBuilder sql = new StringBuilder();
            sql.Append("SELECT uom_id, uom ");
            sql.Append("FROM uoms ");
            sql.Append("ORDER BY lower(uom)");
            return CommonDAO.BuildLOV<String>(sql.ToString());
        }

        /// <summary>
        /// Opens its own connection for a one-off lookup. The private overload disposes the command
        /// before the connection closes.
        /// </summary>
        public static object LookupSingleValue(String query, params object[] parameters)
        {
            using (SQLiteConnection conn = CommonUtility.GetConnection())
            {
                return LookupSingleValue(new SQLiteCommand(query, conn), parameters);
            }
        }

        /// <summary>
        /// Runs in the caller's transaction, so it sees uncommitted writes made earlier in that
        /// transaction. The caller owns the transaction.
        /// </summary>
        public static object LookupSingleValue(SQLiteTransaction trans, String query, params object[] parameters)
        {
            return LookupSingleValue(new SQLiteCommand(query, trans.Connection, trans), parameters);
        }

        /// <summary>
        /// Returns the first column of the first row, or null when there are no rows or the value
        /// is DBNull. It disposes the command it is given and does not catch exceptions.
        /// </summary>
        private static object LookupSingleValue(SQLiteCommand cmd, params object[] parameters)
        {
            object resultObject = null;

            using (cmd)
            {
                foreach (Object param in parameters)
                {
                    SQLiteParameter sqliteParam = new SQLiteParameter();
                    sqliteParam.Value = param;
                    cmd.Parameters.Add(sqliteParam);
                }

                using (SQLiteDataReader reader = new SQLiteCustomDataReader(cmd))
                {
                    if (reader.Read())
                    {
                        if (!DBNull.Value.Equals(reader[0]))
                        {
                            resultObject = reader[0];
                        }
                    }
                }
            }

            return resultObject;
        }

        /// <summary>
        /// Returns null if the setting row is missing or its value is NULL.
        /// </summary>
        public static String GetSetting(Setting setting)
        {
            return (String)LookupSingleValue(
                    "SELECT setting_value FROM settings WHERE setting_name = ?",
                    setting.Name());
        }

        /// <summary>
        /// Wraps the transactional overload in its own transaction and commits only when that
        /// overload reports success. Any exception, including one from the count lookup, is logged
        /// and yields false.
        /// </summary>
        public static bool SaveSetting(Setting setting, String value, bool withReplication)
        {
            bool result = false;
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    using (SQLiteTransaction trans = conn.BeginTransaction())
                    {
                        result = SaveSetting(trans, setting, value, withReplication);
                        if (result)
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
                LogUtility.ProcessError(e);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Upserts by counting rows: a count above 0 updates the existing value, and 0 inserts a
        /// new row. The count lookup sits outside the try, so its errors reach the caller. Write
        /// errors are logged and return false without a rollback, which is left to the caller.
        /// </summary>
        public static bool SaveSetting(SQLiteTransaction trans, Setting setting, String value, bool withReplication)
        {
            long settingCount = (long)LookupSingleValue(trans,
                "SELECT count(*) FROM settings WHERE setting_name = ?",
                setting.Name());

            try
            {
                StringBuilder sql = new StringBuilder();
                if (settingCount > 0)
                {
                    sql.Append("update settings ");
                    sql.Append("set setting_value = @setting_value ");
                    sql.Append("where setting_name = @setting_name ");
                }
                else
                {
                    sql.Append("insert into settings (setting_name, setting_value) values (@setting_name, @setting_value)");
                }

                // The parameters are named, so the order in which they are added does not need to
                // match the SQL text.
                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sql.ToString(), trans.Connection, trans))
                {
                    cmd.WithReplication = withReplication;
                    cmd.Parameters.Add(new SQLiteParameter("@setting_value", value));
                    cmd.Parameters.Add(new SQLiteParameter("@setting_name", setting.Name()));
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                LogUtility.ProcessError(e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Matches case-insensitively by lowering both sides, so "KG" finds a stored "kg". When
        /// there is no match, a new unit is created in the same transaction, and the result is null
        /// if that creation fails.
        /// </summary>
        public static String LookupOrCreateUom(SQLiteTransaction trans, String uom)
        {
            String uomId = (String)LookupSingleValue(trans,
                "select uom_id from uoms where lower(uom) = ?",
                uom.ToLower());

            if (StringUtils.IsEmpty(uomId))
            {
                uomId = CreateUom(trans, uom);
            }

            return uomId;
        }

        /// <summary>
        /// Returns the new id, or null if ID generation or the insert fails. The error is logged,
        /// and the caller decides whether to roll back.
        /// </summary>
        public static String CreateUom(SQLiteTransaction trans, String uom)
        {
            try
            {
                StringBuilder sql = new StringBuilder();
                sql.Append("insert into uoms (uom_id, uom) ");
                sql.Append("values (@uom_id, @uom) ");

                String uomId = CommonDAO.GetNewID(trans, "uoms", "uom_id");

                using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sql.ToString(), trans.Connection, trans))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@uom_id", uomId));
                    cmd.Parameters.Add(new SQLiteParameter("@uom", uom));
                    cmd.ExecuteNonQuery();
                }

                return uomId;
            }
            catch (Exception e)
            {
                LogUtility.ProcessError(e);
                return null;
            }
        }

        /// <summary>
        /// Commits only when an id comes back, so a failed insert also rolls back the sequence bump
        /// made by GetNewID.
        /// </summary>
        public static String CreateUom(String uom)
        {
            String uomId = null;
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    using (SQLiteTransaction trans = conn.BeginTransaction())
                    {
                        uomId = CreateUom(trans, uom);
                        if (StringUtils.IsNotEmpty(uomId))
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
                LogUtility.ProcessError(e);
            }

            return uomId;
        }

        /// <summary>
        /// Renames the unit whose id is the item's value, outside any transaction. It returns true
        /// even if no row has that id, because the affected row count is not checked; errors are
        /// logged and return false.
        /// </summary>
        public static bool RenameUom(SelectItem<String> uomSelectItem)
        {
            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sql = new StringBuilder();
                    sql.Append("update uoms ");
                    sql.Append("set uom = @uom ");
                    sql.Append("where uom_id = @uom_id ");

                    using (SQLiteCustomCommand sqlcmd = new SQLiteCustomCommand(sql.ToString(), conn))
                    {
                        sqlcmd.Parameters.Add(new SQLiteParameter("@uom", uomSelectItem.Label));
                        sqlcmd.Parameters.Add(new SQLiteParameter("@uom_id", uomSelectItem.Value));
                        sqlcmd.ExecuteNonQuery();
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
        /// Builds an ID of the form deviceId:n from a counter kept in sequences under the key
        /// deviceId:tableName. tableName and columnName are pasted into the SQL text, so they must
        /// be identifiers supplied by code.
        /// </summary>
        public static String GetNewID(SQLiteTransaction trans, String tableName, String columnName)
        {
            String deviceId = CommonUtility.GetDeviceID();
            String deviceTable = deviceId + ":" + tableName;

            Int64? result = (Int64?)LookupSingleValue(trans, "SELECT last_value_used FROM sequences WHERE device_table = ?", deviceTable);
            // No counter exists yet, so it is seeded from this device's existing IDs.
            if (result == null)
            {
                // New sequence, look up max from this device table
                StringBuilder sql = new StringBuilder();
                // Takes the numeric part after the first colon of every ID that starts with
                // deviceId and a colon. For IDs "D1:7" and "D1:12" the max is 12.
                sql.Append("SELECT max(cast(substr(" + columnName +
                    ", instr(" + columnName + ", ':')+1) as numeric)) ");
                sql.Append("FROM " + tableName + " ");
                sql.Append("WHERE " + columnName + " like ? || ':%' ");

                result = (Int64?)LookupSingleValue(trans, sql.ToString(), deviceId);
                // This device has no IDs yet, so counting starts from 0 and the first ID ends in
                // 1.
                if (result == null)
                {
                    result = (Int64)0;
                }

                try
                {
                    sql = new StringBuilder();
                    sql.Append("insert into sequences (device_table, last_value_used) ");
                    // Stores the seed plus one, which is the value about to be returned: seed 12
                    // stores 13 and returns D1:13. An insert failure is only logged, so the ID is
                    // still returned.
                    sql.Append("values (@device_table, @last_value_used + 1) ");
                    using (SQLiteCommand cmd = new SQLiteCommand(sql.ToString(), trans.Connection, trans))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@device_table", deviceTable));
                        cmd.Parameters.Add(new SQLiteParameter("@last_value_used", result));
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    LogUtility.ProcessError(e);
                }
            }
            else
            {
                // Update sequence
                try
                {
                    // result still holds the old counter. The stored value is advanced by one, and
                    // the return line adds the same one, so a stored 13 becomes 14 and D1:14 is
                    // returned.
                    StringBuilder updSql = new StringBuilder();
                    updSql.Append("update sequences ");
                    updSql.Append("set last_value_used = last_value_used + 1 ");
                    updSql.Append("where device_table = @device_table ");

                    using (SQLiteCommand cmd = new SQLiteCommand(updSql.ToString(), trans.Connection, trans))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@device_table", deviceTable));
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    // A failed sequence update is logged and rethrown, so no ID is returned.
                    LogUtility.ProcessError(e);
                    throw;
                }
            }

            // In both branches result is the value before the new ID, so adding one gives the
            // number the sequences row now records.
            return deviceId + ":" + (result + 1);
        }
    }
}
