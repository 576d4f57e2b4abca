using System;
using System.Data.SQLite;
using System.IO;
using CyteRo.Properties;
using Xunit;

// Settings.Default.DatabasePath is one value for the whole program, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyteRo.Tests
{
    /// <summary>
    /// A new database as the wizard makes one: a copy of the template.db that the build puts beside the
    /// program, in a folder of its own, made the open database through Settings.Default.DatabasePath.
    /// </summary>
    public sealed class TestDatabase : IDisposable
    {
        public static readonly string TemplatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "template", "template.db");

        public string Folder { get; private set; }
        public string FilePath { get; private set; }

        public TestDatabase()
        {
            Folder = Path.Combine(Path.GetTempPath(), "cytero-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            FilePath = Path.Combine(Folder, "My Meal Plan.db");
            File.Copy(TemplatePath, FilePath);
            Settings.Default.DatabasePath = FilePath;
        }

        public void Dispose()
        {
            SQLiteConnection.ClearAllPools();
            Directory.Delete(Folder, true);
        }
    }
}
