/*
 * Handles several parts of the main window: port-scan detection over monitor snapshots, the
 * application detail panel with a SHA-256 lookup link, resource sampling and charts, LAN scanning,
 * and switching between views. DetectPortScans keeps per-address state in _scanWatch between
 * snapshots and reads its switches from _settings. ShowDetail stores _detailPath so that
 * RefreshDetail can show the same application again when a new list arrives. The filter handlers
 * re-render from the last snapshot in _last. The _scanning flag stops LAN scans from overlapping,
 * whether the scan comes from the button, the timer or the navigation.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using NetSentinel.Models;
using NetSentinel.Monitoring;
using static NetSentinel.Localization;
using Forms = System.Windows.Forms;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using RadioButton = System.Windows.Controls.RadioButton;
using MessageBox = System.Windows.MessageBox;
using WpfApp = System.Windows.Application;
using WpfCursors = System.Windows.Input.Cursors;

namespace NetSentinel;

/// <summary>
/// Traccia l'attività di rete per processo e gestisce il firewall.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Each remote address gets a time window of ScanWindow. Inside it, every inbound-looking TCP
    /// connection adds its local port to the address's port collection. Once the collection holds
    /// 12 or more ports and ScanQuiet has passed since the last alert, the address may be banned
    /// and a warning is published.
    /// </summary>
    private void DetectPortScans(MonitorSnapshot s)
    {
        if (!_settings.DetectPortScans)
        {
            return;
        }
        foreach (var c in s.Connections)
        {
            if (c.Protocol != Protocol.Tcp || c.Remote is null)
            {
                continue;
            }
            // A connection counts only if the local port is below 49152 and the remote port is
            // 49152 or higher. For example, remote port 51000 to local port 22 counts, while local
            // port 50000 to remote port 443 looks outgoing and is skipped.
            if (c.Local.Port >= 49152 || c.Remote.Port < 49152 || IPAddress.IsLoopback(c.Remote.Address))
            {
                continue; // sonda di scansione: chi attacca/scarica legge le SUE porte
            }
            var ip = c.Remote.Address.ToString();
            if (!_scanWatch.TryGetValue(ip, out var w))
            {
                // This check runs only when a new address arrives and more than 2000 are tracked.
                // The whole table is then dropped, so every window and last-alert time starts
                // over.
                if (_scanWatch.Count > 2000)
                {
                    _scanWatch.Clear(); // barra di sicurezza contro la memoria
                }
                w = new ScanWatch { Since = s.Time };
                _scanWatch[ip] = w;
            }
            // When the window has expired, the port collection restarts from this snapshot. Ports
            // seen earlier no longer count toward the 12.
            if (s.Time - w.Since > ScanWindow)
            {
                w.Since = s.Time;
                w.Ports.Clear();
            }
            w.Ports.Add(c.Local.Port);
            // The ports are not cleared after an alert. While the count stays at 12 or more,
            // another alert fires every time ScanQuiet has elapsed.
            if (w.Ports.Count >= 12 && s.Time - w.LastAlert > ScanQuiet)
            {
                w.LastAlert = s.Time;
                if (_settings.AutoBanScanners)
                {
                    BanScanner(c.Remote.Address);
                }
                Publish(new NetworkEvent(s.Time, T("AlertPortScan"), string.Empty,
                    Protocol.Tcp, c.Remote)
                {
                    Verb = T("AlertFrom"),
                    Suffix = " · " + string.Format(T("AlertPortsSuffix"), w.Ports.Count),
                    Warning = true,
                });
            }
        }
    }

    /// <summary>
    /// A null row returns early, leaving the panel and _detailPath as they were.
    /// </summary>
    private void ShowDetail(AppRow? app)
    {
        if (app is null)
        {
            return;
        }
        _detailPath = app.Path;
        DetailPanel.DataContext = app;

        DetailIcon.Source = app.Icon;
        DetailName.Text = app.Name;
        DetailPublisher.Text = app.Publisher.Length > 0 ? app.Publisher : "Editore sconosciuto";
        DetailVersion.Text = app.Version.Length > 0 ? app.Version : "—";
        DetailSignature.Text = app.SignatureText;
        // The colour is picked in this order: suspicious beats signed, and unsigned,
        // non-suspicious files get the orange brush.
        DetailSignature.Foreground = (Brush)FindResource(app.Suspicious ? "DangerBrush"
            : app.Signed ? "AllowBrush" : "OrangeBrush");
        DetailSockets.Text = app.Connections.ToString("N0");
        DetailTraffic.Text = app.Traffic;
        DetailPath.Text = app.Path;
        DetailToggleButton.Content = app.Blocked ? T("Unblock") : T("Block");
        DetailPanel.Visibility = Visibility.Visible;
    }

    private void RefreshDetail(List<AppRow> apps)
    {
        if (_detailPath is null)
        {
            return;
        }
        // The path is matched case-insensitively. If the application is no longer in the list, the
        // panel keeps its older values.
        var app = apps.FirstOrDefault(a => a.Path.Equals(_detailPath, StringComparison.OrdinalIgnoreCase));
        if (app is null)
        {
            return;
        }
        ShowDetail(app);
    }

    private void CloseDetail_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the path stops RefreshDetail from showing the panel again on the next update.
        _detailPath = null;
        DetailPanel.Visibility = Visibility.Collapsed;
        FirewallGrid.SelectedItem = null;
    }

    // ---------------------------------------------------------------- scheda

    private void VirusTotal_Click(object sender, RoutedEventArgs e)
    {
        if (DetailPanel.DataContext is not AppRow app)
        {
            return;
        }
        if (!File.Exists(app.Path))
        {
            MessageBox.Show(this, T("FileGone"), "VirusTotal", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // solo l'impronta viene inviata, mai il file
        string hash;
        // The file is streamed through SHA-256, and Convert.ToHexString turns the 32-byte digest
        // into 64 uppercase hex characters.
        using (var stream = File.OpenRead(app.Path))
        {
            hash = Convert.ToHexString(SHA256.HashData(stream));
        }
        DetailHash.Text = hash;
        // UseShellExecute opens the address in the default browser instead of trying to run it as
        // an executable.
        Process.Start(new ProcessStartInfo("https://www.virustotal.com/gui/file/" + hash) { UseShellExecute = true });
    }

    // ---------------------------------------------------------------- risorse

    private void SampleResources()
    {
        // Each call adds one sample to every history, updates the text readouts and redraws the
        // four charts.
        var sample = _resources.Read();
        Push(_cpuHistory, sample.CpuPercent);
        Push(_memHistory, sample.MemoryPercent);
        Push(_diskHistory, sample.DiskReadPerSec + sample.DiskWritePerSec);
        Push(_gpuHistory, sample.GpuPercent);

        CpuStat.Text = $"{sample.CpuPercent:0} %";
        MemStat.Text = FormatBytes(sample.MemoryUsedBytes);
        DiskReadStat.Text = FormatRate(sample.DiskReadPerSec);
        DiskWriteStat.Text = FormatRate(sample.DiskWritePerSec);
        GpuStat.Text = $"{sample.GpuPercent:0} %";
        GpuMemStat.Text = FormatBytes(sample.GpuMemoryBytes);

        // The floor sets the minimum top of each scale. With CPU history peaking at 3, the chart
        // scales to 10%, so small values do not fill the whole height. Disk uses 1 MiB/s as its
        // floor.
        CpuScale.Text = DrawResource(CpuCanvas, _cpuHistory, 10, v => $"{v:0}%");
        MemScale.Text = DrawResource(MemCanvas, _memHistory, 30, v => $"{v:0}%");
        DiskScale.Text = DrawResource(DiskCanvas, _diskHistory, 1024 * 1024, FormatRate);
        GpuScale.Text = DrawResource(GpuCanvas, _gpuHistory, 10, v => $"{v:0}%");
    }

    /// <summary>
    /// Disegna una traccia di una risorsa e ne restituisce il massimo sulla scala.
    /// </summary>
    private static string DrawResource(Canvas canvas, List<double> history, double floor,
        Func<double, string> label)
    {
        var width = canvas.ActualWidth;
        var height = canvas.ActualHeight;
        canvas.Children.Clear();

        // An empty history counts as 0, so the peak falls back to the floor. For history [2, 5, 4]
        // with floor 10, the peak is 10. For [2, 45] it is 45.
        var peak = Math.Max(floor, history.DefaultIfEmpty(0).Max());
        // If the canvas has not been laid out, or is smaller than 10 pixels, nothing is drawn. The
        // children were already cleared, and the scale label is still returned.
        if (width < 10 || height < 10)
        {
            return label(peak);
        }

        const double top = 6;
        // Points are drawn between 6 pixels below the top edge and 4 pixels above the bottom edge.
        var bottom = height - 4;
        var points = ToPoints(Smooth(history), width, top, bottom, peak);

        AddArea(canvas, points, bottom, ChartFill,
            (Brush)WpfApp.Current.FindResource("AccentBrush"), 1.5);

        return label(peak);
    }

    // ---------------------------------------------------------------- LAN

    private void ScanButton_Click(object sender, RoutedEventArgs e) => ScanLanAsync();

    private void AutoScan_Changed(object sender, RoutedEventArgs e)
    {
        // Turning auto-scan on also starts an immediate scan instead of waiting for the first
        // timer tick.
        if (AutoScan.IsChecked == true)
        {
            _lanTimer.Start();
            ScanLanAsync();
        }
        else
        {
            _lanTimer.Stop();
        }
    }

    private async Task ScanLanAsync()
    {
        // A scan already running, or no selected interface, makes the call return without doing
        // anything.
        if (_scanning || LanInterfaces.SelectedItem is not LanInterface iface)
        {
            return;
        }
        _scanning = true;
        ScanButton.IsEnabled = false;
        LanStatus.Text = T("ScanRunning");
        try
        {
            var found = await LanScanner.ScanAsync(iface);

            // I dispositivi visti contano anche negli scan successivi.
            var merged = new Dictionary<string, LanDevice>();
            foreach (var d in _lanDevices)
            {
                // Devices seen before are kept but marked offline. Any device found in this scan
                // replaces its entry in the loop below.
                merged[d.Ip] = d with { Online = false };
            }
            foreach (var d in found)
            {
                merged[d.Ip] = d;
            }

            // Devices are sorted by the fourth byte of their address, so one ending in 5 comes
            // before one ending in 20. LINQ's OrderBy is stable, so devices with equal bytes keep
            // their merge order.
            _lanDevices = merged.Values
                .OrderBy(d => IPAddress.Parse(d.Ip).GetAddressBytes()[3]).ToList();
            LanGrid.ItemsSource = _lanDevices;
            // The count shows only the devices reported online by this scan, not the kept offline
            // entries.
            LanStatus.Text = string.Format(T("LastScanStatus"), DateTime.Now.ToString("HH:mm:ss"), found.Count(d => d.Online));
        }
        catch (Exception ex)
        {
            // On failure, the previous device list and grid stay as they were.
            LanStatus.Text = T("ScanFailed") + ex.Message;
        }
        finally
        {
            // This runs on success and on failure, so the button is always enabled again and later
            // scans are allowed.
            _scanning = false;
            ScanButton.IsEnabled = true;
        }
    }

    // ---------------------------------------------------------------- UI

    private void SearchConnections_TextChanged(object sender, TextChangedEventArgs e)
        => RenderConnections();

    private void FirewallSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Before the first snapshot arrives there is nothing to filter. The force flag makes the
        // firewall list redraw even though the snapshot itself has not changed.
        if (_last is not null)
        {
            RenderFirewall(_last, force: true);
        }
    }

    private void FilterBlocked_Changed(object sender, RoutedEventArgs e)
    {
        if (_last is not null)
        {
            RenderFirewall(_last, force: true);
        }
    }

    /// <summary>
    /// Re-renders the traffic view from the last snapshot so the new filter text takes effect at
    /// once.
    /// </summary>
    private void MonitorFilter_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_last is not null)
        {
            RenderTraffic(_last);
        }
    }

    private void MonitorView_Checked(object sender, RoutedEventArgs e)
    {
        var graph = ViewGraph.IsChecked == true;
        var globe = ViewGlobe.IsChecked == true;
        // The globe view is built on the map, so choosing it also shows the map view.
        var map = ViewMap.IsChecked == true || globe;

        GraphDetail.Visibility = Visibility.Collapsed;
        GraphView.Visibility = graph ? Visibility.Visible : Visibility.Collapsed;
        MapView.Visibility = map ? Visibility.Visible : Visibility.Collapsed;
        GlobeHost.Visibility = globe ? Visibility.Visible : Visibility.Collapsed;
        // Nel globo non c'è spazio per gruppi, IP e contatori: mappa pulita con
        // solo la rotta, la sonata e le statistiche globali.
        MapCanvas.Visibility = globe ? Visibility.Collapsed : Visibility.Visible;
        // The column view appears only when neither the graph nor the map is selected.
        ColumnsView.Visibility = graph || map ? Visibility.Collapsed : Visibility.Visible;

        // The globe and the map stay active only while the Traffic section is also selected.
        SetGlobeShown(globe && NavTraffic.IsChecked == true);
        if (globe && _last is not null)
        {
            UpdateGlobeFlows();
        }
        SetMapActive(map && NavTraffic.IsChecked == true);
        Redraw();
    }

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        // The map and globe are turned off whenever a section other than Traffic is chosen.
        SetMapActive(sender == NavTraffic
            && (ViewMap.IsChecked == true || ViewGlobe.IsChecked == true));
        SetGlobeShown(sender == NavTraffic && ViewGlobe.IsChecked == true);
        // The radio button's Tag chooses which panel is visible. An unknown or missing tag hides
        // all of them.
        var tag = (sender as RadioButton)?.Tag as string;
        PanelTraffic.Visibility = tag == "traffic" ? Visibility.Visible : Visibility.Collapsed;
        PanelConnections.Visibility = tag == "connections" ? Visibility.Visible : Visibility.Collapsed;
        PanelFirewall.Visibility = tag == "firewall" ? Visibility.Visible : Visibility.Collapsed;
        if (tag != "firewall")
        {
            DetailPanel.Visibility = Visibility.Collapsed;
        }
        PanelLog.Visibility = tag == "log" ? Visibility.Visible : Visibility.Collapsed;
        PanelLan.Visibility = tag == "lan" ? Visibility.Visible : Visibility.Collapsed;
        PanelResources.Visibility = tag == "resources" ? Visibility.Visible : Visibility.Collapsed;
        PanelSettings.Visibility = tag == "settings" ? Visibility.Visible : Visibility.Collapsed;
        PanelBlocks.Visibility = tag == "blocks" ? Visibility.Visible : Visibility.Collapsed;
        PanelAssistant.Visibility = tag == "assistant" ? Visibility.Visible : Visibility.Collapsed;
        UpdateProLocks();

        if (tag == "log")
        {
            // Opening the alerts section resets the unread counter and restores the label and its
            // colour.
            _unread = 0;
            NavLog.Content = T("NavAlerts");
            NavLog.Foreground = (Brush)FindResource("TextBrush");
        }
        // The first visit to the LAN section starts a scan when no devices are known yet.
        if (tag == "lan" && _lanDevices.Count == 0)
        {
            ScanLanAsync();
        }
    }

    // ---------------------------------------------------------------- utilità

    private static void Push(List<double> history, double value)
    {
        // The history is kept at most 300 samples long by dropping the oldest sample after each
        // addition.
        history.Add(value);
        if (history.Count > 300)
        {
            history.RemoveAt(0);
        }
    }

    private static string FormatRate(double bytesPerSecond)
        => bytesPerSecond < 1 ? "—" : FormatBytes(bytesPerSecond) + "/s";

    private static string FormatBytes(double bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        var unit = 0;
        // The value is divided by 1024 until it drops below 1024 or reaches TB. For example, 1536
        // becomes "1.5 KB", 500 stays "500 B", and anything over 1024 TB is still shown in TB.
        while (bytes >= 1024 && unit < units.Length - 1)
        {
            bytes /= 1024;
            unit++;
        }
        return unit == 0 ? $"{bytes:0} B" : $"{bytes:0.0} {units[unit]}";
    }
}
