using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using NetSentinel.Firewall;
using NetSentinel.Map;
using NetSentinel.Models;
using NetSentinel.Monitoring;
using NetSentinel.Native;

namespace NetSentinel;

/// <summary>
/// The window's start and end: its state, the once-a-second poll that builds the snapshot every
/// view renders from, and the drawing helpers the views share.
/// </summary>
public partial class MainWindow
{
    // Timeline strip: the traffic area sits between y 4 and ChartBottom, the range track at
    // y 60, the time labels under it.
    private const double ChartBottom = 44;
    private const double StripHeight = 82;
    private const double LabelsY = 66;
    private const double HandleSize = 14;
    private const double EdgeGrab = 8;
    private const double LabelSpacing = 90;
    private const double DefaultWindowSeconds = 300;
    private const double MinWindowSeconds = 30;
    private const double MinPeakBytes = 1024;
    private const double HoverRadius = 14;
    private const int LogPageSize = 50;
    private const int MaxLogEntries = 2000;
    private const int MaxHistory = 500;
    private const int MaxListed = 60;
    private const int MaxGlobeTrails = 40;
    private const int WindowSnapshots = 60;
    private const string GlobeHostName = "tormero.local";

    // Settings lists
    private readonly ObservableCollection<ListEntry> _wlPrograms = new();
    private readonly ObservableCollection<ListEntry> _wlAddresses = new();
    private readonly ObservableCollection<ListEntry> _blockedPrograms = new();
    private readonly ObservableCollection<ListEntry> _blockedAddresses = new();
    private readonly ObservableCollection<ListEntry> _actions = new();

    // Connections, programs, blocks, alerts
    private readonly ObservableCollection<ConnectionRow> _connectionRows = new();
    /// <summary>
    /// Group keys are compared case-insensitively.
    /// </summary>
    private readonly HashSet<string> _collapsedGroups = new(StringComparer.OrdinalIgnoreCase);
    private readonly ObservableCollection<AppRow> _firewallRows = new();
    private readonly List<string> _firewallErrors = new();
    private string? _detailPath;
    private List<NetworkRule> _networkRules = new();
    private readonly DispatcherTimer _domainTimer = new() { Interval = TimeSpan.FromMinutes(10) };
    private readonly ObservableCollection<NetworkEvent> _logView = new();
    private int _logPage;
    private int _unread;
    private readonly List<NetworkEvent> _pending = new();
    /// <summary>
    /// Keys are image paths, compared case-insensitively, so a path seen in a different case is not
    /// reported as new.
    /// </summary>
    private readonly HashSet<string> _knownPrograms = new(StringComparer.OrdinalIgnoreCase);
    private TrayNotifier? _tray;
    private ToastHostWindow? _toastHost;
    private NetworkEvent? _graphAlert;

    // Traffic: session buckets, the last minute of per-connection samples, rate histories
    private readonly TrafficHistory _traffic = new();
    private readonly Queue<IReadOnlyList<TrafficSample>> _window = new();
    private readonly List<double> _downHistory = new();
    private readonly List<double> _upHistory = new();
    private readonly Dictionary<string, string> _barSignatures = new();
    private readonly TcpTrafficMeter _meter = new();
    private long _totalReceived, _totalSent;
    private DateTime _lastPoll;
    private bool _polling;

    // Timeline
    private bool _timelineTouched;
    private double _viewSeconds = DefaultWindowSeconds;
    private DateTime? _viewEnd;
    private TimelineDrag _drag;
    private double _dragX;
    private DateTime _dragEnd;
    private double _dragSeconds;

    // Map and globe
    private readonly List<MapEvent> _history = new();
    private readonly ObservableCollection<MapEvent> _historyView = new();
    private bool _historyDirty;
    private readonly DispatcherTimer _historySaveTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly DispatcherTimer _mapTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private readonly DispatcherTimer _publicIpTimer = new() { Interval = TimeSpan.FromMinutes(10) };
    private readonly List<MapFlow> _mapFlows = new();
    private readonly List<MapPulse> _pulses = new();
    private readonly List<System.Windows.Shapes.Path> _arcShapes = new();
    private readonly List<(CountryLabel Place, TextBlock Label)> _countryLabels = new();
    private readonly HashSet<string> _seenSockets = new();
    private System.Windows.Shapes.Path? _landPath;
    private Size _landSize;
    private ToggleButton? _followToggle;
    private Ellipse? _homeRing, _homeDot;
    private TextBlock? _homeIpText, _publicIpLabel, _hoverTitle, _hoverApp, _hoverMeta;
    private Border? _hoverCard;
    private (double Lat, double Lon)? _home;
    private string? _publicIp;
    private bool _mapActive, _mapFollow, _mapDragging;
    private double _mapZoom = 1, _mapU = 0.5, _mapV = 0.5, _mapClock;
    private Point _dragFrom;
    private bool _globeShown, _globeReady, _globeInitStarted;
    private string? _globeTexture;

