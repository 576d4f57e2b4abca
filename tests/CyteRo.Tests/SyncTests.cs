using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using CyteRo.Properties;
using CyteRo.source.admin.beans;
using CyteRo.source.common.beans;
using CyteRo.source.common.dao;
using CyteRo.source.common.enums;
using CyteRo.source.common.tasks;
using CyteRo.source.common.utility;
using CyteRo.source.recipe.common.beans;
using CyteRo.source.recipe.common.dao;
using CyteRo.source.recipe.ingredients.dao;
using Xunit;

namespace CyteRo.Tests
{
    /// <summary>
    /// Cloud sync is on when the open file lies in the CyteRo folder of the Dropbox folder that
    /// Dropbox's info.json under ApplicationData names. Mono reads ApplicationData from
    /// XDG_CONFIG_HOME at every call, so these tests point it at a folder of their own; the
    /// user's profile is not touched. SyncTask fixes its folders when it first loads, in here.
    /// </summary>
    public sealed class CloudSandbox : IDisposable
    {
        private readonly string _previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        private readonly string _root = Path.Combine(Path.GetTempPath(), "cytero-cloud-" + Guid.NewGuid().ToString("N"));

        public CloudSandbox()
        {
            string config = Path.Combine(_root, "config");
            Directory.CreateDirectory(Path.Combine(config, "Dropbox"));
            File.WriteAllText(Path.Combine(config, "Dropbox", "info.json"), "{\"personal\":{\"path\":\"" + Path.Combine(_root, "Dropbox") + "\"}}");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            Assert.StartsWith(config, OutgoingFolder());
        }

