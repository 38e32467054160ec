/*
 * Stand-in for an app's installer: the real installers are other programs. The release host
 * publishes one copy of this exe per app, with "name|version|exe" appended as its last line. Run
 * the way ManagerForm.Install runs an installer, it puts the app's exe in
 * LocalAppData/Programs/<name>, writes the app's uninstall entry under HKCU (DisplayVersion,
 * InstallLocation) and exits 0.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace CalteVan.WebSetup.Stubs
{
    internal static class StandInInstaller
    {
        private static int Main(string[] args)
        {
            var self = File.ReadAllBytes(Assembly.GetExecutingAssembly().Location);
            var tail = Encoding.UTF8.GetString(self, Math.Max(0, self.Length - 400), Math.Min(400, self.Length));
            var app = tail.Substring(tail.LastIndexOf('\n') + 1).Split('|');
            if (app.Length != 3) return 1;

            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", app[0]);
            Directory.CreateDirectory(folder);
            // Unlinked first, as a running copy of the old exe (the suite's own) keeps its file.
            File.Delete(Path.Combine(folder, app[2]));
            File.WriteAllText(Path.Combine(folder, app[2]), "stand-in " + app[0] + " " + app[1]);
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + app[0]))
            {
                key.SetValue("DisplayName", app[0]);
                key.SetValue("DisplayVersion", app[1]);
                key.SetValue("InstallLocation", folder);
            }
            return 0;
        }
    }
}