    // Security, LAN, resources
    private readonly Dictionary<string, ScanWatch> _scanWatch = new();
    private List<LanDevice> _lanDevices = new();
    private readonly DispatcherTimer _lanTimer = new() { Interval = TimeSpan.FromMinutes(2) };
    private bool _scanning;
    private readonly SystemResources _resources = new();
    private readonly List<double> _cpuHistory = new(), _memHistory = new(), _diskHistory = new(), _gpuHistory = new();

    private readonly DispatcherTimer _pollTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private int _ticks;
    private bool _exiting;

    public MainWindow()
    {
        _settings = AppSettings.Load();
        _firewall = new WfpFirewall();
        _store = new RuleStore();
        _rules = _store.Load();
        _log = new ObservableCollection<NetworkEvent>();
        InitializeComponent();

        LogList.ItemsSource = _logView;
        LanInterfaces.ItemsSource = LanScanner.Interfaces();
        LanInterfaces.SelectedIndex = 0;
        _lanTimer.Tick += (_, _) => _ = ScanLanAsync();
        // _window starts with one empty entry.
        _window.Enqueue(Array.Empty<TrafficSample>());

        // The firewall is a Pro feature: the engine opens, and the saved program rules return,
        // only with a licence.
        if (License.IsPro) OpenFirewall();
        InitNetworkRules();
        InitMap();
        InitAssistantChat();
        ShowAllSettings();
        if (_settings.LogEnabled && License.IsPro) ActivityLog.Start(_settings.LogRetentionDays);
        if (OperatingSystem.IsWindows())
        {
            // A failed toast registration is only logged; monitoring starts anyway.
            try { ToastActions.Register(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            { TrayNotifier.Log("toast actions not registered: " + ex.Message); }
        }

        _tray = new TrayNotifier();
        _tray.OpenRequested += ShowFromTray;
        _tray.Activated += () => { ShowFromTray(); ShowAlerts(); };
        _tray.ExitRequested += () => { _exiting = true; Close(); };

        NavTraffic.IsChecked = true;
        ViewGraph.IsChecked = true;
        RefreshLogPage();

        _pollTimer.Tick += async (_, _) => await PollAsync();
        Loaded += OnLoaded;
        Closing += OnClosing;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Started at logon (AutoStart), the window waits in the tray.
        if (Environment.GetCommandLineArgs().Contains("--minimized")) Hide();
        // The timer's first tick comes a second later. If this first poll is still running by
        // then, the _polling guard drops that tick.
        _pollTimer.Start();
        await PollAsync();
        // The licence refresh waits until the first snapshot is on screen.
        await License.RefreshIfDueAsync(LicenseHttp);
        RefreshLicenseStatus();
    }

    private void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>Closing the window keeps the monitor in the tray; the tray's Exit ends it.</summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Unless the tray's Exit set _exiting, closing only hides the window and monitoring goes
        // on.
        if (!_exiting)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        // Every timer is stopped first, so no tick runs against the closed firewall or disposed
        // resources during or after shutdown.
        _pollTimer.Stop();
        _mapTimer.Stop();
        _publicIpTimer.Stop();
        _historySaveTimer.Stop();
        _lanTimer.Stop();
        _domainTimer.Stop();
        SaveMapHistory();
        _firewall.Close();
        _toastHost?.Close();
        _tray?.Dispose();
        _resources.Dispose();
        ActivityLog.Stop();
    }

    /// <summary>Fills every settings control from the saved settings without running their handlers.</summary>
    private void ShowAllSettings()
    {
        // Handlers wired to these controls check _loadingSettings. The flag keeps the fill from
        // saving settings or re-entering Language_Changed, and finally clears it even if a Show
        // method throws.
        _loadingSettings = true;
        try
        {
            ShowAiSettings();
            ShowAutoStart();
            ShowHardeningSettings();
            ShowLogSettings();
            ShowToastSettings();
            ShowListsSettings();
            ShowLicense();
            NotifyActivitySetting.IsChecked = _settings.NotifyNewActivity;
            SystemNotifySetting.IsChecked = _settings.SystemNotifications;
            WarnUnsignedSetting.IsChecked = _settings.WarnUnsigned;
            BlockUnsignedSetting.IsChecked = _settings.BlockUnsigned;
            DetectScansSetting.IsChecked = _settings.DetectPortScans;
            HostNamesSetting.IsChecked = _settings.ShowHostNames;
            AddrNames.IsChecked = AddrNamesT.IsChecked = _settings.ShowHostNames;
            AddrIp.IsChecked = AddrIpT.IsChecked = !_settings.ShowHostNames;
            LanguageBox.SelectedIndex = Localization.Current == Localization.Italian ? 1 : 0;
        }
        finally { _loadingSettings = false; }
    }

    // ---------------------------------------------------------------- poll

    /// <summary>
    /// Once a second: reads the sockets and their traffic off the UI thread, then brings every
    /// view, detector and queue up to date with the new snapshot.
    /// </summary>
    private async Task PollAsync()
    {
        // PollAsync is re-entered from the one-second timer and from OnLoaded. While a poll is
        // still awaiting, later ticks return here and are dropped rather than queued. This also
        // means TakeSnapshot never runs twice at once, so _meter, _lastPoll and the running totals
        // it changes off the UI thread need no lock.
        if (_polling) return;
        _polling = true;
        try
        {
            // The string dictionary is read here, on the window's thread.
            var idleName = Localization.T("ProcSystemIdle");
            var s = await Task.Run(() => TakeSnapshot(idleName));
            // This is read before _last is overwritten, so only the very first snapshot counts as
            // the start-up baseline for DetectNewActivity.
            bool first = _last is null;
            _last = s;
            _traffic.Add(s.Time, s.DownloadBytesPerSec, s.UploadBytesPerSec);
            Push(_downHistory, s.DownloadBytesPerSec);
            Push(_upHistory, s.UploadBytesPerSec);
            // The queue keeps at most WindowSnapshots entries. At one poll a second, 60 entries
            // are the last minute the columns rank. The empty entry from the constructor is
            // dropped once 60 real snapshots are in.
            _window.Enqueue(s.Traffic);
            while (_window.Count > WindowSnapshots) _window.Dequeue();

            DetectNewActivity(s, first);
            DetectPortScans(s);
            RenderTraffic(s);
            if (PanelConnections.Visibility == Visibility.Visible) RenderConnections();
            RenderFirewall(s);
            UpdateMapFlows(s);
            SampleResources();
            ProcessDecisions();
            FlushNotifications();
            ExpireScanBans();
            // The Security log is read every half minute, not every second.
            if (_ticks++ % 30 == 0) await CheckBruteForceAsync();
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or IOException)
        {
            TrayNotifier.Log("poll failed: " + ex.Message);
        }
        finally { _polling = false; }
    }

    /// <summary>The sockets with their owning programs, and the bytes each TCP connection moved since the last poll.</summary>
    private MonitorSnapshot TakeSnapshot(string idleName)
    {
        var now = DateTime.Now;
        var owners = new Dictionary<int, (string Name, string Path)>();
        var connections = new List<ConnectionInfo>();
        foreach (var socket in SocketTable.Read())
        {
            // The owner is looked up once per PID per snapshot, so a process with many sockets is
            // opened only once each poll.
            if (!owners.TryGetValue(socket.Pid, out var owner)) owners[socket.Pid] = owner = OwnerOf(socket.Pid, idleName);
            connections.Add(new ConnectionInfo(socket.Pid, owner.Name, owner.Path, socket.Protocol, socket.State, socket.Local, socket.Remote));
        }
        var traffic = _meter.Sample(connections);
        // Totals accumulate over the session, while down and up are only the bytes moved since the
        // last poll.
        long down = traffic.Sum(t => t.BytesDown), up = traffic.Sum(t => t.BytesUp);
        _totalReceived += down;
        _totalSent += up;
        // The first poll has no previous time, so it counts as one second. Later gaps are floored
        // at 0.2 s, so a short or backward clock step cannot divide by zero or blow up the rate.
        // For example, 5000 bytes after a 0.05 s gap reads as 25000 B/s, not 100000.
        var seconds = _lastPoll == default ? 1 : Math.Max(0.2, (now - _lastPoll).TotalSeconds);
        _lastPoll = now;
        return new MonitorSnapshot(now, connections, down / seconds, up / seconds, _totalReceived, _totalSent, traffic);
    }

    private static (string Name, string Path) OwnerOf(int pid, string idleName)
    {
        // PID 0 and PID 4 are named directly and never opened as processes. Their empty path makes
        // DetectNewActivity skip them.
        if (pid == 0) return (idleName, string.Empty);
        if (pid == 4) return ("System", string.Empty);
        try
        {
            using var process = Process.GetProcessById(pid);
            return (process.ProcessName, Kernel32.GetImagePath(pid));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // The process may have exited between reading the socket table and this lookup. It
            // then shows as "PID n" with an empty path, which keeps it out of new-activity
            // detection.
            return ("PID " + pid, string.Empty);
        }
    }

    /// <summary>
    /// A program's first connection to the outside in this session is new activity. What is
    /// already connected when the monitor starts is taken as known.
    /// </summary>
    private void DetectNewActivity(MonitorSnapshot s, bool first)
    {
        foreach (var c in s.Connections)
        {
            // Listeners (no remote), programs with no known path, loopback and unspecified remotes
            // never count as activity to the outside.
            if (c.Remote is null || c.ProcessPath.Length == 0 || IPAddress.IsLoopback(c.Remote.Address)
                || c.Remote.Address.Equals(IPAddress.Any) || c.Remote.Address.Equals(IPAddress.IPv6Any)) continue;
            // Add must run before the first-snapshot check. On the first poll every program is
            // still recorded as known, just not logged. Swapping the two tests would leave
            // start-up programs unknown and log them on the next poll.
            if (!_knownPrograms.Add(c.ProcessPath) || first) continue;
            AddLog(new NetworkEvent(s.Time, c.ProcessName, c.ProcessPath, c.Protocol, c.Remote));
        }
    }

    // ---------------------------------------------------------------- traffic views

    /// <summary>Rates now, the graph or the columns (whichever is shown), and the timeline.</summary>
    private void RenderTraffic(MonitorSnapshot s)
    {
        TrafficNow.Text = $"↓ {FormatRate(s.DownloadBytesPerSec)}   ↑ {FormatRate(s.UploadBytesPerSec)}   Σ ↓ {FormatBytes(s.TotalReceived)} ↑ {FormatBytes(s.TotalSent)}";
        if (PanelTraffic.Visibility != Visibility.Visible) return;
        if (GraphView.Visibility == Visibility.Visible) Redraw();
        if (ColumnsView.Visibility != Visibility.Visible) return;

        // The columns rank the last minute by bytes moved: programs, countries, addresses.
        var samples = _window.SelectMany(t => t).ToList();
        var query = MonitorFilter.Text.Trim();
        SetBars(AppBars, "apps", Bars(samples.GroupBy(t => t.Connection.ProcessPath, StringComparer.OrdinalIgnoreCase),
            g => (g.First().Connection.ProcessName, IconFor(g.Key), string.Empty), query));
        SetBars(CountryBars, "countries", Bars(samples.Where(t => t.Connection.Remote is not null).GroupBy(t => CountryPath(t.Connection)),
            g => (CountryLabel(g.First().Connection), IconFor(g.Key), string.Empty), query));
        SetBars(HostBars, "hosts", Bars(samples.Where(t => t.Connection.Remote is not null).GroupBy(t => t.Connection.Remote.Address.ToString()),
            g => (DisplayIp(g.Key), FlagOf(g.Key), g.Key), query));
    }

    private static List<BarRow> Bars(IEnumerable<IGrouping<string, TrafficSample>> groups,
        Func<IGrouping<string, TrafficSample>, (string Label, ImageSource? Icon, string Ip)> describe, string query)
    {
        // Groups are ranked by down plus up bytes over the whole minute in _window.
        var totals = groups.Select(g => (Group: g, Bytes: g.Sum(Total))).OrderByDescending(g => g.Bytes).ToList();
        // The peak is taken before the text filter, so filtered rows keep their width relative to
        // the overall top group. The floor of 1 avoids dividing by zero when nothing moved.
        var peak = Math.Max(1, totals.Select(t => t.Bytes).DefaultIfEmpty(0).Max());
        // A group's row matches the filter by label, case-insensitively, or by raw IP. Only the
        // top 12 matches are shown.
        return totals
            .Select(t => (Row: describe(t.Group), t.Bytes))
            .Where(t => query.Length == 0 || t.Row.Label.Contains(query, StringComparison.OrdinalIgnoreCase) || t.Row.Ip.Contains(query))
            .Take(12)
            .Select(t => new BarRow(t.Row.Label, FormatBytes(t.Bytes), 100.0 * t.Bytes / peak, t.Row.Icon) { Ip = t.Row.Ip })
            .ToList();
    }

    private void TrafficCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => Redraw();

    /// <summary>
    /// The traffic graph for the chosen range (down and up as areas, alerts as dots that open
    /// their detail), then the timeline under it.
    /// </summary>
    private void Redraw()
    {
        if (_last is null) return;
        double width = TrafficCanvas.ActualWidth, height = TrafficCanvas.ActualHeight;
        TrafficCanvas.Children.Clear();
        if (width > 40 && height > 40)
        {
            const double top = 16;
            var bottom = height - 18;
            // One sample is taken per 6 pixels, with at least 2 so ToPoints always has a step. For
            // example, a 600-px canvas asks for 100 values.
            int bars = Math.Max(2, (int)(width / 6));
            var (down, up) = _traffic.Resample(ViewStart, ViewEnd, bars);
            // The scale never drops below MinPeakBytes, so a nearly idle range is not stretched to
            // full height.
            var peak = Math.Max(MinPeakBytes, Math.Max(down.DefaultIfEmpty(0).Max(), up.DefaultIfEmpty(0).Max()));
            AddArea(TrafficCanvas, ToPoints(down, width, top, bottom, peak), bottom,
                (Brush)FindResource("DownAreaBrush"), (Brush)FindResource("DownBrush"), 1.5);
            AddArea(TrafficCanvas, ToPoints(up, width, top, bottom, peak), bottom,
                (Brush)FindResource("UpAreaBrush"), (Brush)FindResource("UpBrush"), 1.5);
            AddText(TrafficCanvas, FormatRate(peak), 4, 0, 10);
            AddText(TrafficCanvas, ViewStart.ToString("HH:mm:ss"), 4, bottom + 2, 10);
            AddText(TrafficCanvas, ViewEnd.ToString("HH:mm:ss"), width - 52, bottom + 2, 10);

            // A span of at least one second keeps the dot positions finite when the range
            // collapses.
            var span = Math.Max(1, (ViewEnd - ViewStart).TotalSeconds);
            // At most 200 alert dots are drawn for one range.
            foreach (var alert in _log.Where(a => a.Time >= ViewStart && a.Time <= ViewEnd).Take(200))
            {
                var dot = new Ellipse
                {
                    Width = 10, Height = 10, Cursor = Cursors.Hand, ToolTip = $"{alert.ProcessName} {alert.Verb} {alert.Remote}",
                    Fill = (Brush)FindResource(alert.Warning ? "DangerBrush" : "OrangeBrush"),
                };
                dot.MouseLeftButtonUp += (_, _) => ShowGraphDetail(alert);
                // The -5 centres the 10-px dot on the alert's time.
                Canvas.SetLeft(dot, (alert.Time - ViewStart).TotalSeconds / span * width - 5);
                Canvas.SetTop(dot, top - 12);
                TrafficCanvas.Children.Add(dot);
            }
        }
        DrawTimeline();
    }

    /// <summary>An area under a line: filled to the baseline, stroked along the values.</summary>
    private static void AddArea(Canvas canvas, PointCollection points, double bottom, Brush fill, Brush stroke, double thickness)
    {
        // A polygon or line needs two points, so a single value draws nothing.
        if (points.Count < 2) return;
        // Two baseline points under the last and first values close the shape, so the fill reaches
        // down to bottom.
        var area = new PointCollection(points) { new Point(points[^1].X, bottom), new Point(points[0].X, bottom) };
        canvas.Children.Add(new Polygon { Points = area, Fill = fill });
        canvas.Children.Add(new Polyline { Points = points, Stroke = stroke, StrokeThickness = thickness });
    }

    private static void AddText(Canvas canvas, string text, double x, double y, double fontSize)
    {
        var label = new TextBlock { Text = text, FontSize = fontSize, Foreground = MutedInkBrush };
        Canvas.SetLeft(label, x);
        Canvas.SetTop(label, y);
        canvas.Children.Add(label);
    }

    /// <summary>Spreads the values over the width; the peak reaches top, zero sits on bottom.</summary>
    private static PointCollection ToPoints(IReadOnlyList<double> values, double width, double top, double bottom, double peak)
    {
        var points = new PointCollection(values.Count);
        // With one value the step is 0 and the point sits at x 0.
        var step = values.Count > 1 ? width / (values.Count - 1) : 0;
        // Values above peak are clamped to top. For example, with top 16, bottom 100 and peak
        // 1024, a value of 512 lands at y 58.
        for (int i = 0; i < values.Count; i++)
            points.Add(new Point(i * step, bottom - Math.Min(1, values[i] / peak) * (bottom - top)));
        return points;
    }

    /// <summary>A three-point moving average, so one-second spikes do not dominate the curve.</summary>
    private static List<double> Smooth(List<double> history)
    {
        var smooth = new List<double>(history.Count);
        for (int i = 0; i < history.Count; i++)
        {
            // At the edges only two values are averaged. For example, [0, 9, 0] becomes [4.5, 3,
            // 4.5].
            int from = Math.Max(0, i - 1), to = Math.Min(history.Count - 1, i + 1);
            double sum = 0;
            for (int j = from; j <= to; j++) sum += history[j];
            smooth.Add(sum / (to - from + 1));
        }
        return smooth;
    }

    private static long Total(TrafficSample t) => t.BytesDown + t.BytesUp;

    // ---------------------------------------------------------------- helpers

    /// <summary>Private, shared, link-local and unique-local addresses: this machine's own networks.</summary>
    private static bool IsLocalNetwork(IPAddress address)
    {
        // IPv4-mapped IPv6 addresses are unwrapped first, so the IPv4 ranges below apply to them.
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        // For IPv6, masking the first byte with 0xFE and comparing to 0xFC matches both fc and fd,
        // the unique-local block.
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || (address.GetAddressBytes()[0] & 0xFE) == 0xFC;
        var b = address.GetAddressBytes();
        // The ranges are 10/8, 172.16–31, 192.168, link-local 169.254, and the shared
        // 100.64–100.127 space.
        return b[0] == 10
            || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168)
            || (b[0] == 169 && b[1] == 254)
            || (b[0] == 100 && b[1] >= 64 && b[1] <= 127);
    }

