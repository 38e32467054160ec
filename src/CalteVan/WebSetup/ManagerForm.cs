/*
 * Lists the products a download catalog offers, works out which are installed, and lets each one
 * be installed, updated or launched from its own row of controls. The constructor builds the fixed
 * controls and posts the first LoadAsync. LoadAsync fetches the catalog, the icons and, for an
 * installed copy, a manifest for this program; Build and RefreshStates then turn the entries into
 * rows, and Arrange lays everything out from top to bottom. RunAsync downloads, checks and runs
 * the installers one row at a time. The _loading and _working flags keep a load and a run from
 * overlapping, and _ending stops all further work once End has run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalteVan.WebSetup
{
    /// <summary>
    /// Outside one-shot mode the form is resident: closing it hides it to a tray icon, and a timer
    /// repeats the catalog check.
    /// </summary>
    sealed class ManagerForm : Form
    {
        /// <summary>
        /// Layout values are in 96-DPI units; P and S scale them by _scale, so every Location and
        /// Size is written as if the screen were at 100 percent.
        /// </summary>
        const int ClientWidth = 660, Side = 24, RowsTop = 104, ButtonWidth = 150;

        readonly Options _options;
        /// <summary>
        /// Ratio of the screen's horizontal DPI to 96, never below 1. At 144 DPI it is 1.5, so
        /// P(24, 14) becomes (36, 21).
        /// </summary>
        readonly float _scale;
        readonly List<Row> _rows = new List<Row>();
        /// <summary>
        /// Decoded icons keyed by entry id, "|" and icon hash, kept across loads so each id and
        /// hash pair is fetched only once.
        /// </summary>
        readonly Dictionary<string, Image> _icons = new Dictionary<string, Image>();
        /// <summary>
        /// Ids of the rows that Arguments prepared for a fresh install during the current run;
        /// RunAsync uses them to word its closing message and then clears the set.
        /// </summary>
        readonly HashSet<string> _wasNotInstalled = new HashSet<string>();
        readonly Label _title, _intro, _checked, _message;
        readonly ProgressBar _progress;
        readonly CheckBox _desktop, _auto, _startup;
        readonly Button _checkNow, _updateAll, _close;
        readonly LinkLabel _full;
        readonly NotifyIcon _tray;
        readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer();

        /// <summary>
        /// Cancellation source of the running RunAsync, null between runs; OnFormClosing and
        /// QuitNow cancel through it.
        /// </summary>
        CancellationTokenSource _run;
        /// <summary>
        /// _loading covers LoadAsync and _working covers RunAsync. _ending is set once by End and
        /// never cleared. _parentalRefused records an installer exit code of 2 in the current run.
        /// </summary>
        bool _working, _loading, _ending, _parentalRefused;
        /// <summary>
        /// Starts at 3 and is set as work ends: 0 on success or nothing to install, 1 on a failure
        /// or an offline automatic run, 2 when an installer exited with 2, 3 on cancel.
        /// </summary>
        public int Result { get; private set; } = 3;
        /// <summary>
        /// Raised at most once, from End.
        /// </summary>
        public event EventHandler Ended;

        public ManagerForm(Options options)
        {
            _options = options;
            Text = Texts.Title;
            // If the executable's icon can't be read, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch (ArgumentException) { }
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Automatic scaling is off because P and S do the scaling by hand; the DPI comes from
            // the whole-screen device context (window handle zero).
            AutoScaleMode = AutoScaleMode.None;
            using (var screen = Graphics.FromHwnd(IntPtr.Zero)) _scale = Math.Max(1f, screen.DpiX / 96f);
            Font = new Font("Segoe UI", 10f);
            BackColor = SystemColors.Window;

            _title = new Label { Text = Texts.Suite, Font = new Font("Segoe UI Semibold", 16f), AutoSize = true, Location = P(Side, 14) };
            _checked = new Label { AutoSize = false, Size = S(220, 22), TextAlign = ContentAlignment.MiddleRight, ForeColor = SystemColors.GrayText, Location = P(416, 22) };
            _intro = new Label { Text = Texts.Intro, Size = S(612, 44), Location = P(Side, 52), ForeColor = SystemColors.GrayText };
            _message = new Label { Text = Texts.Looking, Size = S(612, 40) };
            _progress = new ProgressBar { Size = S(612, 16), Maximum = 1000, Style = ProgressBarStyle.Marquee };

            // Hidden until RefreshStates finds a product that isn't installed. The setting
            // defaults to 1, and Arguments reads the box when it builds the install flags.
            _desktop = new CheckBox { Text = Texts.Desktop, Checked = SelfInstall.Setting("Desktop", 1) == 1, AutoSize = true, Visible = false };
            _desktop.CheckedChanged += (_, e) => SelfInstall.Save("Desktop", _desktop.Checked ? 1 : 0);
            _auto = new CheckBox { Text = Texts.AutoUpdate, Checked = SelfInstall.Setting("AutoUpdate", 1) == 1, AutoSize = true };
            _auto.CheckedChanged += (_, e) => SelfInstall.Save("AutoUpdate", _auto.Checked ? 1 : 0);
            // Shown only for an installed copy that isn't in one-shot mode. If the change is
            // refused with an access or security error, the error is dropped and the box keeps its
            // new state.
            _startup = new CheckBox { Text = Texts.StartWithWindows, Checked = SelfInstall.StartsWithWindows,
                AutoSize = true, Visible = !options.OneShot && SelfInstall.RunningInstalled };
            _startup.CheckedChanged += (_, e) =>
            {
                try { SelfInstall.SetStartWithWindows(_startup.Checked); }
                catch (Exception e2) when (e2 is UnauthorizedAccessException || e2 is System.Security.SecurityException) { }
            };
            _auto.Visible = !options.OneShot;

            _checkNow = new Button { Text = Texts.CheckNow, Size = S(230, 34) };
            _checkNow.Click += async (_, e) => await LoadAsync();
            _updateAll = new Button { Text = Texts.UpdateAll, Size = S(ButtonWidth, 34), Visible = false };
            // Update all takes every row that currently shows an update and passes them as one
            // manual run.
            _updateAll.Click += async (_, e) => await RunAsync(_rows.Where(r => r.State == AppState.UpdateAvailable).ToList(), true);
            _close = new Button { Text = Texts.Close, Size = S(110, 34) };
            _close.Click += (_, e) => Close();
            _full = new LinkLabel { Text = Texts.FullInstaller, AutoSize = true };
            _full.LinkClicked += (_, e) => OpenUrl(Texts.SitePage);
            CancelButton = _close;

            Controls.AddRange(new Control[] { _title, _checked, _intro, _message, _progress, _desktop, _auto, _startup, _checkNow, _updateAll, _close, _full });

            // The tray icon, its menu and the periodic timer exist only outside one-shot mode, so
            // _tray stays null in one-shot mode.
            if (!options.OneShot)
            {
                var menu = new ContextMenuStrip();
                menu.Items.Add(Texts.TrayOpen, null, (_, e) => ShowWindow());
                menu.Items.Add(Texts.CheckNow, null, async (_, e) => { ShowWindow(); await LoadAsync(); });
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add(Texts.TrayQuit, null, (_, e) => QuitFromTray());
                _tray = new NotifyIcon { Icon = Icon, Text = Texts.Suite, ContextMenuStrip = menu, Visible = true };
                _tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowWindow(); };
                _tray.BalloonTipClicked += (_, e) => ShowWindow();
                // Each tick stops the timer before loading; Next restarts it with an interval that
                // depends on how the load went.
                _timer.Tick += async (_, e) => { _timer.Stop(); await LoadAsync(periodic: true); };
            }

            Arrange();
            // The handle must exist before BeginInvoke can post to it. Posting runs the first load
            // from the message loop once the constructor has returned.
            CreateHandle();
            BeginInvoke((Action)(async () => await LoadAsync()));
        }

        /// <summary>
        /// Rounds rather than truncates: at a scale of 1.25, 22 becomes 27.5 and rounds to 28.
        /// </summary>
        Point P(int x, int y) => new Point((int)Math.Round(x * _scale), (int)Math.Round(y * _scale));
        Size S(int w, int h) => new Size((int)Math.Round(w * _scale), (int)Math.Round(h * _scale));
        /// <summary>
        /// Only a dry run passes DownloadTo to the downloader; otherwise that argument is null.
        /// </summary>
        Downloader NewDownloader() => new Downloader(_options.Source, _options.DryRun ? _options.DownloadTo : null);

        /// <summary>
        /// Does nothing after End. Reopening the window reads the state only when no load or run is
        /// active and rows already exist.
        /// </summary>
        public void ShowWindow()
        {
            if (_ending) return;
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            // Reopening the window only re-reads what is on disk.
            if (!_working && !_loading && _rows.Count > 0) RefreshStates();
        }

        /// <summary>
        /// In one-shot mode, a user close during an active, non-automatic run asks first: No keeps
        /// the window, Yes cancels the run and closes. Outside one-shot mode, a user close or a
        /// close with no reason just hides the window. The first time, a balloon appears, and the
        /// TrayHint setting stops it from showing again. Any other reason, or any close after End,
        /// really closes and calls End.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_options.OneShot)
            {
                if (_run != null && !_run.IsCancellationRequested && !_options.Auto && e.CloseReason == CloseReason.UserClosing)
                {
                    if (MessageBox.Show(this, Texts.QuitAsk, Texts.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    { e.Cancel = true; return; }
                    _run.Cancel();
                }
                base.OnFormClosing(e);
                return;
            }
            if (!_ending && (e.CloseReason == CloseReason.UserClosing || e.CloseReason == CloseReason.None))
            {
                e.Cancel = true;
                Hide();
                if (SelfInstall.Setting("TrayHint", 0) == 0)
                {
                    SelfInstall.Save("TrayHint", 1);
                    _tray.ShowBalloonTip(5000, Texts.StaysTitle, Texts.StaysText, ToolTipIcon.Info);
                }
                return;
            }
            base.OnFormClosing(e);
            if (!e.Cancel) End();
        }

        /// <summary>
        /// Asks for confirmation only while a run is active.
        /// </summary>
        void QuitFromTray()
        {
            if (_working && MessageBox.Show(Texts.QuitAsk, Texts.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            QuitNow();
        }

        /// <summary>
        /// Order matters: End sets _ending, which makes OnFormClosing let the following Close
        /// through instead of hiding the window.
        /// </summary>
        public void QuitNow()
        {
            _run?.Cancel();
            End();
            Close();
        }

        /// <summary>
        /// Runs only once. The tray icon is hidden before it is disposed so it leaves the
        /// notification area, and Ended fires a single time.
        /// </summary>
        void End()
        {
            if (_ending) return;
            _ending = true;
            _timer.Stop();
            if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
            Ended?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Next load is 6 hours (21,600,000 ms) after a load that got entries, or 15 minutes after
        /// one that got none or was skipped. One-shot mode and ending never schedule.
        /// </summary>
        void Next(bool reached)
        {
            if (_options.OneShot || _ending) return;
            _timer.Interval = (int)(reached ? TimeSpan.FromHours(6) : TimeSpan.FromMinutes(15)).TotalMilliseconds;
            _timer.Start();
        }

        /// <summary>
        /// A request that arrives while busy is dropped; a periodic one still reschedules so the
        /// timer keeps going. Controls are disabled and a marquee shows until the network part
        /// finishes.
        /// </summary>
        async Task LoadAsync(bool periodic = false)
        {
            if (_loading || _working || _ending) { if (periodic) Next(reached: false); return; }
            _loading = true;
            _checkNow.Enabled = _updateAll.Enabled = false;
            foreach (var r in _rows) r.Action.Enabled = false;
            _progress.Visible = true;
            _progress.Style = ProgressBarStyle.Marquee;
            _message.Text = Texts.Looking;
            Arrange();

            var entries = new List<CatalogEntry>();
            Manifest self = null;
            // Network, cancel and IO failures are all caught below. Entries keeps whatever was
            // gathered before the failure, and an empty list is treated as offline.
            try
            {
                using (var downloader = NewDownloader())
                {
                    var catalog = await downloader.CatalogAsync(CancellationToken.None);
                    // Offered picks the entries for the current release key.
                    if (catalog != null) entries.AddRange(catalog.Offered(ReleaseKey.Current));
                    if (entries.Count == 0)
                    {
                        // A deploy that predates the catalog still answers with a
                        // single manifest for the main product.
                        var legacy = await downloader.ManifestAsync(CancellationToken.None);
                        // The fallback entry is used only when the manifest passes Verify; it
                        // copies the version, file, size, hash and signature into one fixed entry.
                        if (legacy != null && legacy.Verify())
                            entries.Add(new CatalogEntry { Id = "caltevan", Name = "CalteVan", Exe = "CalteVan.App.exe",
                                Order = 1, Options = new[] { "parental" },
                                Version = legacy.Version, File = legacy.File, Size = legacy.Size,
                                Sha256 = legacy.Sha256, Signature = legacy.Signature });
                    }

                    // Kept under the id and the icon, and only fetched again
                    // when that changes. A failure is never decisive.
                    foreach (var entry in entries)
                    {
                        // A missing or undecodable icon is skipped, and Build falls back to the
                        // form icon.
                        var key = entry.Id + "|" + entry.IconSha256;
                        if (_icons.ContainsKey(key)) continue;
                        var bytes = await downloader.IconAsync(entry, CancellationToken.None);
                        if (bytes == null) continue;
                        // The MemoryStream is left open because a GDI+ image needs its source
                        // stream for as long as the image lives.
                        try { _icons[key] = Image.FromStream(new MemoryStream(bytes)); } catch (ArgumentException) { }
                    }

                    // Only an installed, resident copy asks for its own newer version; a failure
                    // here leaves self null.
                    if (!_options.OneShot && SelfInstall.RunningInstalled)
                    {
                        try { self = await downloader.SelfManifestAsync(CancellationToken.None); }
                        catch (HttpRequestException) { }
                    }
                }
            }
            catch (HttpRequestException) { }
            catch (OperationCanceledException) { }
            catch (IOException) { }

            _loading = false;
            _progress.Visible = false;
            _checkNow.Enabled = true;

            // Offline: the buttons are re-enabled with the old rows and the next try is in 15
            // minutes. An automatic run ends here with Result 1.
            if (entries.Count == 0)
            {
                _message.Text = Texts.Offline;
                foreach (var r in _rows) r.Action.Enabled = true;
                _updateAll.Enabled = true;
                Arrange();
                Next(reached: false);
                if (_options.Auto) { Result = 1; Close(); }
                return;
            }

            Build(entries);
            // The time of the last successful check, in the short time format.
            _checked.Text = string.Format(Texts.CheckedAt, DateTime.Now.ToString("t"));
            // Saves a screenshot without a suffix when the screenshot option is set.
            Shot("");

            // One-shot mode never updates itself or runs the quiet updates; an automatic one-shot
            // run installs and then closes.
            if (_options.OneShot)
            {
                if (_options.Auto) { await AutoAsync(); Close(); }
                return;
            }

            // The self-update runs only while the window is hidden, so it never restarts under the
            // user. When it starts the new installer, the form has already quit, and the load
            // stops here.
            if (self != null && self.Verify() && InstalledApps.IsNewer(self.Version, SelfInstall.VersionText) && !Visible)
            {
                if (await UpdateSelfAsync(self)) return;
            }

            // Quiet updating runs on timer loads and on loads while hidden, not on a check the
            // user started in the open window.
            if (periodic || !Visible) await KeepUpToDateAsync();
            Next(reached: true);
        }

        /// <summary>
        /// Rows are rebuilt only when the list of ids differs in content or order. Otherwise the
        /// existing controls stay and only their entries are swapped, so a repeat check keeps the
        /// user's parental box choices.
        /// </summary>
        void Build(IList<CatalogEntry> entries)
        {
            if (!entries.Select(e => e.Id).SequenceEqual(_rows.Select(r => r.Entry.Id)))
            {
                foreach (var row in _rows) foreach (var c in Parts(row)) { Controls.Remove(c); c.Dispose(); }
                _rows.Clear();
                foreach (var entry in entries) _rows.Add(NewRow(entry));
            }
            else
            {
                for (var j = 0; j < entries.Count; j++) _rows[j].Entry = entries[j];
            }

            foreach (var row in _rows)
            {
                var key = row.Entry.Id + "|" + row.Entry.IconSha256;
                // Without a cached icon, the form's own icon is shown as a bitmap.
                row.Picture.Image = _icons.TryGetValue(key, out var img) ? img : Icon?.ToBitmap();
            }
            RefreshStates();
        }

        /// <summary>
        /// Parental is null when the entry has no parental option, so it is filtered out.
        /// </summary>
        static IEnumerable<Control> Parts(Row r) => new Control[] { r.Picture, r.Name, r.About, r.Status, r.Action, r.Parental }.Where(c => c != null);

        Row NewRow(CatalogEntry entry)
        {
            var row = new Row
            {
                Entry = entry,
                Picture = new PictureBox { Size = S(56, 56), SizeMode = PictureBoxSizeMode.Zoom },
                Name = new Label { Text = entry.Name, Font = new Font("Segoe UI Semibold", 12f), AutoSize = true },
                About = new Label { Text = Texts.About(entry.Id), AutoSize = false, Size = S(378, 40), ForeColor = SystemColors.GrayText },
                Status = new Label { AutoSize = false, Size = S(378, 40) },
                Action = new Button { Size = S(ButtonWidth, 34) }
            };
            row.Action.Click += async (_, e) => await ActAsync(row);
            // The box exists only when the entry lists the option and a caption exists for it; its
            // first value comes from the Parental option.
            if (entry.OptionList.Contains("parental"))
            {
                var caption = Texts.Option("parental");
                if (caption != null)
                    row.Parental = new CheckBox { Text = caption, AutoSize = true, Checked = _options.Parental };
            }
            Controls.AddRange(Parts(row).ToArray());
            return row;
        }

        void RefreshStates()
        {
            // Installed products are looked up by entry name. Folder uses the registered install
            // location when there is one, and otherwise Programs\<name> under local app data.
            var installed = InstalledApps.Read(_rows.Select(r => r.Entry.Name));
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            foreach (var row in _rows)
            {
                row.State = InstalledApps.StateOf(row.Entry, installed, File.Exists, appData, out var version);
                row.InstalledVersion = version;
                row.Folder = installed.TryGetValue(row.Entry.Name, out var found) && !string.IsNullOrEmpty(found.InstallLocation)
                    ? found.InstallLocation : Path.Combine(appData, "Programs", row.Entry.Name);

                switch (row.State)
                {
                    case AppState.NotInstalled:
                        row.Status.Text = Texts.NotInstalled;
                        row.Status.ForeColor = SystemColors.GrayText;
                        row.Action.Text = Texts.Install;
                        break;
                    case AppState.UpdateAvailable:
                        // While the product is running, an extra text is appended to the update
                        // line.
                        row.Status.Text = Texts.UpdateAvailable(version, row.Entry.Version) + (IsRunning(row.Entry) ? Texts.UpdatesItself : "");
                        row.Status.ForeColor = Color.FromArgb(26, 95, 180);
                        row.Action.Text = Texts.Update;
                        break;
                    default:
                        row.Status.Text = Texts.Installed(version);
                        row.Status.ForeColor = Color.FromArgb(22, 122, 62);
                        row.Action.Text = Texts.Open;
                        break;
                }
                // During a run the buttons stay disabled; RunAsync re-enables them through the
                // refresh it calls at the end.
                row.Action.Enabled = !_working;
                if (row.Parental != null) row.Parental.Visible = row.State == AppState.NotInstalled;
            }

            // Update all shows only when more than one row is stale; a single stale row has its
            // own button. The up-to-date message needs nothing stale and nothing missing;
            // otherwise the message is cleared, and Arrange then hides it.
            var stale = _rows.Count(r => r.State == AppState.UpdateAvailable);
            _updateAll.Visible = stale > 1;
            _updateAll.Enabled = !_working;
            if (!_working) _message.Text = stale == 0 && _rows.All(r => r.State != AppState.NotInstalled) ? Texts.AllUpToDate : "";
            _desktop.Visible = _rows.Any(r => r.State == AppState.NotInstalled);
            Arrange();
        }

        /// <summary>
        /// Walks downward from RowsTop in unscaled units: the rows, then the message, the progress
        /// bar, the visible check boxes and the buttons. It then sizes the window to fit. A row at
        /// 104 with a one-line status and no parental box ends at 104+64+24 = 192, so the next row
        /// starts at 202.
        /// </summary>
        void Arrange()
        {
            var y = RowsTop;
            foreach (var row in _rows)
            {
                var top = y;
                row.Picture.Location = P(Side, top + 4);
                row.Name.Location = P(96, top);
                row.About.Location = P(96, top + 26);
                row.Status.Location = P(96, top + 64);
                row.Action.Location = P(486, top + 16);
                // A status wider than its label wraps, so it gets 42 units instead of 24.
                var status = row.Status.PreferredWidth > row.Status.Width ? 42 : 24;
                // The status keeps to the height it is given, so it covers neither the parental box nor the next row.
                row.Status.Height = S(378, status).Height;
                var end = top + 64 + status;
                if (row.Parental != null && row.Parental.Visible) { row.Parental.Location = P(100, end); end += 26; }
                y = end + 10;
            }
            y += 4;
            _message.Location = P(Side, y);
            _message.Visible = _message.Text.Length > 0;
            if (_message.Visible) y += 42;
            if (_progress.Visible) { _progress.Location = P(Side, y); y += 26; }
            foreach (var box in new Control[] { _desktop, _auto, _startup })
                if (box.Visible) { box.Location = P(Side, y); y += 26; }
            y += 10;
            _checkNow.Location = P(Side, y);
            _close.Location = P(526, y);
            _updateAll.Location = P(368, y);
            _full.Location = P(Side, y + 44);
            // The client height is the last y plus 72 units, which covers the button row and the
            // link under it.
            ClientSize = S(ClientWidth, y + 72);
        }

        /// <summary>
        /// An installed product's button launches it; any other state installs or updates only that
        /// row, as a manual run.
        /// </summary>
        async Task ActAsync(Row row)
        {
            if (_working || _loading) return;
            if (row.State == AppState.Installed) { Launch(row); return; }
            await RunAsync(new List<Row> { row }, manual: true);
        }

        /// <summary>
        /// A dry run, or an executable that isn't there, does nothing; a failure to start is
        /// ignored.
        /// </summary>
        void Launch(Row row)
        {
            var exe = Path.Combine(row.Folder, row.Entry.Exe ?? "");
            if (_options.DryRun || !File.Exists(exe)) return;
            try { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = row.Folder }); }
            catch (System.ComponentModel.Win32Exception) { }
        }

        /// <summary>
        /// True for any same-session process with that name, windowless ones included, because
        /// RunningWindow returns false rather than null for them.
        /// </summary>
        static bool IsRunning(CatalogEntry entry) => RunningWindow(entry) != null;

        /// <summary>
        /// Three results: null when no exe is named or no process in this session matches; true
        /// when at least one match has a main window; false when none of them has one. Arguments
        /// turns these into relaunch flags.
        /// </summary>
        static bool? RunningWindow(CatalogEntry entry)
        {
            if (string.IsNullOrEmpty(entry.Exe)) return null;
            // Processes in other user sessions are ignored.
            var session = Process.GetCurrentProcess().SessionId;
            bool? running = null;
            // Every instance of the name, not the first. An instance that exits
            // while it is being asked is skipped.
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(entry.Exe)))
                using (process)
                {
                    try
                    {
                        if (process.SessionId != session) continue;
                        running = (running ?? false) || process.MainWindowHandle != IntPtr.Zero;
                    }
                    catch (InvalidOperationException) { }
                }
            return running;
        }

        /// <summary>
        /// With auto update on, stale products that aren't running are updated silently, and while
        /// hidden a balloon names the ones done. Each stale id and version pair missing from the
        /// Announced setting is then announced once. The setting is replaced with the current stale
        /// list, so a newer version of the same id gets announced again.
        /// </summary>
        async Task KeepUpToDateAsync()
        {
            var stale = _rows.Where(r => r.State == AppState.UpdateAvailable).ToList();
            if (stale.Count == 0) return;

            var quiet = _auto.Checked ? stale.Where(r => !IsRunning(r.Entry)).ToList() : new List<Row>();
            if (quiet.Count > 0)
            {
                await RunAsync(quiet, manual: false);
                var did = quiet.Where(r => r.Done).Select(r => r.Entry.Name + " " + r.Entry.Version).ToList();
                if (did.Count > 0 && !Visible)
                    _tray?.ShowBalloonTip(5000, Texts.Suite, string.Format(Texts.UpdatedQuietly, string.Join(", ", did)), ToolTipIcon.Info);
            }

            // An empty setting splits into a single empty string, which matches no pair.
            var said = SelfInstall.TextSetting("Announced").Split(';');
            var unannounced = _rows.Where(r => r.State == AppState.UpdateAvailable && !said.Contains(r.Entry.Id + " " + r.Entry.Version)).ToList();
            if (unannounced.Count == 0) return;
            SelfInstall.Save("Announced", string.Join(";", _rows.Where(r => r.State == AppState.UpdateAvailable).Select(r => r.Entry.Id + " " + r.Entry.Version)));
            if (!Visible) _tray?.ShowBalloonTip(8000, Texts.Suite, string.Format(Texts.UpdatesReady, string.Join(", ", unannounced.Select(r => r.Entry.Name + " " + r.Entry.Version))), ToolTipIcon.Info);
        }

        /// <summary>
        /// Installs the listed products that are missing. With no list, it installs only the first
        /// missing row in catalog order. With nothing to do, Result is 0 and nothing runs.
        /// </summary>
        async Task AutoAsync()
        {
            var asked = _options.Products ?? Array.Empty<string>();
            var wanted = _rows.Where(r => r.State == AppState.NotInstalled && (asked.Length == 0 || asked.Contains(r.Entry.Id))).ToList();
            if (asked.Length == 0) wanted = wanted.Take(1).ToList();
            if (wanted.Count == 0) { Result = 0; return; }
            await RunAsync(wanted, manual: true);
        }

        /// <summary>
        /// Runs one row at a time, in order, and stops at the first failure; rows already done stay
        /// done. All controls are locked while it runs.
        /// </summary>
        async Task RunAsync(List<Row> rows, bool manual)
        {
            if (rows.Count == 0 || _working) return;
            _working = true;
            _parentalRefused = false;
            foreach (var r in rows) r.Done = false;

            // In a manual run, the first row being freshly installed is moved to the end and is
            // the only one that gets the relaunch flag. For rows A (new), B and C, the order is B,
            // C, A.
            var opened = manual ? rows.FirstOrDefault(r => r.State == AppState.NotInstalled) : null;
            var order = rows.Where(r => r != opened).Concat(rows.Where(r => r == opened)).ToList();

            foreach (var r in _rows) { r.Action.Enabled = false; if (r.Parental != null) r.Parental.Enabled = false; }
            _checkNow.Enabled = _updateAll.Enabled = _desktop.Enabled = false;
            _progress.Visible = true;
            _progress.Style = ProgressBarStyle.Continuous;
            _progress.Value = 0;
            _message.Text = Texts.Waiting;
            Arrange();

            _run = new CancellationTokenSource();
            var ct = _run.Token;
            string failure = null;
            try
            {
                using (var downloader = NewDownloader())
                {
                    // Overall progress runs from 0 to 1000 over the catalog sizes of all rows,
                    // with a total of at least 1. With rows of 40 and 60 MB, 30 MB into the second
                    // row shows (40+30)*1000/100 = 700.
                    var total = Math.Max(1, order.Sum(r => r.Entry.Size));
                    long before = 0;
                    foreach (var row in order)
                    {
                        foreach (var r in order.Where(x => x != row && !x.Done)) r.Status.Text = Texts.Waiting;
                        var manifest = row.Entry.Manifest;
                        var watch = Stopwatch.StartNew();
                        // offset holds this row's starting point for the callback, which Progress
                        // runs on the window's thread.
                        long first = -1, offset = before;
                        var progress = new Progress<long>(have =>
                        {
                            // Speed is measured from the first report, so bytes already counted
                            // then don't inflate it.
                            if (first < 0) first = have;
                            _progress.Value = (int)Math.Min(1000, (offset + have) * 1000 / total);
                            string left = "";
                            var took = watch.Elapsed.TotalSeconds;
                            // After 4 seconds, the minutes left are the bytes remaining divided by
                            // the speed, rounded up, with a minimum of 1. At 60 of 100 MB, 10 s
                            // after a first report of 10 MB, the speed is 5 MB/s, 40 MB takes 8 s,
                            // and 8/60 rounds up to 1 minute.
                            if (took > 4 && have > first)
                                left = string.Format(Texts.Left, Math.Max(1, (int)Math.Ceiling((manifest.Size - have) / ((have - first) / took) / 60)));
                            _message.Text = string.Format(Texts.Downloading, row.Entry.Name, manifest.Version, Texts.Size(have), Texts.Size(manifest.Size), left);
                        });

                        string installer;
                        // An InvalidDataException from the download and a failed Matches check are
                        // both reported as not signed; a failed check also deletes the file.
                        try { installer = await downloader.InstallerAsync(manifest, progress, ct); }
                        catch (InvalidDataException) { failure = Texts.NotSigned; break; }
                        catch (IOException) { failure = Texts.DownloadFailed; break; }

                        ct.ThrowIfCancellationRequested();
                        _message.Text = Texts.Verifying;
                        if (!await Task.Run(() => manifest.Matches(installer))) { TryDelete(installer); failure = Texts.NotSigned; break; }

                        _message.Text = string.Format(Texts.Installing, row.Entry.Name, manifest.Version);
                        // The installer runs on a worker thread so the window keeps painting while
                        // it waits for the exit code.
                        var code = await Task.Run(() => Install(downloader.Folder, installer, Arguments(row, row == opened)));
                        // Exit codes 0 and 2 count as installed, and 2 also sets _parentalRefused;
                        // any other code ends the run.
                        if (code != 0 && code != 2) { failure = Texts.InstallFailed; break; }
                        if (code == 2) _parentalRefused = true;
                        // A dry run keeps the downloaded file.
                        if (!_options.DryRun) TryDelete(installer);
                        row.Done = true;
                        before += row.Entry.Size;
                    }
                }
            }
            catch (OperationCanceledException) { Result = 3; failure = ""; }
            catch (Exception e) when (e is UnauthorizedAccessException || e is IOException || e is System.ComponentModel.Win32Exception || e is HttpRequestException)
            { failure = Texts.InstallFailed + "\n" + e.Message; }
            finally { _run?.Dispose(); _run = null; }

            _working = false;
            _progress.Visible = false;
            _checkNow.Enabled = _desktop.Enabled = true;
            foreach (var r in _rows) if (r.Parental != null) r.Parental.Enabled = true;
            // After End nothing more touches the window.
            if (_ending) return;
            RefreshStates();

            var did = order.Where(r => r.Done).ToList();
            if (failure != null)
            {
                Result = failure.Length == 0 ? 3 : 1;
                if (failure.Length > 0) _message.Text = failure;
                Shot("-failed");
            }
            else
            {
                Result = _parentalRefused ? 2 : 0;
                // Freshly installed names take priority in the message; updates are reported only
                // when nothing was newly installed.
                var first = did.Where(r => _wasNotInstalled.Contains(r.Entry.Id)).Select(r => r.Entry.Name).ToList();
                var quiet = did.Where(r => !_wasNotInstalled.Contains(r.Entry.Id)).ToList();
                string said = first.Count > 0 ? string.Format(first.Count == 1 ? Texts.DoneOne : Texts.Done, string.Join(", ", first))
                    : quiet.Count == 1 ? string.Format(Texts.Updated, quiet[0].Entry.Name, quiet[0].Entry.Version)
                    : string.Format(Texts.UpdatedQuietly, string.Join(", ", quiet.Select(r => r.Entry.Name + " " + r.Entry.Version)));
                _message.Text = said + (_parentalRefused ? "\n" + Texts.ParentalRefused : "") + (_options.DryRun ? "\n" + Texts.DryRun : "");
                Shot("-done");
            }
            // Cleared after every run, so the set only ever describes the run that just ended.
            _wasNotInstalled.Clear();
            Arrange();
        }

        /// <summary>
        /// Also records a fresh install in _wasNotInstalled. A missing product gets the desktop,
        /// parental and relaunch flags from the boxes and from open. An update adds relaunch when a
        /// same-session process exists, plus background when none has a window; a running
        /// windowless product gives "/quiet /relaunch /background".
        /// </summary>
        string Arguments(Row row, bool open)
        {
            var args = "/quiet";
            if (row.State == AppState.NotInstalled)
            {
                _wasNotInstalled.Add(row.Entry.Id);
                if (_desktop.Checked) args += " /desktop";
                if (row.Parental != null && row.Parental.Checked) args += " /withparental";
                if (open) args += " /relaunch";
                return args;
            }
            var running = RunningWindow(row.Entry);
            if (running != null) args += " /relaunch" + (running == true ? "" : " /background");
            return args;
        }

        /// <summary>
        /// A dry run appends a "WOULD RUN" line to dryrun.log in the download folder and returns 0.
        /// Otherwise it waits for the installer and returns its exit code.
        /// </summary>
        int Install(string folder, string installer, string args)
        {
            if (_options.DryRun) { File.AppendAllText(Path.Combine(folder, "dryrun.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} WOULD RUN \"{installer}\" {args}{Environment.NewLine}"); return 0; }
            using (var process = Process.Start(new ProcessStartInfo(installer, args) { UseShellExecute = false, WorkingDirectory = folder }))
            { process.WaitForExit(); return process.ExitCode; }
        }

        /// <summary>
        /// Downloads without a progress display, checks the file with Matches, starts it with the
        /// background argument and then quits this instance, so true means this form is ending. Any
        /// listed failure returns false, and the normal load continues.
        /// </summary>
        async Task<bool> UpdateSelfAsync(Manifest m)
        {
            string path;
            try
            {
                using (var downloader = NewDownloader())
                {
                    path = await downloader.InstallerAsync(m, new Progress<long>(), CancellationToken.None);
                    if (!await Task.Run(() => m.Matches(path))) { TryDelete(path); return false; }
                    Process.Start(new ProcessStartInfo(path, SelfInstall.BackgroundArgument) { UseShellExecute = false, WorkingDirectory = downloader.Folder });
                }
                QuitNow();
                return true;
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is HttpRequestException || e is System.ComponentModel.Win32Exception || e is UnauthorizedAccessException || e is OperationCanceledException)
            {
                return false;
            }
        }

        /// <summary>
        /// Only when a screenshot path is set. The window is saved as a PNG next to that path, with
        /// the suffix added to its base name: shots/main.png with "-done" gives
        /// shots/main-done.png.
        /// </summary>
        void Shot(string suffix)
        {
            if (string.IsNullOrEmpty(_options.Shot)) return;
            try
            {
                Refresh();
                using (var bitmap = new Bitmap(Width, Height))
                {
                    DrawToBitmap(bitmap, new Rectangle(0, 0, Width, Height));
                    var path = Path.Combine(Path.GetDirectoryName(_options.Shot), Path.GetFileNameWithoutExtension(_options.Shot) + suffix + ".png");
                    bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is System.Runtime.InteropServices.ExternalException || e is ArgumentException) { }
        }

        /// <summary>
        /// Leftover files are tolerated; a file that can't be deleted is left as it is.
        /// </summary>
        static void TryDelete(string path) { try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }

        static void OpenUrl(string url) { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch (System.ComponentModel.Win32Exception) { } }

        /// <summary>
        /// The timer and tray icon aren't in Controls, so they are disposed here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _timer.Dispose();
                _tray?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// One product: its catalog entry, last read state, version and folder, and its controls.
        /// Done marks a successful install in the current run.
        /// </summary>
        sealed class Row
        {
            public CatalogEntry Entry;
            public AppState State;
            public string InstalledVersion;
            public string Folder;
            public PictureBox Picture;
            public Label Name, About, Status;
            public Button Action;
            public CheckBox Parental;
            public bool Done;
        }
    }
}
