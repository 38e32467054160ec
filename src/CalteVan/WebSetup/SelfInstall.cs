using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;

namespace CalteVan.WebSetup
{
    /// <summary>
    /// Registers the web installer the way an installed program is registered, without
    /// a second product to build and sign: the exe puts itself in place, once.
    /// </summary>
    internal static class SelfInstall
    {
        /// <summary>What an installed copy adds when it starts with Windows.</summary>
        public const string BackgroundArgument = "/background";

        /// <summary>The user's Run key.</summary>
        public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        private static string LocalAppData
            => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        public static string InstallDir => Path.Combine(LocalAppData, "Programs", Texts.Suite);
        public static string ExePath => Path.Combine(InstallDir, Texts.SuiteFile + ".exe");

        public static string UninstallKey => @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Texts.SuiteFile;
        public static string SettingsKey => @"Software\" + Texts.SuiteFile;

        public static string StartMenuShortcut => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs), Texts.Suite + ".lnk");

        public static Version Version => Assembly.GetExecutingAssembly().GetName().Version;

        public static string VersionText => string.Format("{0}.{1}.{2}", Version.Major, Version.Minor, Math.Max(0, Version.Build));

        /// <summary>
        /// True when this is already the installed copy. Compared as full paths, case
        /// folded: getting it wrong means registering the downloads folder as home.
        /// </summary>
        public static bool RunningInstalled
            => string.Equals(Path.GetFullPath(System.Windows.Forms.Application.ExecutablePath), ExePath,
                StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Names of the objects shared between copies in this session. The single-instance
        /// key is held by whichever copy runs, for as long as it runs.
        /// </summary>
        private static string Name(string what) => "Local\\" + Texts.SuiteFile + "." + what;

        public static Mutex Claim(out bool first) => new Mutex(true, Name("Instance"), out first);

        public static bool AnotherRuns()
        {
            if (!Mutex.TryOpenExisting(Name("Instance"), out var m)) return false;
            m.Dispose();
            return true;
        }

        /// <summary>
        /// Asks the instance that holds the key to do something, and returns whether
        /// it is listening at all. `Show` lets a second launch raise the first;
        /// `Quit` asks it to leave.
        /// </summary>
        public static bool Signal(string what)
        {
            try
            {
                if (!EventWaitHandle.TryOpenExisting(Name(what), out var e)) return false;
                using (e) e.Set();
                return true;
            }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// A thread per signal, not a WaitHandle.WaitAny for both at once, so one that is
        /// never answered does not hide the other.
        /// </summary>
        public static void Listen(Action show, Action quit)
        {
            foreach (var (name, act) in new[] { ("Show", show), ("Quit", quit) })
            {
                var handle = new EventWaitHandle(false, EventResetMode.AutoReset, Name(name));
                new Thread(() => { for (;;) { handle.WaitOne(); act(); } }) { IsBackground = true, Name = name }.Start();
            }
        }

        /// <summary>
        /// Asks the running instance to quit and gives it up to twenty seconds to leave.
        /// </summary>
        private static void StopRunning()
        {
            if (!AnotherRuns()) return;
            Signal("Quit");
            for (int i = 0; i < 40 && AnotherRuns(); i++) Thread.Sleep(500);
        }

        /// <summary>
        /// The file version of the copy already in place, or null when there is none
        /// or it cannot be read.
        /// </summary>
        public static Version InstalledVersion()
        {
            try
            {
                if (!File.Exists(ExePath)) return null;
                return Version.TryParse(FileVersionInfo.GetVersionInfo(ExePath).FileVersion ?? "", out var v) ? v : null;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Copies this exe to the install folder, unless a newer copy is already there, and
        /// starts that copy. False only when the copy could not be made, in which case
        /// running from where it is is still right.
        /// </summary>
        public static bool InstallAndStart(bool background, string source = null)
        {
            var installed = InstalledVersion();
            if (installed != null && installed >= Version && AnotherRuns())
            {
                if (!background) Signal("Show");
                return true;
            }
            StopRunning();
            try
            {
                Directory.CreateDirectory(InstallDir);
                var self = Path.GetFullPath(System.Windows.Forms.Application.ExecutablePath);
                // A newer copy already in place is started as it is, never replaced by this older one.
                var newer = installed != null && installed > Version;
                Exception failed = null;
                for (int i = 0; i < 10 && !newer; i++) // the copy still running from before holds it open
                {
                    try
                    {
                        File.Copy(self, ExePath, true);
                        failed = null;
                        break;
                    }
                    catch (IOException e) { failed = e; Thread.Sleep(500); }
                }

                // If the installed copy never got onto disk, registering and starting
                // it would start whatever was already sitting at that path.
                if (failed != null) throw failed;

                if (!newer) Register(installed == null);
                var args = (background ? BackgroundArgument : "")
                    + (source != null ? " \"/source=" + source + "\"" : "");
                Process.Start(new ProcessStartInfo(ExePath, args.Trim())
                { UseShellExecute = false, WorkingDirectory = InstallDir });
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is Win32Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the uninstall entry and, on the first install, starts with Windows —
        /// which is what an installed subscription program does.
        /// </summary>
        public static void Register(bool firstInstall)
        {
            try
            {
                using (var reg = Registry.CurrentUser.CreateSubKey(UninstallKey))
                {
                    reg.SetValue("DisplayName", Texts.Suite);
                    reg.SetValue("DisplayVersion", VersionText);
                    reg.SetValue("Publisher", "Vendor");
                    reg.SetValue("DisplayIcon", ExePath);
                    reg.SetValue("InstallLocation", InstallDir);
                    reg.SetValue("UninstallString", "\"" + ExePath + "\" /uninstall");
                    reg.SetValue("URLInfoAbout", "https://vendor.example/");
                    reg.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    reg.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    reg.SetValue("EstimatedSize",
                        (int)Math.Max(1L, new FileInfo(ExePath).Length / 1024), RegistryValueKind.DWord);
                }

                if (!File.Exists(StartMenuShortcut)) Shortcut(StartMenuShortcut, ExePath);

                // On the very first copy, or to refresh an existing value: a value the
                // user removed is respected.
                if (firstInstall || StartsWithWindows) SetStartWithWindows(true);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                || e is System.Security.SecurityException || e is InvalidOperationException) { }
        }

        /// <summary>
        /// Whether the next sign-in starts this.
        /// </summary>
        public static bool StartsWithWindows
        {
            get
            {
                try
                {
                    using (var run = Registry.CurrentUser.OpenSubKey(RunKey))
                        return run?.GetValue(Texts.SuiteFile) is string v && v.Length > 0;
                }
                catch (System.Security.SecurityException) { return false; }
                catch (UnauthorizedAccessException) { return false; }
            }
        }

        /// <summary>Writes or removes the Run value that starts the installed copy in the background.</summary>
        public static void SetStartWithWindows(bool on)
        {
            using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (on) run.SetValue(Texts.SuiteFile, "\"" + ExePath + "\" " + BackgroundArgument);
                else if (run.GetValue(Texts.SuiteFile) != null) run.DeleteValue(Texts.SuiteFile, false);
            }
        }

        public static int Setting(string name, int fallback)
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(SettingsKey))
                    return k?.GetValue(name) is int v ? v : fallback;
            }
            catch (System.Security.SecurityException) { return fallback; }
            catch (UnauthorizedAccessException) { return fallback; }
        }

        public static string TextSetting(string name)
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(SettingsKey))
                    return k?.GetValue(name) as string ?? "";
            }
            catch (System.Security.SecurityException) { return ""; }
            catch (UnauthorizedAccessException) { return ""; }
        }

        public static void Save(string name, object value)
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(SettingsKey))
                    k.SetValue(name, value);
            }
            catch (Exception e) when (e is System.Security.SecurityException
                || e is UnauthorizedAccessException || e is IOException) { }
        }

        /// <summary>
        /// A real .lnk without embedding the Shell32 interop assembly: WScript.Shell is
        /// part of Windows. A missing shortcut is not worth failing an install over.
        /// </summary>
        private static void Shortcut(string path, string target)
        {
            Type t;
            try { t = Type.GetTypeFromProgID("WScript.Shell"); }
            catch (NotImplementedException) { return; } // a runtime without COM activation: no shortcut either
            if (t == null) return;
            var shell = Activator.CreateInstance(t);
            try
            {
                var lnk = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
                var lt = lnk.GetType();
                lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, lnk, new object[] { target });
                lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, lnk, new object[] { Path.GetDirectoryName(target) });
                lt.InvokeMember("Description", BindingFlags.SetProperty, null, lnk, new object[] { Texts.Suite });
                lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(lnk);
            }
            catch (Exception e) when (e is TargetInvocationException || e is System.Runtime.InteropServices.COMException) { }
            finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
        }

        /// <summary>
        /// Removes only what this program itself created.
        /// </summary>
        public static int Uninstall(bool quiet)
        {
            if (!quiet && System.Windows.Forms.MessageBox.Show(Texts.UninstallAsk, Texts.Suite,
                System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question)
                != System.Windows.Forms.DialogResult.Yes) return 3;

            StopRunning();
            // Everything this copy put somewhere that survives it, all best-effort.
            try { SetStartWithWindows(false); }
            catch (Exception e) when (e is UnauthorizedAccessException || e is System.Security.SecurityException) { }
            try { File.Delete(StartMenuShortcut); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
                Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is System.Security.SecurityException) { }
            try
            {
                if (Directory.Exists(Downloader.DefaultFolder)) Directory.Delete(Downloader.DefaultFolder, true);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }

            // This copy is the file being removed, so a command prompt keeps trying to
            // remove the folder until this process has exited.
            Process.Start(new ProcessStartInfo("cmd.exe",
                "/c for /l %i in (1,1,30) do @(ping 127.0.0.1 -n 3 >nul & rmdir /s /q \"" + InstallDir
                + "\" & if not exist \"" + InstallDir + "\" exit)")
            { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath() });

            if (!quiet) System.Windows.Forms.MessageBox.Show(Texts.Uninstalled, Texts.Suite,
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return 0;
        }
    }
}
