using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace CalteVan.WebSetup.Tests
{
    /// <summary>
    /// The window as Program.Main makes and shows it. Mono's Windows Forms posts every await's
    /// continuation to the first UI thread of the process, so all windows live on one thread that
    /// keeps running; On runs code there.
    /// </summary>
    internal sealed class Window : IDisposable
    {
        private static readonly Control Ui = StartUi();
        private readonly ManagerForm _form;

        public Window(params string[] args)
        {
            var opts = Options.Read(args);
            if (opts.DryRun && opts.TestKey is RSAParameters tk) ReleaseKey.Current = tk;
            _form = (ManagerForm)Ui.Invoke((Func<ManagerForm>)(() =>
            {
                var form = new ManagerForm(opts);
                if (opts.OneShot) form.Show();
                else if (!opts.Background) form.ShowWindow();
                return form;
            }));
        }

        private static Control StartUi()
        {
            Control ui = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                ui = new Control();
                ui.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return ui;
        }

        public T On<T>(Func<T> f) => (T)Ui.Invoke(f);

        public bool Shows(string text) => On(() => _form.Controls.Cast<Control>().Any(c => c.Text == text));

        /// <summary>Clicks the button with that text, when it is there to click.</summary>
        public bool Click(string text) => On(() =>
        {
            var button = _form.Controls.OfType<Button>().FirstOrDefault(b => b.Visible && b.Enabled && b.Text == text);
            button?.PerformClick();
            return button != null;
        });

        private System.Windows.Forms.Timer Timer
            => (System.Windows.Forms.Timer)typeof(ManagerForm).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form);

        /// <summary>Fires the periodic check now, as its timer does.</summary>
        public bool Tick() => On(() =>
        {
            typeof(System.Windows.Forms.Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Timer, new object[] { EventArgs.Empty });
            return true;
        });

        /// <summary>Whether a periodic check is due later.</summary>
        public bool CheckIsDue => On(() => Timer.Enabled);

        public void Dispose()
        {
            On(() =>
            {
                _form.QuitNow();
                _form.Dispose();
                return 0;
            });
            ReleaseKey.Current = ReleaseKey.Release;
        }
    }

    internal static class InstalledCopy
    {
        /// <summary>
        /// Copied to SelfInstall.ExePath, this runs as the installed copy in the tray: it trusts the
        /// test key its first argument names, as only a test may, and runs the window as Program does.
        /// </summary>
        private static int Main(string[] args)
        {
            // Started by a launcher, with no key file first, it keeps the release key.
            if (File.Exists(args[0]))
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(File.ReadAllText(args[0]));
                    ReleaseKey.Current = rsa.ExportParameters(false);
                }
            using (var window = new ManagerForm(Options.Read(args)))
            {
                var ctx = new ApplicationContext();
                window.Ended += (s, a) => ctx.ExitThread();
                Application.Run(ctx);
            }
            return 0;
        }
    }
}