        // SyncTask's statics may be set up as soon as a method naming them is compiled, so they
        // are first read here, after the variable is set.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string OutgoingFolder()
        {
            return SyncTask.SYNC_LOCAL_OUTGOING_FOLDER;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previous);
            Directory.Delete(_root, true);
        }
    }

    public class SyncTests : IClassFixture<CloudSandbox>
    {
        /// <summary>
        /// Opens a copy of the database in the Dropbox folder, as the new-database wizard's cloud
        /// choice names it, and returns a function giving the change logs finished since.
        /// </summary>
        private static Func<string[]> OpenInCloud(TestDatabase db)
        {
            string folder = CommonUtility.GetDropboxApplicationFolder();
            Directory.CreateDirectory(folder);
            File.Copy(db.FilePath, folder + "\\" + Path.GetFileName(db.FilePath), true);
            Settings.Default.DatabasePath = folder + "\\" + Path.GetFileName(db.FilePath);
            SQLiteReplicationUtility.GetCurrentReplicationFilename();
            HashSet<string> before = new HashSet<string>(Logs());
            return () =>
            {
                string next = Path.GetFileName(SQLiteReplicationUtility.GetCurrentReplicationFilename());
                return Logs().Where(f => !before.Contains(f) && String.CompareOrdinal(Path.GetFileName(f), next) < 0).ToArray();
            };
        }

        private static string[] Logs()
        {
            return Directory.Exists(SyncTask.SYNC_LOCAL_OUTGOING_FOLDER) ? Directory.GetFiles(SyncTask.SYNC_LOCAL_OUTGOING_FOLDER, "*.log") : new string[0];
        }

        /// <summary>
        /// SyncTask's own replay of an incoming log (private; its success path does not log).
        /// </summary>
        private static bool Replay(string log, SyncProcessedResultBean result)
        {
            MethodInfo process = typeof(SyncTask).GetMethod("ProcessIncomingFile", BindingFlags.NonPublic | BindingFlags.Instance);
            return (bool)process.Invoke(SyncTask.GetInstance(), new object[] { new FileInfo(log), result });
        }

        /// <summary>
        /// CommonUtility.OpenDatabase, as File > Open and the start call it.
        /// </summary>
        private static bool Open(string path)
        {
            MethodInfo open = typeof(CommonUtility).GetMethod("OpenDatabase", BindingFlags.NonPublic | BindingFlags.Static);
            return (bool)open.Invoke(null, new object[] { path, null });
        }

        [Fact]
        public void EachDatabasesChangesGoOutUnderItsOwnName()
        {
            using (TestDatabase home = new TestDatabase())
            using (TestDatabase cabin = new TestDatabase())
            {
                Func<string[]> finished = OpenInCloud(home);
                string homePath = Settings.Default.DatabasePath;
                string cabinPath = CommonUtility.GetDropboxApplicationFolder() + "\\Cabin.db";
                File.Copy(cabin.FilePath, cabinPath, true);

                Assert.True(Open(homePath));
                Assert.NotNull(CommonDAO.CreateUom("dash"));
                Assert.True(Open(cabinPath));
                Assert.NotNull(CommonDAO.CreateUom("pinch"));

                SyncFileBean[] logs = finished().OrderBy(f => f).Select(f => new SyncFileBean(f)).ToArray();
                Assert.Equal(new[] { "My Meal Plan.db", "Cabin.db" }, logs.Select(l => l.Database));
                Assert.Contains("'dash'", logs[0].Sql);
                Assert.DoesNotContain("'pinch'", logs[0].Sql);
                Assert.Contains("'pinch'", logs[1].Sql);
                // Each database has its own log marked processed, so it does not replay it.
                Assert.Equal("P", Data.Scalar("select status from sync_processed_files where filename = ?", logs[1].Filename));
                Settings.Default.DatabasePath = homePath;
                Assert.Equal("P", Data.Scalar("select status from sync_processed_files where filename = ?", logs[0].Filename));
            }
        }

        [Fact]
        public void AChangeIsRecordedAndReplaysIntoAnotherCopy()
        {
            using (TestDatabase home = new TestDatabase())
            using (TestDatabase phone = new TestDatabase())
            {
                Func<string[]> finished = OpenInCloud(home);
                string path = Settings.Default.DatabasePath;
                // A file already in the Dropbox folder opens without the offer to move it there.
                Assert.True(VersionUtility.CheckAndMaybeUpgradeFileVersion(ref path, null));
                Assert.True(IngredientDAO.SaveIngredient(new Ingredient { Name = "Baker's \"00\" flour" }));
                Recipe bread = Data.NewRecipe("Bread", r => r.Instructions.Add(new RecipeInstruction { Text = "Mix\r\nKnead" }));

                string log = finished().Single();
                // This device's own log is marked processed before it is sent, so it is not replayed here.
                Assert.Equal("P", Data.Scalar("select status from sync_processed_files where filename = ?", Path.GetFileName(log)));
                SyncFileBean file = new SyncFileBean(log);
                Assert.Equal(new[] { "My Meal Plan.db", VersionUtility.APP_VERSION.ToString(), "master" }, new[] { file.Database, file.Version, file.DeviceID });
                Assert.InRange((DateTime.Now - file.Timestamp).TotalMinutes, -1, 1);

                // Sent to this device's cloud folder as SyncTask's upload does (that method logs).
                Directory.CreateDirectory(SyncTask.SYNC_REMOTE_OUTGOING_FOLDER);
                string sent = SyncTask.SYNC_REMOTE_OUTGOING_FOLDER + "\\" + Path.GetFileName(log);
                File.Move(log, sent);
                Assert.Equal(new[] { "my meal plan.db:1" }, SyncUtility.FetchSyncedDatabases().Select(d => d.Name + ":" + d.SyncFiles.Count));

                Settings.Default.DatabasePath = phone.FilePath;
                SyncProcessedResultBean result = new SyncProcessedResultBean();
                Assert.True(Replay(sent, result));

                Assert.Equal(new[] { "Baker's \"00\" flour" }, IngredientDAO.GetIngredients(IngredientDAO.IngredientFilterMode.All).Select(i => i.Name));
                Assert.Equal("Mix\r\nKnead", RecipeDAO.GetRecipe(bread.ID).Instructions.Single().Text);
                Assert.Contains(result.Changes, c => c.Action == SyncAction.UPDATE && c.Table == "recipes");
                Assert.Equal("P", Data.Scalar("select status from sync_processed_files where filename = ?", Path.GetFileName(log)));
            }
        }

        [Fact]
        public void ARolledBackChangeIsNotRecorded()
        {
            using (TestDatabase home = new TestDatabase())
            {
                Func<string[]> finished = OpenInCloud(home);
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                using (SQLiteTransaction trans = conn.BeginTransaction())
                {
                    new SQLiteCustomCommand("insert into uoms (uom_id, uom) values ('master:9', 'pinch')", conn, trans).ExecuteNonQuery();
                    trans.Rollback();
                }
                Assert.NotNull(CommonDAO.CreateUom("dash"));

                string sql = new SyncFileBean(finished().Single()).Sql;
                Assert.Contains("'dash'", sql);
                Assert.DoesNotContain("pinch", sql);
            }
        }

        [Fact]
        public void ALogOfAnotherDatabaseIsMarkedIgnoredWithoutReplaying()
        {
            using (TestDatabase phone = new TestDatabase())
            {
                string log = Path.Combine(phone.Folder, "phone-20240101120000.log");
                File.WriteAllText(log, "#FILE: Other.db\n#VERSION: " + VersionUtility.APP_VERSION + "\ninsert into uoms (uom_id, uom) values ('phone:1', 'pinch')\n");

                Assert.True(Replay(log, new SyncProcessedResultBean()));

                Assert.Equal(0, Data.Count("uoms"));
                Assert.Equal("I", Data.Scalar("select status from sync_processed_files where device_id = 'phone'"));
            }
        }
    }
}
