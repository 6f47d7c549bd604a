using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Text;
using Microsoft.Win32;
using Tormero.Core;
using Tormero.Core.Alerts;
using Tormero.Core.App;
using Tormero.Core.Export;
using Tormero.Core.Fleet;
using Tormero.Core.Licensing;
using Tormero.Core.Localization;
using Tormero.Core.Kernel;
using Tormero.Core.Sensors;
using Tormero.Core.Support;
using Tormero.Core.Telemetry;
using Tormero.Core.Update;
using Tormero.Core.Web;
using Tormero.App.Ui;
using ExportFormat = Tormero.Core.Export.ExportFormat;

namespace Tormero.App;

/// <summary>
/// The TORMERO window: the web dashboard shown through WebView2, with a tray icon for
/// background monitoring and the native settings sheet layered on top.
/// </summary>
public sealed class MainForm : Form
{
    // Restart-manager flags for RegisterApplicationRestart.
    private const int RESTART_NO_CRASH = 0x1, RESTART_NO_HANG = 0x2, RESTART_NO_REBOOT = 0x8;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterApplicationRestart(string? commandLine, int flags);
    private const int WM_QUERYENDSESSION = 0x0011, WM_ENDSESSION = 0x0016;
    private const long ENDSESSION_CLOSEAPP = 0x1;

    private readonly WebView2 _web = new()
    {
        Dock = DockStyle.Fill,
        DefaultBackgroundColor = Color.FromArgb(10, 15, 19),
    };
    private readonly string _url;
    private readonly DashboardServer _server;
    private readonly CancellationTokenSource _cts;
    private readonly NotifyIcon _tray;
    private static readonly TimeSpan UpdateInterval = TimeSpan.FromHours(24);
    private static readonly TimeSpan UpdateTick = TimeSpan.FromMinutes(30);
    private System.Windows.Forms.Timer? _updateTimer, _replacedTimer;
    private string? _newerOnDisk;
    private AppSettings _settings;
    private bool _exiting;
    private string? _lastNotifiedVersion;
    private bool _telemetryConsidered;
    private bool _shownWorkStarted;
    private enum Balloon { Info, Alert, Update, Support }
    private Balloon _lastBalloon = Balloon.Info;
    private bool _settingsOpen;
    private readonly AlertCooldown _alertCooldown = new();
    private readonly System.Windows.Forms.Timer _displayTimer;
    private Icon? _gaugeIcon;
    private OverlayForm? _overlay;
    private string _overlayKey = "";
    private readonly System.Windows.Forms.Timer _policyTimer;
    private readonly System.Windows.Forms.Timer _licenceTimer;
    private bool _policyBusy;
    private string _remoteKey = "";
    private RemoteApi? _remote;
    internal RemoteApi? Remote => _remote;
    internal string? RemoteError { get; private set; }
    private UpdateInfo? _pendingUpdate;
    private ToolStripMenuItem _installItem = null!;
    private (DateTime, long)? _exeStamp;
    private DateTime _lastUpdateCheckUtc = DateTime.MinValue;

