/*
 * Builds a compact JSON digest of the last day's activity for the assistant, keeps the auto-start
 * toggle in line with the real setting, and drives a WebView2-hosted globe page. It also fills a
 * detail panel for a selected alert, with block, kill and lookup actions, and bans addresses with
 * repeated failed remote logons. The globe code shares _globeShown, _globeReady and
 * _globeInitStarted: SetGlobeShown starts EnsureGlobeAsync, which navigates to the page. Its
 * NavigationCompleted handler calls OnGlobePageReadyAsync, which sets _globeReady and calls init
 * before any update can run. The detail buttons act on whatever alert _graphAlert holds.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using NetSentinel.Models;
using NetSentinel.Monitoring;
using NetSentinel.Firewall;
using NetSentinel.Map;
using Microsoft.Win32;
using NetSentinel.Native;
using System.Net.Sockets;

namespace NetSentinel
{
    public partial class MainWindow : Window
    {
        // ---------- Assistant context (summarize, don't dump) ----------

        /// <summary>
        /// Distill the last 24h of activity into a compact JSON digest. Sending the raw
        /// connection log would spend tens of thousands of tokens a day and drown the
        /// signal; the model only needs to know what stands out.
        /// </summary>
        private string BuildAssistantContext()
        {
            // The window is local time, 24 hours back from now. The filtered list is built once,
            // so the later counts don't walk _log again.
            var since = DateTime.Now.AddHours(-24);
            var day = _log.Where(a => a.Time >= since).ToList();

            // Events with a null ProcessPath are pooled under the empty key. Only the 15 busiest
            // paths are kept, and each takes its name from its first event.
            var apps = day.GroupBy(a => a.ProcessPath ?? "")
                .OrderByDescending(g => g.Count()).Take(15)
                .Select(g => new
                {
                    name = g.First().ProcessName,
                    path = g.Key,
                    connections = g.Count(),
                    warnings = g.Count(a => a.Warning)
                }).ToList();

            // Remotes with no lookup result are pooled as "unknown". The number of countries kept
            // is ChatHistoryTurns.
            var countries = day.Where(a => a.Remote is not null)
                .GroupBy(a => GeoService.Lookup(a.Remote!.Address)?.Name ?? "unknown")
                .OrderByDescending(g => g.Count()).Take(ChatHistoryTurns)
                .Select(g => new { country = g.Key, connections = g.Count() }).ToList();

            // Every event is a candidate, not only warnings; the first MaxListed in _log order are
            // kept, and flag carries the warning bit. blockedApp is true when any blocked rule's
            // path matches the event's path, ignoring case.
            var alerts = day.Take(MaxListed)
                .Select(a => new
                {
                    time = a.Time.ToString("HH:mm:ss"),
                    app = a.ProcessName,
                    path = a.ProcessPath,
                    remote = a.Remote?.ToString(),
                    flag = a.Warning,
                    blockedApp = _rules.Any(r => r.Blocked
                        && r.Path.Equals(a.ProcessPath, StringComparison.OrdinalIgnoreCase))
                }).ToList();

            // Taken from the latest snapshot, or nothing when there is none yet. The list keeps
            // the 20 processes with the most sockets and up to five remote endpoints each.
            var live = (_last?.Connections ?? Array.Empty<ConnectionInfo>())
                .GroupBy(c => c.ProcessPath).OrderByDescending(g => g.Count()).Take(20)
                .Select(g => new
                {
                    name = g.First().ProcessName,
                    path = g.Key,
                    sockets = g.Count(),
                    remotes = g.Where(c => c.Remote is not null).Take(5)
                               .Select(c => c.Remote!.ToString()).ToList()
                }).ToList();

            var blocked = _rules.Where(r => r.Blocked).Select(r => r.Path).ToList();

            // The anonymous property names become the JSON keys the assistant sees.
            var digest = new
            {
                asOf = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                last24h = new { events = day.Count, warnings = day.Count(a => a.Warning) },
                topApps = apps,
                topCountries = countries,
                recentAlerts = alerts,
                liveConnections = live,
                blockedApps = blocked
            };
            return JsonSerializer.Serialize(digest);
        }

        // ---------- Settings view ----------

        private void ShowAutoStart()
        {
            AutoStartSetting.IsChecked = AutoStart.IsEnabled();
        }

        private void AutoStart_Changed(object sender, RoutedEventArgs e)
        {
            // Setting IsChecked in code raises this handler again; the flag makes that nested call
            // return at once.
            if (_loadingSettings) return;
            bool want = AutoStartSetting.IsChecked == true;
            string message = want ? AutoStart.Enable().Message : AutoStart.Disable().Message;

            // Trust the registry, not the toggle.
            bool actual = AutoStart.IsEnabled();
            // If the user checks the box and Enable fails, IsEnabled stays false. The box is then
            // set back to unchecked and the warning shows the failure message.
            if (actual == want) return;
            _loadingSettings = true;
            try { AutoStartSetting.IsChecked = actual; }
            finally { _loadingSettings = false; }
            MessageBox.Show(this, string.Format(Localization.T("AutoStartFailed"), message),
                "Tormero", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // ---------- Globe ----------

        private void SetGlobeShown(bool shown)
        {
            // Recorded first, because PushGlobeData and OnGlobePageReadyAsync read it to decide
            // whether to draw.
            _globeShown = shown;
            if (!shown)
            {
                // Park the renderer so it is not drawing frames nobody sees.
                _ = RunGlobeScriptAsync("window.tormero && window.tormero.pause(true);");
                return;
            }

            // Only the first call initializes. Until the page is ready, the pause and push below
            // do nothing, and OnGlobePageReadyAsync pushes data itself once loading ends.
            _ = EnsureGlobeAsync();
            _ = RunGlobeScriptAsync("window.tormero && window.tormero.pause(false);");
            PushGlobeData();
        }

        private async Task EnsureGlobeAsync()
        {
            // Set before the first await, so a second call during startup cannot start another
            // initialization. A failed start leaves it set, so there is no retry.
            if (_globeInitStarted) return;
            _globeInitStarted = true;

            // The loader stays up until the page posts "globe-ready".
            GlobeLoader.Visibility = Visibility.Visible;
            GlobeWeb.Visibility = Visibility.Collapsed;

            try
            {
                Directory.CreateDirectory(GlobeUserData);
                var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: GlobeUserData);
                await GlobeWeb.EnsureCoreWebView2Async(environment);

                var web = GlobeWeb.CoreWebView2;
                web.Settings.AreDefaultContextMenusEnabled = false;
                web.Settings.AreDevToolsEnabled = false;
                web.Settings.IsStatusBarEnabled = false;
                // The page and texture URLs below use the host tormero.local. They resolve through
                // this mapping when GlobeHostName names that host.
                web.SetVirtualHostNameToFolderMapping(
                    GlobeHostName, GlobeFolder, CoreWebView2HostResourceAccessKind.Allow);

                web.WebMessageReceived += (_, args) =>
                {
                    string message = args.TryGetWebMessageAsString();
                    // Any message other than the ready signal is logged.
                    if (message == "globe-ready")
                    {
                        GlobeWeb.Visibility = Visibility.Visible;
                        GlobeLoader.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        TrayNotifier.Log("globe page: " + message);
                    }
                };

                // Drawing starts only once the page reports completion.
                web.NavigationCompleted += async (_, args) =>
                {
                    try
                    {
                        // This is an async lambda on an event, so exceptions are caught here
                        // rather than left to escape the handler.
                        if (args.IsSuccess) await OnGlobePageReadyAsync();
                        else TrayNotifier.Log($"globe page not loaded: {args.WebErrorStatus}");
                    }
                    catch (Exception ex) { TrayNotifier.Log("globe page ready failed: " + ex.Message); }
                };

                // The shell is served from the virtual host.
                web.Navigate("https://tormero.local/dashboard.html");
            }
            catch (Exception ex)
            {
                TrayNotifier.Log("globe not started: " + ex.Message);
            }
        }

        private async Task OnGlobePageReadyAsync()
        {
            // Must be set before the scripts below, or RunGlobeScriptAsync would skip them.
            _globeReady = true;
            // A texture chosen earlier is kept; the bundled one is used only when none is set.
            _globeTexture ??= "https://tormero.local/earth-texture.jpg";
            await RunGlobeScriptAsync(
                "window.tormero.init(" + JsonSerializer.Serialize(_globeTexture) + ");");
            // Covers the globe being hidden while the page was loading.
            if (!_globeShown) await RunGlobeScriptAsync("window.tormero.pause(true);");
            PushGlobeData();
        }

        private void GlobeHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            _ = RunGlobeScriptAsync("window.tormero && window.tormero.resize && window.tormero.resize();");
        }

        /// <summary>Keeps the name for the call sites; the actual work is one push to JS.</summary>
        private void UpdateGlobeFlows()
        {
            PushGlobeData();
        }

        /// <summary>
        /// Sends trails, markers, labels, totals, the traffic graph and the home
        /// location to the globe page in one update.
        /// </summary>
        private void PushGlobeData()
        {
            // Nothing is sent while the globe is hidden or the page has not finished init.
            if (!_globeShown || !_globeReady) return;

            var now = DateTime.Now;
            // Trails keep history entries still within TrailLife whose country has a centroid, the
            // first MaxGlobeTrails in _history order. progress is age over lifetime: with a 10 s
            // life, an event 4 s old gives 0.4.
            var trails = _history
                .Where(e => now - e.Time <= TrailLife
                    && CountryCentroids.TryGet(e.Iso, out _))
                .Take(MaxGlobeTrails)
                .Select(e =>
                {
                    // The filter above already found a centroid, so this lookup only fetches the
                    // coordinates.
                    CountryCentroids.TryGet(e.Iso, out var c);
                    return new
                    {
                        lat = c.Lat,
                        lon = c.Lon,
                        inbound = e.Inbound,
                        progress = (now - e.Time).TotalSeconds / TrailLife.TotalSeconds,
                        label = $"{e.Arrow} {e.Ip}:{e.Port}  ·  {e.App}  ·  {e.Country}"
                    };
                })
                .ToList();

            // Markers come from the map flows; the labels below are a separate stream.
            var markers = _mapFlows
                .Where(f => CountryCentroids.TryGet(f.Iso, out _))
                .Select(f =>
                {
                    CountryCentroids.TryGet(f.Iso, out var c);
                    // name carries the country code, and count is the flow's connection count.
                    return new { lat = c.Lat, lon = c.Lon, inbound = f.Inbound, count = f.Count, name = f.Iso };
                })
                .ToList();

            // Labels are de-duplicated by address and app; at most five per update.
            var labels = _history
                .Where(e => now - e.Time <= GlobeLabelLife && CountryCentroids.TryGet(e.Iso, out _))
                .GroupBy(e => (e.Ip, e.App))
                .Select(g => g.First())
                .Take(5)
                .Select(e =>
                {
                    CountryCentroids.TryGet(e.Iso, out var c);
                    return new
                    {
                        lat = c.Lat,
                        lon = c.Lon,
                        inbound = e.Inbound,
                        text = (e.Inbound ? "IN" : "OUT") + " " + e.Ip,
                        note = e.Country + "  ·  " + e.TimeText
                    };
                })
                .ToList();

            // Sums the flow counts for each direction.
            var totals = new
            {
                inbound = _mapFlows.Where(f => f.Inbound).Sum(f => f.Count),
                outbound = _mapFlows.Where(f => !f.Inbound).Sum(f => f.Count)
            };

            // Only the last 90 samples of each series go to the graph.
            var graph = new
            {
                down = _downHistory.TakeLast(90).ToList(),
                up = _upHistory.TakeLast(90).ToList()
            };

            // Home is omitted when no location or public address is known.
            var home = _home.HasValue && _publicIp is not null
                ? new { lat = _home.Value.Lat, lon = _home.Value.Lon, ip = _publicIp }
                : null;

            string data = JsonSerializer.Serialize(new
            {
                home,
                trails,
                markers,
                labels,
                totals,
                graph
            });
            // JSON is a valid JavaScript expression, so the payload is embedded directly as the
            // argument object.
            _ = RunGlobeScriptAsync($"window.tormero.update({data});");
        }

        private async Task RunGlobeScriptAsync(string script)
        {
            // Script failures are logged, never thrown, so fire-and-forget callers cannot fault.
            if (!_globeReady) return;
            try { await GlobeWeb.ExecuteScriptAsync(script); }
            catch (Exception ex) { TrayNotifier.Log("globe script not run: " + ex.Message); }
        }

        // ---------- Graph detail ----------

        private void ShowGraphDetail(NetworkEvent alert)
        {
            // Kept so the block, VirusTotal and close buttons act on this alert.
            _graphAlert = alert;
            GraphDetailIcon.Source = alert.Icon;
            GraphDetailName.Text = alert.ProcessName;
            // Trim drops the stray spaces when the verb or suffix is empty.
            GraphDetailSubtitle.Text = $"{alert.Verb} {alert.Remote}{alert.Suffix}".Trim();
            GraphDetailPath.Text = alert.ProcessPath.Length > 0 ? alert.ProcessPath : Localization.T("PathUnavailable");

            var info = AppInfo.SignatureOf(alert.ProcessPath);
            // A suspicious result wins over signed; only a clean signature shows the publisher.
            GraphDetailSignature.Text = info.Suspicious ? Localization.T("SignatureSuspicious")
                : info.Signed ? string.Format(
                    Localization.T("SignatureSigned"), info.Publisher)
                : Localization.T("SignatureUnsigned");
            GraphDetailSignature.Foreground = (Brush)FindResource(
                info.Suspicious ? "DangerBrush" : info.Signed ? "AllowBrush" : "OrangeBrush");

            // Sockets must match both name and path in the latest snapshot. At most 12 are listed.
            var sockets = (_last?.Connections ?? Array.Empty<ConnectionInfo>())
                .Where(c => c.ProcessName == alert.ProcessName && c.ProcessPath == alert.ProcessPath)
                .Take(12)
                .Select(ToRow)
                .ToList();

            GraphDetailSockets.ItemsSource = sockets;
            // The count is of the capped list, so it never exceeds 12.
            GraphDetailCount.Text = sockets.Count == 1 ? Localization.T("OneConnNow")
                : string.Format(Localization.T("ManyConnNow"), sockets.Count);

            GraphDetail.Visibility = Visibility.Visible;
        }

        private void CloseGraphDetail_Click(object sender, RoutedEventArgs e)
        {
            GraphDetail.Visibility = Visibility.Collapsed;
            // Cleared so the block buttons do nothing once the panel is closed.
            _graphAlert = null;
        }

        private void GraphBlockApp_Click(object sender, RoutedEventArgs e)
        {
            if (_graphAlert is null) return;
            SetAppBlock(_graphAlert.ProcessPath, _graphAlert.ProcessName, true);
        }
        private void GraphBlockIp_Click(object sender, RoutedEventArgs e)
        {
            // With no alert selected, null is passed on. The prefix length is 32, a single address
            // when IPv4.
            BlockAddress(_graphAlert?.Remote.Address.ToString(), 32);
        }

        private void GraphVirusTotal_Click(object sender, RoutedEventArgs e)
        {
            OpenVirusTotalIp(_graphAlert?.Remote.Address.ToString());
        }

        private void GraphSocketBlock_Click(object sender, RoutedEventArgs e)
        {
            // Each socket row's button carries its ConnectionRow as DataContext.
            if (((FrameworkElement)sender).DataContext is not ConnectionRow row) return;
            BlockAddress(row.RemoteEndpoint?.Address.ToString(), 32);
        }
        private void GraphSocketKill_Click(object sender, RoutedEventArgs e)
        {
            if (((FrameworkElement)sender).DataContext is not ConnectionRow row) return;
            // Only TCP connections with both endpoints known can be ended.
            if (!row.IsTcp || row.LocalEndpoint == null || row.RemoteEndpoint == null)
            {
                ShowInfo(Localization.T("TcpOnlyEnd"));
                return;
            }
            if (MessageBox.Show(this, string.Format(Localization.T("EndConnQuestion"),
                    row.Local, row.Remote, row.ProcessName), Localization.T("EndConnection"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // Zero means the connection was ended; any other value is shown to the user as the
            // failure code.
            uint result = TcpKill.Terminate(row.LocalEndpoint, row.RemoteEndpoint);
            ShowInfo(result == 0 ? Localization.T("ConnEnded") : string.Format(Localization.T("EndConnFailedShort"), result));
        }

        // ---------- Hardening ----------

        // A scanner generates dozens of failed logons in a second; an address that is
        // already in the ban list is skipped, so it is banned once, not once per event.
        private async Task CheckBruteForceAsync()
        {
            // Requires both the setting and a Pro license.
            if (!_settings.BruteForceProtection || !License.IsPro) return;

            // Reading the logon log runs off the UI thread.
            var counts = await Task.Run(() => LogonWatch.FailedRemoteLogons(BruteWindow));
            bool changed = false;
            foreach (var (addr, hits) in counts)
            {
                // Five failed remote logons within BruteWindow trigger a ban; four are ignored.
                if (hits < 5) continue;
                if (!IPAddress.TryParse(addr, out var ip)) continue;
                // Loopback and local-network addresses are never banned.
                if (IPAddress.IsLoopback(ip) || IsLocalNetwork(ip)) continue;
                if (_settings.ScanBans.ContainsKey(addr)) continue;

                // The expiry is stored in UTC, ScanBanLength from now. It is recorded before the
                // ban starts, so a later pass skips this address.
                _settings.ScanBans[addr] = DateTime.UtcNow + ScanBanLength;
                changed = true;
                TrayNotifier.Log($"brute force: {addr} blocked after {hits} failed remote logons");
                // The ban is started without awaiting it.
                Hardening.BanAsync(addr);
            }
            // Settings are saved once per pass, and only when some address was added.
            if (changed) _settings.Save();
        }

        private void ShowHardeningSettings()
        {
            // Mirrors the stored hardening options into the checkboxes and the resolver box.
            HardenStackSetting.IsChecked = _settings.HardenStack;
            BlockSpoofedSetting.IsChecked = _settings.BlockSpoofedSources;
            BlockIcmpSetting.IsChecked = _settings.BlockIcmpExtra;
            BlockMgmtSetting.IsChecked = _settings.BlockManagementFromInternet;
            BlockRiskySetting.IsChecked = _settings.BlockRiskyEgress;
            FirewallLogSetting.IsChecked = _settings.FirewallLogging;
            BlockDotSetting.IsChecked = _settings.BlockDoT;
            LockDnsSetting.IsChecked = _settings.LockDns;
            AutoBanSetting.IsChecked = _settings.AutoBanScanners;
            BruteSetting.IsChecked = _settings.BruteForceProtection;
            DnsResolversBox.Text = _settings.DnsResolvers;
        }
    }
}