    private static readonly Dictionary<int, string> Services = new()
    {
        [20] = "FTP", [21] = "FTP", [22] = "SSH", [23] = "Telnet", [25] = "SMTP", [53] = "DNS", [67] = "DHCP", [68] = "DHCP",
        [80] = "HTTP", [110] = "POP3", [123] = "NTP", [135] = "RPC", [137] = "NetBIOS", [138] = "NetBIOS", [139] = "NetBIOS",
        [143] = "IMAP", [161] = "SNMP", [389] = "LDAP", [443] = "HTTPS", [445] = "SMB", [465] = "SMTPS", [587] = "SMTP",
        [636] = "LDAPS", [853] = "DoT", [993] = "IMAPS", [995] = "POP3S", [1900] = "SSDP", [3306] = "MySQL",
        [3389] = "RDP", [5353] = "mDNS", [5355] = "LLMNR", [5432] = "PostgreSQL", [5985] = "WinRM", [5986] = "WinRM",
        [8080] = "HTTP", [8443] = "HTTPS",
    };

    /// <summary>The well-known service of the remote port (the local one for a listener); empty when none.</summary>
    private static string ServiceName(ConnectionInfo c)
    {
        // The remote port wins when both ports are known services. A listener has no remote, so
        // its local port is used.
        if (c.Remote is not null && Services.TryGetValue(c.Remote.Port, out var remote)) return remote;
        return Services.TryGetValue(c.Local.Port, out var local) ? local : string.Empty;
    }

