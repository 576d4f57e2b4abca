/*
 * Checks how new databases come to be. One test rebuilds the template database from its schema
 * script and compares a full text dump of the rebuilt file with the shipped one. The other points
 * the Dropbox lookup at a temporary folder, makes a first cloud database there and checks that it
 * opens as cloud-synced. Rows and Dump turn a SQLite file into comparable lines, and SourceDb
 * finds the script from this source file's location.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Runtime.CompilerServices;
using CyteRo.Properties;
using CyteRo.source.common.utility;
using Xunit;

namespace CyteRo.Tests
{
    /// <summary>
    /// A new database is a copy of template.db (CreateDbWizard.createAndLoadNewFile); its schema
    /// script template.sql lies beside it in the source tree.
    /// </summary>
    public class NewDatabaseTests
    {
        /// <summary>
        /// CallerFilePath fills here with this source file's path at compile time, so the script is
        /// found in the source tree rather than the build output; callers pass nothing.
        /// </summary>
        private static string SourceDb([CallerFilePath] string here = "")
        {
            return Path.Combine(Path.GetDirectoryName(here), "..", "..", "CyteRo", "source", "db");
        }

        /// <summary>
        /// Each row becomes one line of its values joined by "|", so two databases compare as plain
        /// string lists.
        /// </summary>
        private static List<string> Rows(SQLiteConnection conn, string sql)
        {
            List<string> rows = new List<string>();
            using (SQLiteDataReader reader = new SQLiteCommand(sql, conn).ExecuteReader())
            {
                while (reader.Read())
                {
                    object[] values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    rows.Add(string.Join("|", values));
                }
            }
            return rows;
        }

        /// <summary>
        /// The user_version, the schema and every row.
        /// </summary>
        private static List<string> Dump(string file)
        {
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + file + ";Version=3"))
            {
                conn.Open();
                // user_version comes first, so a differing schema version alone makes two dumps
                // differ.
                List<string> lines = Rows(conn, "PRAGMA user_version");
                // Ordering by name makes the dump independent of the order in which objects were
                // created.
                lines.AddRange(Rows(conn, "select type, name, sql from sqlite_master order by name"));
                foreach (string table in Rows(conn, "select name from sqlite_master where type = 'table' order by name"))
                {
                    // The table name is the first column, so rows of different tables stay apart;
                    // "order by 2" sorts on the table's own first column, giving both files the
                    // same row order.
                    lines.AddRange(Rows(conn, "select '" + table + "', * from " + table + " order by 2"));
                }
                return lines;
            }
        }

        [Fact]
        public void TheWizardFindsTheShippedTemplateAndItIsWhatTheSchemaScriptMakes()
        {
            // The wizard's first place to look: template\template.db beside the program.
            FileInfo shipped = new FileInfo(AppDomain.CurrentDomain.BaseDirectory + "\\template\\template.db");
            Assert.True(shipped.Exists);

            // A unique temporary name, so repeated or parallel runs never reuse an earlier build.
            string built = Path.Combine(Path.GetTempPath(), "cytero-template-" + Guid.NewGuid().ToString("N") + ".db");
            try
            {
                using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + built + ";Version=3"))
                {
                    conn.Open();
                    // The whole schema script runs as a single command.
                    new SQLiteCommand(File.ReadAllText(Path.Combine(SourceDb(), "template.sql")), conn).ExecuteNonQuery();
                }
                // Equal dumps mean the same user_version, the same schema text and the same rows
                // in every table.
                Assert.Equal(Dump(built), Dump(shipped.FullName));
            }
            finally
            {
                // Pooled connections may still hold the file, so the pools are cleared before it
                // is deleted.
                SQLiteConnection.ClearAllPools();
                File.Delete(built);
            }
        }

        [Fact]
        public void AFirstCloudDatabaseIsMadeInTheDropboxFolderAndOpensCloudSynced()
        {
            // Dropbox's info.json (read under ApplicationData, which Mono takes from XDG_CONFIG_HOME)
            // names a Dropbox folder that holds no CyteRo folder yet.
            string previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            string root = Path.Combine(Path.GetTempPath(), "cytero-dropbox-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "Dropbox"));
            // info.json names root/Box as the Dropbox folder, and nothing exists there yet.
            File.WriteAllText(Path.Combine(root, "Dropbox", "info.json"), "{\"personal\":{\"path\":\"" + Path.Combine(root, "Box") + "\"}}");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
            try
            {
                // The wizard's cloud choice: the template copied to the typed name there, then opened.
                string path = CommonUtility.GetDropboxApplicationFolder() + "\\My Meal Plan.db";
                // Overwrites any file of that name left from before.
                new FileInfo(TestDatabase.TemplatePath).CopyTo(path, true);
                // The settings path is set before the version check, which also gets the path by
                // ref.
                Settings.Default.DatabasePath = path;
                Assert.True(VersionUtility.CheckAndMaybeUpgradeFileVersion(ref path, null));
                Assert.True(CommonUtility.IsDatabaseCloudSynced());
            }
            finally
            {
                // Restored before the folder goes, so later tests read the real configuration.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
                SQLiteConnection.ClearAllPools();
                Directory.Delete(root, true);
            }
        }
    }
}
