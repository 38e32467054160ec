/*
 * Tests SelfInstall in several parts. On first start the setup copies itself into its install
 * folder and registers itself; if a newer copy is already installed, that copy is started instead.
 * It also covers the single-copy claim and signals between copies, settings, uninstall, and texts
 * per UI language. These tests change the current user's registry and install folder, so Clean
 * runs first and again in finally. Started copies outlive the setup, so KillInstalledCopy ends
 * them and reports how many were running.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace CalteVan.WebSetup.Tests
{
    public class SelfInstallTests
    {
        private static readonly string Setup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CalteVanSuite-Setup.exe");

        private static void Clean()
        {
            // Each step passes when its key, Run value or folder is already gone.
            Registry.CurrentUser.DeleteSubKeyTree(SelfInstall.UninstallKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(SelfInstall.SettingsKey, false);
            SelfInstall.SetStartWithWindows(false);
            if (Directory.Exists(SelfInstall.InstallDir)) Directory.Delete(SelfInstall.InstallDir, true);
        }

        /// <summary>Kills the processes running the installed copy; how many there were.</summary>
        private static int KillInstalledCopy()
        {
            var killed = 0;
            // Walks /proc and matches each process's command line against the installed exe path.
            // Entries that vanish or cannot be read are skipped.
            foreach (var dir in Directory.GetDirectories("/proc"))
                try
                {
                    if (int.TryParse(Path.GetFileName(dir), out var pid) && File.ReadAllText(Path.Combine(dir, "cmdline")).Contains(SelfInstall.ExePath))
                    {
                        Process.GetProcessById(pid).Kill();
                        killed++;
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is InvalidOperationException) { }
            return killed;
        }

        [Fact]
        public void FirstStartCopiesRegistersAndStartsTheInstalledCopyWithItsSource()
        {
            Clean();
            using (var s = new Stage())
            {
                // The setup starts in background mode with the stage as its source and exits 0
                // once the installed copy is running.
                var first = Process.Start(new ProcessStartInfo(Setup, "/background /source=" + s.Source) { UseShellExecute = false });
                Assert.True(first.WaitForExit(60000));
                Assert.Equal(0, first.ExitCode);
                try
                {
                    // A catalog request shows that the installed copy is running against the
                    // stage.
                    Assert.True(Stage.Until(() => s.Host.Requests.Contains(Downloader.CatalogName)));
                    Assert.Equal(1, KillInstalledCopy());
                    // The installed exe is a byte-for-byte copy of the setup.
                    Assert.Equal(File.ReadAllBytes(Setup), File.ReadAllBytes(SelfInstall.ExePath));
                    using (var k = Registry.CurrentUser.OpenSubKey(SelfInstall.UninstallKey))
                    {
                        Assert.Equal("CalteVan Suite", k.GetValue("DisplayName"));
                        Assert.Equal("1.0.0", k.GetValue("DisplayVersion"));
                        Assert.Equal(SelfInstall.InstallDir, k.GetValue("InstallLocation"));
                        Assert.Equal("\"" + SelfInstall.ExePath + "\" /uninstall", k.GetValue("UninstallString"));
                    }
                    // The first registration turns on start with Windows.
                    Assert.True(SelfInstall.StartsWithWindows);

                    // A later registration keeps a Run value the user removed removed.
                    SelfInstall.SetStartWithWindows(false);
                    SelfInstall.Register(false);
                    Assert.False(SelfInstall.StartsWithWindows);
                }
                finally
                {
                    KillInstalledCopy();
                    Clean();
                }
            }
        }

        [Fact]
        public void OlderDownloadStartsTheNewerInstalledCopyAsItIs()
        {
            Clean();
            Directory.CreateDirectory(SelfInstall.InstallDir);
            var newer = typeof(Window).Assembly.Location; // version 1.1.0, the setup 1.0.0
            File.Copy(newer, SelfInstall.ExePath);
            File.Copy(Setup, Path.Combine(SelfInstall.InstallDir, Path.GetFileName(Setup)));
            using (var s = new Stage())
            {
                var first = Process.Start(new ProcessStartInfo(Setup, "/background /source=" + s.Source) { UseShellExecute = false });
                Assert.True(first.WaitForExit(60000));
                try
                {
                    Assert.True(Stage.Until(() => s.Host.Requests.Contains(Downloader.CatalogName)));
                    Assert.Equal(1, KillInstalledCopy());
                    // The newer installed exe is left as it was, not overwritten by the older
                    // setup.
                    Assert.Equal(File.ReadAllBytes(newer), File.ReadAllBytes(SelfInstall.ExePath));
                }
                finally
                {
                    KillInstalledCopy();
                    Clean();
                }
            }
        }

        [Fact]
        public void OneCopyHoldsTheKeyAndHearsSignals()
        {
            // Claim reports whether this is the first holder. A second claim made while the first
            // is held gets false.
            using (SelfInstall.Claim(out var first))
            {
                Assert.True(first);
                Assert.True(SelfInstall.AnotherRuns());
                using (SelfInstall.Claim(out var second)) Assert.False(second);

                var shown = new ManualResetEventSlim();
                var quit = new ManualResetEventSlim();
                // Show reaches the first callback and leaves quit unset. A signal name that
                // nothing listens for returns false.
                SelfInstall.Listen(shown.Set, quit.Set);
                Assert.True(SelfInstall.Signal("Show"));
                Assert.True(shown.Wait(5000));
                Assert.False(quit.IsSet);
                Assert.False(SelfInstall.Signal("Nobody"));
            }
        }

        [Fact]
        public void SettingsAreSavedAndReadBack()
        {
            Clean();
            // The default comes back while nothing is saved.
            Assert.Equal(1, SelfInstall.Setting("Desktop", 1));
            SelfInstall.Save("Desktop", 0);
            SelfInstall.Save("Announced", "caltevan 2.4.0");
            Assert.Equal(0, SelfInstall.Setting("Desktop", 1));
            Assert.Equal("caltevan 2.4.0", SelfInstall.TextSetting("Announced"));

            SelfInstall.SetStartWithWindows(true);
            using (var run = Registry.CurrentUser.OpenSubKey(SelfInstall.RunKey))
                Assert.Equal("\"" + SelfInstall.ExePath + "\" /background", run.GetValue(Texts.SuiteFile));
            SelfInstall.SetStartWithWindows(false);
            Assert.False(SelfInstall.StartsWithWindows);
            Clean();
        }

        [Fact]
        public void UninstallRemovesWhatItCreatedThenTheFolderOnceThisProcessIsDone()
        {
            Clean();
            Directory.CreateDirectory(SelfInstall.InstallDir);
            File.Copy(Setup, SelfInstall.ExePath);
            SelfInstall.Register(true);
            SelfInstall.Save("Desktop", 0);
            Directory.CreateDirectory(Downloader.DefaultFolder);

            var path = Environment.GetEnvironmentVariable("PATH");
            // A folder of stub commands is put first on PATH, joined with a colon, for the
            // uninstall to use. PATH is restored in finally.
            Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/cmd")) + ":" + path);
            // quiet: true keeps the uninstall from asking anything.
            try { Assert.Equal(0, SelfInstall.Uninstall(quiet: true)); }
            finally { Environment.SetEnvironmentVariable("PATH", path); }

            Assert.False(SelfInstall.StartsWithWindows);
            Assert.Null(Registry.CurrentUser.OpenSubKey(SelfInstall.UninstallKey));
            Assert.Null(Registry.CurrentUser.OpenSubKey(SelfInstall.SettingsKey));
            Assert.False(Directory.Exists(Downloader.DefaultFolder));
            // The install folder is removed only after this process is done with it, so the test
            // polls for that.
            Assert.True(Stage.Until(() => !Directory.Exists(SelfInstall.InstallDir)));
        }

        [Fact]
        public void TextsFollowTheUserInterfaceLanguage()
        {
            // Each culture gets its own AppDomain, so its UI culture and texts stay there. de-DE
            // expects the plain Update text.
            foreach (var (culture, update) in new[] { ("fr-FR", "Mettre à jour"), ("es-ES", "Actualizar"), ("pt-BR", "Atualizar"), ("de-DE", "Update") })
            {
                var domain = AppDomain.CreateDomain(culture, null, AppDomain.CurrentDomain.SetupInformation);
                domain.SetData("culture", culture);
                domain.DoCallBack(ReadUpdate);
                Assert.Equal(update, domain.GetData("text"));
                AppDomain.Unload(domain);
            }
        }

        private static void ReadUpdate()
        {
            // Runs inside the child domain: it takes the culture from domain data, hands the text
            // back through SetData, and restores the thread's UI culture.
            var was = Thread.CurrentThread.CurrentUICulture;
            Thread.CurrentThread.CurrentUICulture = new CultureInfo((string)AppDomain.CurrentDomain.GetData("culture"));
            try { AppDomain.CurrentDomain.SetData("text", Texts.Update); }
            finally { Thread.CurrentThread.CurrentUICulture = was; }
        }
    }
}
