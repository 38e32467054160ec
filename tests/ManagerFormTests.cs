/*
 * Drives the built setup program from end to end against a staged release. The program is either
 * started as its own process or hosted in a Window, and its results are read from the dry-run log,
 * the registry and the Programs folder under local app data. In a dry run each installer command
 * line is logged instead of run, so the log shows what the program chose. The uninstall entries,
 * app folders, settings and default download folder all belong to the current user. Forget clears
 * them before and after the tests that touch them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace CalteVan.WebSetup.Tests
{
    public class ManagerFormTests
    {
        private static readonly string Setup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CalteVanSuite-Setup.exe");
        private static readonly string Programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");

        /// <summary>Runs the program as a user starts it; its exit code.</summary>
        private static int Start(params string[] args)
        {
            // Each argument is quoted so paths with spaces survive, and the two-minute wait stops
            // a hung run from stalling the test.
            using (var p = Process.Start(new ProcessStartInfo(Setup, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false }))
            {
                Assert.True(p.WaitForExit(120000));
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Points the program at the stage, with the stage's key and download folder, in dry-run
        /// mode. Extra flags follow.
        /// </summary>
        private static string[] DryRun(Stage s, params string[] more)
            => new[] { "/dryrun", "/source=" + s.Source, "/testkey=" + s.KeyFile, "/downloadto=" + s.Downloads }.Concat(more).ToArray();

        /// <summary>The installer command lines the dry run logged.</summary>
        private static string[] Logged(Stage s)
        {
            var log = Path.Combine(s.Downloads, "dryrun.log");
            // Keeps the text after " WOULD RUN " on each line; 11 is that marker's length. A
            // missing log means nothing would have been run.
            return File.Exists(log) ? File.ReadAllLines(log).Select(l => l.Substring(l.IndexOf(" WOULD RUN ") + 11)).ToArray() : new string[0];
        }

        /// <summary>
        /// Quoted the same way the logged command line quotes it.
        /// </summary>
        private static string Installer(Stage s, string version, string file) => "\"" + Path.Combine(s.Downloads, version, file) + "\"";

        /// <summary>
        /// Leaves what an installer would: an empty exe in the default Programs folder and an
        /// uninstall entry with the given version pointing there.
        /// </summary>
        private static void Register(string name, string exe, string version)
        {
            Directory.CreateDirectory(Path.Combine(Programs, name));
            File.WriteAllText(Path.Combine(Programs, name, exe), "");
            using (var k = Registry.CurrentUser.CreateSubKey(InstalledApps.UninstallRoot + "\\" + name))
            {
                k.SetValue("DisplayVersion", version);
                k.SetValue("InstallLocation", Path.Combine(Programs, name));
            }
        }

        private static string Version(string name)
        {
            // Returns null when the entry does not exist.
            using (var k = Registry.CurrentUser.OpenSubKey(InstalledApps.UninstallRoot + "\\" + name)) return k?.GetValue("DisplayVersion") as string;
        }

        private static void Forget()
        {
            foreach (var name in new[] { "CalteVan", "HeyDevice", Texts.Suite })
            {
                // Passing false lets the delete go through quietly when the key is already absent.
                Registry.CurrentUser.DeleteSubKeyTree(InstalledApps.UninstallRoot + "\\" + name, false);
                if (Directory.Exists(Path.Combine(Programs, name))) Directory.Delete(Path.Combine(Programs, name), true);
            }
            Registry.CurrentUser.DeleteSubKeyTree(SelfInstall.SettingsKey, false);
            if (Directory.Exists(Downloader.DefaultFolder)) Directory.Delete(Downloader.DefaultFolder, true);
        }

        [Fact]
        public void AutoInstallsTheFirstMissingAppOrThoseNamedThenNothing()
        {
            Forget();
            using (var s = new Stage())
            {
                // With no products named, /auto installs only CalteVan, the first missing app, and
                // passes /withparental on to its installer.
                Assert.Equal(0, Start(DryRun(s, "/auto", "/withparental")));
                Assert.Equal(new[] { Installer(s, "2.4.0", "CalteVan-Setup-2.4.0.exe") + " /quiet /desktop /withparental /relaunch" }, Logged(s));

                Assert.Equal(0, Start(DryRun(s, "/auto", "/products=heydevice")));
                // /products picks HeyDevice instead, and its command line becomes the log's last
                // line.
                Assert.Equal(Installer(s, "1.3.0", "HeyDevice-Setup-1.3.0.exe") + " /quiet /desktop /relaunch", Logged(s).Last());

                // Once the stand-in installers have put both apps in place, there is nothing to do.
                foreach (var file in new[] { "CalteVan-Setup-2.4.0.exe", "HeyDevice-Setup-1.3.0.exe" })
                    Process.Start(new ProcessStartInfo(Path.Combine(s.Release, file), "/quiet") { UseShellExecute = false }).WaitForExit();
                // With both apps in place, this run logs nothing more, so the log still has two
                // lines.
                Assert.Equal(0, Start(DryRun(s, "/auto")));
                Assert.Equal(2, Logged(s).Length);
            }
            Forget();
        }

        [Fact]
        public void AutoEndsWithOneWhenTheCatalogOrTheInstallerIsNotTheReleasedOne()
        {
            Forget();
            using (var s = new Stage())
            {
                // There is no /dryrun here, so the stage's test key does not apply: the catalog is
                // checked against the release key and the run ends with 1.
                Assert.Equal(1, Start("/auto", "/source=" + s.Source, "/testkey=" + s.KeyFile));

                var served = Path.Combine(s.Release, "CalteVan-Setup-2.4.0.exe");
                var bytes = File.ReadAllBytes(served);
                // One byte of the served installer is flipped. The dry run then ends with 1 and
                // logs nothing, so the installer is checked before anything would run.
                bytes[100] ^= 0xff;
                File.WriteAllBytes(served, bytes);
                Assert.Equal(1, Start(DryRun(s, "/auto")));
                Assert.Empty(Logged(s));
            }
        }

        [Fact]
        public void DeployWithoutACatalogStillOffersTheMainApp()
        {
            Forget();
            using (var s = new Stage(legacy: true))
            {
                // The legacy stage has no catalog, yet CalteVan is still installed from the legacy
                // manifest, without the parental flag.
                Assert.Equal(0, Start(DryRun(s, "/auto")));
                Assert.Equal(new[] { Installer(s, "2.4.0", "CalteVan-Setup-2.4.0.exe") + " /quiet /desktop /relaunch" }, Logged(s));
            }
        }

        [Fact]
        public void WindowUpdatesAllOlderAppsThenShowsWhatIsUpToDate()
        {
            Forget();
            // Both apps are registered one version behind the release.
            Register("CalteVan", "CalteVan.App.exe", "2.3.0");
            Register("HeyDevice", "HeyDevice.exe", "1.2.9");
            using (var s = new Stage())
            using (var w = new Window(DryRun(s)))
            {
                // Stage.Until keeps polling until the HeyDevice row shows the update from 1.2.9 to
                // 1.3.0.
                Assert.True(Stage.Until(() => w.Shows(Texts.UpdateAvailable("1.2.9", "1.3.0"))));
                Assert.True(w.Click(Texts.UpdateAll));
                Assert.True(Stage.Until(() => Logged(s).Length == 2));
                // Update all runs the installers in catalog order with /quiet only. The /desktop
                // and /relaunch flags that /auto adds are absent.
                Assert.Equal(new[] { Installer(s, "2.4.0", "CalteVan-Setup-2.4.0.exe") + " /quiet", Installer(s, "1.3.0", "HeyDevice-Setup-1.3.0.exe") + " /quiet" },
                    Logged(s));

                // Registering 1.3.0 by hand stands for the finished install. Check now then
                // rereads it, and the row shows it as installed.
                Register("HeyDevice", "HeyDevice.exe", "1.3.0");
                Assert.True(Stage.Until(() => w.Click(Texts.CheckNow)));
                Assert.True(Stage.Until(() => w.Shows(Texts.Installed("1.3.0"))));
            }
            Forget();
        }

        [Fact]
        public void PeriodicCheckThatFallsDuringAnInstallIsDueAgainAfterIt()
        {
            Forget();
            using (var s = new Stage())
            {
                // This run passes no /testkey, so the stage's key is set in process before the
                // window opens.
                ReleaseKey.Current = s.Key;
                using (var w = new Window("/source=" + s.Source))
                {
                    // Install is clicked and the timer tick fired in one step, so the check falls
                    // during the install. Once the install ends, the check must be due again.
                    Assert.True(Stage.Until(() => w.On(() => w.Click(Texts.Install) && w.Tick())));
                    Assert.True(Stage.Until(() => w.Shows(Texts.Installed("2.4.0")), 60));
                    Assert.True(w.CheckIsDue);
                }
            }
            Forget();
        }

        [Fact]
        public void TrayAnnouncesANewUpdateOnceAndUpdatesQuietlyWhenAllowed()
        {
            Forget();
            Register("HeyDevice", "HeyDevice.exe", "1.2.0");
            // Auto update is off at first, so the tray only announces the update.
            SelfInstall.Save("AutoUpdate", 0);
            using (var s = new Stage())
            {
                string[] tray = { "/background", "/source=" + s.Source };
                ReleaseKey.Current = s.Key;
                using (new Window(tray))
                    Assert.True(Stage.Until(() => SelfInstall.TextSetting("Announced") == "heydevice 1.3.0"));

                // The ;seen suffix marks the announcement as already seen. The next run shows the
                // update in the window and leaves the setting unchanged.
                SelfInstall.Save("Announced", "heydevice 1.3.0;seen");
                ReleaseKey.Current = s.Key;
                using (var w = new Window(tray))
                    Assert.True(Stage.Until(() => w.Shows(Texts.UpdateAvailable("1.2.0", "1.3.0"))));
                Assert.Equal("heydevice 1.3.0;seen", SelfInstall.TextSetting("Announced"));

                SelfInstall.Save("AutoUpdate", 1);
                ReleaseKey.Current = s.Key;
                using (var w = new Window(tray))
                    Assert.True(Stage.Until(() => w.Shows(Texts.Installed("1.3.0")), 60));
                Assert.Equal("1.3.0", Version("HeyDevice"));
            }
            Forget();
        }

        [Fact]
        public void InstalledCopyInTheTrayStartsANewerSignedSetupAndQuits()
        {
            Forget();
            using (var s = new Stage())
            {
                // The test assembly goes in as the installed copy, with the setup beside it. It is
                // then started in the tray with the stage's key file as its first argument.
                Directory.CreateDirectory(SelfInstall.InstallDir);
                File.Copy(typeof(Window).Assembly.Location, SelfInstall.ExePath, true);
                File.Copy(Setup, Path.Combine(SelfInstall.InstallDir, Path.GetFileName(Setup)), true);
                var copy = Process.Start(new ProcessStartInfo(SelfInstall.ExePath, "\"" + s.KeyFile + "\" /background /source=" + s.Source) { UseShellExecute = false });
                Assert.True(copy.WaitForExit(60000));

                Assert.True(File.Exists(Path.Combine(Downloader.DefaultFolder, "1.1.0", "CalteVanSuite-Setup-1.1.0.exe")));
                Assert.True(Stage.Until(() => Version(Texts.Suite) == "1.1.0"));
            }
            Forget();
        }
    }
}
