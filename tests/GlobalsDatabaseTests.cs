/*
 * Checks how GlobalsDatabase.Load picks a section of the served ini by the reported game version,
 * writes and reuses its cache, and reports failures as GlobalsVersionException. Most tests serve
 * either a two-section file of their own or a path that does not exist, on top of the state
 * GameTest sets up.
 */
using System;
using System.IO;
using GTA.Native;
using Xunit;

namespace iFruitJailbreak.Tests {
    public class GlobalsDatabaseTests : GameTest {
        /// <summary>
        /// Sets what GET_ONLINE_VERSION answers; null means that no version is reported.
        /// </summary>
        private static void ReportVersion(string version) => Function.Results[(Hash)GetOnlineVersion] = version;

        // A database file of the test's own with two versions, 1.10 ranking above 1.9.
        private static void ServeTwoVersions() {
            string path = Path.Combine(Path.GetTempPath(), "ifruit_globals_test.ini");
            File.WriteAllText(path, "; two versions\n[1.9]\nPhoneStateGlobal=9\n\n[1.10]\nPhoneStateGlobal=10\n");
            Serve(path);
        }

        private static void ServeNothing() => Serve(Path.Combine(Path.GetTempPath(), "no_such_ifruit_globals.ini"));

        [Fact]
        public void Load_PicksTheReportedVersionsSectionAndCachesIt() {
            ServeTwoVersions();
            ReportVersion("1.9");

            GlobalsDatabase db = GlobalsDatabase.Load();

            Assert.Equal("1.9", db.Version);
            Assert.Equal(9, db.Get("PhoneStateGlobal"));
            // The cache records the version as well as the chosen section's keys.
            Assert.Contains("version=1.9", File.ReadAllLines(Cache));
            Assert.Contains("PhoneStateGlobal=9", File.ReadAllLines(Cache));
        }

        [Fact]
        public void Load_WithNoVersionReportedPicksTheHighestSection() {
            ServeTwoVersions();
            ReportVersion(null);

            Assert.Equal(10, GlobalsDatabase.Load().Get("PhoneStateGlobal"));
        }

        [Fact]
        public void Load_ReusesTheCacheWhenTheDownloadIsGone() {
            ServeTwoVersions();
            ReportVersion("1.9");
            GlobalsDatabase.Load();
            // The first Load wrote the cache; with the download now failing, the next Load must
            // still find 9 in it.
            ServeNothing();

            Assert.Equal(9, GlobalsDatabase.Load().Get("PhoneStateGlobal"));
        }

        [Fact]
        public void Load_RefusesAVersionWithNoSection() {
            ServeTwoVersions();
            ReportVersion("1.11");

            GlobalsVersionException e = Assert.Throws<GlobalsVersionException>(() => GlobalsDatabase.Load());
            Assert.Contains("GTA version '1.11' is not supported", e.Message);
            // GameTest deleted the cache beforehand, so its absence shows that a refused version
            // writes none.
            Assert.False(File.Exists(Cache));
        }

        [Fact]
        public void Load_ReportsAFailedDownload() {
            ServeNothing();

            GlobalsVersionException e = Assert.Throws<GlobalsVersionException>(() => GlobalsDatabase.Load());
            Assert.Contains("failed to download", e.Message);
        }

        [Fact]
        public void Get_ReportsAMissingKey() {
            // Runs on GameTest's repository file and version 1.70, so Load succeeds and only Get
            // fails.
            GlobalsVersionException e = Assert.Throws<GlobalsVersionException>(() => GlobalsDatabase.Load().Get("NoSuchGlobal"));
            Assert.Contains("'NoSuchGlobal' is missing", e.Message);
        }
    }
}
