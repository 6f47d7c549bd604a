using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using Tormero.Core;
using Tormero.Core.Alerts;
using Tormero.Core.App;
using Tormero.Core.Fleet;
using Tormero.Core.Kernel;
using Tormero.Core.Licensing;
using Tormero.Core.Telemetry;
using Tormero.Core.Update;
using Tormero.Core.Sensors;
using Tormero.Core.Support;
using Tormero.Core.Localization;
using Tormero.Core.Web;
using Brushes = System.Windows.Media.Brushes;
using MenuItem = System.Windows.Controls.MenuItem;

namespace Tormero.App.Ui;

/// <summary>
/// The settings page: general preferences, alert delivery, remote access, support, telemetry,
/// about and licence, and logs.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly AppSettings _settings;

    /// <summary>
    /// Raised after the licence page activates or removes a key, so the rest of the window
    /// (sampling interval, minimise-to-tray, CSV logging) is switched on or off now instead of at
    /// the next start.
    /// </summary>
    public event Action? LicenceChanged;

    /// <summary>
    /// The CSV log of the sampling in this process, whose status the CSV page shows; null when
    /// the window is shown without a sampling to report on, which leaves the status line empty.
    /// </summary>
    internal CsvLog? CsvRunning { get; init; }

    /// <summary>
    /// The sensors this build knows, for the tray-sensor choice and the overlay list - null
    /// outside a sampling, which leaves those panels as they are stored with no names to show.
    /// </summary>
    internal Func<List<SensorCatalogEntry>>? Catalog { get; init; }

    /// <summary>
    /// Hands an update over to be installed; the window closes first. Null installs it from
    /// this window.
    /// </summary>
    internal Action<UpdateInfo>? InstallUpdate { get; init; }

    /// <summary>
    /// The remote API object and the reason it is off, whatever it is, for the Remote page's
    /// status line - null outside a sampling, which omits the line.
    /// </summary>
    internal Func<(RemoteApi? Api, string? Failure)>? RemoteStatus { get; init; }

    /// <summary>Raised after the settings were validated and saved.</summary>
    public event Action<AppSettings>? SettingsSaved;

    internal SettingsWindow(AppSettings settings, string? openOn = null, nint owner = 0)
    {
        UiTheme.Ensure();
        InitializeComponent();
        UiTheme.Prepare(this, owner);
        _settings = settings;

        LoadGeneral();
        LoadTelemetry();
        LoadAbout();
        LogPath.Text = AppLog.CurrentFile;

        // FindIndex returns -1 for an unknown or missing tag, and Math.Max turns that into 0, the
        // General page.
        Nav.SelectedIndex = Math.Max(0,
            Nav.Items.Cast<ListBoxItem>().ToList().FindIndex(i => (string)i.Tag == (openOn ?? "General")));

        // A reply arriving while the page shows updates the count there; the navigation badge is
        // kept whatever page is open, so it is redrawn apart from the page.
        SupportClient.Changed += OnSupportChanged;
        // SupportClient.Changed is static. Unsubscribing on Closed stops a closed window from
        // being kept alive and redrawn by later changes.
        Closed += (_, _) => SupportClient.Changed -= OnSupportChanged;
        // Draws the badge once at construction, since a Changed event may not come while the
        // window is open.
        PaintSupportCount();
    }

    private void Nav_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Nav.SelectedItem is not ListBoxItem item) return;
        var page = (string)item.Tag;
        foreach (var (element, name) in new[] { (PageGeneral, "General"), (PageDelivery, "Delivery"),
                     (PageRemote, "Remote"), (PageSupport, "Support"), (PageTelemetry, "Telemetry"),
                     (PageAbout, "About") })
            element.Visibility = name == page ? Visibility.Visible : Visibility.Collapsed;
        var onLogs = page == "Logs";
        PageLogs.Visibility = onLogs ? Visibility.Visible : Visibility.Collapsed;
        Pages.Visibility = onLogs ? Visibility.Collapsed : Visibility.Visible;
        Pages.ScrollToTop();
        if (onLogs) RefreshLog();
        if (page == "Support")
        {
            // Everything already known shows at once; the server is asked for what this PC missed
            // and the page redraws when that comes back - opening the page with nothing and
            // filling it a moment later is what makes a page feel broken.
            RedrawRequests();
            _ = RefreshRequestsAsync();
        }
    }

    private void LoadGeneral()
    {
        Interval.Value = _settings.SampleIntervalMs;
        var pro = Licensing.Has(Feature.LongHistory);
        // Both are the same Pro line: History bounds the in-memory chart depth, Keep the
        // minute-resolution file that survives restarts.
        History.Maximum = pro ? 5000 : 300;
        History.Value = _settings.HistoryPoints;
        HistoryHint.Text = pro
            ? "How many readings each sensor keeps for the History page - at the sampling interval above, 300 points is five minutes."
            : "How many readings each sensor keeps for the History page. Up to 300 (five minutes at one a second) - longer history is part of TORMERO Pro.";
        HistoryKeep.Value = _settings.HistoryKeepDays;
        HistoryKeep.IsEnabled = pro;
        KeepHint.Text = pro
            ? "The History charts keep every minute (average, lowest, highest) through restarts - a few megabytes a day. 0 keeps it all."
            : "History that survives restarts - days and weeks of every sensor - is part of TORMERO Pro.";
        Balloons.IsChecked = _settings.ShowAlertBalloons;
        Cooldown.Value = _settings.AlertCooldownMinutes;
        MinimizeToTray.IsChecked = _settings.MinimizeToTray;
        StartMinimized.IsChecked = _settings.StartMinimized;
        StartWithWindows.IsChecked = AppSettings.IsStartWithWindowsEnabled();
        if (AppPaths.Portable)
        {
            // Nothing to start: the folder moves and there is no install for a sign-in to run.
            StartWithWindows.IsChecked = false;
            StartWithWindows.IsEnabled = false;
        }
        Extended.IsChecked = _settings.IncludeExtendedInventory;
        ThemeBox.SelectedIndex = _settings.Theme switch
        {
            "dark" => 1,
            "light" => 2,
            _ => 0
        };

        // Automatic first, then the translations by their own names: Deutsch is written in
        // German for German speakers, which is the point of the word.
        LanguageBox.Items.Add(new ComboBoxItem { Content = "Automatic (Windows language)", Tag = "auto" });
        foreach (var (tag, name) in L10n.Languages)
            LanguageBox.Items.Add(new ComboBoxItem { Content = name, Tag = tag });
        LanguageBox.SelectedItem = LanguageBox.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => string.Equals((string)i.Tag, _settings.Language, StringComparison.OrdinalIgnoreCase))
            ?? LanguageBox.Items[0];

        LoadCsv();
        LoadDelivery();
        // The sensor catalogue is given after the constructor, so the lists are filled once the
        // window has loaded.
        Loaded += (_, _) => LoadDisplays();
        LoadRemote();
    }

    /// <summary>
    /// Remote access: what this build allows, the host's address, the access token, the port and
    /// the allowed senders, and the console the machine reports to once a fleet runs.
    /// </summary>
    private void LoadRemote()
    {
        var opts = _settings.Remote;
        var business = Licensing.Has(Feature.Fleet);
        RemoteIntro.Text = business
            ? "Let monitoring that lives on another machine - Prometheus and Grafana, a script, a help-desk tool - read this PC's sensors, drive health and inventory while TORMERO runs."
            : "Reading this PC's sensors from another machine - Prometheus and Grafana, scripts, help-desk tools - is part of TORMERO Business.";
        RemoteBuy.Visibility = business ? Visibility.Collapsed : Visibility.Visible;
        RemoteCards.IsEnabled = business;

        RemoteOn.IsChecked = opts.Enabled;
        RemotePort.Value = opts.Port;
        RemoteHttps.IsChecked = opts.Https;
        RemoteAllow.Text = opts.AllowFrom;
        _remoteToken = Secret.Reveal(opts.Token);
        // A stored token shorter than 16 characters is replaced by a fresh one here. The new token
        // stays in the window only until Save writes it through RemoteNow, so closing without
        // saving leaves the stored token as it was.
        if (_remoteToken.Length < 16) _remoteToken = RemoteOptions.NewToken();
        RemoteToken.Text = _remoteToken;
        var policy = _settings.Policy;
        PolicyUrl.Text = policy.Url;
        PolicyToken.Password = Secret.Reveal(policy.Token);
        // Checks run in this order: off, then a last error, then a known version, then never
        // checked, and last a console with no policy yet. A stored error is shown even when a
        // version is also known.
        PolicyStatus.Text = !policy.On
            ? "Not following a policy."
            : policy.LastError is string broke ? $"Last check {Ago(policy.LastUtc)}: {broke}."
            : policy.Version > 0 ? $"Following version {policy.Version} from {policy.Publisher}, last checked {Ago(policy.LastUtc)}."
            : policy.LastUtc is null ? "Checked within a minute of saving."
            : "The console publishes no policy yet.";

        // The port box updates the job text on LostFocus rather than on every keystroke. HTTPS
        // redraws on both Checked and Unchecked so either direction shows at once.
        RemotePort.LostFocus += (_, _) => PaintRemoteJob();
        RemoteHttps.Checked += (_, _) => PaintRemoteJob();
        RemoteHttps.Unchecked += (_, _) => PaintRemoteJob();
        PaintRemoteJob();
        // RemoteStatus is an init property, set after the constructor, so it can only be read once
        // the window has loaded.
        Loaded += (_, _) => PaintRemoteStatus();
    }

    /// <summary>A timestamp as "3 min ago", for the time this PC last asked about a policy.</summary>
    private static string Ago(string? iso) =>
        DateTime.TryParse(iso, null,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var at)
            ? (DateTime.UtcNow - at).TotalMinutes < 1 ? "just now" : $"{(int)(DateTime.UtcNow - at).TotalMinutes} min ago"
            : "never";

    /// <summary>Up-to-date remote options as typed, for the job text and for saving.</summary>
    private RemoteOptions RemoteNow() => new()
    {
        Enabled = RemoteOn.IsChecked == true,
        Port = RemotePort.Value,
        Https = RemoteHttps.IsChecked == true,
        Token = Secret.Protect(_remoteToken),
        AllowFrom = RemoteAllow.Text.Trim()
    };

    /// <summary>The ready-to-paste scraper job, rewritten whenever the port, the scheme or the
    /// token change - the point of the box is to be copied as it stands.</summary>
    private void PaintRemoteJob()
    {
        var now = RemoteNow();
        // The job embeds the token as it is in the window, so a token made with "New token" shows
        // here before it is saved.
        RemoteJob.Text = RemoteApi.PrometheusJob(Environment.MachineName, now, _remoteToken).TrimEnd();
        RemoteCertHint.Text = now.Https
            ? "Encrypted, with a certificate TORMERO makes for this PC. Scrapers either skip verifying it or pin its fingerprint (shown below once it is running)."
            : "Off: the token and the readings cross the network in clear text. Only on a network you trust end to end.";
    }

    /// <summary>What the API is doing right now - the port, the requests and the certificate's
    /// fingerprint - from the running object, or why it is off.</summary>
    private void PaintRemoteStatus()
    {
        if (RemoteStatus is null) { RemoteStatusLine.Visibility = Visibility.Collapsed; return; }
        var (api, why) = RemoteStatus();
        // With no API object, a missing reason means it has not started yet. The wording follows
        // the saved Enabled flag, not the toggle on the page. The address and scheme also come
        // from the saved settings, which is what the running API uses.
        RemoteStatusLine.Text = api is null
            ? why is null ? (_settings.Remote.Enabled ? "Starts when you save." : "Off.") : "Not running: " + why
            : $"Listening on {(_settings.Remote.Https ? "https" : "http")}://{Environment.MachineName}:{_settings.Remote.Port}/ - {api.Requests:N0} requests answered."
              + (api.Fingerprint is string fingerprint ? Environment.NewLine + "Certificate SHA-256 " + fingerprint : "");
        RemoteStatusLine.Visibility = Visibility.Visible;
    }

    private void RemoteCopyToken_Click(object sender, RoutedEventArgs e)
    {
        // The clipboard can be held by another process, and SetText then throws. Nothing is
        // reported.
        try { Clipboard.SetText(_remoteToken); } catch { /* a busy clipboard is not an error */ }
    }

    private void RemoteCopyJob_Click(object sender, RoutedEventArgs e)
    {
        try { Clipboard.SetText(RemoteJob.Text); } catch { /* a busy clipboard is not an error */ }
    }

    private void RemoteNewToken_Click(object sender, RoutedEventArgs e)
    {
        if (!UiTheme.Ask(this, "Make a new access token? Monitoring that uses the current one stops getting answers until it is given the new one (after Save).",
                "New token", "Cancel"))
            return;
        _remoteToken = RemoteOptions.NewToken();
        RemoteToken.Text = _remoteToken;
        PaintRemoteJob();
    }

    /// <summary>The tray icon's sensor and the on-screen overlay, Pro.</summary>
    private void LoadDisplays()
    {
        var pro = Licensing.Has(Feature.TrayOverlay);
        DisplaysPro.Visibility = pro ? Visibility.Collapsed : Visibility.Visible;
        DisplaysCards.IsEnabled = pro;

        var catalog = Catalog?.Invoke() ?? new List<SensorCatalogEntry>();
        var known = catalog.ToDictionary(s => s.Id);
        // An id missing from the catalogue is shown as the raw id, so stored choices stay readable
        // outside a sampling.
        string Nice(string id) => known.TryGetValue(id, out var s) ? s.Label + " (" + s.Unit + ")" : id;

        TrayBox.Items.Clear();
        // The empty tag stands for the logo. SaveDisplays stores it as an empty TraySensor.
        TrayBox.Items.Add(new ComboBoxItem { Content = "The TORMERO logo", Tag = "" });
        var sensors = catalog.Select(s => s.Id).ToList();
        // A stored tray sensor that the catalogue does not know is put first in the list, so it
        // can still be selected and survives a save unchanged.
        if (_settings.TraySensor.Length > 0 && !known.ContainsKey(_settings.TraySensor))
            sensors.Insert(0, _settings.TraySensor);
        foreach (var id in sensors)
            TrayBox.Items.Add(new ComboBoxItem { Content = Nice(id), Tag = id });
        TrayBox.SelectedItem = TrayBox.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => (string)i.Tag == _settings.TraySensor) ?? TrayBox.Items[0];

        OverlayOn.IsChecked = _settings.OverlayEnabled;
        OverlayList.Children.Clear();
        // The stored overlay sensors come first, in their stored order and checked. The rest of
        // the catalogue follows, unchecked. Because saving keeps checked boxes in list order, the
        // stored order is kept.
        foreach (var id in _settings.OverlaySensors.Concat(
                     catalog.Select(s => s.Id).Where(id => !_settings.OverlaySensors.Contains(id))))
        {
            OverlayList.Children.Add(new CheckBox
            {
                Content = Nice(id),
                Tag = id,
                IsChecked = _settings.OverlaySensors.Contains(id),
                Margin = new Thickness(0, 3, 0, 3)
            });
        }
        // The placeholder is a TextBlock, not a CheckBox, so the OfType<CheckBox> in SaveDisplays
        // skips it. With it shown, saving stores an empty overlay list.
        if (OverlayList.Children.Count == 0)
            OverlayList.Children.Add(new TextBlock
            {
                Text = "The sensors appear here while TORMERO is running.",
                Style = (Style)FindResource("SettingHintStyle")
            });

        // A corner value that matches no tag selects the first item.
        OverlayCorner.SelectedItem = OverlayCorner.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => (string)i.Tag == _settings.OverlayCorner)
            ?? OverlayCorner.Items[0];
        OverlayOpacity.Value = _settings.OverlayOpacity;
        OverlayClick.IsChecked = _settings.OverlayClickThrough;
    }

    private void SaveDisplays()
    {
        // IsEnabled here works as the Pro check made in LoadDisplays. Without Pro, nothing in the
        // display settings is written back.
        if (!DisplaysCards.IsEnabled) return; // stored values untouched without Pro
        _settings.TraySensor = (TrayBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        _settings.OverlayEnabled = OverlayOn.IsChecked == true;
        _settings.OverlaySensors = OverlayList.Children.OfType<CheckBox>()
            .Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToList();
        // If no corner is selected, "top-right" is stored.
        _settings.OverlayCorner = (OverlayCorner.SelectedItem as ComboBoxItem)?.Tag as string ?? "top-right";
        _settings.OverlayOpacity = OverlayOpacity.Value;
        _settings.OverlayClickThrough = OverlayClick.IsChecked == true;
    }

    /// <summary>
    /// Alert delivery, Pro - e-mail, webhook, Discord, Telegram and syslog.
    /// </summary>
    private void LoadDelivery()
    {
        var channels = _settings.AlertDelivery;
        // Whether Pro is present is read once when the window opens. A licence activated later
        // does not enable these cards until the window is opened again.
        var pro = AlertDelivery.Allowed;
        DeliveryIntro.Text = pro
            ? "Alerts reach you away from the PC too. Each alert goes to every channel switched on here, as long as TORMERO is running - in the window or in the tray."
            : "Alerts by e-mail, webhook, Discord or Telegram, so they reach you away from the PC, are part of TORMERO Pro. The tray notification stays free.";
        DeliveryBuy.Visibility = pro ? Visibility.Collapsed : Visibility.Visible;
        DeliveryCards.IsEnabled = pro;

        MailOn.IsChecked = channels.EmailOn;
        SmtpHost.Text = channels.SmtpHost;
        SmtpPort.Value = channels.SmtpPort;
        SmtpTls.IsChecked = channels.SmtpTls;
        SmtpUser.Text = channels.SmtpUser;
        // Secrets are stored protected and revealed only into the password boxes. DeliveryNow
        // protects them again, so _settings never holds them in plain text.
        SmtpPassword.Password = Secret.Reveal(channels.SmtpPassword);
        MailFrom.Text = channels.MailFrom;
        MailTo.Text = channels.MailTo;

        HookOn.IsChecked = channels.WebhookOn;
        HookUrl.Text = channels.WebhookUrl;

        DiscordOn.IsChecked = channels.DiscordOn;
        DiscordHook.Password = Secret.Reveal(channels.DiscordWebhook);

        SyslogOn.IsChecked = channels.SyslogOn;
        SyslogHost.Text = channels.SyslogHost;
        SyslogPort.Value = channels.SyslogPort;
        SyslogTcp.IsChecked = channels.SyslogTcp;

        TelegramOn.IsChecked = channels.TelegramOn;
        TelegramToken.Password = Secret.Reveal(channels.TelegramToken);
        TelegramChat.Text = channels.TelegramChatId;
    }

    /// <summary>The delivery channels as they are in the fields, for saving and for the test.</summary>
    private AlertChannels DeliveryNow() => new()
    {
        EmailOn = MailOn.IsChecked == true,
        SmtpHost = SmtpHost.Text.Trim(),
        SmtpPort = SmtpPort.Value,
        SmtpTls = SmtpTls.IsChecked == true,
        SmtpUser = SmtpUser.Text.Trim(),
        SmtpPassword = Secret.Protect(SmtpPassword.Password),
        MailFrom = MailFrom.Text.Trim(),
        MailTo = MailTo.Text.Trim(),
        WebhookOn = HookOn.IsChecked == true,
        WebhookUrl = HookUrl.Text.Trim(),
        DiscordOn = DiscordOn.IsChecked == true,
        DiscordWebhook = Secret.Protect(DiscordHook.Password.Trim()),
        SyslogOn = SyslogOn.IsChecked == true,
        SyslogHost = SyslogHost.Text.Trim(),
        SyslogPort = SyslogPort.Value,
        SyslogTcp = SyslogTcp.IsChecked == true,
        TelegramOn = TelegramOn.IsChecked == true,
        TelegramToken = Secret.Protect(TelegramToken.Password.Trim()),
        TelegramChatId = TelegramChat.Text.Trim()
    };

    private async void DeliveryTest_Click(object sender, RoutedEventArgs e)
    {
        DeliveryTest.IsEnabled = false;
        DeliveryResult.Text = "Sending...";
        DeliveryResult.Visibility = Visibility.Visible;
        try
        {
            // This is a made-up reading, 91.5 against a limit of 90, so every channel gets an
            // alert that looks real without one having happened.
            var sample = new SensorAlert("cpu.temp", "CPU Package", 91.5, 90, "°C");
            // The test uses the fields as they are typed, before Save. Every channel switched on
            // is tried, and each result is shown on its own line.
            var results = await AlertDelivery.SendAsync(DeliveryNow(), sample, true);
            DeliveryResult.Text = string.Join(Environment.NewLine, results);
        }
        finally
        {
            // The button is enabled again even if sending throws. That exception then leaves the
            // async void handler.
            DeliveryTest.IsEnabled = true;
        }
    }

    /// <summary>CSV logging, Pro: every reading, for as long as TORMERO runs, in files any spreadsheet opens.</summary>
    private void LoadCsv()
    {
        var pro = CsvLog.Allowed;
        // Without Pro the switch shows off and cannot be changed. The stored flag stays as it is,
        // because Save only writes it while the switch is enabled.
        CsvOn.IsChecked = _settings.CsvLogEnabled && pro;
        CsvOn.IsEnabled = pro;
        CsvEvery.Value = _settings.CsvLogEverySeconds;
        CsvKeep.Value = _settings.CsvLogKeepDays;
        CsvFolder.Text = _settings.CsvLogFolder;
        // The grey example: what an empty box writes to, not a guess the user made.
        CsvFolder.Tag = CsvLog.DefaultFolder;
        CsvHint.Text = pro
            ? "Every reading, for as long as TORMERO runs - in the window or in the tray. Opens in Excel while it is being written."
            : "Every reading, for as long as TORMERO runs, in a file any spreadsheet opens. CSV logging is part of TORMERO Pro.";
        CsvBuy.Visibility = pro ? Visibility.Collapsed : Visibility.Visible;
        // The running log is given after the constructor, so its status is painted once the
        // window has loaded.
        Loaded += (_, _) => PaintCsvStatus();
    }

    private void PaintCsvStatus()
    {
        var log = CsvRunning;
        // Checks run in this order: no log object, then an error, then logging off, then a file
        // being written, and last enabled but nothing written yet. An error shows even when
        // logging is off.
        CsvStatusLine.Text = log is null ? "" : log.LastError is { } broke ? "Not logging: " + broke
            : !log.Enabled ? "" : log.CurrentFile is { } file ? $"Writing {file} - {log.RowsWritten:N0} rows this session."
            : "Starts with the next reading.";
        CsvStatusLine.Visibility = CsvStatusLine.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The folder the fields hold or, when they are empty, the application's default.</summary>
    private string CsvFolderNow => CsvFolder.Text.Trim().Length > 0 ? CsvFolder.Text.Trim() : CsvLog.DefaultFolder;

    private void CsvChoose_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Where TORMERO writes its CSV logs" };
        // InitialDirectory is set only for a folder that exists.
        if (Directory.Exists(CsvFolderNow)) dialog.InitialDirectory = CsvFolderNow;
        if (dialog.ShowDialog(this) == true) CsvFolder.Text = dialog.FolderName;
    }

    private void CsvOpen_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder is created first, because the shell cannot open a path that is not there
            // yet.
            Directory.CreateDirectory(CsvFolderNow);
            Process.Start(new ProcessStartInfo(CsvFolderNow) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            UiTheme.Say(this, "Could not open the folder: " + ex.Message);
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        _settings.SampleIntervalMs = Interval.Value;
        _settings.HistoryPoints = History.Value;
        // Without Pro the box is disabled and the stored number of days is kept.
        if (HistoryKeep.IsEnabled) _settings.HistoryKeepDays = HistoryKeep.Value;
        _settings.AlertCooldownMinutes = Cooldown.Value;
        _settings.ShowAlertBalloons = Balloons.IsChecked == true;
        _settings.MinimizeToTray = MinimizeToTray.IsChecked == true;
        _settings.StartMinimized = StartMinimized.IsChecked == true;
        _settings.IncludeExtendedInventory = Extended.IsChecked == true;

        // Written only when the switch is enabled, so a stored "on" outlives a lapsed Pro licence.
        if (CsvOn.IsEnabled) _settings.CsvLogEnabled = CsvOn.IsChecked == true;
        _settings.CsvLogEverySeconds = CsvEvery.Value;
        _settings.CsvLogKeepDays = CsvKeep.Value;
        _settings.CsvLogFolder = CsvFolder.Text.Trim();

        // Without Pro the stored channels, secrets included, are kept as they were.
        if (DeliveryCards.IsEnabled) _settings.AlertDelivery = DeliveryNow();

        SaveDisplays();

        // The allow list is validated before anything is stored: an entry the API cannot read
        // stops the save.
        if (RemoteCards.IsEnabled)
        {
            var remote = RemoteNow();
            // The API object is built only to parse the options, and is then dropped. A
            // FormatException from it ends the save before _settings.Remote or the policy is
            // replaced.
            try { _ = new RemoteApi(null, remote, _remoteToken); }
            catch (FormatException bad)
            {
                UiTheme.Say(this, $"Allow only from: {bad.Message}.");
                return;
            }
            _settings.Remote = remote;
            var url = PolicyUrl.Text.Trim();
            // The URL is compared without regard to case. A real change starts a new PolicySource
            // with only the URL set, so the version, publisher, last check and last error of the
            // old console are not carried over. The token is then set on whichever source is
            // current.
            if (!string.Equals(url, _settings.Policy.Url, StringComparison.OrdinalIgnoreCase))
                _settings.Policy = new Tormero.Core.Fleet.PolicySource { Url = url };
            _settings.Policy.Token = Secret.Protect(PolicyToken.Password.Trim());
        }
        // The inverse of the mapping in LoadGeneral: index 0 is "auto", 1 is "dark" and 2 is
        // "light". The two must change together.
        _settings.Theme = ThemeBox.SelectedIndex switch { 1 => "dark", 2 => "light", _ => "auto" };
        _settings.Language = (LanguageBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "auto";

        // Applied before the settings are stored.
        var autostart = StartWithWindows.IsChecked == true;
        // The system setting is written only when it differs from what is in place now. A failure
        // is reported, but the choice is still stored below.
        if (autostart != AppSettings.IsStartWithWindowsEnabled()
            && !AppSettings.ApplyStartWithWindows(autostart, Environment.ProcessPath))
            UiTheme.Say(this, "Could not update the run-at-sign-in setting.");
        _settings.StartWithWindows = autostart;

        // Only a change made here counts as a choice; an unchanged switch leaves the stored
        // consent as it is.
        var telemetry = TelemetrySettings.Load();
        // The stored consent is compared to the switch, so saving with the switch untouched never
        // marks a choice as made.
        if (telemetry.Enabled != (TelemetryOn.IsChecked == true))
        {
            telemetry.Enabled = TelemetryOn.IsChecked == true;
            telemetry.Chosen = true;
            telemetry.Save();
            AppLog.Info("telemetry " + (telemetry.Enabled ? "enabled" : "disabled") + " from settings");
        }

        // If storing fails, the window stays open with every field as typed, so nothing is lost.
        if (!_settings.Save())
        {
            UiTheme.Say(this, "Settings could not be saved. See the Logs page for details.");
            return;
        }
        AppLog.Info("settings saved");
        SettingsSaved?.Invoke(_settings);
        // Setting DialogResult closes the window opened with ShowDialog. SettingsSaved has already
        // run by then.
        DialogResult = true;
    }

    /// <summary>The navigation badge, drawn whatever page is open - a reply arriving is news even
    /// from the General page - and the page itself when the Support page IS open.</summary>
    private void OnSupportChanged()
    {
        // The store may raise this from another thread; the window's collections belong to the
        // dispatcher, so it is asked across.
        Dispatcher.BeginInvoke(() =>
        {
            PaintSupportCount();
            if (PageSupport.IsVisible) RedrawRequests();
        });
    }

    private void PaintSupportCount()
    {
        var unread = SupportClient.Unread;
        NavSupportCount.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The badge is capped at "99+" so it keeps its width.
        NavSupportCountText.Text = unread > 99 ? "99+" : unread.ToString();
    }

    /// <summary>Everything this PC knows from the support server - new replies and states of the
    /// requests already there - and what is new since it last asked. A PC without a reachable
    /// server changes nothing.</summary>
    private async Task RefreshRequestsAsync()
    {
        // Failures are written down inside the client; the page shows what is already known.
        try { await SupportClient.RefreshAsync(); }
        catch (Exception ex) { AppLog.Warn("support: refreshing the requests failed: " + ex.Message); }
        RedrawRequests();
    }

    private void Contact_Click(object sender, RoutedEventArgs e)
    {
        new ContactWindow { Owner = this }.ShowDialog();
        RedrawRequests();
    }

    /// <summary>The Support page: opening requests with their unread count, and every request with
    /// its state and the way into it.</summary>
    private void RedrawRequests()
    {
        var all = SupportClient.All();
        var unread = all.Sum(r => r.Unread);
        RequestsCard.Visibility = all.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        RequestsCount.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The count on the page is not capped, unlike the navigation badge.
        RequestsCountText.Text = unread.ToString();
        // Redrawing the page also redraws the navigation badge, so the two counts agree.
        PaintSupportCount();

        // Every row is rebuilt from the list, so a forgotten or changed request simply disappears
        // or updates on the next redraw.
        RequestRows.Children.Clear();
        for (var i = 0; i < all.Count; i++)
        {
            var request = all[i];
            if (i > 0) RequestRows.Children.Add(new Separator { Margin = new Thickness(0, 10, 0, 10) });
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var text = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            // An empty subject shows as "(no subject)". Long subjects are cut at 380 pixels with
            // an ellipsis.
            head.Children.Add(new TextBlock
            {
                Text = request.Subject.Length > 0 ? request.Subject : "(no subject)",
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 380,
                Style = (Style)FindResource("SettingNameStyle"),
                FontWeight = request.Unread > 0 ? FontWeights.SemiBold : FontWeights.Normal
            });
            if (request.Unread > 0)
            {
                var badge = new Border
                {
                    Margin = new Thickness(8, 0, 0, 0), CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(6, 1, 6, 1), VerticalAlignment = VerticalAlignment.Center
                };
                // The colours are taken by resource reference, so a theme change recolours badges
                // that are already drawn.
                badge.SetResourceReference(Border.BackgroundProperty, "AccentTealBrush");
                var badgeText = new TextBlock
                {
                    Text = request.Unread == 1 ? "1 new reply" : $"{request.Unread} new replies",
                    FontSize = 10, FontWeight = FontWeights.Bold
                };
                badgeText.SetResourceReference(TextBlock.ForegroundProperty, "OnAccentTealBrush");
                badge.Child = badgeText;
                head.Children.Add(badge);
            }
            text.Children.Add(head);
            text.Children.Add(new TextBlock
            {
                Text = SupportText.StateText(request.State) + " · sent " + SupportText.Local(request.CreatedUtc),
                Style = (Style)FindResource("SettingHintStyle")
            });
            grid.Children.Add(text);

            // The two ways into a request: reading it, or forgetting it. Forgetting is two clicks,
            // because a request is someone's support call and gone for good.
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var open = new Button { Content = "Open", MinWidth = 80 };
            // A request with unread replies gets the accent style, which marks it out from the
            // rest.
            if (request.Unread > 0) open.Style = (Style)FindResource("AccentButtonStyle");
            // Id and subject are copied to locals so the click handlers keep this row's values,
            // not whatever `request` refers to later.
            var id = request.Id;
            var subject = request.Subject;
            // The thread window is modal. The list is redrawn after it closes so that read replies
            // drop out of the counts.
            open.Click += (_, _) => { new ThreadWindow(id, subject) { Owner = this }.ShowDialog(); RedrawRequests(); };
            var remove = new Button
            {
                Content = "Remove", MinWidth = 80, Margin = new Thickness(8, 0, 0, 0),
                Style = (Style)FindResource("QuietButtonStyle")
            };
            // There is one timer per row, so arming "Remove" on one request never affects another
            // row. The Tick handler stops the timer, so it fires only once per arming.
            var reset = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            reset.Tick += (_, _) => { reset.Stop(); remove.Content = "Remove"; };
            remove.Click += (_, _) =>
            {
                // The first click only turns the button into "Sure?" and starts the four-second
                // timer. A second click while it reads "Sure?" forgets the request. The test
                // compares the button text, so the two strings here and in the timer's Tick must
                // stay the same.
                if ((string)remove.Content == "Remove") { remove.Content = "Sure?"; reset.Start(); return; }
                reset.Stop();
                SupportClient.Forget(id);
            };
            buttons.Children.Add(open);
            buttons.Children.Add(remove);
            Grid.SetColumn(buttons, 1);
            grid.Children.Add(buttons);

            RequestRows.Children.Add(grid);
        }
    }

    private void LoadTelemetry()
    {
        var settings = TelemetrySettings.Load();
        TelemetryOn.IsChecked = settings.Enabled;
        // A missing last-sent time shows "never".
        TelemetryFacts.Text = $"Install id {settings.InstallId} - random, not derived from your hardware.   Last sent: {settings.LastSentUtc ?? "never"}.";
    }

    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var settings = TelemetrySettings.Load();
            // The preview is built from the same install id the report uses, so it matches what
            // would be sent.
            var json = TelemetryReport.Build(settings.InstallId).ToJson();
            new TextWindow("Exactly what TORMERO would send", json, "tormero-telemetry.json") { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            UiTheme.Say(this, "Could not build the preview: " + ex.Message);
        }
    }

    private void RefreshLog()
    {
        // Only the last 1000 lines are loaded. The caret and the scroll position are moved to the
        // end so the newest entry is in view.
        var lines = AppLog.Tail(1000);
        LogBox.Text = lines.Count == 0 ? "(nothing logged yet)" : string.Join(Environment.NewLine, lines);
        LogBox.CaretIndex = LogBox.Text.Length;
        LogBox.ScrollToEnd();
    }

    private void RefreshLog_Click(object sender, RoutedEventArgs e) => RefreshLog();

    private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(AppLog.Directory);
            Process.Start(new ProcessStartInfo(AppLog.Directory) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            UiTheme.Say(this, "Could not open the folder: " + ex.Message);
        }
    }

    private void ClearLog_Click(object sender, RoutedEventArgs e)
    {
        // The "cleared" entry is written after clearing, so the new log starts by recording that.
        AppLog.Clear();
        AppLog.Info("log cleared from settings");
        RefreshLog();
    }

    private string _remoteToken = "";

    private string _driver = "unknown";

    private void LoadAbout()
    {
        VersionLine.Text = "Version " + SystemScanner.ToolVersion;
        try
        {
            // The source is opened only to read its state and is disposed at once. If it throws,
            // _driver stays "unknown".
            using var source = new DriverSensorSource(true);
            _driver = source.IsAvailable && source.DriverPresent
                ? $"present ({source.Diagnostics}) - deep sensors enabled"
                : $"not available ({source.Diagnostics}) - CPU, board and memory-module sensors are unavailable";
        }
        catch
        {
            // The diagnostics string is informational only.
        }
        DriverLine.Text = "Sensor driver: " + _driver;

        // The background service reports how updates stand; without it the schedule is described.
        try
        {
            // Without the service, or with a snapshot that has no status, the fixed schedule is
            // described. If the call throws, a shorter line is used.
            var snap = SensorServiceClient.SharedSnapshot();
            UpdatesLine.Text = snap?.UpdateStatus is { } upd
                ? "TORMERO keeps itself up to date in the background - " + upd
                : "TORMERO checks for updates at start and every six hours";
        }
        catch
        {
            UpdatesLine.Text = "TORMERO keeps itself up to date in the background";
        }

        RefreshLicence();
    }

    private async void CheckNow_Click(object sender, RoutedEventArgs e)
    {
        CheckNow.IsEnabled = false;
        try
        {
            using var client = new UpdateClient();
            var info = await client.CheckAsync();
            // A null result means the server could not be reached. It is different from a reply
            // that says there is no update.
            if (info is null)
            {
                UiTheme.Say(this, "Could not reach the update server.");
                return;
            }

            if (!info.UpdateAvailable)
            {
                UiTheme.Say(this, "TORMERO " + SystemScanner.ToolVersion + " is up to date.");
                return;
            }

            if (UiTheme.Ask(this, $"Version {info.Latest} is available. TORMERO installs it by itself the next time you are away from the PC for ten minutes - or install it now, in the background; TORMERO restarts by itself when it is done.",
                    "Install now", "Later"))
            {
                // When the sampling installs updates, the window hands the update over and closes.
                if (InstallUpdate is { } consented)
                {
                    // The window closes before the update is handed over, so the install does not
                    // start under an open settings dialog.
                    Close();
                    consented(info);
                    return;
                }

                // Without a handler from the sampling, the install runs from this window. The
                // window closes only when the install reports no error.
                var result = await UpdateInstall.InstallAsync(info);
                if (result.Error is { } broke)
                {
                    UiTheme.Say(this, broke);
                    return;
                }

                Close();
            }
        }
        finally
        {
            // The hyperlink is enabled again on every path, even after Close.
            CheckNow.IsEnabled = true;
        }
    }

    private void CopyDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        var lines = new[]
        {
            "TORMERO " + SystemScanner.ToolVersion,
            $"OS: {Environment.OSVersion}",
            $"64-bit OS: {Environment.Is64BitOperatingSystem}",
            "Driver: " + _driver,
            "Settings: " + AppSettings.FilePath,
            "Logs: " + AppLog.Directory
        };
        try
        {
            Clipboard.SetText(string.Join(Environment.NewLine, lines));
            UiTheme.Say(this, "Diagnostics copied to the clipboard.");
        }
        catch (Exception ex)
        {
            UiTheme.Say(this, "Could not copy: " + ex.Message);
        }
    }

    /// <summary>
    /// Edition and licence: what this PC is licensed as, the key field and the activate/remove
    /// buttons.
    /// </summary>
    private void RefreshLicence()
    {
        var state = Licensing.Current;
        // Only an activated key counts as stored. It is what makes Remove possible and changes the
        // buy button's wording.
        var stored = state.Source == LicenceSource.Licence;
        LicenceHeadline.Text = state.Source switch
        {
            LicenceSource.Licence => "TORMERO " + Features.TierName(state.Tier) + " on this PC",
            LicenceSource.Trial => "TORMERO trial on this PC",
            LicenceSource.EarlyAdopter => "TORMERO Pro - thank you for being an early user",
            LicenceSource.Unenforced => "Every feature is included for now",
            _ => "TORMERO Free on this PC"
        };
        LicenceDetail.Text = state.Summary;
        // The pill names the edition; a trial says so, and the build with every feature shows none.
        var (editionText, editionColour) = state.Source switch
        {
            LicenceSource.Unenforced => ("", ""),
            LicenceSource.Trial => (L10n.T("Trial").ToUpperInvariant(), "#E6EDF1"),
            _ => state.Tier switch
            {
                Tier.Pro => ("PRO", "#39C6D9"),
                Tier.Technician => ("TECHNICIAN", "#B48EF0"),
                Tier.Business => ("BUSINESS", "#D8912A"),
                _ => ("FREE", "#37E0A0")
            }
        };
        // An empty edition text, which only the Unenforced source gives, hides the pill and skips
        // parsing the colour.
        EditionPill.Visibility = editionText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (editionText.Length > 0)
        {
            var colour = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(editionColour));
            EditionPill.BorderBrush = colour;
            EditionPillText.Foreground = colour;
            EditionPillText.Text = editionText;
            // The pill shows only colour and short text, so screen readers get an explicit name.
            System.Windows.Automation.AutomationProperties.SetName(EditionPill, "Edition: " + editionText.ToLowerInvariant());
        }
        BuyButton.Content = stored ? "Upgrade or add PCs" : "Buy TORMERO";
        RemoveButton.IsEnabled = stored;
    }

    private void Buy_Click(object sender, RoutedEventArgs e)
    {
        // The button's x:Name says which paywall sent the click. Any other sender, the About
        // page's button included, counts as "Settings".
        Paywall.Clicked((sender as FrameworkElement)?.Name switch
        {
            "RemoteBuy" => "Fleet",
            "DeliveryBuy" => "AlertDelivery",
            "CsvBuy" => "CsvLogging",
            _ => "Settings"
        });
        OpenPurchasePage();
    }

    /// <summary>Opens the purchase page in the browser.</summary>
    internal static void OpenPurchasePage()
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://vendor.example/purchase.html") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.Warn("could not open the purchase page: " + ex.Message);
        }
    }

    private void KeyBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            // Enter in the key box activates, the same as the button. Handled stops the key going
            // further.
            Activate_Click(sender, e);
            e.Handled = true;
        }
    }

    private void LicenceSays(string text, bool problem)
    {
        LicenceMessage.Text = text;
        LicenceMessage.SetResourceReference(TextBlock.ForegroundProperty,
            problem ? "WarningBrush" : "SuccessBrush");
        LicenceMessage.Visibility = Visibility.Visible;
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        var key = KeyBox.Text.Trim();
        // An empty key is caught here, before any call is made.
        if (key.Length == 0)
        {
            LicenceSays("Type or paste the licence key from your purchase e-mail first.", true);
            KeyBox.Focus();
            return;
        }
        ActivateButton.IsEnabled = false;
        ActivateButton.Content = "Activating...";
        string? error;
        // The button returns to "Activate" even when activation throws.
        try
        {
            error = await Licensing.ActivateAsync(key);
        }
        finally
        {
            ActivateButton.IsEnabled = true;
            ActivateButton.Content = "Activate";
        }
        if (error != null)
        {
            LicenceSays("The key was not activated: " + error + ".", true);
            return;
        }
        // The key is cleared only after a successful activation, so a failed one leaves it there
        // to correct.
        KeyBox.Clear();
        RefreshLicence();
        // The headline is refreshed first, and the rest of the window is told after, so listeners
        // that read Licensing.Current see the new state.
        LicenceChanged?.Invoke();
        LicenceSays(Licensing.Current.Summary, false);
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        // Checked before asking, so a PC without a stored key never gets the confirmation.
        if (Licensing.Current.Source != LicenceSource.Licence)
        {
            LicenceSays("There is no licence key on this PC.", true);
            return;
        }
        if (!UiTheme.Ask(this, "Remove the licence from this PC? Its seat is released, so the key can be activated on another PC.",
                "Remove licence", "Cancel"))
            return;
        RemoveButton.IsEnabled = false;
        string? error;
        try
        {
            // On error the licence stays as it was and the message names the reason.
            error = await Licensing.RemoveAsync();
        }
        finally
        {
            RemoveButton.IsEnabled = true;
        }
        if (error != null)
        {
            LicenceSays("The licence was not removed: " + error + ".", true);
            return;
        }
        RefreshLicence();
        LicenceChanged?.Invoke();
        LicenceSays("The licence was removed from this PC.", false);
    }
}
