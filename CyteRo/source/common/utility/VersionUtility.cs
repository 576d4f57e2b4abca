using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using CyteRo.source.common.dao;
using CyteRo.source.common.enums;
using CyteRo.source.common.tasks;
using CyteRo.source.common.utility;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using ColorPicker;

namespace CyteRo.source.common.utility
{
    /// <summary>
    /// Has only static members and keeps no field besides the constant, so every call works from
    /// what is stored in the database file: its header version and the schema left by earlier
    /// steps.
    /// </summary>
    class VersionUtility
    {
        /// <summary>
        /// Schema version this build reads and writes. Files below it are upgraded, files above it
        /// are refused, and files equal to it open as they are. UpgradeFileToNextVersion needs a
        /// branch for every value from 0 up to APP_VERSION - 1, and the last of those branches must
        /// stamp APP_VERSION. If this constant is raised without such a branch, every older file
        /// ends at the error dialog: the unmatched version falls through to return false, and the
        /// upgrade loop treats that as a failed step.
        /// </summary>
        public const int APP_VERSION = 16;

        /// <summary>
        /// Reads the integer that SQLite keeps in the database header under user_version. That
        /// value is 0 in a file where it was never set, which is why the upgrade steps treat 0 like
        /// 1. The provider hands integer results back as a boxed 64-bit value, hence the cast to
        /// long. Every step of the upgrade calls this again rather than trusting a number computed
        /// in memory.
        /// </summary>
        private static long GetFileVersion(String fileName)
        {
            try
            {
                // A new connection is used for each read and disposed when the block ends. The
                // value therefore reflects whatever the previous step committed on its own
                // separate connection.
                using (SQLiteConnection conn = CommonUtility.GetConnection(fileName))
                {
                    using (SQLiteCommand cmd = new SQLiteCommand("PRAGMA user_version;", conn))
                    {
                        return (long)cmd.ExecuteScalar();
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and then rethrown with a bare throw, which keeps the
                // original stack trace. Callers such as the upgrade loop see the same exception
                // and stop at that point instead of carrying on with an unknown version.
                LogUtility.ProcessError(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns true when the caller may go on to open the file at filePath. Returns false when
        /// it should not: the user declined the upgrade, a step failed, the file is newer than this
        /// build, or the user refused to overwrite a same-named file in the sync folder. filePath
        /// is passed by ref because the sync branch may replace it with the path of a copy, so
        /// callers must use the updated value after a true result. callingWindow is only handed on
        /// to the update flow. Exceptions are logged and rethrown, never turned into false.
        /// </summary>
        public static bool CheckAndMaybeUpgradeFileVersion(ref String filePath, Window callingWindow)
        {
            try
            {
                // One read decides which branch runs. The sync offer further down is reached only
                // when the file is exactly at APP_VERSION, because both version branches return
                // before it.
                long fileVersion = GetFileVersion(filePath);
                
                /*
                 * If the file version is less than the APP_VERSION, ask the user
                 * if they would like to upgrade the file to the new version
                 */
                if (fileVersion < APP_VERSION)
                {
                    // Yes leads straight to the upgrade. Any other answer returns false and leaves
                    // the file unchanged and unopened. After a successful upgrade this method
                    // returns at once, so the same call never makes the sync offer; that offer
                    // comes on a later open, when the file is current.
                    DialogUtility.DialogResult response = DialogUtility.Show("Upgrade Required", "Upgrade Corn Dogs File?", "Your CyteRo database file needs to be upgraded.\n\nDo you want to automatically upgrade it now?  You will not lose any data.", DialogUtility.DialogButtons.YesNo, DialogUtility.DialogIcon.None);
                    if (response == DialogUtility.DialogResult.Yes)
                    {
                        // Passes on the loop's result. True means the file now stands at
                        // APP_VERSION. False means a step failed, and UpgradeFileToCurrentVersion
                        // has already shown its own error dialog.
                        return UpgradeFileToCurrentVersion(filePath);
                    }
                    else
                    {
                        return false;
                    }
                }

                /*
                 * If the file version is greater than the APP_VERSION, tell the user
                 * they need to upgrade the application.
                 */
                if (fileVersion > APP_VERSION)
                {
                    // The message states both numbers. A file stamped 17 and opened by this build,
                    // for example, reads as version 17 against version 16 of the application.
                    DialogUtility.DialogResult response = DialogUtility.Show("Upgrade Required", "Newer version of CyteRo required",
                        "The file you are trying to open is from a newer version of CyteRo.\n\nThe file is version "
                        + fileVersion + " and you are using version " + APP_VERSION + " of CyteRo.\n\n"
                        + "Click OK to download and install the latest version of CyteRo, or click Cancel to close this dialog without upgrading.",
                        DialogUtility.DialogButtons.OKCancel, DialogUtility.DialogIcon.Warning);
                    // Only OK starts the update flow, with the calling window and the two true
                    // flags passed to UpdateUtility as they stand. Whatever that flow does, this
                    // method returns false, because this build cannot read the newer schema.
                    if (response == DialogUtility.DialogResult.OK)
                    {
                        UpdateUtility updateUtility = new UpdateUtility(callingWindow, true, true);
                        updateUtility.CheckForUpdates();
                    }
                    return false;
                }

                /*
                 * If dropbox is installed, we aren't saying no, and the database isn't in the "Dropbox" folder,
                 * offer to relocate the file so it is sync-enabled.
                 */
                if (CommonUtility.IsDropboxInstalled() //Dropbox is installed
                    && !StringUtils.StartsWithIgnoreCase(filePath, CommonUtility.GetDropboxApplicationFolder())) //file not already in the right place
                {
                    //If this file has been said no to making sync-enabled, skip.  Otherwise:
                    if (!CommonUtility.IsFileAlreadySaidNoSync(filePath))
                    {
                        // This question is reached only when the file lies outside the Dropbox
                        // application folder. The prefix test ignores case, so a path that differs
                        // from the folder only in letter case still counts as inside it. Yes
                        // copies the file into the folder. No records the path through
                        // AddSaidNoToSyncFile, so the check above skips this question the next
                        // time the same path is opened.
                        DialogUtility.DialogResult response = DialogUtility.Show("Enable Sync", "Enable Mobile Sync?",
                            "This file is not currently sync-enabled.  Do you want to enable sync for this file?\n\n(Saying yes will relocate the file to the CyteRo folder in your Dropbox.)", DialogUtility.DialogButtons.YesNo, DialogUtility.DialogIcon.Information);
                        if (response == DialogUtility.DialogResult.Yes)
                        {
                            //build the source fileInfo and destination -- the  file in the dropbox folder
                            FileInfo sourceFileInfo = new FileInfo(filePath);
                            // The destination keeps the source file name and sits directly in the
                            // application folder, joined with a backslash. D:\Meals\home.db, for
                            // example, becomes home.db inside that folder. Files with the same
                            // name from different folders therefore map to the same destination,
                            // which is what the overwrite prompt below guards.
                            FileInfo destFile = new FileInfo(CommonUtility.GetDropboxApplicationFolder() + "\\" + sourceFileInfo.Name);

                            //If the destination file already exists, prompt for overwriting
                            if (destFile.Exists && MessageBox.Show(destFile.Name + " already exists.\nDo you want to replace it?", "Confirm File Overwrite", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
                            {
                                // Declining the overwrite returns false, so the caller opens
                                // neither file. filePath still holds the original path, because
                                // the ref write below has not yet run.
                                return false;
                            }

                            // CopyTo is called with overwrite set to true, so it replaces any
                            // existing file; the prompt above has already given the user the
                            // chance to stop that. The source file stays where it was, which
                            // leaves two copies, and from here on only the new one is opened.
                            FileInfo newFile = sourceFileInfo.CopyTo(destFile.FullName, true);
                            // Writing through the ref parameter is how the caller learns to open
                            // the copy. FullName gives the absolute path of the file that was just
                            // written.
                            filePath = newFile.FullName;
                        }
                        else
                        {
                            /* remember the user is unsure about relocating this CyteRo database file */
                            CommonUtility.AddSaidNoToSyncFile(filePath);
                        }
                    }
                    
                    // Returns true in every case that reaches this point: after a copy, after a
                    // refusal that was just recorded, and when the path had been declined before.
                    // Inside this branch, only the overwrite refusal above returns false.
                    return true;
                }

                //Success!
                return true;
            }
            catch (Exception ex)
            {
                // Logged and rethrown as in GetFileVersion. Exceptions from the upgrade steps also
                // pass through here, because the loop does not catch them. A failed SQL statement
                // therefore reaches the caller as an exception, not as false.
                LogUtility.ProcessError(ex);
                throw;
            }
        }


        /// <summary>
        /// Walks the file up one version at a time until it reaches APP_VERSION. After each step it
        /// re-reads user_version instead of counting, so the loop follows the number the step
        /// actually stamped. A file at 13 runs the steps for 13, 14 and 15 and stops at 16. Each
        /// step makes its own backup, so that example leaves three backup files. A step that
        /// returns false ends the loop with an error dialog and false; a step that throws ends it
        /// with the exception.
        /// </summary>
        private static bool UpgradeFileToCurrentVersion(String fileName)
        {
            long fileVersion = GetFileVersion(fileName);
            // The loop ends only because every branch of UpgradeFileToNextVersion that returns
            // true stamps a higher version than the one it started from. A branch that returned
            // true without raising the number would make this loop repeat the same step.
            while (fileVersion < APP_VERSION)
            {
                if (!UpgradeFileToNextVersion(fileName))
                {
                    // The file is left at whatever version the last successful step stamped. The
                    // backups made so far stay beside it, one per step that ran, including the
                    // failed one.
                    DialogUtility.ShowError("CyteRo was unable to upgrade your file.");
                    return false;
                }
                fileVersion = GetFileVersion(fileName);
            }

            //Success!
            return true;
        }

        
        private static void Execute(String fileName, String sql)
        {
            using (SQLiteConnection conn = CommonUtility.GetConnection(fileName))
            {
                // The steps were written for SQLite's older ALTER TABLE ... RENAME, which does not
                // check the views that name the tables being dropped and renamed.
                using (SQLiteCommand cmd = new SQLiteCommand("PRAGMA legacy_alter_table = ON;\r\n" + sql, conn))
                {
                    // If a statement fails, the exception is raised at that statement and nothing
                    // after it runs. A transaction the script had opened is left uncommitted and
                    // is rolled back when the connection closes.
                    cmd.ExecuteNonQuery();
                }
            }
        }


        /// <summary>
        /// Runs one command on the caller's transaction and its connection, so its effects commit
        /// or roll back with the rest of that transaction. Each extra argument becomes an unnamed
        /// parameter, added in order, and binds by position to a ? placeholder. The call that
        /// passes calendarId fills the single ? in its UPDATE this way. With no extra arguments the
        /// command runs without parameters, as with the schema text in the steps for versions 11
        /// and 12.
        /// </summary>
        private static void Execute(SQLiteTransaction trans, String sql, params Object[] parameters)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(sql, trans.Connection, trans))
            {
                foreach (Object obj in parameters)
                {
                    SQLiteParameter param = new SQLiteParameter();
                    param.Value = obj;
                    cmd.Parameters.Add(param);
                }

                cmd.ExecuteNonQuery();
            }
        }

        private static void SetFileVersion(String fileName, long version)
        {
            using (SQLiteConnection conn = CommonUtility.GetConnection(fileName))
            {
                using (SQLiteCommand cmd = new SQLiteCommand("PRAGMA user_version = " + version + ";", conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }


        /// <summary>
        /// Brings the file up by exactly one schema step, chosen by the version read at the start,
        /// and returns true when a step ran. Before any change it copies the whole file to a backup
        /// named after the current version, and it goes no further without that backup. Each branch
        /// runs its SQL and then stamps the next version, except the last branch, which stamps
        /// before its data pass. A version with no branch, such as a negative user_version, returns
        /// false after the backup has been made.
        /// </summary>
        private static bool UpgradeFileToNextVersion(String fileName)
        {
            long fileVersion = GetFileVersion(fileName);

            FileInfo inputFileInfo = new FileInfo(fileName);
            // Strips the extension from the full path and appends .v and the current version.
            // C:\Data\meals.db at version 5 gives C:\Data\meals.v5, and the loop below adds the
            // extension back on. A file with no extension has an empty Extension, so nothing is
            // stripped.
            string backupFile = inputFileInfo.FullName.Substring(0, inputFileInfo.FullName.Length - inputFileInfo.Extension.Length) + ".v" + fileVersion;
            bool backupCreated = false;
            // Tries the plain name first, then numbered variants up to (998), and takes the first
            // name that is free: meals.v5.db, then meals.v5 (1).db, meals.v5 (2).db and so on.
            // Repeated upgrades from the same version therefore never replace an earlier backup.
            for (int i = 0; i < 999; i++)
            {
                string file = backupFile + (i > 0 ? " (" + i + ")" : "") + inputFileInfo.Extension;
                if (!File.Exists(file))
                {
                    // File.Copy is called without the overwrite flag, so it never replaces an
                    // existing file. If it throws, the exception leaves this method before any
                    // schema change has been made.
                    File.Copy(inputFileInfo.FullName, file);
                    backupCreated = true;
                    break;
                }
            }
            // Reached only when all 999 names already exist. The message shows the unnumbered
            // backup name, and the data file itself has not been changed.
            if (!backupCreated)
            {
                DialogUtility.ShowError("Error Upgrading Database", "Error Upgrading Database", "Could not create a backup before upgrading your database!\n\nSource File: " + inputFileInfo.FullName  + "\nBackupFile: " + backupFile + inputFileInfo.Extension);
                return false;
            }

            // Version 0, the value user_version holds in a file where it was never set, is handled
            // like version 1. The single ALTER runs without a transaction of its own, and both
            // starting versions go straight to version 2.
            if (fileVersion == 0 || fileVersion == 1)
            {
                //add a "notes" column to the "planned_meals" table
                Execute(fileName,
                    "ALTER TABLE [planned_meals] add column [note] VARCHAR2(100);");

                //update the file version
                SetFileVersion(fileName, 2);

                return true;
            }
            else if (fileVersion == 2)
            {
                Execute(fileName,
                    "PRAGMA foreign_keys = OFF;\r\n"
                    + "\r\n"
                    + "                                        BEGIN TRANSACTION;\r\n"
                    + "\r\n"
                    + "                                        CREATE TABLE [recipes_new] (\r\n"
                    + "                                            [recipe_id] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, \r\n"
                    + "                                            [recipe_name] VARCHAR(100) NOT NULL, \r\n"
                    + "                                            [yield] DOUBLE, \r\n"
                    + "                                            [yield_uom_id] INTEGER REFERENCES [yield_uoms]([yield_uom_id]), \r\n"
                    + "                                            [servings] DOUBLE, \r\n"
                    + "                                            [category_id] INTEGER REFERENCES [recipe_categories]([category_id]), \r\n"
                    + "                                            [source_id] INTEGER REFERENCES [recipe_sources]([source_id]), \r\n"
                    + "                                            [source_page] VARCHAR2(10), \r\n"
                    + "                                            [author_id] INTEGER REFERENCES [recipe_authors]([author_id]), \r\n"
                    + "                                            [notes] TEXT, \r\n"
                    + "                                            [photo] BLOB, \r\n"
                    + "                                            [rating] SMALLINT, \r\n"
                    + "                                            [prep_time_hrs] DOUBLE, \r\n"
                    + "                                            [prep_time_min] DOUBLE, \r\n"
                    + "                                            [difficulty_id] INTEGER REFERENCES [recipe_difficulties]([difficulty_id]));\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO recipes_new\r\n"
                    + "                                        SELECT recipe_id, recipe_name, yield, yield_uom_id, servings,\r\n"
                    + "                                               category_id, source_id, source_page, author_id, notes,\r\n"
                    + "                                               null, rating, prep_time_hrs, prep_time_min, difficulty_id\r\n"
                    + "                                        FROM recipes;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE recipes;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE recipes_new RENAME TO recipes;\r\n"
                    + "\r\n"
                    + "                                        PRAGMA foreign_keys = ON;\r\n"
                    + "\r\n"
                    + "                                        COMMIT;");

                //update the file version
                SetFileVersion(fileName, 3);

                return true;
            }
            else if (fileVersion == 3)
            {
                // Adds two tables and cleans existing data, all inside one transaction, so the
                // step applies in full or not at all. The lower bounds of prep time ranges 2, 3
                // and 4 become 16, 31 and 46. Preference rows that name the same store as both
                // preferred and less preferred are deleted. Recipes that point at the '(None)'
                // author have author_id cleared first, and only then is that author deleted, so no
                // recipe is left pointing at a removed row.
                Execute(fileName,
                    " BEGIN TRANSACTION;\r\n"
                    + "\r\n"
                    + "                                        CREATE TABLE [planned_non_recipe_food] (\r\n"
                    + "                                          [planned_ingredient_id] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, \r\n"
                    + "                                          [meal_plan_id] INTEGER NOT NULL REFERENCES [planned_meals]([meal_plan_id]), \r\n"
                    + "                                          [ingredient_id] INTEGER NOT NULL REFERENCES [ingredients]([ingredient_id]),\r\n"
                    + "                                          [amount_numerator] DOUBLE, \r\n"
                    + "                                          [amount_denominator] DOUBLE, \r\n"
                    + "                                          [uom_id] INTEGER REFERENCES [uoms]([uom_id]));\r\n"
                    + "\r\n"
                    + "\r\n"
                    + "                                        CREATE TABLE [recipe_side_dishes] (\r\n"
                    + "                                          [recipe_side_dish_id] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, \r\n"
                    + "                                          [main_recipe_id] INTEGER NOT NULL REFERENCES [recipes]([recipe_id]),\r\n"
                    + "                                          [side_recipe_id] INTEGER REFERENCES [recipes]([recipe_id]),\r\n"
                    + "                                          [side_ingredient_id] INTEGER REFERENCES [ingredients]([ingredient_id]),\r\n"
                    + "                                          [amount_numerator] DOUBLE, \r\n"
                    + "                                          [amount_denominator] DOUBLE, \r\n"
                    + "                                          [uom_id] INTEGER REFERENCES [uoms]([uom_id]));\r\n"
                    + "\r\n"
                    + "                                        UPDATE recipe_prep_time_ranges\r\n"
                    + "                                        SET prep_time_range_low = 16\r\n"
                    + "                                        WHERE prep_time_range_id = 2;\r\n"
                    + "\r\n"
                    + "                                        UPDATE recipe_prep_time_ranges\r\n"
                    + "                                        SET prep_time_range_low = 31\r\n"
                    + "                                        WHERE prep_time_range_id = 3;\r\n"
                    + "\r\n"
                    + "                                        UPDATE recipe_prep_time_ranges\r\n"
                    + "                                        SET prep_time_range_low = 46\r\n"
                    + "                                        WHERE prep_time_range_id = 4;\r\n"
                    + "\r\n"
                    + "                                        DELETE FROM grocery_shopping_preferences\r\n"
                    + "                                        WHERE preferred_store_id = less_preferred_store_id;\r\n"
                    + "\r\n"
                    + "                                        UPDATE recipes\r\n"
                    + "                                        SET author_id = null\r\n"
                    + "                                        where author_id in (SELECT author_id\r\n"
                    + "                                                            FROM recipe_authors\r\n"
                    + "                                                            WHERE author_name = '(None)');\r\n"
                    + "\r\n"
                    + "                                        DELETE FROM recipe_authors\r\n"
                    + "                                        WHERE author_name = '(None)';\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE [grocery_department_order] add column [hidden] BOOLEAN;\r\n"
                    + "\r\n"
                    + "                                        COMMIT;");

                //update the file version
                SetFileVersion(fileName, 4);

                return true;
            }
            else if (fileVersion == 4)
            {
                // A single CREATE TABLE needs no explicit transaction. This table is empty here
                // and is dropped again by the step for version 7.
                Execute(fileName,
                    " CREATE TABLE [saved_shopping_lists] (\r\n"
                    + "                                            [shopping_list_id] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, \r\n"
                    + "                                            [start_date] DATE NOT NULL, \r\n"
                    + "                                            [end_date] DATE NOT NULL, \r\n"
                    + "                                            [data] BLOB);");

                //update the file version
                SetFileVersion(fileName, 5);

                return true;
            }
            else if (fileVersion == 5)
            {
                // Adds price columns and a price range table seeded with three rows: 0 to 10, 11
                // to 20 and 21 to 10000, ordered 1 to 3. grocery_store_pricing replaces
                // grocery_ingredient_pricing: rows are copied by position with their pricing ids
                // kept and remind_me_id set to null, and then the old table is dropped. Both
                // happen in one transaction, so a failure between them rolls back and the old
                // table stays intact.
                Execute(fileName,
                    " BEGIN TRANSACTION;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE [recipes] add column [entered_price] DOUBLE;\r\n"
                    + "                                        ALTER TABLE [recipes] add column [calculated_price] DOUBLE;\r\n"
                    + "                                        ALTER TABLE [purchasing_uoms] add column [default_price] DOUBLE;\r\n"
                    + "                                        ALTER TABLE [remind_me_items] add column [default_price] DOUBLE;\r\n"
                    + "\r\n"
                    + "                                        CREATE TABLE [recipe_price_ranges] (\r\n"
                    + "                                          [price_range_id] INTEGER PRIMARY KEY AUTOINCREMENT, \r\n"
                    + "                                          [price_range_name] VARCHAR(50), \r\n"
                    + "                                          [price_range_low] INTEGER, \r\n"
                    + "                                          [price_range_high] INTEGER, \r\n"
                    + "                                          [price_range_order] SMALLINT);\r\n"
                    + "\r\n"
                    + "                                        insert into recipe_price_ranges (price_range_name, price_range_low, price_range_high, price_range_order)\r\n"
                    + "                                        values ('Cheap', 0, 10, 1);\r\n"
                    + "\r\n"
                    + "                                        insert into recipe_price_ranges (price_range_name, price_range_low, price_range_high, price_range_order)\r\n"
                    + "                                        values ('Medium', 11, 20, 2);\r\n"
                    + "\r\n"
                    + "                                        insert into recipe_price_ranges (price_range_name, price_range_low, price_range_high, price_range_order)\r\n"
                    + "                                        values ('Expensive', 21, 10000, 3);\r\n"
                    + "                                        \r\n"
                    + "                                        CREATE TABLE [grocery_store_pricing] (\r\n"
                    + "                                            [pricing_id] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, \r\n"
                    + "                                            [store_id] INTEGER NOT NULL REFERENCES [grocery_stores]([store_id]), \r\n"
                    + "                                            [purchasing_uom_id] INTEGER REFERENCES [purchasing_uoms]([purchasing_uom_id]),\r\n"
                    + "                                            [remind_me_id] INTEGER REFERENCES [remind_me_items]([remind_me_id]),\r\n"
                    + "                                            [price] DOUBLE);\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO grocery_store_pricing\r\n"
                    + "                                        SELECT pricing_id, store_id, purchasing_uom_id, null, price\r\n"
                    + "                                        FROM grocery_ingredient_pricing;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE grocery_ingredient_pricing;\r\n"
                    + "\r\n"
                    + "                                        COMMIT;");

                //update the file version
                SetFileVersion(fileName, 6);

                return true;
            }
            else if (fileVersion == 6)
            {
                // Creates the shopping list and sync tables. Unlike the older tables, their keys
                // are declared as text from the start, which is why the step for version 7 keeps
                // shopping_list_id and entry_id as they are while prefixing every other id. The
                // view joins each entry to its list with an inner join, so an entry whose list row
                // is missing does not appear in it.
                Execute(fileName,
                    " BEGIN TRANSACTION;\r\n"
                    + "\r\n"
                    + "                                        CREATE TABLE [sequences] (\r\n"
                    + "                                            [device_table] text NOT NULL PRIMARY KEY, \r\n"
                    + "                                            [last_value_used] INTEGER NOT NULL);\r\n"
                    + "\r\n"
                    + "                                        CREATE TABLE [shopping_lists] (\r\n"
                    + "                                            [shopping_list_id] text NOT NULL PRIMARY KEY, \r\n"
                    + "                                            [store_name] text,\r\n"
                    + "                                            [store_id] integer REFERENCES [grocery_stores]([store_id]),\r\n"
                    + "                                            [is_grocery] BOOLEAN);\r\n"
                    + "\r\n"
                    + "                                        CREATE TABLE [shopping_list_entries] (\r\n"
                    + "                                            [entry_id] text NOT NULL PRIMARY KEY,\r\n"
                    + "                                            [shopping_list_id] text NOT NULL REFERENCES [shopping_lists]([shopping_list_id]),\r\n"
                    + "                                            [title] text not null,\r\n"
                    + "                                            [completed] integer,\r\n"
                    + "                                            [entry_order] integer,\r\n"
                    + "                                            [department_name] text,\r\n"
                    + "                                            [department_id] integer REFERENCES [departments]([department_id]));\r\n"
                    + "\r\n"
                    + "                                        CREATE VIEW [shopping_list_entries_v1] AS \r\n"
                    + "                                        select sle.entry_id entry_id,\r\n"
                    + "                                               sle.shopping_list_id shopping_list_id,\r\n"
                    + "                                               sle.title title,\r\n"
                    + "                                               sle.completed completed,\r\n"
                    + "                                               sle.entry_order entry_order,\r\n"
                    + "                                               sle.department_name department_name,\r\n"
                    + "                                               sl.store_name store_name,\r\n"
                    + "                                               sl.is_grocery is_grocery\r\n"
                    + "                                        from shopping_list_entries sle\r\n"
                    + "                                        inner join shopping_lists sl on sle.shopping_list_id = sl.shopping_list_id;\r\n"
                    + "\r\n"
                    + "                                        CREATE TABLE [sync_processed_files] (\r\n"
                    + "                                            [device_id] text NOT NULL, \r\n"
                    + "                                            [filename] text NOT NULL);\r\n"
                    + "\r\n"
                    + "                                        COMMIT;");

                //update the file version
                SetFileVersion(fileName, 7);

                return true;
            }
            else if (fileVersion == 7)
            {
                // Converts every integer key to text. Each table is rebuilt as a _new table with
                // TEXT keys, filled with 'CONV:' placed in front of every id and every reference,
                // then the old table is dropped and the new one renamed. Both sides get the same
                // prefix, so id 12 becomes 'CONV:12' in the parent and in every child, and joins
                // still match. In SQLite, 'CONV:' || NULL is NULL, so empty references stay empty.
                // The dashed lines are SQL comments separating the tables. saved_shopping_lists is
                // dropped, and shopping_list_recipes is created new.
                Execute(fileName,
                    " PRAGMA foreign_keys = OFF;\r\n"
                    + "\r\n"
                    + "                                        BEGIN TRANSACTION;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE [saved_shopping_lists];\r\n"
                    + "\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [recipe_authors_new] (\r\n"
                    + "                                            [author_id] TEXT NOT NULL PRIMARY KEY, \r\n"
                    + "                                            [author_name] VARCHAR2(200));\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO recipe_authors_new\r\n"
                    + "                                        SELECT 'CONV:' || author_id, author_name\r\n"
                    + "                                        FROM recipe_authors;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE recipe_authors;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE recipe_authors_new RENAME TO recipe_authors;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [recipe_categories_new] (\r\n"
                    + "                                            [category_id] TEXT NOT NULL PRIMARY KEY,\r\n"
                    + "                                            [category_name] VARCHAR2(100) NOT NULL, \r\n"
                    + "                                            [parent_category_id] TEXT REFERENCES [recipe_categories]([category_id]), \r\n"
                    + "                                            [category_order] SMALLINT);\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO recipe_categories_new\r\n"
                    + "                                        SELECT 'CONV:' || category_id, category_name,\r\n"
                    + "                                               'CONV:' || parent_category_id,\r\n"
                    + "                                               category_order\r\n"
                    + "                                        FROM recipe_categories;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE recipe_categories;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE recipe_categories_new RENAME TO recipe_categories;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [recipe_difficulties_new] (\r\n"
                    + "                                            [difficulty_id] TEXT NOT NULL PRIMARY KEY, \r\n"
                    + "                                            [difficulty_name] VARCHAR2(50) NOT NULL, \r\n"
                    + "                                            [difficulty_order] SMALLINT);\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO recipe_difficulties_new\r\n"
                    + "                                        SELECT 'CONV:' || difficulty_id, difficulty_name, difficulty_order\r\n"
                    + "                                        FROM recipe_difficulties;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE recipe_difficulties;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE recipe_difficulties_new RENAME TO recipe_difficulties;    \r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [recipe_sources_new] (\r\n"
                    + "                                            [source_id] TEXT NOT NULL PRIMARY KEY,\r\n"
                    + "                                            [source_name] VARCHAR2(200), \r\n"
                    + "                                            [parent_source_id] TEXT REFERENCES [recipe_sources]([source_id]), \r\n"
                    + "                                            [source_order] SMALLINT);\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO recipe_sources_new\r\n"
                    + "                                        SELECT 'CONV:' || source_id, source_name, 'CONV:' || parent_source_id, source_order\r\n"
                    + "                                        FROM recipe_sources;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE recipe_sources;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE recipe_sources_new RENAME TO recipe_sources;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [restaurants_new] (\r\n"
                    + "                                            [restaurant_id] TEXT NOT NULL PRIMARY KEY, \r\n"
                    + "                                            [restaurant_name] VARCHAR(100) NOT NULL, \r\n"
                    + "                                            [category_id] TEXT);\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO restaurants_new\r\n"
                    + "                                        SELECT 'CONV:' || restaurant_id, restaurant_name, 'CONV:' || category_id\r\n"
                    + "                                        FROM restaurants;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE restaurants;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE restaurants_new RENAME TO restaurants;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [departments_new] (\r\n"
                    + "                                            [department_id] TEXT NOT NULL PRIMARY KEY,\r\n"
                    + "                                            [department_name] VARCHAR(100)  NOT NULL);\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO departments_new\r\n"
                    + "                                        SELECT 'CONV:' || department_id, department_name\r\n"
                    + "                                        FROM departments;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE departments;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE departments_new RENAME TO departments;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [events_new] (\r\n"
                    + "                                            [event_id] TEXT NOT NULL PRIMARY KEY,\r\n"
                    + "                                            [event_text] VARCHAR(100)  NOT NULL,\r\n"
                    + "                                            [start_date] DATE  NOT NULL,\r\n"
                    + "                                            [end_date] DATE  NOT NULL);\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO events_new\r\n"
                    + "                                        SELECT 'CONV:' || event_id, event_text, start_date, end_date\r\n"
                    + "                                        FROM events;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE events;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE events_new RENAME TO events;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [ingredients_new] (\r\n"
                    + "                                            [ingredient_id] TEXT NOT NULL PRIMARY KEY, \r\n"
                    + "                                            [ingredient_name] VARCHAR(100), \r\n"
                    + "                                            [non_purchased] BOOLEAN, \r\n"
                    + "                                            [stocked] BOOLEAN, \r\n"
                    + "                                            [department_id] TEXT REFERENCES [departments]([department_id]));\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO ingredients_new\r\n"
                    + "                                        SELECT 'CONV:' || ingredient_id, ingredient_name, non_purchased, stocked, 'CONV:' || department_id\r\n"
                    + "                                        FROM ingredients;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE ingredients;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE ingredients_new RENAME TO ingredients;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [grocery_stores_new] (\r\n"
                    + "                                            [store_id] TEXT NOT NULL PRIMARY KEY, \r\n"
                    + "                                            [store_name] VARCHAR(100) NOT NULL, \r\n"
                    + "                                            [preference_order] SMALLINT);\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO grocery_stores_new\r\n"
                    + "                                        SELECT 'CONV:' || store_id, store_name, preference_order\r\n"
                    + "                                        FROM grocery_stores;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE grocery_stores;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE grocery_stores_new RENAME TO grocery_stores;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [uoms_new] (\r\n"
                    + "                                            [uom_id] TEXT NOT NULL PRIMARY KEY, \r\n"
                    + "                                            [uom] VARCHAR(25) NOT NULL UNIQUE, \r\n"
                    + "                                            [displayed] BOOLEAN, \r\n"
                    + "                                            [uom_class] VARCHAR(20), \r\n"
                    + "                                            [qty_in_primary_uom] DOUBLE, \r\n"
                    + "                                            [conversion_factor] DOUBLE);\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO uoms_new\r\n"
                    + "                                        SELECT 'CONV:' || uom_id, uom, displayed, uom_class, qty_in_primary_uom, conversion_factor\r\n"
                    + "                                        FROM uoms;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE uoms;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE uoms_new RENAME TO uoms;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [yield_uoms_new] (\r\n"
                    + "                                            [yield_uom_id] TEXT NOT NULL PRIMARY KEY,\r\n"
                    + "                                            [yield_uom] VARCHAR(25) NOT NULL UNIQUE);\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO yield_uoms_new\r\n"
                    + "                                        SELECT 'CONV:' || yield_uom_id, yield_uom\r\n"
                    + "                                        FROM yield_uoms;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE yield_uoms;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE yield_uoms_new RENAME TO yield_uoms;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [purchasing_uoms_new] (\r\n"
                    + "                                            [purchasing_uom_id] TEXT NOT NULL PRIMARY KEY, \r\n"
                    + "                                            [ingredient_id] TEXT NOT NULL REFERENCES [ingredients]([ingredient_id]), \r\n"
                    + "                                            [scale_qty_numerator] DOUBLE, \r\n"
                    + "                                            [scale_qty_denominator] DOUBLE, \r\n"
                    + "                                            [scale_uom_id] TEXT REFERENCES [uoms]([uom_id]), \r\n"
                    + "                                            [uom_id] TEXT REFERENCES [uoms]([uom_id]), \r\n"
                    + "                                            [type] VARCHAR(100) NOT NULL,\r\n"
                    + "                                            [default_price] DOUBLE);\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO purchasing_uoms_new\r\n"
                    + "                                        SELECT 'CONV:' || purchasing_uom_id,\r\n"
                    + "                                               'CONV:' || ingredient_id,\r\n"
                    + "                                               scale_qty_numerator, scale_qty_denominator,\r\n"
                    + "                                               'CONV:' || scale_uom_id,\r\n"
                    + "                                               'CONV:' || uom_id,\r\n"
                    + "                                               type, default_price\r\n"
                    + "                                        FROM purchasing_uoms;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE purchasing_uoms;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE purchasing_uoms_new RENAME TO purchasing_uoms;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [recipes_new] (\r\n"
                    + "                                            [recipe_id] TEXT NOT NULL PRIMARY KEY, \r\n"
                    + "                                            [recipe_name] VARCHAR(100) NOT NULL, \r\n"
                    + "                                            [yield] DOUBLE, \r\n"
                    + "                                            [yield_uom_id] TEXT REFERENCES [yield_uoms]([yield_uom_id]), \r\n"
                    + "                                            [servings] DOUBLE, \r\n"
                    + "                                            [category_id] TEXT REFERENCES [recipe_categories]([category_id]), \r\n"
                    + "                                            [source_id] TEXT REFERENCES [recipe_sources]([source_id]), \r\n"
                    + "                                            [source_page] VARCHAR2(10), \r\n"
                    + "                                            [author_id] TEXT REFERENCES [recipe_authors]([author_id]), \r\n"
                    + "                                            [notes] TEXT, \r\n"
                    + "                                            [photo] BLOB, \r\n"
                    + "                                            [rating] SMALLINT, \r\n"
                    + "                                            [prep_time_hrs] DOUBLE, \r\n"
                    + "                                            [prep_time_min] DOUBLE, \r\n"
                    + "                                            [difficulty_id] TEXT REFERENCES [recipe_difficulties]([difficulty_id]),\r\n"
                    + "                                            [entered_price] DOUBLE,\r\n"
                    + "                                            [calculated_price] DOUBLE);\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO recipes_new\r\n"
                    + "                                        SELECT 'CONV:' || recipe_id, recipe_name, yield,\r\n"
                    + "                                               'CONV:' || yield_uom_id,\r\n"
                    + "                                               servings,\r\n"
                    + "                                               'CONV:' || category_id,\r\n"
                    + "                                               'CONV:' || source_id,\r\n"
                    + "                                               source_page,\r\n"
                    + "                                               'CONV:' || author_id,\r\n"
                    + "                                               notes, photo, rating, prep_time_hrs, prep_time_min,\r\n"
                    + "                                               'CONV:' || difficulty_id,\r\n"
                    + "                                               entered_price, calculated_price\r\n"
                    + "                                        FROM recipes;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE recipes;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE recipes_new RENAME TO recipes;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [remind_me_items_new] (\r\n"
                    + "                                            [remind_me_id] TEXT NOT NULL PRIMARY KEY, \r\n"
                    + "                                            [ingredient_id] TEXT REFERENCES [ingredients]([ingredient_id]), \r\n"
                    + "                                            [item_name] VARCHAR(100), \r\n"
                    + "                                            [department_id] TEXT REFERENCES [departments]([department_id]),\r\n"
                    + "                                            [default_price] DOUBLE);\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO remind_me_items_new\r\n"
                    + "                                        SELECT 'CONV:' || remind_me_id, 'CONV:' || ingredient_id, item_name, 'CONV:' || department_id, default_price\r\n"
                    + "                                        FROM remind_me_items;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE remind_me_items;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE remind_me_items_new RENAME TO remind_me_items;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [grocery_department_order_new] (\r\n"
                    + "                                            [store_id] TEXT NOT NULL REFERENCES [grocery_stores]([store_id]), \r\n"
                    + "                                            [department_id] TEXT NOT NULL REFERENCES [departments]([department_id]), \r\n"
                    + "                                            [department_order] SMALLINT NOT NULL,\r\n"
                    + "                                            [hidden] BOOLEAN);\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO grocery_department_order_new\r\n"
                    + "                                        SELECT 'CONV:' || store_id, 'CONV:' || department_id, department_order, hidden\r\n"
                    + "                                        FROM grocery_department_order;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE grocery_department_order;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE grocery_department_order_new RENAME TO grocery_department_order;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [grocery_shopping_preferences_new] (\r\n"
                    + "                                            [grocery_ingredient_preference_id] TEXT NOT NULL PRIMARY KEY, \r\n"
                    + "                                            [ingredient_id] TEXT REFERENCES [ingredients]([ingredient_id]), \r\n"
                    + "                                            [purchasing_uom_id] TEXT REFERENCES [purchasing_uoms]([purchasing_uom_id]), \r\n"
                    + "                                            [remind_me_id] TEXT REFERENCES [remind_me_items]([remind_me_id]), \r\n"
                    + "                                            [preferred_store_id] TEXT REFERENCES [grocery_stores]([store_id]), \r\n"
                    + "                                            [less_preferred_store_id] TEXT REFERENCES [grocery_stores]([store_id]));\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO grocery_shopping_preferences_new\r\n"
                    + "                                        SELECT 'CONV:' || grocery_ingredient_preference_id,\r\n"
                    + "                                               'CONV:' || ingredient_id,\r\n"
                    + "                                               'CONV:' || purchasing_uom_id,\r\n"
                    + "                                               'CONV:' || remind_me_id,\r\n"
                    + "                                               'CONV:' || preferred_store_id,\r\n"
                    + "                                               'CONV:' || less_preferred_store_id\r\n"
                    + "                                        FROM grocery_shopping_preferences;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE grocery_shopping_preferences;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE grocery_shopping_preferences_new RENAME TO grocery_shopping_preferences;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [grocery_store_pricing_new] (\r\n"
                    + "                                            [pricing_id] TEXT NOT NULL PRIMARY KEY, \r\n"
                    + "                                            [store_id] TEXT NOT NULL REFERENCES [grocery_stores]([store_id]), \r\n"
                    + "                                            [purchasing_uom_id] TEXT REFERENCES [purchasing_uoms]([purchasing_uom_id]),\r\n"
                    + "                                            [remind_me_id] TEXT REFERENCES [remind_me_items]([remind_me_id]),\r\n"
                    + "                                            [price] DOUBLE);\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO grocery_store_pricing_new\r\n"
                    + "                                        SELECT 'CONV:' || pricing_id,\r\n"
                    + "                                               'CONV:' || store_id,\r\n"
                    + "                                               'CONV:' || purchasing_uom_id,\r\n"
                    + "                                               'CONV:' || remind_me_id,\r\n"
                    + "                                               price\r\n"
                    + "                                        FROM grocery_store_pricing;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE grocery_store_pricing;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE grocery_store_pricing_new RENAME TO grocery_store_pricing;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [meals_new] (\r\n"
                    + "                                            [meal_id] TEXT NOT NULL PRIMARY KEY, \r\n"
                    + "                                            [meal_name] VARCHAR(50) NOT NULL, \r\n"
                    + "                                            [meal_order] SMALLINT UNIQUE, \r\n"
                    + "                                            [display_color] VARCHAR2(150));\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO meals_new\r\n"
                    + "                                        SELECT 'CONV:' || meal_id, meal_name, meal_order, display_color\r\n"
                    + "                                        FROM meals;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE meals;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE meals_new RENAME TO meals;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [planned_meals_new] (\r\n"
                    + "                                            [meal_plan_id] TEXT NOT NULL PRIMARY KEY, \r\n"
                    + "                                            [plan_date] DATE NOT NULL, \r\n"
                    + "                                            [meal_id] TEXT NOT NULL REFERENCES [meals]([meal_id]), \r\n"
                    + "                                            [servings] DOUBLE,\r\n"
                    + "                                            [note] VARCHAR2(100));\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO planned_meals_new\r\n"
                    + "                                        SELECT 'CONV:' || meal_plan_id, plan_date, 'CONV:' || meal_id, servings, note\r\n"
                    + "                                        FROM planned_meals;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE planned_meals;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE planned_meals_new RENAME TO planned_meals;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [planned_non_recipe_food_new] (\r\n"
                    + "                                          [planned_ingredient_id] TEXT NOT NULL PRIMARY KEY, \r\n"
                    + "                                          [meal_plan_id] TEXT NOT NULL REFERENCES [planned_meals]([meal_plan_id]), \r\n"
                    + "                                          [ingredient_id] TEXT NOT NULL REFERENCES [ingredients]([ingredient_id]),\r\n"
                    + "                                          [amount_numerator] DOUBLE, \r\n"
                    + "                                          [amount_denominator] DOUBLE, \r\n"
                    + "                                          [uom_id] TEXT REFERENCES [uoms]([uom_id]));\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO planned_non_recipe_food_new\r\n"
                    + "                                        SELECT 'CONV:' || planned_ingredient_id, 'CONV:' || meal_plan_id, 'CONV:' || ingredient_id,\r\n"
                    + "                                               amount_numerator, amount_denominator, 'CONV:' || uom_id\r\n"
                    + "                                        FROM planned_non_recipe_food;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE planned_non_recipe_food;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE planned_non_recipe_food_new RENAME TO planned_non_recipe_food;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [planned_recipes_new] (\r\n"
                    + "                                            [planned_recipe_id] TEXT NOT NULL PRIMARY KEY, \r\n"
                    + "                                            [meal_plan_id] TEXT NOT NULL REFERENCES [planned_meals]([meal_plan_id]), \r\n"
                    + "                                            [recipe_id] TEXT NOT NULL REFERENCES [recipes]([recipe_id]));\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO planned_recipes_new\r\n"
                    + "                                        SELECT 'CONV:' || planned_recipe_id, 'CONV:' || meal_plan_id, 'CONV:' || recipe_id\r\n"
                    + "                                        FROM planned_recipes;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE planned_recipes;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE planned_recipes_new RENAME TO planned_recipes;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [planned_restaurants_new] (\r\n"
                    + "                                            [planned_restaurant_id] TEXT NOT NULL PRIMARY KEY, \r\n"
                    + "                                            [meal_plan_id] TEXT NOT NULL REFERENCES [planned_meals]([meal_plan_id]), \r\n"
                    + "                                            [restaurant_id] TEXT NOT NULL REFERENCES [restaurants]([restaurant_id]));\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO planned_restaurants_new\r\n"
                    + "                                        SELECT 'CONV:' || planned_restaurant_id, 'CONV:' || meal_plan_id, 'CONV:' || restaurant_id\r\n"
                    + "                                        FROM planned_restaurants;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE planned_restaurants;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE planned_restaurants_new RENAME TO planned_restaurants;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [purchasing_conversions_new] (\r\n"
                    + "                                            [purchasing_conversion_id] TEXT NOT NULL PRIMARY KEY, \r\n"
                    + "                                            [ingredient_id] TEXT NOT NULL REFERENCES [ingredients]([ingredient_id]), \r\n"
                    + "                                            [scale_qty_numerator] DOUBLE, \r\n"
                    + "                                            [scale_qty_denominator] DOUBLE, \r\n"
                    + "                                            [scale_uom_id] TEXT REFERENCES [uoms]([uom_id]), \r\n"
                    + "                                            [uom_id] TEXT REFERENCES [uoms]([uom_id]), \r\n"
                    + "                                            [purchasing_uom_id] TEXT NOT NULL REFERENCES [purchasing_uoms]([purchasing_uom_id]), \r\n"
                    + "                                            [qty_in_purchase] DOUBLE, \r\n"
                    + "                                            [bottomless] BOOLEAN);\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO purchasing_conversions_new\r\n"
                    + "                                        SELECT 'CONV:' || purchasing_conversion_id,\r\n"
                    + "                                               'CONV:' || ingredient_id,\r\n"
                    + "                                               scale_qty_numerator, scale_qty_denominator,\r\n"
                    + "                                               'CONV:' || scale_uom_id,\r\n"
                    + "                                               'CONV:' || uom_id,\r\n"
                    + "                                               'CONV:' || purchasing_uom_id,\r\n"
                    + "                                               qty_in_purchase, bottomless\r\n"
                    + "                                        FROM purchasing_conversions;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE purchasing_conversions;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE purchasing_conversions_new RENAME TO purchasing_conversions;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [recipe_ingredients_new] (\r\n"
                    + "                                            [recipe_ingredient_id] TEXT NOT NULL PRIMARY KEY, \r\n"
                    + "                                            [recipe_id] TEXT NOT NULL REFERENCES [recipes]([recipe_id]), \r\n"
                    + "                                            [ingredient_id] TEXT NOT NULL REFERENCES [ingredients]([ingredient_id]), \r\n"
                    + "                                            [amount_numerator] DOUBLE, \r\n"
                    + "                                            [amount_denominator] DOUBLE, \r\n"
                    + "                                            [uom_id] TEXT REFERENCES [uoms]([uom_id]), \r\n"
                    + "                                            [scale_qty_numerator] DOUBLE, \r\n"
                    + "                                            [scale_qty_denominator] DOUBLE, \r\n"
                    + "                                            [scale_uom_id] TEXT REFERENCES [uoms]([uom_id]), \r\n"
                    + "                                            [preparation] VARCHAR(100), \r\n"
                    + "                                            [ingredient_order] INTEGER);\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO recipe_ingredients_new\r\n"
                    + "                                        SELECT 'CONV:' || recipe_ingredient_id,\r\n"
                    + "                                               'CONV:' || recipe_id,\r\n"
                    + "                                               'CONV:' || ingredient_id,\r\n"
                    + "                                               amount_numerator, amount_denominator,\r\n"
                    + "                                               'CONV:' || uom_id,\r\n"
                    + "                                               scale_qty_numerator, scale_qty_denominator,\r\n"
                    + "                                               'CONV:' || scale_uom_id,\r\n"
                    + "                                               preparation, ingredient_order\r\n"
                    + "                                        FROM recipe_ingredients;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE recipe_ingredients;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE recipe_ingredients_new RENAME TO recipe_ingredients;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [recipe_instructions_new] (\r\n"
                    + "                                            [recipe_instruction_id] TEXT NOT NULL PRIMARY KEY, \r\n"
                    + "                                            [recipe_id] TEXT NOT NULL REFERENCES [recipes]([recipe_id]), \r\n"
                    + "                                            [instruction_text] TEXT, \r\n"
                    + "                                            [instruction_order] SMALLINT);\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO recipe_instructions_new\r\n"
                    + "                                        SELECT 'CONV:' || recipe_instruction_id,\r\n"
                    + "                                               'CONV:' || recipe_id, instruction_text, instruction_order\r\n"
                    + "                                        FROM recipe_instructions;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE recipe_instructions;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE recipe_instructions_new RENAME TO recipe_instructions;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [recipe_prep_time_ranges_new] (\r\n"
                    + "                                            [prep_time_range_id] TEXT NOT NULL PRIMARY KEY, \r\n"
                    + "                                            [prep_time_range_name] VARCHAR(50), \r\n"
                    + "                                            [prep_time_range_low] INTEGER, \r\n"
                    + "                                            [prep_time_range_high] INTEGER, \r\n"
                    + "                                            [prep_time_range_order] SMALLINT);\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO recipe_prep_time_ranges_new\r\n"
                    + "                                        SELECT 'CONV:' || prep_time_range_id, prep_time_range_name, prep_time_range_low, prep_time_range_high, prep_time_range_order\r\n"
                    + "                                        FROM recipe_prep_time_ranges;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE recipe_prep_time_ranges;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE recipe_prep_time_ranges_new RENAME TO recipe_prep_time_ranges;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [recipe_price_ranges_new] (\r\n"
                    + "                                            [price_range_id] TEXT NOT NULL PRIMARY KEY, \r\n"
                    + "                                            [price_range_name] VARCHAR(50), \r\n"
                    + "                                            [price_range_low] INTEGER, \r\n"
                    + "                                            [price_range_high] INTEGER, \r\n"
                    + "                                            [price_range_order] SMALLINT);\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO recipe_price_ranges_new\r\n"
                    + "                                        SELECT 'CONV:' || price_range_id, price_range_name, price_range_low, price_range_high, price_range_order\r\n"
                    + "                                        FROM recipe_price_ranges;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE recipe_price_ranges;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE recipe_price_ranges_new RENAME TO recipe_price_ranges;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [recipe_ratings_new] (\r\n"
                    + "                                            [rating_id] TEXT NOT NULL PRIMARY KEY, \r\n"
                    + "                                            [rating_name] VARCHAR(100), \r\n"
                    + "                                            [rating_order] SMALLINT);\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO recipe_ratings_new\r\n"
                    + "                                        SELECT 'CONV:' || rating_id, rating_name, rating_order\r\n"
                    + "                                        FROM recipe_ratings;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE recipe_ratings;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE recipe_ratings_new RENAME TO recipe_ratings;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [recipe_side_dishes_new] (\r\n"
                    + "                                            [recipe_side_dish_id] TEXT NOT NULL PRIMARY KEY, \r\n"
                    + "                                            [main_recipe_id] TEXT NOT NULL REFERENCES [recipes]([recipe_id]),\r\n"
                    + "                                            [side_recipe_id] TEXT REFERENCES [recipes]([recipe_id]),\r\n"
                    + "                                            [side_ingredient_id] TEXT REFERENCES [ingredients]([ingredient_id]),\r\n"
                    + "                                            [amount_numerator] DOUBLE, \r\n"
                    + "                                            [amount_denominator] DOUBLE, \r\n"
                    + "                                            [uom_id] TEXT REFERENCES [uoms]([uom_id]));\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO recipe_side_dishes_new\r\n"
                    + "                                        SELECT 'CONV:' || recipe_side_dish_id,\r\n"
                    + "                                               'CONV:' || main_recipe_id,\r\n"
                    + "                                               'CONV:' || side_recipe_id,\r\n"
                    + "                                               'CONV:' || side_ingredient_id,\r\n"
                    + "                                               amount_numerator, amount_denominator,\r\n"
                    + "                                               'CONV:' || uom_id\r\n"
                    + "                                        FROM recipe_side_dishes;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE recipe_side_dishes;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE recipe_side_dishes_new RENAME TO recipe_side_dishes;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [shopping_lists_new] (\r\n"
                    + "                                            [shopping_list_id] TEXT NOT NULL PRIMARY KEY, \r\n"
                    + "                                            [store_name] text,\r\n"
                    + "                                            [store_id] TEXT REFERENCES [grocery_stores]([store_id]),\r\n"
                    + "                                            [is_grocery] BOOLEAN);\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO shopping_lists_new\r\n"
                    + "                                        SELECT shopping_list_id, store_name, 'CONV:' || store_id, is_grocery\r\n"
                    + "                                        FROM shopping_lists;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE shopping_lists;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE shopping_lists_new RENAME TO shopping_lists;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [shopping_list_entries_new] (\r\n"
                    + "                                            [entry_id] text NOT NULL PRIMARY KEY,\r\n"
                    + "                                            [shopping_list_id] text NOT NULL REFERENCES [shopping_lists]([shopping_list_id]),\r\n"
                    + "                                            [title] text not null,\r\n"
                    + "                                            [completed] integer,\r\n"
                    + "                                            [entry_order] integer,\r\n"
                    + "                                            [department_name] text,\r\n"
                    + "                                            [department_id] TEXT REFERENCES [departments]([department_id]));\r\n"
                    + "\r\n"
                    + "                                        INSERT INTO shopping_list_entries_new\r\n"
                    + "                                        SELECT entry_id, shopping_list_id, title, completed, entry_order, department_name, 'CONV:' || department_id\r\n"
                    + "                                        FROM shopping_list_entries;\r\n"
                    + "\r\n"
                    + "                                        DROP TABLE shopping_list_entries;\r\n"
                    + "\r\n"
                    + "                                        ALTER TABLE shopping_list_entries_new RENAME TO shopping_list_entries;\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "                                        CREATE TABLE [shopping_list_recipes] (\r\n"
                    + "                                            [shopping_list_recipe_id] text NOT NULL PRIMARY KEY,\r\n"
                    + "                                            [recipe_id] text not null REFERENCES [recipes]([recipe_id]),\r\n"
                    + "                                            [date_planned] date not null);\r\n"
                    + "------------------------------------------------------------------------------------------------------------------\r\n"
                    + "\r\n"
                    + "                                        PRAGMA foreign_keys = ON;\r\n"
                    + "\r\n"
                    + "                                        COMMIT;");

                // The version is stamped only after the whole conversion script has committed. The
                // script is one transaction, so a failure anywhere leaves every table with its
                // integer keys.
                SetFileVersion(fileName, 8);
                return true;
            }
            else if (fileVersion == 8)
            {
                // Adds two link tables: one from shopping_list_entries to recipe_ingredients with
                // a plan date and original quantity, and one to remind_me_items. Both use text
                // keys, matching the schema left by the step for version 7.
                Execute(fileName,
                        " BEGIN TRANSACTION;\r\n"
                        + "\r\n"
                        + "                                        CREATE TABLE [shopping_list_entry_recipe_ingredients] (\r\n"
                        + "                                            [entry_source_recipe_id] text NOT NULL PRIMARY KEY, \r\n"
                        + "                                            [entry_id] text NOT NULL REFERENCES [shopping_list_entries]([entry_id]),\r\n"
                        + "                                            [recipe_ingredient_id] TEXT NOT NULL REFERENCES [recipe_ingredients]([recipe_ingredient_id]),\r\n"
                        + "                                            [plan_date] date NOT NULL,\r\n"
                        + "                                            [orig_recipe_qty_numerator] DOUBLE,\r\n"
                        + "                                            [orig_recipe_qty_denominator] DOUBLE);\r\n"
                        + "\r\n"
                        + "                                        CREATE TABLE [shopping_list_entry_remind_me_items] (\r\n"
                        + "                                            [entry_source_remind_me_id] text NOT NULL PRIMARY KEY, \r\n"
                        + "                                            [entry_id] text NOT NULL REFERENCES [shopping_list_entries]([entry_id]),\r\n"
                        + "                                            [remind_me_id] text NOT NULL REFERENCES [remind_me_items]([remind_me_id]));\r\n"
                        + "\r\n"
                        + "                                        COMMIT;");

                SetFileVersion(fileName, 9);
                return true;
            }
            else if (fileVersion == 9)
            {
                // Adds status to sync_processed_files and sets it to 'P' on every row already
                // present. Rows inserted later get whatever their own insert supplies, or null.
                Execute(fileName,
                        " BEGIN TRANSACTION;\r\n"
                        + "\r\n"
                        + "                                        ALTER TABLE [sync_processed_files] add column [status] VARCHAR2(50);\r\n"
                        + "\r\n"
                        + "                                        UPDATE sync_processed_files\r\n"
                        + "                                        SET status = 'P';\r\n"
                        + "\r\n"
                        + "                                        COMMIT;");

                SetFileVersion(fileName, 10);
                return true;
            }
            else if (fileVersion == 10)
            {
                // Adds who-and-when columns to shopping_list_entries and creates sync_devices. It
                // then drops and recreates the view, because a SQLite view cannot be altered in
                // place. The two left outer joins to sync_devices keep entries whose device
                // columns are null or name an unknown device; those entries get a null device name
                // instead of disappearing from the view.
                Execute(fileName,
                        " BEGIN TRANSACTION;\r\n"
                        + "\r\n"
                        + "                                        ALTER TABLE [shopping_list_entries] add column [date_added] DATE;\r\n"
                        + "                                        ALTER TABLE [shopping_list_entries] add column [added_by_device] TEXT;\r\n"
                        + "                                        ALTER TABLE [shopping_list_entries] add column [date_completed] DATE;\r\n"
                        + "                                        ALTER TABLE [shopping_list_entries] add column [completed_by_device] TEXT;\r\n"
                        + "\r\n"
                        + "                                        CREATE TABLE [sync_devices] (\r\n"
                        + "                                            [device_id] text NOT NULL PRIMARY KEY,\r\n"
                        + "                                            [device_type] text,\r\n"
                        + "                                            [device_name] text);\r\n"
                        + "\r\n"
                        + "                                        DROP VIEW [shopping_list_entries_v1];\r\n"
                        + "\r\n"
                        + "                                        CREATE VIEW [shopping_list_entries_v1] AS\r\n"
                        + "                                        select sle.entry_id entry_id,\r\n"
                        + "                                               sle.shopping_list_id shopping_list_id,\r\n"
                        + "                                               sle.title title,\r\n"
                        + "                                               sle.completed completed,\r\n"
                        + "                                               sle.entry_order entry_order,\r\n"
                        + "                                               sle.department_name department_name,\r\n"
                        + "                                               sle.date_added date_added,\r\n"
                        + "                                               adder.device_name added_by_device_name,\r\n"
                        + "                                               sle.date_completed date_completed,\r\n"
                        + "                                               completer.device_name completed_by_device_name,\r\n"
                        + "                                               sl.store_name store_name,\r\n"
                        + "                                               sl.is_grocery is_grocery\r\n"
                        + "                                        from shopping_list_entries sle\r\n"
                        + "                                        inner join shopping_lists sl on sle.shopping_list_id = sl.shopping_list_id\r\n"
                        + "                                        left outer join sync_devices adder on sle.added_by_device = adder.device_id\r\n"
                        + "                                        left outer join sync_devices completer on sle.completed_by_device = completer.device_id;\r\n"
                        + "\r\n"
                        + "                                        COMMIT;");

                // Runs after the script above has committed and before the version is stamped 11.
                // If it throws, the exception propagates to the caller and the file's header still
                // reads 10.
                CleanupTask.UpdateSyncDevices();

                SetFileVersion(fileName, 11);
                return true;
            }
            else if (fileVersion == 11)
            {
                // This step uses one connection and one explicit transaction for both the schema
                // change and the data rewrite. The renamed table and the rewritten sequences rows
                // commit together or not at all.
                using (SQLiteConnection conn = CommonUtility.GetConnection(fileName))
                {
                    using (SQLiteTransaction trans = conn.BeginTransaction())
                    {
                        // Creates calendars, renames events to calendar_events, and adds
                        // calendar_id and external_event_id to it and an external event id to
                        // planned_meals. The rename keeps the existing rows and their ids as they
                        // are.
                        String alterSql = "\r\n                                        CREATE TABLE [calendars] (\r\n                                            [calendar_id] text NOT NULL PRIMARY KEY,\r\n                                            [calendar_name] text NOT NULL,\r\n                                            [external_calendar_id] text);\r\n\r\n                                        ALTER TABLE events RENAME TO calendar_events;\r\n\r\n                                        ALTER TABLE [calendar_events] add column [calendar_id] TEXT REFERENCES [calendars]([calendar_id]);\r\n                                        ALTER TABLE [calendar_events] add column [external_event_id] TEXT;\r\n\r\n                                        ALTER TABLE [planned_meals] add column [external_calendar_event_id] TEXT;";
                        // Goes through the transaction overload, so these statements run inside
                        // trans and become visible to the select below.
                        Execute(trans, alterSql);

                        StringBuilder selectSql = new StringBuilder();
                        selectSql.Append("SELECT device_table ");
                        selectSql.Append("FROM [sequences] ");
                        // Finds every sequences row whose device_table ends in ':events'. SQLite's
                        // LIKE ignores ASCII letter case by default, so a value ending in
                        // ':Events' matches as well.
                        selectSql.Append("WHERE device_table like '%:events'");

                        using (SQLiteCommand cmd = new SQLiteCommand(selectSql.ToString(), conn, trans))
                        {
                            using (SQLiteCustomDataReader reader = new SQLiteCustomDataReader(cmd))
                            {
                                StringBuilder updateSql = new StringBuilder();
                                updateSql.Append("UPDATE [sequences] SET ");
                                updateSql.Append("     device_table = @new_device_table ");
                                updateSql.Append("WHERE device_table = @device_table ");
                                using (SQLiteCommand updateCmd = new SQLiteCommand(updateSql.ToString(), conn, trans))
                                {
                                    // The update command is prepared once with named parameters,
                                    // and only their values change from row to row.
                                    updateCmd.Parameters.Add(new SQLiteParameter("@device_table"));
                                    updateCmd.Parameters.Add(new SQLiteParameter("@new_device_table"));

                                    while (reader.Read())
                                    {
                                        string deviceTable = reader.GetString("device_table");
                                        // Keeps the part before the colon and swaps in the new
                                        // table name, so 'A1:events' becomes 'A1:calendar_events'
                                        // and the counter follows the renamed table.
                                        string newDeviceTable = StringUtils.SubstringBeforeIgnoreCase(deviceTable, ":") + ":calendar_events";
                                        updateCmd.Parameters["@device_table"].Value = deviceTable;
                                        updateCmd.Parameters["@new_device_table"].Value = newDeviceTable;
                                        updateCmd.ExecuteNonQuery();
                                    }
                                }
                            }
                        }

                        // Commits the schema change and every rewritten row together. An exception
                        // before this point leaves the transaction uncommitted, and disposing it
                        // rolls everything back.
                        trans.Commit();
                    }
                }

                // Stamped on a separate connection, and only after the commit above has succeeded.
                SetFileVersion(fileName, 12);
                return true;
            }
            else if (fileVersion == 12)
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection(fileName))
                {
                    using (SQLiteTransaction trans = conn.BeginTransaction())
                    {
                        // Adds show_events to calendars and creates the settings table. Both run
                        // inside the same transaction as the settings moves below.
                        String sql = "   ALTER TABLE [calendars] add column [show_events] TEXT;\r\n\r\n                                            CREATE TABLE [settings] (\r\n                                                [setting_name] text NOT NULL,\r\n                                                [setting_value] text);  ";
                        Execute(trans, sql);

                        // Moves per-user settings into the data file. VisibleCalendars is null
                        // when it was never set, hence the check. Each id in it marks the matching
                        // calendar with show_events = 1; an id with no matching row changes
                        // nothing.
                        if (Properties.Settings.Default.VisibleCalendars != null)
                        {
                            foreach (string calendarId in Properties.Settings.Default.VisibleCalendars)
                            {
                                // The id is bound to the ? placeholder through the params
                                // overload, not pasted into the SQL text.
                                Execute(trans, "UPDATE calendars SET show_events = 1 WHERE calendar_id = ?", calendarId);
                            }
                        }

                        // The provider and its token are written through the same transaction, and
                        // only when a provider name is set. The true and false arguments are
                        // passed to SaveSetting as they stand.
                        if (StringUtils.IsNotEmpty(Properties.Settings.Default.CalendarProvider))
                        {
                            CommonDAO.SaveSetting(trans, Setting.CALENDAR_PROVIDER, Properties.Settings.Default.CalendarProvider, true);
                            CommonDAO.SaveSetting(trans, Setting.CALENDAR_PROVIDER_REFRESH_TOKEN, Properties.Settings.Default.CalendarProviderRefreshToken, false);
                        }
                        // Both user settings are cleared and saved whether or not a provider was
                        // set, and this happens before trans.Commit below. After this step the
                        // values remain only in whatever was written to the file.
                        Properties.Settings.Default.CalendarProvider = null;
                        Properties.Settings.Default.CalendarProviderRefreshToken = null;
                        Properties.Settings.Default.Save();

                        // Commits the new column, the settings table and the moved values
                        // together.
                        trans.Commit();
                    }
                }

                SetFileVersion(fileName, 13);
                return true;
            }
            else if (fileVersion == 13)
            {
                // Rebuilds calendar_events with the same columns and copies every value unchanged.
                // The only difference from the renamed events table is that event_text no longer
                // carries NOT NULL, so an event with no text can be stored.
                Execute(fileName,
                        "    PRAGMA foreign_keys = OFF;\r\n"
                        + "\r\n"
                        + "                                        BEGIN TRANSACTION;\r\n"
                        + "\r\n"
                        + "                                        CREATE TABLE calendar_events_new (\r\n"
                        + "                                            [event_id] TEXT NOT NULL PRIMARY KEY,\r\n"
                        + "                                            [event_text] VARCHAR(100),\r\n"
                        + "                                            [start_date] DATE  NOT NULL,\r\n"
                        + "                                            [end_date] DATE  NOT NULL,\r\n"
                        + "                                            [calendar_id] TEXT REFERENCES [calendars]([calendar_id]),\r\n"
                        + "                                            [external_event_id] TEXT);\r\n"
                        + "\r\n"
                        + "                                        INSERT INTO calendar_events_new\r\n"
                        + "                                        SELECT event_id, event_text, start_date, end_date, calendar_id, external_event_id\r\n"
                        + "                                        FROM calendar_events;\r\n"
                        + "\r\n"
                        + "                                        DROP TABLE calendar_events;\r\n"
                        + "\r\n"
                        + "                                        ALTER TABLE calendar_events_new RENAME TO calendar_events;\r\n"
                        + "\r\n"
                        + "                                        PRAGMA foreign_keys = ON;\r\n"
                        + "\r\n"
                        + "                                        COMMIT;");

                SetFileVersion(fileName, 14);
                return true;
            }
            else if (fileVersion == 14)
            {
                // Adds seven recipe columns for url, description, cook and total times, and
                // nutrition. It then rebuilds calendar_events once more, declaring event_text as
                // TEXT instead of VARCHAR(100). SQLite gives both declarations text affinity and
                // does not enforce the length, so stored values stay as they were.
                Execute(fileName,
                        "    PRAGMA foreign_keys = OFF;\r\n"
                        + "\r\n"
                        + "                                        BEGIN TRANSACTION;\r\n"
                        + "\r\n"
                        + "                                        ALTER TABLE [recipes] add column [url] TEXT;\r\n"
                        + "                                        ALTER TABLE [recipes] add column [description] TEXT;\r\n"
                        + "                                        ALTER TABLE [recipes] add column [cook_time_hrs] double;\r\n"
                        + "                                        ALTER TABLE [recipes] add column [cook_time_min] double;\r\n"
                        + "                                        ALTER TABLE [recipes] add column [total_time_hrs] double;\r\n"
                        + "                                        ALTER TABLE [recipes] add column [total_time_min] double;\r\n"
                        + "                                        ALTER TABLE [recipes] add column [nutrition] TEXT;\r\n"
                        + "\r\n"
                        + "                                        CREATE TABLE calendar_events_new (\r\n"
                        + "                                            [event_id] TEXT NOT NULL PRIMARY KEY,\r\n"
                        + "                                            [event_text] TEXT,\r\n"
                        + "                                            [start_date] DATE  NOT NULL,\r\n"
                        + "                                            [end_date] DATE  NOT NULL,\r\n"
                        + "                                            [calendar_id] TEXT REFERENCES [calendars]([calendar_id]),\r\n"
                        + "                                            [external_event_id] TEXT);\r\n"
                        + "\r\n"
                        + "                                        INSERT INTO calendar_events_new\r\n"
                        + "                                        SELECT event_id, event_text, start_date, end_date, calendar_id, external_event_id\r\n"
                        + "                                        FROM calendar_events;\r\n"
                        + "\r\n"
                        + "                                        DROP TABLE calendar_events;\r\n"
                        + "\r\n"
                        + "                                        ALTER TABLE calendar_events_new RENAME TO calendar_events;\r\n"
                        + "\r\n"
                        + "                                        PRAGMA foreign_keys = ON;\r\n"
                        + "\r\n"
                        + "                                        COMMIT;");

                SetFileVersion(fileName, 15);
                return true;
            }
            else if (fileVersion == 15)
            {
                // Adds shopping_list_id to departments and recreates the view with department_id
                // included. Readers of the view then get both the entry's department name and its
                // id.
                Execute(fileName,
                        "    PRAGMA foreign_keys = OFF;\r\n"
                        + "\r\n"
                        + "                                        BEGIN TRANSACTION;\r\n"
                        + "\r\n"
                        + "                                        ALTER TABLE [departments] add column [shopping_list_id] TEXT REFERENCES [shopping_lists]([shopping_list_id]);\r\n"
                        + "\r\n"
                        + "                                        DROP VIEW [shopping_list_entries_v1];\r\n"
                        + "\r\n"
                        + "                                        CREATE VIEW [shopping_list_entries_v1] AS \r\n"
                        + "                                        select sle.entry_id entry_id, \r\n"
                        + "                                                sle.shopping_list_id shopping_list_id, \r\n"
                        + "                                                sle.title title, \r\n"
                        + "                                                sle.completed completed, \r\n"
                        + "                                                sle.entry_order entry_order, \r\n"
                        + "                                                sle.department_name department_name, \r\n"
                        + "                                                sle.department_id department_id, \r\n"
                        + "                                                sle.date_added date_added, \r\n"
                        + "                                                adder.device_name added_by_device_name, \r\n"
                        + "                                                sle.date_completed date_completed, \r\n"
                        + "                                                completer.device_name completed_by_device_name, \r\n"
                        + "                                                sl.store_name store_name, \r\n"
                        + "                                                sl.is_grocery is_grocery \r\n"
                        + "                                        from shopping_list_entries sle \r\n"
                        + "                                        inner join shopping_lists sl on sle.shopping_list_id = sl.shopping_list_id \r\n"
                        + "                                        left outer join sync_devices adder on sle.added_by_device = adder.device_id \r\n"
                        + "                                        left outer join sync_devices completer on sle.completed_by_device = completer.device_id;\r\n"
                        + "\r\n"
                        + "                                        PRAGMA foreign_keys = ON;\r\n"
                        + "\r\n"
                        + "                                        COMMIT;");

                // The version is stamped 16 here, before the data pass below. The upgrade loop
                // will therefore not reach this branch again for this file, even if that pass
                // throws.
                SetFileVersion(fileName, 16);

                // Gives every non-grocery shopping list its own department rows. For each distinct
                // pair of list and department name in use, a new department is inserted carrying
                // that list's id. The list's entries with that name are then pointed at it.
                using (SQLiteConnection conn = CommonUtility.GetConnection(fileName))
                {
                    using (SQLiteTransaction trans = conn.BeginTransaction())
                    {
                        StringBuilder selectSql = new StringBuilder();
                        selectSql.Append("select distinct sl.shopping_list_id, sle.department_name ");
                        selectSql.Append("from shopping_list_entries sle ");
                        selectSql.Append("inner join shopping_lists sl ");
                        selectSql.Append("  on sle.shopping_list_id = sl.shopping_list_id ");
                        // ifnull treats a list with no is_grocery value as non-grocery, so only
                        // lists with a nonzero flag are left out.
                        selectSql.Append("  and ifnull(sl.is_grocery, 0) = 0  ");
                        // Keeps entries that already have a department id, or that have a name
                        // other than 'Other'. An entry with no id and a name of 'Other', or with
                        // no name at all, is skipped. The comparison uses the default binary
                        // collation, so 'other' in lower case is not excluded.
                        selectSql.Append("where sle.department_id is not null or (sle.department_Name is not null and sle.department_name != 'Other')  ");
                        using (SQLiteCommand selectCmd = new SQLiteCommand(selectSql.ToString(), conn, trans))
                        {
                            StringBuilder insertSql = new StringBuilder();
                            insertSql.Append("INSERT INTO departments (");
                            insertSql.Append("     department_id, department_name, shopping_list_id) ");
                            insertSql.Append("VALUES (");
                            insertSql.Append("     @department_id, @department_name, @shopping_list_id) ");
                            // Both commands are built once, before the loop, on the same
                            // connection and transaction. Each row only sets their three parameter
                            // values.
                            SQLiteCustomCommand insertCmd = new SQLiteCustomCommand(insertSql.ToString(), conn, trans);
                            insertCmd.Parameters.Add(new SQLiteParameter("@department_id"));
                            insertCmd.Parameters.Add(new SQLiteParameter("@department_name"));
                            insertCmd.Parameters.Add(new SQLiteParameter("@shopping_list_id"));

                            StringBuilder updateSql = new StringBuilder();
                            updateSql.Append("UPDATE shopping_list_entries SET ");
                            updateSql.Append("     department_id = @department_id ");
                            // Matches entries by list and exact department name, the same pair the
                            // SELECT returned. Any department_id those entries already held is
                            // replaced by the new one.
                            updateSql.Append("WHERE shopping_list_id = @shopping_list_id ");
                            updateSql.Append("  and department_name = @department_name ");
                            SQLiteCustomCommand updateCmd = new SQLiteCustomCommand(updateSql.ToString(), conn, trans);
                            updateCmd.Parameters.Add(new SQLiteParameter("@department_id"));
                            updateCmd.Parameters.Add(new SQLiteParameter("@department_name"));
                            updateCmd.Parameters.Add(new SQLiteParameter("@shopping_list_id"));

                            using (SQLiteCustomDataReader reader = new SQLiteCustomDataReader(selectCmd))
                            {
                                while (reader.Read())
                                {
                                    String shoppingListId = reader.GetString("shopping_list_id");
                                    String departmentName = reader.GetString("department_name");
                                    // A fresh id comes from CommonDAO for each pair, through the
                                    // same transaction. Take a list L1 whose entries use Produce
                                    // twice and Dairy once: DISTINCT yields two rows, so two
                                    // departments are inserted, and all three entries receive one
                                    // of the two new ids.
                                    String departmentId = CommonDAO.GetNewID(trans, "departments", "department_id");

                                    insertCmd.Parameters["@department_id"].Value = departmentId;
                                    insertCmd.Parameters["@department_name"].Value = departmentName;
                                    insertCmd.Parameters["@shopping_list_id"].Value = shoppingListId;
                                    // The insert runs before the update, so the department row
                                    // already exists by the time the entries are pointed at its
                                    // id.
                                    insertCmd.ExecuteNonQuery();

                                    updateCmd.Parameters["@department_id"].Value = departmentId;
                                    updateCmd.Parameters["@department_name"].Value = departmentName;
                                    updateCmd.Parameters["@shopping_list_id"].Value = shoppingListId;
                                    updateCmd.ExecuteNonQuery();
                                }
                            }
                        }

                        // Commits all the new departments and entry updates at once. The version
                        // was already stamped on its own connection above.
                        trans.Commit();
                    }
                }

                return true;
            }

            //no more upgrade files left
            return false;
        }
    }
}
