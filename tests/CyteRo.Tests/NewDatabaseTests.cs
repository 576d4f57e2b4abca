using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

namespace CyteRo.Tests
{
    /// <summary>
    /// A new database is a copy of template.db (CreateDbWizard.createAndLoadNewFile); its schema
    /// script template.sql lies beside it in the source tree.
    /// </summary>
    public class NewDatabaseTests
    {
        private static string SourceDb([CallerFilePath] string here = "")
        {
            return Path.Combine(Path.GetDirectoryName(here), "..", "..", "002_CyteRo", "src", "source", "db");
        }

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
                List<string> lines = Rows(conn, "PRAGMA user_version");
                lines.AddRange(Rows(conn, "select type, name, sql from sqlite_master order by name"));
                foreach (string table in Rows(conn, "select name from sqlite_master where type = 'table' order by name"))
                {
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

            string built = Path.Combine(Path.GetTempPath(), "cytero-template-" + Guid.NewGuid().ToString("N") + ".db");
            try
            {
                using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + built + ";Version=3"))
                {
                    conn.Open();
                    new SQLiteCommand(File.ReadAllText(Path.Combine(SourceDb(), "template.sql")), conn).ExecuteNonQuery();
                }
                Assert.Equal(Dump(built), Dump(shipped.FullName));
            }
            finally
            {
                SQLiteConnection.ClearAllPools();
                File.Delete(built);
            }
        }
    }
}
