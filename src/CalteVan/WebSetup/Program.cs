using System;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace CalteVan.WebSetup
{
    /// <summary>
    /// The downloaded exe is a launcher, not where the program runs from: it copies
    /// itself once under the user's local Programs folder, registers the way an
    /// installed program does (uninstall entry, start menu, start with Windows),
    /// and then that copy runs.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major < 10)
            {
                MessageBox.Show(Texts.Old, Texts.Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 1;
            }

            var opts = Options.Read(args);
            if (opts.DryRun && opts.TestKey is RSAParameters tk) ReleaseKey.Current = tk;
            if (opts.Uninstall) return SelfInstall.Uninstall(opts.Quiet);

            // /auto and /dryrun show the window once and return its result.
            if (opts.OneShot)
            {
                using (var one = new ManagerForm(opts))
                {
                    Application.Run(one);
                    return one.Result;
                }
            }

            // A copy started from anywhere else installs itself and starts the installed
            // copy, and this process ends.
            if (!SelfInstall.RunningInstalled)
            {
                if (SelfInstall.InstallAndStart(opts.Background,
                    opts.Source.AbsoluteUri == "https://vendor.example/downloads/" ? null : opts.Source.AbsoluteUri)) return 0;
            }

            // One running copy: a second start raises the first`s window instead.
            using (var mine = SelfInstall.Claim(out var first))
            {
                if (!first)
                {
                    if (!opts.Background) SelfInstall.Signal("Show");
                    return 0;
                }

                // The installed copy refreshes its registration on every start.
                if (SelfInstall.RunningInstalled) SelfInstall.Register(false);

                using (var window = new ManagerForm(opts))
                {
                    // A window that ends takes the process down too.
                    var ctx = new ApplicationContext();
                    window.Ended += (s, a) => ctx.ExitThread();

                    // Show and Quit arrive on other threads; BeginInvoke queues the
                    // call and returns.
                    SelfInstall.Listen(
                        () => window.BeginInvoke((Action)window.ShowWindow),
                        () => window.BeginInvoke((Action)window.QuitNow));

                    if (!opts.Background) window.ShowWindow();
                    // The mutex is kept alive to the very end: one collected while held
                    // is abandoned.
                    Application.Run(ctx);
                    GC.KeepAlive(mine);
                    return 0;
                }
            }
        }
    }
}
