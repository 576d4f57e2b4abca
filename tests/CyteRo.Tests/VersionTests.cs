using System;
using System.Data.SQLite;
using CyteRo.source.common.utility;
using Xunit;

namespace CyteRo.Tests
{
    public class VersionTests
    {
        [Fact]
        public void NewDatabaseIsAtTheVersionThisBuildOpens()
        {
            using (var db = new TestDatabase())
            {
                string path = db.FilePath;
                Assert.True(VersionUtility.CheckAndMaybeUpgradeFileVersion(ref path, null));
                Assert.Equal(db.FilePath, path);
            }
        }
    }
}
