/*
 * Tests InstalledApps in three parts: how StateOf turns a catalog entry, the uninstall entries and
 * a file-existence check into an app state; how IsNewer compares versions; and which values Read
 * takes from the registry. StateOf gets a set of paths and a home folder in place of the disk.
 * Read works on a real key under the current user, which is written before the call and removed in
 * finally.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace CalteVan.WebSetup.Tests
{
    public class InstalledAppsTests
    {
        [Fact]
        public void StateOfNeedsTheExeInTheRegisteredOrDefaultFolder()
        {
            var entry = new CatalogEntry { Id = "caltevan", Name = "CalteVan", Exe = "CalteVan.App.exe", Version = "2.4.0" };
            var files = new HashSet<string>();
            var registered = new Dictionary<string, InstalledEntry>();
            // Each call builds the state from whatever files and registered hold at that moment.
            AppState State(out string v) => InstalledApps.StateOf(entry, registered, files.Contains, "/home/u", out v);

            Assert.Equal(AppState.NotInstalled, State(out var version));
            // With no uninstall entry, the exe is looked for under home/Programs/Name. If it is
            // there, the app is Installed with an empty version.
            files.Add(Path.Combine("/home/u", "Programs", "CalteVan", "CalteVan.App.exe"));
            Assert.Equal(AppState.Installed, State(out version));
            Assert.Equal("", version);

            // An entry whose key differs from the id only in case still matches. Its
            // InstallLocation replaces the default folder, so the app reads as not installed until
            // the exe appears there.
            registered["calteVAN"] = new InstalledEntry { DisplayVersion = "2.3.1", InstallLocation = "/apps/cv" };
            Assert.Equal(AppState.NotInstalled, State(out version));
            files.Add(Path.Combine("/apps/cv", "CalteVan.App.exe"));
            // 2.3.1 is below the catalog's 2.4.0, which gives UpdateAvailable and reports 2.3.1 as
            // the installed version.
            Assert.Equal(AppState.UpdateAvailable, State(out version));
            Assert.Equal("2.3.1", version);
            // A version that cannot be compared is not treated as older, so the app reads as
            // Installed.
            registered["calteVAN"].DisplayVersion = "beta";
            Assert.Equal(AppState.Installed, State(out version));
        }

        [Fact]
        public void IsNewerComparesMajorMinorAndBuildOnly()
        {
            // 2.4 beats 2.3.9, but a fourth part is not compared. 2.4 counts as equal to 2.4.0,
            // and a lone 3 is not reported as newer than 2.0.
            Assert.True(InstalledApps.IsNewer("2.4", "2.3.9"));
            Assert.False(InstalledApps.IsNewer("2.4.0.9", "2.4.0.1"));
            Assert.False(InstalledApps.IsNewer("2.4.0", "2.4"));
            Assert.False(InstalledApps.IsNewer("3", "2.0"));
        }

        [Fact]
        public void ReadTakesStringValuesOfTheNamedUninstallEntries()
        {
            using (var k = Registry.CurrentUser.CreateSubKey(InstalledApps.UninstallRoot + "\\StateTest"))
            {
                k.SetValue("DisplayVersion", "1.2.3");
                // InstallLocation is stored as a DWORD, so Read has to leave out non-string
                // values.
                k.SetValue("InstallLocation", 5, RegistryValueKind.DWord);
            }
            try
            {
                // The missing key, a name with path parts and an empty name are all left out. Only
                // StateTest comes back, and lookups in the result ignore case.
                var read = InstalledApps.Read(new[] { "StateTest", "Missing", "StateTest\\..", "" });
                Assert.Equal(new[] { "StateTest" }, read.Keys);
                Assert.Equal("1.2.3", read["statetest"].DisplayVersion);
                Assert.Null(read["statetest"].InstallLocation);
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(InstalledApps.UninstallRoot + "\\StateTest"); }
        }
    }
}