    public MainForm(string url, DashboardServer server, CancellationTokenSource cts)
    {
        _url = url;
        _server = server;
        _cts = cts;
        _settings = AppSettings.Load();
        ApplySettings(_settings, initial: true);

        Text = "TORMERO";
        Icon = LoadAppIcon();
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(720, 520);
        ClientSize = new Size(1120, 780);
        try
        {
            // Fit the window to the working area of the screen it opens on.
            var area = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Leaves a 16-pixel margin inside the working area. On a 1024×728 area the window
            // becomes at most 1008×712, and the minimum height is lowered if needed.
            if (Width > area.Width - 16) Width = area.Width - 16;
            if (Height > area.Height - 16) Height = area.Height - 16;
            if (MinimumSize.Height > Height)
                MinimumSize = new Size(Math.Min(MinimumSize.Width, Width), Height);
        }
        catch { }
        BackColor = Theme.Ground;
        Controls.Add(_web);

        var menu = new ContextMenuStrip();
        _installItem = new ToolStripMenuItem("Install update now...") { Visible = false };
        _installItem.Click += (_, _) =>
        {
            if (_pendingUpdate is not null) PromptAndInstall(_pendingUpdate, ask: true);
        };
        menu.Items.Add(_installItem);
        menu.Items.Add("Open TORMERO", null, (_, _) => ShowFromTray());
        menu.Items.Add("Settings...", null, (_, _) => ShowSettings());
        menu.Items.Add("Contact support...", null, (_, _) => ShowSettings("Support"));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) =>
        {
            _exiting = true;
            Close();
        });
        menu.Opening += (_, _) => Msg.Localize(menu.Items);

        _tray = new NotifyIcon
        {
            Icon = Icon ?? SystemIcons.Application,
            Text = "TORMERO - monitoring",
            Visible = true,
            ContextMenuStrip = menu,
        };
        _tray.DoubleClick += (_, _) => ShowFromTray();
        _tray.BalloonTipClicked += (_, _) => OnBalloonClicked();

        // The first policy pull comes shortly after start; after that at the regular interval.
        var policyEvery = int.TryParse(Environment.GetEnvironmentVariable("TORMERO_POLICY_EVERY_SECONDS"), out var pe) && pe > 0
            ? pe
            : 900;
        _policyTimer = new System.Windows.Forms.Timer { Interval = 10_000 };
        _policyTimer.Tick += async (_, _) =>
        {
            // The first tick fires after ten seconds and then stretches the interval to the
            // configured period. The default period is 900 seconds, and the environment override
            // must be a positive integer.
            _policyTimer.Interval = policyEvery * 1000;
            await FollowPolicyAsync();
        };
        _policyTimer.Start();

        // The licence is rechecked a minute after start, then once a day.
        _licenceTimer = new System.Windows.Forms.Timer { Interval = 60_000 };
        _licenceTimer.Tick += async (_, _) =>
        {
            // As with the policy timer, the first tick resets the interval, here to 24 hours
            // (86,400,000 ms).
            _licenceTimer.Interval = 86_400_000;
            var before = Licensing.Current.Tier;
            // A null result means the recheck produced nothing new, so the server, inventory and
            // remote listener are left as they are.
            if (await Licensing.RecheckAsync(false, CancellationToken.None) is null) return;
            _server.LicenceChanged(_settings.HistoryPoints);
            _server.InvalidateInventory();
            ApplyRemote(_settings.Remote);
            // Only a drop in tier raises a balloon. Upgrades are applied silently.
            if (Licensing.Current.Tier < before)
                Msg.Balloon(_tray, 10_000, "TORMERO licence", Licensing.Current.Summary, ToolTipIcon.Warning);
        };
        _licenceTimer.Start();

        _displayTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        _displayTimer.Tick += (_, _) => UpdateDisplays();
        _displayTimer.Start();

        var replacedEvery = int.TryParse(Environment.GetEnvironmentVariable("TORMERO_REPLACED_EVERY_SECONDS"), out var re) && re > 0
            ? re
            : 60;
        _replacedTimer = new System.Windows.Forms.Timer { Interval = replacedEvery * 1000 };
        _replacedTimer.Tick += (_, _) => RestartIfReplaced();
        try
        {
            var exe = Environment.ProcessPath;
            if (exe is not null)
            {
                var info = new FileInfo(exe);
                _exeStamp = (info.LastWriteTimeUtc, info.Length);
            }
        }
        catch { }
        // The "--after-update" flag is only passed by the restart-into-new-build path. That launch
        // skips the replacement watch, so a freshly started build is not checked against its own
        // write time.
        if (!Environment.GetCommandLineArgs().Contains("--after-update", StringComparer.OrdinalIgnoreCase))
            _replacedTimer.Start();

        _server.Alert += OnSensorAlert;
        _server.ThresholdsChanged += OnThresholdsChanged;
        _server.Fleet.Changed += OnFleetChanged;

        SingleInstance.ListenForShow(this, ShowFromTray);
        Load += OnLoad;
        // The "--restarted" argument is handed back by Windows Restart Manager. The flags exclude
        // restarts after a crash, a hang or a reboot.
        try { RegisterApplicationRestart("--restarted", RESTART_NO_CRASH | RESTART_NO_HANG | RESTART_NO_REBOOT); }
        catch { }

        Shown += (_, _) =>
        {
            // A start in the tray raises this without showing; the first show later leaves it be.
            if (_shownWorkStarted) return;
            _shownWorkStarted = true;
            ShowTrayHintOnce(_settings.TrayStartupHintShown, () => _settings.TrayStartupHintShown = true, 3000,
                "Monitoring in the tray. Threshold alerts appear here.");
            _ = CheckForUpdatesAsync(userInitiated: false);
            if (!AppPaths.Portable) StartUpdateTimer();
            // Pending crash reports are sent once at start and are not awaited.
            _ = CrashReporter.SendPendingAsync(CancellationToken.None);
            BeginSupport();
        };
    }

    /// <summary>
    /// Runs the work of the first show (tray hint, update check and timer, pending crash reports,
    /// support polling) for a start in the tray, where the window is not shown and Shown never comes.
    /// </summary>
    internal void StartInTray() => OnShown(EventArgs.Empty);

    /// <summary>Keep the last telemetry policy the web update server advertised, so the
    /// thirty-day scheduler and its opt-out switch can be changed without a new release.</summary>
    private static void RememberTelemetryPolicy(UpdateInfo info)
    {
        // A response that carries neither telemetry field leaves the stored policy untouched.
        if (info.TelemetryCollect is null && info.TelemetryIntervalDays is null) return;

        try
        {
            var s = TelemetrySettings.Load();
            var changed = false;

            if (info.TelemetryCollect is { } collect && collect != s.PolicyCollect)
            {
                s.PolicyCollect = collect;
                changed = true;
            }

            if (info.TelemetryIntervalDays is { } days && days != s.PolicyIntervalDays)
            {
                // The advertised interval is clamped to 1 to 365 days. For example, 0 becomes 1
                // and 1000 becomes 365.
                s.PolicyIntervalDays = Math.Clamp(days, 1, 365);
                changed = true;
            }

            if (changed)
            {
                s.Save();
                AppLog.Info($"telemetry policy: collect={s.PolicyCollect}, every {s.PolicyIntervalDays} day(s)");
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("could not store the telemetry policy: " + ex.Message);
        }
    }

    /// <summary>
    /// Send the monthly machine snapshot when it is due. Runs once per launch and is silent on
    /// purpose: no dialog, no balloon. A failed send is retried at the next launch and never
    /// shows to the user.
    /// </summary>
    private async System.Threading.Tasks.Task MaybeSendTelemetryAsync()
    {
        // The flag is set before any await, so repeated update checks in one session never start a
        // second send.
        if (_telemetryConsidered) return;
        _telemetryConsidered = true;

        try
        {
            var s = TelemetrySettings.Load();
            var policy = new TelemetryPolicy(s.PolicyCollect, s.PolicyIntervalDays);
            var decision = TelemetrySchedule.Evaluate(s, policy, SystemScanner.ToolVersion, DateTime.UtcNow);
            if (!decision.Send)
            {
                AppLog.Info("telemetry not sent: " + decision.Reason);
                return;
            }

            AppLog.Info("telemetry due: " + decision.Reason);

            // Spread the uploads out so a whole company opening TORMERO on the same day does not
            // all arrive at once, and stay out of the way of the first inventory and the UI.
            var wait = TimeSpan.FromSeconds(Random.Shared.Next(120, 600));
            try { await System.Threading.Tasks.Task.Delay(wait, _cts.Token); }
            catch (OperationCanceledException) { return; }
            if (IsDisposed) return;

            // Re-read at the very last moment: the opt-out may have changed during the wait.
            s = TelemetrySettings.Load();
            if (!s.Enabled)
            {
                AppLog.Info("telemetry switched off while waiting to send");
                return;
            }

            // The attempt time is written before the send, so an attempt that crashes or hangs is
            // still recorded for the scheduler.
            s.LastAttemptUtc = DateTime.UtcNow.ToString("o");
            s.Save();

            var report = TelemetryReport.Build(s.InstallId);
            var (ok, detail) = await TelemetryClient.SendAsync(report, s.Endpoint);
            if (ok)
            {
                // Settings are reloaded after the await so the success stamps are written over the
                // latest file, not over a copy loaded before the send.
                s = TelemetrySettings.Load();
                s.LastSentUtc = DateTime.UtcNow.ToString("o");
                s.LastSentVersion = SystemScanner.ToolVersion;
                s.LastAttemptUtc = null;
                s.Save();
                AppLog.Info("telemetry sent (" + detail + ")");
            }
            else
            {
                AppLog.Warn("telemetry send failed: " + detail);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("telemetry send skipped: " + ex.Message);
        }
    }

    private static Icon? LoadAppIcon()
    {
        try { return Icon.ExtractAssociatedIcon(Environment.ProcessPath!); }
        catch { return null; }
    }

    private void ShowTrayHintOnce(bool alreadyShown, Action markShown, int durationMs, string text)
    {
        if (alreadyShown) return;
        Msg.Balloon(_tray, durationMs, "TORMERO", text, ToolTipIcon.Info);
        markShown();
        _settings.Save();
    }

    private void OnSensorAlert(SensorAlert a)
    {
        // Alerts can arrive before the handle exists or after disposal. BeginInvoke would throw in
        // either case, so the alert is dropped.
        if (IsDisposed || !IsHandleCreated) return;
        AppLog.Warn($"threshold exceeded: {a.Label} = {a.Value:0.#} {a.Unit} (limit {a.Limit:0.#})");
        var now = DateTime.UtcNow;
        // Cooldown is tracked per sensor id with ordinal comparison. Alerts for the same sensor
        // inside the window are logged above but neither delivered nor shown.
        if (!_alertCooldown.Admit(a.SensorId, now, TimeSpan.FromMinutes(_settings.AlertCooldownMinutes)))
            return;   // same sensor: at most one alert per cooldown window

        // Deliver to the external channels, off the UI thread - each push opens its own
        // short-lived connection and can take a few seconds.
        var channels = _settings.AlertDelivery;
        if (channels.AnyOn && AlertDelivery.Allowed)
            Task.Run(() => AlertDelivery.SendAsync(channels.Clone(), a, false));

        if (!_settings.ShowAlertBalloons) return;
        try
        {
            BeginInvoke(new Action(() =>
            {
                _lastBalloon = Balloon.Alert;
                Msg.Balloon(_tray, 6000, "TORMERO alert",
                    $"{a.Label} = {a.Value:0.#} {a.Unit} exceeded {a.Limit:0.#} {a.Unit}. Click to see the alerts.", ToolTipIcon.Warning);
            }));
        }
        catch { }
    }

    private void OnFleetChanged(FleetMachine m, string kind, IReadOnlyList<FleetChange> changes)
    {
        // Fleet events go out on the same external channels as threshold alerts.
        var channels = _settings.AlertDelivery;
        if (!channels.AnyOn || !AlertDelivery.Allowed) return;

        // Display name falls back from the configured name to the machine, then to the URL.
        var name = m.Name.Length > 0 ? m.Name : m.Machine ?? m.Url;
        var text = kind switch
        {
            "offline" => name + " stopped answering (" + m.LastError + ")",
            "online" => name + " is answering again",
            _ => changes.Count == 1
                ? $"{name}: {changes.Count} hardware change"
                : $"{name}: {changes.Count} hardware changes",
        };
        Task.Run(() => AlertDelivery.SendFleetEventAsync(channels.Clone(), kind, name, text,
            changes.Select(c => (c.Kind, c.Path, c.Old, c.New)).ToList()));
    }

    private void OnThresholdsChanged(IReadOnlyDictionary<string, double> thresholds)
    {
        // The page saves edits live; persist them so they survive a restart instead of
        // being clobbered by the values on disk at the next launch.
        try
        {
            _settings.Thresholds = new Dictionary<string, double>(thresholds);
            // Seeding records every default threshold key as already handled, so later launches do
            // not re-add defaults the user removed on the page.
            _settings.SeededThresholds ??= [];
            foreach (var key in AppSettings.DefaultThresholds.Keys)
                if (!_settings.SeededThresholds.Contains(key)) _settings.SeededThresholds.Add(key);
            if (!_settings.Save()) AppLog.Warn("alert rules changed on the page but the settings file could not be written");
            // Clearing cooldowns lets a sensor that is still over its new limit alert straight
            // away.
            _alertCooldown.Clear();   // new limits: re-evaluate from a clean slate
        }
        catch (Exception e) { AppLog.Error("could not persist the alert rules", e); }
    }

    private void BeginSupport()
    {
        // The unread count is pushed to the server on every change, and seeded once below before
        // polling begins.
        SupportClient.Changed += () => _server.SupportUnread = SupportClient.Unread;
        SupportClient.Arrived += n =>
        {
            try
            {
                BeginInvoke(new Action(() =>
                {
                    _lastBalloon = Balloon.Support;
                    Msg.Balloon(_tray, 8000, "TORMERO support has replied",
                        (n == 1 ? "A reply is waiting" : $"{n} replies are waiting") +
                        " in Settings > Support. Click to read it.",
                        ToolTipIcon.Info);
                }));
            }
            catch { }
        };
        _server.SupportUnread = SupportClient.Unread;
        SupportClient.Begin();
    }

    private void ShowPage(string name)
    {
        ShowFromTray();
        try { _web.CoreWebView2?.ExecuteScriptAsync($"showPage('{name}')"); }
        catch (Exception e) { AppLog.Warn("could not switch the dashboard page: " + e.Message); }
    }

    private void ExportInventory(ExportFormat fmt)
    {
        var ext = Exporters.Extension(fmt);
        using var dlg = new System.Windows.Forms.SaveFileDialog
        {
            Title = "Export inventory",
            FileName = DashboardServer.ExportFileName(fmt),
            DefaultExt = ext,
            Filter = (fmt switch
            {
                ExportFormat.Json => "JSON (*.json)|*.json",
                ExportFormat.Xml => "XML (*.xml)|*.xml",
                ExportFormat.Html => "HTML report (*.html)|*.html",
                _ => "Text (*.txt)|*.txt",
            }) + "|All files (*.*)|*.*",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            File.WriteAllText(dlg.FileName, _server.Export(fmt), new UTF8Encoding(false));
            AppLog.Info("inventory exported to " + dlg.FileName);
            Msg.Balloon(_tray, 2500, "TORMERO", "Inventory exported to " + Path.GetFileName(dlg.FileName),
                ToolTipIcon.Info);
        }
        catch (Exception e)
        {
            Msg.Show(this, "Could not write the export:\n" + e.Message, "TORMERO",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async void SaveFromDashboard(string path)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
            using var r = await http.GetAsync(_url.TrimEnd('/') + path);
            // The body is read before the status check so a failed request can show the server's
            // error text.
            var data = await r.Content.ReadAsByteArrayAsync();
            if (!r.IsSuccessStatusCode)
            {
                Msg.Show(this, "TORMERO could not make the report:\n" + Encoding.UTF8.GetString(data),
                    "TORMERO", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The file name comes from the Content-Disposition header when present, with its
            // quotes stripped, otherwise "Tormero-report.html". Its extension drives the dialog
            // filter.
            var name = r.Content.Headers.ContentDisposition?.FileName?.Trim('"')
                       ?? "Tormero-report.html";
            var ext = Path.GetExtension(name).TrimStart('.');
            using var dlg = new System.Windows.Forms.SaveFileDialog
            {
                Title = "Save report",
                FileName = name,
                DefaultExt = ext,
                Filter = (ext == "html" ? "HTML page (*.html)|*.html" : $"{ext.ToUpperInvariant()} (*.{ext})|*.{ext}")
                         + "|All files (*.*)|*.*",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            File.WriteAllBytes(dlg.FileName, data);
            AppLog.Info("report saved to " + dlg.FileName);
            Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            Msg.Show(this, "Could not save the report:\n" + e.Message, "TORMERO",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>Make the inventory into a real PDF: print the HTML report to a file.</summary>
    private async void SavePdfFromDashboard(string path)
    {
        // 1. Get the report HTML the same way the browser path does.
        string html;
        string suggested;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
            using var r = await http.GetAsync(_url.TrimEnd('/') + path);
            html = await r.Content.ReadAsStringAsync();
            if (!r.IsSuccessStatusCode)
            {
                Msg.Show(this, "TORMERO could not make the report:\n" + html, "TORMERO",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            suggested = Path.ChangeExtension(
                r.Content.Headers.ContentDisposition?.FileName?.Trim('"') ?? "Tormero-report.html", ".pdf");
        }
        catch (Exception e)
        {
            Msg.Show(this, "Could not make the report:\n" + e.Message, "TORMERO",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // 2. Ask where to save, with a .pdf name and filter.
        using var dlg = new System.Windows.Forms.SaveFileDialog
        {
            Title = "Save report as PDF",
            FileName = suggested,
            DefaultExt = "pdf",
            Filter = "PDF document (*.pdf)|*.pdf",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        // When the test variable is set, the save dialog is skipped and the PDF goes straight to
        // that path.
        var testPath = Environment.GetEnvironmentVariable("TORMERO_TEST_SAVE_PATH");
        if (testPath is { Length: > 0 })
            dlg.FileName = testPath;
        else if (dlg.ShowDialog(this) != DialogResult.OK)
            return;

        // 3. Print the HTML to PDF in an off-screen WebView2. The dashboard's WebView2 cannot
        //    host the report (CSS-only nav, display:none panels), so this is its own instance.
        Form host = null!;
        WebView2 view = null!;
        try
        {
            host = new Form
            {
                ShowInTaskbar = false,
                FormBorderStyle = FormBorderStyle.None,
                Size = new Size(900, 1200),
                StartPosition = FormStartPosition.Manual,
                Location = new System.Drawing.Point(-32000, -32000),
                Opacity = 0,
            };
            view = new WebView2 { Dock = DockStyle.Fill };
            host.Controls.Add(view);
            try
            {
                host.Show();
                // Share the main window's WebView2 environment so no second user-data root is
                // created against the same (locked) TORMERO\WebView2 folder.
                await view.EnsureCoreWebView2Async(_web.CoreWebView2.Environment);
                var loaded = new TaskCompletionSource<bool>();
                view.CoreWebView2.NavigationCompleted += (_, e) => loaded.TrySetResult(e.IsSuccess);

                // Navigate to the report written to a temporary file.
                var tmp = Path.Combine(Path.GetTempPath(), $"tormero-report-{Guid.NewGuid():N}.html");
                File.WriteAllText(tmp, html, new UTF8Encoding(false));
                try
                {
                    view.CoreWebView2.Navigate(new Uri(tmp).AbsoluteUri);
                    // A failed navigation sets the result to false, which is turned into an error
                    // before any printing.
                    if (!await loaded.Task) throw new InvalidOperationException("the report did not load");

                    var settings = view.CoreWebView2.Environment.CreatePrintSettings();
                    settings.ShouldPrintBackgrounds = true;
                    settings.ShouldPrintHeaderAndFooter = false;
                    // Margins are set in inches: 0.5 top and bottom, 0.4 left and right.
                    settings.MarginTop = settings.MarginBottom = 0.5;
                    settings.MarginLeft = settings.MarginRight = 0.4;
                    if (!await view.CoreWebView2.PrintToPdfAsync(dlg.FileName, settings))
                        throw new InvalidOperationException("printing to PDF failed");
                }
                finally
                {
                    // The report sits in %TEMP%; best-effort cleanup.
                    try { System.IO.File.Delete(tmp); } catch { }
                }

                AppLog.Info("report saved as PDF to " + dlg.FileName);
                Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                Msg.Show(this, "Could not save the PDF:\n" + e.Message, "TORMERO",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        finally
        {
            // If the host form was never created, host is still null and this line throws.
            host.Close();
            host.Dispose();
        }
    }

    private void ShowSettings() => ShowSettings(null);

    private void ShowSettings(string? openOn)
    {
        // The sheet is modal, so the flag is cleared only after ShowDialog returns.
        if (_settingsOpen) return;   // a second open would stack sheets for no reason
        _settingsOpen = true;
        try
        {
            // The owner handle is only passed while the window is visible. A hidden, tray-only
            // window passes none.
            var sheet = new SettingsWindow(_settings, openOn, Visible ? Handle : IntPtr.Zero)
            {
                CsvRunning = _server.Csv,
                RemoteStatus = () => (_remote, RemoteError),
                Catalog = () => _server.Readings().Select(r => r.Entry).ToList(),
                InstallUpdate = info => PromptAndInstall(info, false),
            };
            sheet.LicenceChanged += () =>
            {
                _server.LicenceChanged(_settings.HistoryPoints);
                _server.InvalidateInventory();   // entitlements are compiled into the page once
                ApplyRemote(_settings.Remote);
                AppLog.Info("licence changed: " + Licensing.Current.Summary);
            };
            sheet.SettingsSaved += applied =>
            {
                // The saved settings object replaces the field before it is applied, so timers and
                // handlers that read _settings see the new values from then on.
                _settings = applied;
                ApplySettings(applied, initial: false);
                AppLog.Info("settings applied to the running monitor");
            };
            sheet.ShowDialog();
        }
        finally
        {
            _settingsOpen = false;
        }
    }

    private void ApplySettings(AppSettings s, bool initial)
    {
        try
        {
            // Changing the extended-inventory flag invalidates the cached inventory, because that
            // inventory was built under the old setting.
            if (SystemScanner.IncludeExtended != s.IncludeExtendedInventory)
            {
                SystemScanner.IncludeExtended = s.IncludeExtendedInventory;
                _server.InvalidateInventory();   // results were cached per the old setting
            }
            if (!string.Equals(Theme.Current, s.Theme, StringComparison.Ordinal))
            {
                Theme.Apply(s.Theme);
                UiTheme.Apply();
                BackColor = Theme.Ground;
                Theme.ApplyTitleBar(Handle);
                // The dashboard page carries its own theme; tell it live instead of reloading.
                Theme.ApplyControls(this);
                try { _web.CoreWebView2?.ExecuteScriptAsync($"setTheme('{Theme.Current}')"); }
                catch (Exception e) { AppLog.Warn("could not switch the dashboard theme: " + e.Message); }
                AppLog.Info("theme set to " + s.Theme);
            }
            if (L10n.Resolve(s.Language) != L10n.Current)
            {
                L10n.Use(s.Language);
                // The native controls are rebuilt for the new language the next time Settings
                // opens; the dashboard page carries its own locale, so reload it for that.
                try { _web.CoreWebView2?.ExecuteScriptAsync("location.reload()"); }
                catch (Exception e) { AppLog.Warn("could not reload the dashboard in the new language: " + e.Message); }
                AppLog.Info("language set to " + L10n.Current);
            }
            _server.ApplyThresholds(s.Thresholds);
            _server.SetInterval(s.SampleIntervalMs);
            _server.SetHistory(s.HistoryPoints);
            _server.History.KeepDays = s.HistoryKeepDays;
            _server.Csv.Configure(s.CsvLogEnabled, s.CsvLogFolder, s.CsvLogEverySeconds, s.CsvLogKeepDays);
            ApplyRemote(s.Remote);
            // On the initial apply the cooldown dictionary is already empty. Later applies reset
            // it because limits may have changed.
            if (!initial) _alertCooldown.Clear();     // new limits: re-evaluate from a clean slate
        }
        catch (Exception e) { AppLog.Error("could not apply settings", e); }
    }

    private void UpdateDisplays()
    {
        var s = _settings;
        var lic = Licensing.Has(Feature.CustomAlerts);
        var traySensor = lic && s.TraySensor.Length > 0;
        var wantOverlay = lic && s.OverlayEnabled && s.OverlaySensors.Count > 0;

        // The reading sources are resolved per tick, so a changed gauge sensor follows the
        // next sample instead of needing a restart.
        var readings = traySensor || wantOverlay
            ? _server.Readings().ToDictionary(r => r.Entry.Id)
            : null;

        if (traySensor && readings!.TryGetValue(s.TraySensor, out var picked))
        {
            var e = picked.Entry;
            var shown = new Shown(e.Label, e.Current, e.Unit, picked.Alert);
            var fresh = TrayGauge.Render(shown);
            // The old gauge icon is released only after the tray holds the new one, so the tray
            // never points at a released icon.
            var old = _gaugeIcon;
            _tray.Icon = fresh;
            _gaugeIcon = fresh;
            TrayGauge.Release(old);

            var tip = $"TORMERO - {shown.Label} {shown.Text} {shown.Unit}";
            // For example, a 70-character tip is cut to its first 63 characters.
            _tray.Text = tip.Length > 63 ? tip[..63] : tip;   // tray tooltips cap at 63 chars
        }
        else if (_gaugeIcon is not null)
        {
            _tray.Icon = Icon ?? SystemIcons.Application;
            TrayGauge.Release(_gaugeIcon);
            _gaugeIcon = null;
            _tray.Text = "TORMERO - monitoring";
        }

        var ovs = wantOverlay
            ? s.OverlaySensors.Where(readings!.ContainsKey)
                .Select(id => readings![id])
                .Select(r => new Shown(r.Entry.Label, r.Entry.Current, r.Entry.Unit, r.Alert))
                .ToList()
            : null;
        if (ovs is { Count: > 0 })
        {
            // Opacity and click-through are fixed when the overlay is created, so a change to
            // either recreates it. A corner change only moves the existing overlay.
            var key = $"{s.OverlayOpacity}|{s.OverlayClickThrough}";
            if (_overlay is null || _overlay.IsDisposed || key != _overlayKey)
            {
                _overlay?.Dispose();
                _overlay = new OverlayForm(s.OverlayCorner, s.OverlayOpacity, s.OverlayClickThrough);
                _overlayKey = key;
            }
            _overlay.Display(ovs, s.OverlayCorner);
        }
        else if (_overlay is not null)
        {
            _overlay.Dispose();
            _overlay = null;
        }
    }

    /// <summary>Pull the fleet policy from the configured source and apply it. No-op without a tier.</summary>
    internal async Task FollowPolicyAsync()
    {
        var src = _settings.Policy;
        // The busy flag stops a slow fetch from overlapping the next timer tick or a manual call.
        // It is always cleared in the finally block.
        if (!src.On || _policyBusy || !Licensing.Has(Feature.Fleet)) return;
        _policyBusy = true;
        try
        {
            var (policy, error) = await src.FetchAsync();
            src.LastUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
            src.LastError = error;
            // Settings are rewritten only when the fetched policy has a different version from the
            // last one applied. Fetching the same version again only updates the timestamps and
            // error.
            if (policy is not null && policy.Version != src.Version)
            {
                var changed = policy.ApplyTo(_settings);
                src.Version = policy.Version;
                src.Publisher = policy.Publisher;
                AppLog.Info($"fleet policy version {policy.Version} from {policy.Publisher} applied: " +
                            (changed.Count > 0 ? string.Join(", ", changed) : "nothing differed"));
                ApplySettings(_settings, initial: false);   // hot-apply, same as the Settings window
            }
            // Saved even when nothing was applied, so LastUtc and LastError persist after every
            // pull, including failed ones.
            _settings.Save();   // records the times; the version/policy are only kept when applied
        }
        catch (Exception e) { AppLog.Warn("fleet policy: " + e.Message); }
        finally { _policyBusy = false; }
    }

    /// <summary>
    /// When the setting or the token changes, stop the responder and restart it on the
    /// persisted options.
    /// </summary>
    private void ApplyRemote(RemoteOptions o)
    {
        var licensed = o.Enabled && Licensing.Has(Feature.Fleet);

        // A common state - nothing listening because the feature is off, at a tier without
        // it, or never started. Comparing now makes the periodic licence tick free.
        var plainToken = Secret.Reveal(o.Token);
        // The revealed token is part of the key, so a token change alone restarts the listener.
        var key = !licensed ? "" : $"{o.Port}|{o.Https}|{o.AllowFrom}|{plainToken}";
        // The key holds every option that shapes the listener, and it is "" when the feature is
        // off or unlicensed. An equal key with a matching running state means nothing changed, so
        // the responder is not restarted.
        if (key == _remoteKey && (_remote is not null) == licensed) return;

        _remote?.Dispose();
        _remote = null;
        _server.RemoteServing = false;
        _remoteKey = key;
        RemoteError = null;
        // Everything is torn down before this check, so switching the feature off or losing the
        // tier always leaves nothing listening.
        if (!licensed) return;
        try
        {
            var api = new RemoteApi(_server, o.Clone(), plainToken);
            if (api.Start())
            {
                _remote = api;
                _server.RemoteServing = true;
                AppLog.Info($"remote API listening on port {o.Port} ({(o.Https ? "https" : "http")})");
            }
            else
            {
                RemoteError = api.Error;
                api.Dispose();
                AppLog.Warn("remote API not started: " + RemoteError);
            }
        }
        catch (FormatException e)
        {
            // A malformed allow-list or port surfaces as a FormatException. Its message is kept
            // for the Settings sheet through RemoteStatus.
            RemoteError = e.Message;       // the list parser's message names the offending entry
            AppLog.Warn("remote API: " + e.Message);
        }
    }

    private void StartUpdateTimer()
    {
        _updateTimer = new System.Windows.Forms.Timer { Interval = (int)UpdateTick.TotalMilliseconds };
        _updateTimer.Tick += async (_, _) =>
        {
            // The timer ticks every 30 minutes but checks at most once per 24 hours. For example,
            // a check at 09:00 makes the ticks until the next day's 09:00 return early.
            if (DateTime.UtcNow - _lastUpdateCheckUtc < UpdateInterval) return;
            await CheckForUpdatesAsync(userInitiated: false);
        };
        _updateTimer.Start();
    }

    /// <param name="userInitiated">True when the user triggered this check themselves.
    /// A user-initiated check always shows a dialog with Yes/No, even if the same version was
    /// already balloon-reminded; the startup/timer path only balloons once per version.</param>
    private async Task CheckForUpdatesAsync(bool userInitiated)
    {
        UpdateInfo? info;
        try
        {
            using var client = new UpdateClient();
            info = await client.CheckAsync();
        }
        catch { info = null; }
        // Only a successful check moves the timestamp. After a failed check, the 30-minute tick
        // retries on its next pass instead of waiting a day.
        if (info is not null) _lastUpdateCheckUtc = DateTime.UtcNow;
        if (IsDisposed) return;

        if (info is null)
        {
            if (userInitiated)
                ShowOnUi(() => Msg.Show(this, "Could not reach the update server.", "TORMERO",
                    MessageBoxButtons.OK, MessageBoxIcon.Information));
            return;
        }
        RememberTelemetryPolicy(info);
        // Deliberately not awaited. The method returns once its first await starts the randomized
        // wait, and it catches its own exceptions.
        MaybeSendTelemetryAsync();
        if (!info.UpdateAvailable)
        {
            if (userInitiated)
                ShowOnUi(() => Msg.Show(this, "TORMERO " + SystemScanner.ToolVersion + " is up to date.", "TORMERO",
                    MessageBoxButtons.OK, MessageBoxIcon.Information));
            return;
        }

        _pendingUpdate = info;
        ShowOnUi(() =>
        {
            if (_installItem is null) return;
            _installItem.Text = "Install TORMERO " + info.Latest + " now...";
            _installItem.Tag = null;
            _installItem.Visible = true;
        });

        // One updater per machine. The sensor service runs as SYSTEM and verifies + installs
        // updates; it exports what it sees for us. When it has the update, we
        // only show it - running the same verified installer as SYSTEM from here as well would
        // race it for the same folder for no gain.
        var svc = SensorServiceClient.SharedSnapshot();
        // A service snapshot with an update status means the service owns the install. This window
        // then only reports the update and never runs the installer itself.
        if (svc?.UpdateStatus is not null)
        {
            AppLog.Info($"update {info.Latest} available; the sensor service installs it when idle ({svc.UpdateStatus})");
            if (userInitiated)
                ShowOnUi(() => Msg.Show(this,
                    "TORMERO " + info.Latest + " is available." + Environment.NewLine + Environment.NewLine +
                    "It installs automatically the next time the machine is idle for a few minutes; nothing to do." +
                    Environment.NewLine + Environment.NewLine + "Service status: " + svc.UpdateStatus,
                    "TORMERO update", MessageBoxButtons.OK, MessageBoxIcon.Information));
            return;
        }

        // The remembered version lives only in memory, so after a restart the same release can
        // raise one more balloon.
        var alreadyReminded = string.Equals(_lastNotifiedVersion, info.Latest, StringComparison.Ordinal);
        if (userInitiated)
            ShowOnUi(() => PromptAndInstall(info, ask: true));
        else if (!alreadyReminded)
        {
            // Remind the user once per release, on a balloon, and let a click open the prompt.
            _lastNotifiedVersion = info.Latest;
            ShowOnUi(() =>
            {
                _lastBalloon = Balloon.Update;
                Msg.Balloon(_tray, 10_000, "TORMERO update available",
                    "Version " + info.Latest + " is ready to install. Click here to update.", ToolTipIcon.Info);
            });
        }
    }

    private void OnBalloonClicked()
    {
        // The balloon kind is consumed on click, so a later click on an unrelated balloon falls
        // back to plainly showing the window.
        var which = _lastBalloon; _lastBalloon = Balloon.Info;
        switch (which)
        {
            case Balloon.Alert:
                ShowPage("alerts");                                  // the threshold that fired, in context
                break;
            case Balloon.Support:
                ShowFromTray(); ShowSettings("Support");             // open the thread itself
                break;
            case Balloon.Update:
                if (_pendingUpdate is not null) PromptAndInstall(_pendingUpdate, ask: true);
                else ShowFromTray();
                break;
            default:
                ShowFromTray();
                break;
        }
    }

    private async void PromptAndInstall(UpdateInfo info, bool ask = true)
    {
        // Size is shown in megabytes to one decimal place. For example, 15,728,640 bytes shows as
        // " (15 MB)". A missing or zero size shows nothing.
        var size = info.Size is > 0 ? $" ({info.Size.Value / 1024.0 / 1024.0:0.#} MB)" : "";
        var go = !ask
            ? DialogResult.Yes
            : Msg.Show(this,
                $"TORMERO {info.Latest} is available{size}.\n\n{info.Notes}\n\n" +
                "The download is verified (checksum and digital signature) before anything runs.\n\n" +
                "Download and install it now?",
                "TORMERO update", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
        if (go != DialogResult.Yes) return;

        Msg.Balloon(_tray, 4000, "TORMERO", "Downloading the update...", ToolTipIcon.Info);
        var result = await UpdateInstall.InstallAsync(info);
        if (result.Error is not null)
        {
            Msg.Show(this, result.Error, "TORMERO update", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (result.CloseApp)
        {
            // Setting the flag first makes OnFormClosing skip minimize-to-tray and run the full
            // shutdown.
            _exiting = true;        // a silent install restarts us; close quietly
            Close();
        }
        else
        {
            Msg.Balloon(_tray, 6000, "TORMERO",
                "Installing TORMERO " + result.Version + " in the background. It restarts by itself in a minute or two.",
                ToolTipIcon.Info);
        }
    }

    private void ShowOnUi(Action a)
    {
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(a); } catch { }
    }

    /// <summary>
    /// Restart into a newer build once the executable on disk has been replaced by one.
    /// </summary>
    private void RestartIfReplaced()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (exe is null || !File.Exists(exe)) return;
            var now = new FileInfo(exe);
            var stamp = (now.LastWriteTimeUtc, now.Length);
            // If the startup stamp could not be read, the first successful read becomes the
            // baseline and nothing restarts on that tick.
            _exeStamp ??= stamp;
            // An unchanged write time and length mean the executable is untouched. The pending
            // candidate is reset so a later replacement needs two fresh sightings.
            if (stamp == _exeStamp) { _newerOnDisk = null; return; }

            // Read the version out of a copy, not the file in use: the updater writes this
            // same path.
            string version;
            // The probe name includes the process id, so two running instances never copy over
            // each other's probe file.
            var probe = Path.Combine(Path.GetTempPath(), $"tormero-version-{Environment.ProcessId}.exe");
            try
            {
                File.Copy(exe, probe, overwrite: true);
                version = FileVersionInfo.GetVersionInfo(probe).ProductVersion?.Split('+')[0]!;
            }
            finally { try { File.Delete(probe); } catch { } }

            // Proceed only when the disk build parses as a version strictly greater than the
            // running one. An unparseable version, the same version or an older one clears the
            // pending candidate, so a downgrade never triggers a restart.
            if (!Version.TryParse(version, out var fromDisk) ||
                !Version.TryParse(SystemScanner.ToolVersion.Split('+')[0], out var running) ||
                fromDisk <= running) { _newerOnDisk = null; return; }

            // The same newer version on two consecutive checks: the write has settled (a
            // half-copied file can satisfy the version read), and a downgrade never arms it.
            if (_newerOnDisk != version) { _newerOnDisk = version; return; }

            AppLog.Info($"TORMERO {version} was installed while {SystemScanner.ToolVersion} ran; restarting into it");
            _replacedTimer?.Stop();
            // A visible, non-minimized window restarts with "--after-update" only. A hidden or
            // minimized one also passes "--restarted".
            var args = Visible && WindowState != FormWindowState.Minimized
                ? "--after-update"
                : "--after-update --restarted";
            Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false });
            _exiting = true;
            Close();
            // Close alone can be held up by tray-hiding or a pending prompt. Exiting the
            // application ends the message loop straight away.
            Application.Exit();                       // do not wait for a restore prompt
        }
        catch (Exception e) { AppLog.Warn("could not restart into the updated build: " + e.Message); }
    }

    private void ShowFromTray()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_QUERYENDSESSION)
        {
            _exiting = true;   // let the close go through instead of hiding to the tray
            // The session is allowed to end, and the flag is set so the close that follows is not
            // turned into a hide.
            m.Result = 1;      // TRUE: the session may proceed
            return;
        }
        // A non-zero wParam means the session really is ending. A zero value, a cancelled
        // shutdown, is passed on unchanged.
        if (m.Msg == WM_ENDSESSION && m.WParam != IntPtr.Zero)
        {
            _exiting = true;
            try { Close(); } catch { }   // triggers OnFormClosing
            Application.Exit();           // do not wait for the message loop to drain
            m.Result = IntPtr.Zero;
            return;
        }
        base.WndProc(ref m);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user-initiated close hides to the tray. Shutdown, task-manager and exit-menu
        // closes fall through to the full teardown.
        if (!_exiting && _settings.MinimizeToTray && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            ShowTrayHintOnce(_settings.TrayCloseHintShown, () => _settings.TrayCloseHintShown = true, 2000,
                "Still monitoring in the tray. Right-click the icon to exit.");
            return;
        }
        _tray.Visible = false;
        _server.Alert -= OnSensorAlert;
        _server.ThresholdsChanged -= OnThresholdsChanged;
        // Cancelling the shared token also ends a telemetry send still in its randomized wait.
        _cts.Cancel();
        _displayTimer.Stop();
        _overlay?.Dispose();
        try
        {
            _remote?.Dispose();     // listener + worker threads; owned for the process lifetime
            _server.History.Dispose();
            _server.Csv.Dispose();
        }
        catch (Exception ex) { AppLog.Warn("closing the history: " + ex.Message); }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _updateTimer?.Dispose();
            _tray?.Dispose();
        }
        base.Dispose(disposing);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Theme.ApplyTitleBar(Handle);
        SystemEvents.UserPreferenceChanged += OnWindowsPreferenceChanged;
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        SystemEvents.UserPreferenceChanged -= OnWindowsPreferenceChanged;
        base.OnHandleDestroyed(e);
    }

    private void OnWindowsPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // Only the "auto" theme follows Windows, and only General-category changes can carry the
        // dark/light switch.
        if (e.Category != UserPreferenceCategory.General || Theme.Current != "auto" || IsDisposed) return;
        var before = Theme.IsDark;
        Theme.Apply("auto");
        if (Theme.IsDark == before) return;   // some other general preference changed
        BeginInvoke(new Action(() =>
        {
            UiTheme.Apply();
            BackColor = Theme.Ground;
            Theme.ApplyTitleBar(Handle);
            Theme.ApplyControls(this);
            AppLog.Info("Windows switched to " + (Theme.IsDark ? "dark" : "light") + "; TORMERO follows");
        }));
    }

    private async void OnLoad(object? sender, EventArgs e)
    {
        try
        {
            var profile = Environment.GetEnvironmentVariable("TORMERO_SETTINGS_DIR") is { Length: > 0 } tormeroDir
                ? Path.Combine(tormeroDir, "WebView2")
                : Path.Combine(AppPaths.Root, "WebView2");
            Directory.CreateDirectory(profile);
            // The profile folder is under TORMERO_SETTINGS_DIR when that variable is set,
            // otherwise under the app root. The PDF path reuses this same environment.
            var env = await CoreWebView2Environment.CreateAsync(userDataFolder: profile);
            await _web.EnsureCoreWebView2Async(env);
            var s = _web.CoreWebView2.Settings;
            s.AreDefaultContextMenusEnabled = false;
            s.IsStatusBarEnabled = false;
            s.AreDevToolsEnabled = true;
            _web.CoreWebView2.WebMessageReceived += (_, args) =>
            {
                string? msg;
                // A message that is not a string, for example a JSON object, throws here and is
                // ignored.
                try { msg = args.TryGetWebMessageAsString(); } catch { return; }
                if (msg == "open-settings")
                    BeginInvoke(new Action(ShowSettings));
                else if (msg is "theme:dark" or "theme:light")
                {
                    // The web page switched itself (toggle or OS preference) and will not
                    // be navigated again, so remember the choice and let the next launch
                    // pass it back in the query string.
                    var theme = msg[6..];
                    BeginInvoke(new Action(() =>
                    {
                        _settings.Theme = theme;
                        _settings.Save();
                        ApplySettings(_settings, false);
                    }));
                }
                else if (msg == "open-support")
                    BeginInvoke(new Action(() => ShowSettings("Support")));
                else if (msg == "buy")
                    BeginInvoke((Action)SettingsWindow.OpenPurchasePage);
                else if (msg.StartsWith("export:", StringComparison.Ordinal))
                {
                    // The slice removes the seven-character "export:" prefix.
                    var fmt = DashboardServer.ParseFormat(msg[7..]);
                    BeginInvoke(new Action(() => ExportInventory(fmt)));
                }
                else if (msg.StartsWith("save-pdf:/api/", StringComparison.Ordinal) && msg.Length < 2000)
                {
                    // Removing the nine-character "save-pdf:" prefix leaves a path that always
                    // begins with "/api/". The prefix check and the 2000-character limit bound
                    // what is appended to the server URL.
                    var path = msg[9..];      // path straight from our own export menu
                    BeginInvoke(new Action(() => SavePdfFromDashboard(path)));
                }
                else if (msg.StartsWith("save:/api/", StringComparison.Ordinal) && msg.Length < 2000)
                {
                    // Reports are handed over by the embedded server;
                    // this shell asks it and writes the bytes wherever the user points.
                    var path = msg[5..];      // path straight from our own export menu
                    BeginInvoke(new Action(() => SaveFromDashboard(path)));
                }
                else if (msg.StartsWith("title:", StringComparison.Ordinal))
                {
                    // The router's page label keeps the window title current.
                    var page = msg[6..].Trim();
                    // Titles must be 1 to 40 characters with no control characters. Anything else
                    // leaves the window title unchanged.
                    if (page.Length is 0 or > 40 || !page.All(c => !char.IsControl(c))) return;
                    BeginInvoke(new Action(() => Text = "TORMERO — " + page));
                }
            };
            // The theme goes into the query string so the page starts in the same theme the native
            // window uses.
            var destination = _url + "?theme=" + Theme.Current;
            AppLog.Info("dashboard navigating to " + destination);
            _web.CoreWebView2.Navigate(destination);
        }
        catch (Exception ex)
        {
            Msg.Show(
                "The TORMERO window needs the Microsoft Edge WebView2 Runtime, which could not be initialized.\n\n" +
                ex.Message + "\n\nInstall the Evergreen WebView2 Runtime and try again.",
                "TORMERO - WebView2 required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