    /// <summary>Selects the item whose text is the number; the first item when none is.</summary>
    private static void SelectItem(ComboBox box, int value)
    {
        var match = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Content as string == value.ToString());
        box.SelectedItem = match ?? box.Items.OfType<ComboBoxItem>().FirstOrDefault();
    }

    private static SolidColorBrush Frozen(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // A frozen brush is immutable, so it can be shared as a static across controls and
        // threads.
        brush.Freeze();
        return brush;
    }

    /// <summary>Opens the filtering engine and puts the saved program rules back; a failure is kept for the summary.</summary>
    private void OpenFirewall()
    {
        try
        {
            _firewall.Open();
            // Earlier errors are cleared only once the engine opens. If Open throws, the old
            // messages stay alongside the new one.
            _firewallErrors.Clear();
            // Blocked rules are re-applied from a copied list. A direction of "in" or "out" passes
            // false for the other flag; any other value passes true for both.
            foreach (var rule in _rules.Where(r => r.Blocked).ToList())
                _firewall.SetAppDirection(rule.Path, rule.Direction != "out", rule.Direction != "in", true);
        }
        catch (InvalidOperationException ex)
        {
            _firewallErrors.Add(ex.Message);
            TrayNotifier.Log("firewall not opened: " + ex.Message);
        }
        // The firewall view is re-rendered at once, so the summary shows the outcome without
        // waiting for the next poll.
        if (_last is not null) RenderFirewall(_last, true);
    }

    /// <summary>After a block changes: the settings lists and the blocks view show the new state.</summary>
    private void UpdateSystemSummaries()
    {
        RefreshLists();
        UpdateBlocksEmpty();
    }

    // ---------------------------------------------------------------- handlers the window adds

    private void FirewallGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (FirewallGrid.SelectedItem is AppRow app) ShowDetail(app);
    }

    private void BlockUnsigned_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingSettings) return;
        if (BlockUnsignedSetting.IsChecked == true && !License.IsPro)
        {
            // Setting IsChecked raises the changed event again. The flag makes that nested call
            // return, so the revert neither saves nor shows the prompt twice.
            _loadingSettings = true;
            try { BlockUnsignedSetting.IsChecked = false; } finally { _loadingSettings = false; }
            ShowProRequired(Localization.T("ProBodyFirewall"));
            return;
        }
        _settings.BlockUnsigned = BlockUnsignedSetting.IsChecked == true;
        _settings.Save();
    }

    private void WarnUnsigned_Changed(object sender, RoutedEventArgs e) =>
        SaveSetting(() => _settings.WarnUnsigned = WarnUnsignedSetting.IsChecked == true);

    private void NotifyNewActivity_Changed(object sender, RoutedEventArgs e) =>
        SaveSetting(() => _settings.NotifyNewActivity = NotifyActivitySetting.IsChecked == true);

    private void SystemNotifications_Changed(object sender, RoutedEventArgs e) =>
        SaveSetting(() => _settings.SystemNotifications = SystemNotifySetting.IsChecked == true);

    private void DetectPortScans_Changed(object sender, RoutedEventArgs e) =>
        SaveSetting(() => _settings.DetectPortScans = DetectScansSetting.IsChecked == true);

    private void SaveSetting(Action change)
    {
        if (_loadingSettings) return;
        change();
        _settings.Save();
    }

    /// <summary>Switches the string dictionary and redraws what the code wrote in the old language.</summary>
    private void Language_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingSettings || LanguageBox.SelectedItem is not ComboBoxItem { Tag: string code }) return;
        _settings.Language = code;
        _settings.Save();
        Localization.Apply(code);
        // This re-sets LanguageBox.SelectedIndex, which raises this handler again.
        // _loadingSettings, set inside ShowAllSettings, makes that call return.
        ShowAllSettings();
        RefreshLogPage();
        NavLog.Content = _unread > 0 ? $"{Localization.T("NavAlerts")} ({_unread})" : Localization.T("NavAlerts");
        _barSignatures.Clear();
        if (_last is not null)
        {
            RenderFirewall(_last, true);
            RenderConnections();
            RenderTraffic(_last);
        }
    }
}
