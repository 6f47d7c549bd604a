/*
 * Handles the settings side of the main window and its live connection map. The hardening
 * checkboxes and the DNS resolver box write into the shared `_settings` object, save it, and then
 * reapply hardening through `Hardening.ApplyAsync`, which runs only with a Pro licence. Scanner
 * bans are kept in `_settings.ScanBans` with a UTC expiry and lifted by `ExpireScanBans`. Licence
 * activation posts the key and a device id, stores the returned token, and refreshes every
 * Pro-gated control. The map keeps a persisted event history and a set of seen sockets, so each
 * new socket is recorded once, and it rebuilds per-country flow counts from each monitor snapshot
 * while the map is active.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using NetSentinel.Firewall;
using NetSentinel.Map;
using NetSentinel.Models;
using NetSentinel.Monitoring;

namespace NetSentinel
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One shared handler for every hardening checkbox. It rereads all of them, not just the
        /// sender, so each save reflects the whole panel. `_loadingSettings` stops values set in
        /// code during loading from being written back. The null check covers Checked events that
        /// fire while the XAML is still being loaded.
        /// </summary>
        private async void Hardening_Changed(object sender, RoutedEventArgs e)
        {
            if (_loadingSettings || HardenStackSetting is null) return;
            _settings.HardenStack = HardenStackSetting.IsChecked == true;
            _settings.BlockSpoofedSources = BlockSpoofedSetting.IsChecked == true;
            _settings.BlockIcmpExtra = BlockIcmpSetting.IsChecked == true;
            _settings.BlockManagementFromInternet = BlockMgmtSetting.IsChecked == true;
            _settings.BlockRiskyEgress = BlockRiskySetting.IsChecked == true;
            _settings.FirewallLogging = FirewallLogSetting.IsChecked == true;
            _settings.BlockDoT = BlockDotSetting.IsChecked == true;
            _settings.LockDns = LockDnsSetting.IsChecked == true;
            _settings.AutoBanScanners = AutoBanSetting.IsChecked == true;
            _settings.BruteForceProtection = BruteSetting.IsChecked == true;
            // Turning auto-ban off lifts every current scanner ban first. `UnbanAllScannersAsync`
            // empties `ScanBans`, so the save below stores no bans.
            if (!_settings.AutoBanScanners)
                await UnbanAllScannersAsync();
            _settings.Save();
            await ApplyHardeningAsync();
        }

        /// <summary>
        /// Acts only when the trimmed text differs from the stored value, so a plain focus loss
        /// does nothing. Hardening is reapplied only when `LockDns` or `BlockDoT` is on; otherwise
        /// the new resolvers are just saved.
        /// </summary>
        private async void DnsResolvers_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_loadingSettings || DnsResolversBox is null) return;
            string resolvers = DnsResolversBox.Text.Trim();
            if (resolvers == _settings.DnsResolvers) return;
            _settings.DnsResolvers = resolvers;
            _settings.Save();
            if (_settings.LockDns || _settings.BlockDoT)
                await ApplyHardeningAsync();
        }

        private async Task ApplyHardeningAsync()
        {
            // Without Pro it returns before touching the status line, so the label keeps whatever
            // it showed before.
            if (!License.IsPro) return;
            HardeningStatus.Visibility = Visibility.Visible;
            HardeningStatus.Foreground = (Brush)FindResource("MutedBrush");
            HardeningStatus.Text = Localization.T("HardenStatusApplying");
            // A null result means success. Any other string is shown after the localized error
            // text in the danger colour.
            string? error = await Hardening.ApplyAsync(_settings);
            if (error is null)
            {
                HardeningStatus.Foreground = (Brush)FindResource("MutedBrush");
                HardeningStatus.Text = Localization.T("HardenStatusOk");
            }
            else
            {
                HardeningStatus.Foreground = (Brush)FindResource("DangerBrush");
                HardeningStatus.Text = Localization.T("HardenStatusError") + " " + error;
            }
        }

        /// <summary>
        /// Records and applies a timed firewall ban. Nothing happens without Pro, or for loopback,
        /// local-network, already banned or whitelisted addresses.
        /// </summary>
        private void BanScanner(IPAddress address)
        {
            if (!License.IsPro) return;
            if (IPAddress.IsLoopback(address) || IsLocalNetwork(address)) return;
            string ip = address.ToString();
            if (_settings.ScanBans.ContainsKey(ip) || IsWhitelistedAddress(ip)) return;
            // The key is the address text and the value is the UTC moment the ban ends.
            // `ExpireScanBans` compares against this in UTC.
            _settings.ScanBans[ip] = DateTime.UtcNow + ScanBanLength;
            _settings.Save();
            // Settings are saved before the firewall call. The call is not awaited, so the caller
            // is not held up, and its outcome is not observed here.
            _ = Hardening.BanAsync(ip);
        }

        /// <summary>
        /// Lifts bans whose end time has passed. A ban stored as ending at 11:00 UTC is removed by
        /// the first call at or after 11:00.
        /// </summary>
        private void ExpireScanBans()
        {
            if (_settings.ScanBans.Count == 0) return;
            DateTime now = DateTime.UtcNow;
            // The expired keys are copied into a list first, because removing entries from the
            // dictionary while enumerating it would throw.
            List<string> expired = _settings.ScanBans.Where(p => p.Value <= now).Select(p => p.Key).ToList();
            if (expired.Count == 0) return;
            foreach (string address in expired)
            {
                _settings.ScanBans.Remove(address);
                _ = Hardening.UnbanAsync(address);
            }
            // Saves once, and only when at least one ban expired.
            _settings.Save();
        }

        /// <summary>
        /// Copies the keys before clearing so the loop still has the addresses. Each unban is
        /// awaited in turn. This method does not save; `Hardening_Changed` saves afterwards.
        /// </summary>
        private async Task UnbanAllScannersAsync()
        {
            List<string> addresses = _settings.ScanBans.Keys.ToList();
            _settings.ScanBans.Clear();
            foreach (string address in addresses)
                await Hardening.UnbanAsync(address);
        }

        private void ShowLicense() => RefreshLicenseStatus();

        /// <summary>
        /// Free or Pro state comes from whether a grant exists, not from `License.IsPro`. The key
        /// box and activate button stay editable when there is no key or the grant has no expiry; a
        /// grant with `Expires` set locks them. The security tab is dimmed to 55% opacity when
        /// there is no key.
        /// </summary>
        private void RefreshLicenseStatus()
        {
            License.Grant? grant = License.Current();
            bool hasKey = grant is not null;
            LicenseStatusText.Text = hasKey ? string.Format(Localization.T("LicensePro"), grant!.LicenseId) : Localization.T("LicenseFree");
            bool editable = !hasKey || grant!.Expires is null;
            LicenseKeyBox.IsEnabled = editable;
            LicenseActivateButton.IsEnabled = editable;
            LicenseBuyButton.Visibility = hasKey ? Visibility.Collapsed : Visibility.Visible;
            HeaderUpgrade.Visibility = hasKey ? Visibility.Collapsed : Visibility.Visible;
            AssistLock.Visibility = hasKey ? Visibility.Collapsed : Visibility.Visible;
            AssistChat.Visibility = hasKey ? Visibility.Visible : Visibility.Collapsed;
            TabSecurity.IsEnabled = hasKey;
            TabSecurity.Opacity = hasKey ? 1 : 0.55;
            SecurityProNote.Visibility = hasKey ? Visibility.Collapsed : Visibility.Visible;
            BlockUnsignedSetting.IsEnabled = hasKey;
            FirewallSummary.Visibility = hasKey ? Visibility.Visible : Visibility.Collapsed;
            // The footer lock also depends on which panel is visible, so it is recomputed through
            // `UpdateProLocks`.
            UpdateProLocks();
        }

        private void OpenLicenseTab()
        {
            NavSettings.IsChecked = true;
            LicenseTabRadio.IsChecked = true;
        }

        /// <summary>
        /// An empty key is ignored. The button is disabled for the request, and the `finally`
        /// block's refresh gives it back the state the licence allows.
        /// </summary>
        private async void LicenseActivate_Click(object sender, RoutedEventArgs e)
        {
            string key = LicenseKeyBox.Text.Trim();
            if (key.Length == 0) return;
            if ("https://license.example/activate".Length == 0)
            {
                MessageBox.Show(this, Localization.T("LicenseNotConfigured"), "Tormero", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            LicenseActivateButton.IsEnabled = false;
            try
            {
                // The body is a JSON object with `key` and `device` fields.
                string body = JsonSerializer.Serialize(new { key, device = License.DeviceId() });
                StringContent content = new(body, System.Text.Encoding.UTF8, "application/json");
                using HttpResponseMessage response = await LicenseHttp.PostAsync(
                    "https://license.example/activate", content);
                string reply = await response.Content.ReadAsStringAsync();
                string? token = null;
                // The token is read only from a success response. A success body without `token`
                // throws `KeyNotFoundException`, which the catch below handles.
                if (response.IsSuccessStatusCode)
                {
                    using JsonDocument doc = JsonDocument.Parse(reply);
                    token = doc.RootElement.GetProperty("token").GetString();
                }
                // Activation counts only if `License.Store` accepts the token. Then the firewall
                // is opened if needed and hardening starts without being awaited.
                if (token is not null && License.Store(token))
                {
                    LicenseKeyBox.Clear();
                    RefreshLicenseStatus();
                    if (!_firewall.IsOpen) OpenFirewall();
                    _ = ApplyHardeningAsync();
                    MessageBox.Show(this, Localization.T("LicenseActivated"), "Tormero", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    // HTTP 409 Conflict is reported as a key already used on another device. Every
                    // other failure is reported as an invalid key.
                    string message = response.StatusCode == HttpStatusCode.Conflict
                        ? Localization.T("LicenseUsedElsewhere")
                        : Localization.T("LicenseInvalidKey");
                    MessageBox.Show(this, message, "Tormero", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                // Network, timeout, JSON and storage failures are logged and shown to the user as
                // an invalid key. Exception types not in the filter are not caught here.
                TrayNotifier.Log("licence activation failed: " + ex.Message);
                MessageBox.Show(this, Localization.T("LicenseInvalidKey"), "Tormero", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                RefreshLicenseStatus();
            }
        }

        private void LicenseBuy_Click(object sender, RoutedEventArgs e) => BuyPro();

        /// <summary>
        /// Opens the purchase page through shell execute. In .NET Core this is how a URL opens in
        /// the default browser; `Process.Start` on a URL fails without it.
        /// </summary>
        private void BuyPro()
        {
            if ("https://buy.stripe.com/PAYMENT_LINK_ID".Length == 0)
            {
                MessageBox.Show(this, Localization.T("LicenseNotConfigured"), "Tormero", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            Process.Start(new ProcessStartInfo("https://buy.stripe.com/PAYMENT_LINK_ID") { UseShellExecute = true });
        }

        /// <summary>
        /// Lets callers gate firewall actions with a single `if`: it returns true for Pro,
        /// otherwise it shows the upgrade modal with the firewall reason and returns false.
        /// </summary>
        private bool FirewallAllowed()
        {
            if (License.IsPro) return true;
            ShowProRequired(Localization.T("ProBodyFirewall"));
            return false;
        }

        private void UpdateProLocks()
        {
            // The Pro footer shows only while the firewall or blocks panel is visible and the user
            // is not Pro.
            bool firewallSection = PanelFirewall.Visibility == Visibility.Visible || PanelBlocks.Visibility == Visibility.Visible;
            ProFooter.Visibility = firewallSection && !License.IsPro ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowProRequired(string reason) => UpgradeModal.Open(reason);

        /// <summary>
        /// The sender's `Tag` must hold a localization key string; any other `Tag` makes the cast
        /// throw.
        /// </summary>
        private void OpenUpgrade_Click(object sender, RoutedEventArgs e) => UpgradeModal.Open(Localization.T((string)((FrameworkElement)sender).Tag));

        private void UpgradeModal_Buy(object? sender, EventArgs e) => BuyPro();

        private void UpgradeModal_Key(object? sender, EventArgs e) => OpenLicenseTab();

        /// <summary>
        /// Binds the five settings lists to their backing collections, then fills them.
        /// </summary>
        private void ShowListsSettings()
        {
            WlProgramsList.ItemsSource = _wlPrograms;
            WlAddressesList.ItemsSource = _wlAddresses;
            BlockedProgramsList.ItemsSource = _blockedPrograms;
            BlockedAddressesList.ItemsSource = _blockedAddresses;
            ActionsList.ItemsSource = _actions;
            RefreshLists();
        }

        private void RefreshLists()
        {
            // Returns when called before the named controls exist. Each collection is then rebuilt
            // from scratch, never patched.
            if (WlProgramsList is null) return;
            _wlPrograms.Clear();
            foreach (string path in _settings.WhitelistPrograms)
                _wlPrograms.Add(new ListEntry("wl-program", path, path, Localization.T("ListRemove"), Visibility.Visible));
            _wlAddresses.Clear();
            foreach (string address in _settings.WhitelistAddresses)
                _wlAddresses.Add(new ListEntry("wl-address", address, address, Localization.T("ListRemove"), Visibility.Visible));
            _blockedPrograms.Clear();
            foreach (AppRule rule in _rules.Where(r => r.Blocked))
                _blockedPrograms.Add(new ListEntry("blocked-program", rule.Path, rule.Path, Localization.T("ListUnblock"), Visibility.Visible));
            _blockedAddresses.Clear();
            foreach (NetworkRule rule in _networkRules)
                _blockedAddresses.Add(new ListEntry("blocked-address", rule.Value, rule.Value + "  ·  " + rule.KindText, Localization.T("ListUnblock"), Visibility.Visible, rule));
            _actions.Clear();
            // `Reverse` before `Take` picks the last 80 loaded entries and lists them last-first.
            // Rows show day/month hour:minute and the label keyed `Act_` plus the kind, and have
            // no button.
            foreach (UserAction action in UserActionLog.Load().AsEnumerable().Reverse().Take(80))
                _actions.Add(new ListEntry("action", action.Target, $"{action.Time:dd/MM HH:mm}  ·  {Localization.T("Act_" + action.Kind)}  ·  {action.Target}", string.Empty, Visibility.Collapsed));
        }

        /// <summary>
        /// The entry comes from the clicked element's `DataContext`. Whitelist removals match
        /// case-insensitively, so every spelling of the path or address goes. Unblocking an address
        /// also whitelists it through `UnblockedAddress`. All lists, the blocks grid and the
        /// empty-state text are refreshed whatever the kind.
        /// </summary>
        private void ListEntry_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not ListEntry entry) return;
            switch (entry.Kind)
            {
                case "wl-program":
                    _settings.WhitelistPrograms.RemoveAll(p => p.Equals(entry.Target, StringComparison.OrdinalIgnoreCase));
                    _settings.Save();
                    UserActionLog.Record("whitelist-remove", entry.Target, "lists");
                    break;
                case "wl-address":
                    _settings.WhitelistAddresses.RemoveAll(a => a.Equals(entry.Target, StringComparison.OrdinalIgnoreCase));
                    _settings.Save();
                    UserActionLog.Record("whitelist-remove", entry.Target, "lists");
                    break;
                case "blocked-program":
                    // Unblocking a program goes through `SetAppBlock`, passing the file name from
                    // the path as the display name.
                    SetAppBlock(entry.Target, Path.GetFileName(entry.Target), false);
                    break;
                case "blocked-address":
                    if (entry.Source is NetworkRule rule)
                    {
                        AddressBlocker.Remove(_networkRules, rule);
                        UnblockedAddress(rule.Value, "lists");
                    }
                    break;
            }
            RefreshLists();
            BlocksGrid.Items.Refresh();
            UpdateBlocksEmpty();
        }

        /// <summary>
        /// Keeps the program whitelist in step with a user decision. Blocking removes the path;
        /// allowing adds it only if it is absent, ignoring case. So allowing `C:\App\a.exe` when
        /// `c:\app\A.EXE` is listed adds nothing. An empty path is ignored; otherwise the save and
        /// the log entry always happen.
        /// </summary>
        private void RecordProgramDecision(string path, string name, bool block, string source)
        {
            if (string.IsNullOrEmpty(path)) return;
            if (block)
                _settings.WhitelistPrograms.RemoveAll(p => p.Equals(path, StringComparison.OrdinalIgnoreCase));
            else if (!_settings.WhitelistPrograms.Contains(path, StringComparer.OrdinalIgnoreCase))
                _settings.WhitelistPrograms.Add(path);
            _settings.Save();
            UserActionLog.Record(block ? "block-program" : "unblock-program", path, source);
        }

        /// <summary>
        /// Unblocking whitelists the address. `IsWhitelistedAddress` then makes `BanScanner` skip
        /// it, so an auto-ban cannot block it again.
        /// </summary>
        private void UnblockedAddress(string value, string source)
        {
            if (!_settings.WhitelistAddresses.Contains(value, StringComparer.OrdinalIgnoreCase))
                _settings.WhitelistAddresses.Add(value);
            _settings.Save();
            UserActionLog.Record("unblock-address", value, source);
        }

        /// <summary>
        /// Plain string equality, ignoring case; there is no range or prefix matching.
        /// </summary>
        private bool IsWhitelistedAddress(string address) => _settings.WhitelistAddresses.Contains(address, StringComparer.OrdinalIgnoreCase);

        private void ShowLogSettings()
        {
            // Fills the log controls from settings. `Log_Changed` ignores the events this raises
            // only while `_loadingSettings` is set.
            LogSetting.IsChecked = _settings.LogEnabled;
            SelectItem(LogRetentionBox, _settings.LogRetentionDays);
            LogFolderText.Text = string.Format(Localization.T("LogFolderNote"), ActivityLog.Folder);
        }

        private void Log_Changed(object sender, RoutedEventArgs e)
        {
            if (_loadingSettings) return;
            bool on = LogSetting.IsChecked == true;
            // Free users cannot turn logging on. The box is unchecked with `_loadingSettings`
            // raised, so its own Changed event returns at once instead of running this logic
            // again.
            if (on && !License.IsPro)
            {
                _loadingSettings = true;
                try { LogSetting.IsChecked = false; } finally { _loadingSettings = false; }
                ShowProRequired(Localization.T("ProBodyLog"));
                return;
            }
            // Retention comes from the selected item's text. An item reading `90` gives 90; no
            // selection or non-numeric content falls back to 30.
            int days = LogRetentionBox.SelectedItem is ComboBoxItem it && it.Content is string s && int.TryParse(s, out int v) ? v : 30;
            _settings.LogEnabled = on;
            _settings.LogRetentionDays = days;
            _settings.Save();
            if (on) ActivityLog.Start(days);
            else ActivityLog.Stop();
        }

        /// <summary>
        /// Wires the map timers and reloads saved history. At most `MaxHistory` events go into
        /// `_history`, and the visible list is trimmed from its end to `MaxListed`. The save timer
        /// starts here and keeps running whether or not the map is shown.
        /// </summary>
        private void InitMap()
        {
            MapHistoryList.ItemsSource = _historyView;
            _mapTimer.Tick += (_, _) => MoveMapPulses();
            _publicIpTimer.Tick += async (_, _) => await RefreshPublicIpAsync();
            foreach (MapEvent saved in MapHistoryStore.Load().Take(MaxHistory))
            {
                _history.Add(saved);
                _historyView.Add(saved);
            }
            while (_historyView.Count > MaxListed) _historyView.RemoveAt(_historyView.Count - 1);
            _historySaveTimer.Tick += (_, _) => SaveMapHistory();
            _historySaveTimer.Start();
        }

        private void SaveMapHistory()
        {
            // `AddHistory` sets the dirty flag. Clearing it after saving keeps unchanged history
            // from being rewritten on every tick.
            if (!_historyDirty) return;
            MapHistoryStore.Save(_history);
            _historyDirty = false;
        }

        private void SetMapActive(bool active)
        {
            // Repeated calls with the same state do nothing.
            if (_mapActive == active) return;
            _mapActive = active;
            if (active)
            {
                EnsureMapLand();
                if (_last is not null)
                {
                    // Seeding with the last snapshot marks sockets already open as seen, so
                    // switching to the map does not flood the history with old connections.
                    SeedSeenSockets(_last);
                    UpdateMapFlows(_last);
                }
                _mapTimer.Start();
                _publicIpTimer.Start();
                // Fetches the public address now instead of waiting for the first timer tick.
                _ = RefreshPublicIpAsync();
            }
            else
            {
                // Deactivation stops the timers and clears flows and drawings. The history is
                // kept.
                _mapTimer.Stop();
                _publicIpTimer.Stop();
                _mapFlows.Clear();
                ClearPulses();
                ClearArcs();
                HideHoverCard();
            }
        }

        private void UpdateMapFlows(MonitorSnapshot s)
        {
            if (!_mapActive) return;
            DateTime now = DateTime.Now;
            Dictionary<(string Iso, bool Inbound), int> countries = new();
            int before = _history.Count;
            foreach (ConnectionInfo c in s.Connections)
            {
                // Skips connections without a remote end, the idle and `System` processes, this
                // program's own process, loopback and local addresses, and addresses whose country
                // has no known centroid.
                if (c.Remote is null || c.ProcessName == Localization.T("ProcSystemIdle") || c.ProcessName == "System" || c.ProcessPath == Environment.ProcessPath) continue;
                if (IPAddress.IsLoopback(c.Remote.Address) || IsLocalNetwork(c.Remote.Address)) continue;
                GeoCountry? geo = GeoService.Lookup(c.Remote.Address);
                if (geo is null || !CountryCentroids.TryGet(geo.IsoCode, out _)) continue;
                // Direction is guessed from the ephemeral port range starting at 49152. Local 443
                // with remote 51000 counts as inbound; local 52000 with remote 443 counts as
                // outbound.
                bool inbound = c.Remote.Port >= 49152 && c.Local.Port < 49152;
                (string Iso, bool Inbound) country = (geo.IsoCode, inbound);
                countries[country] = countries.TryGetValue(country, out int n) ? n + 1 : 1;
                // A socket is keyed by process id, local endpoint and remote endpoint. Only its
                // first sighting adds a history event, while the country counts include every live
                // connection.
                if (_seenSockets.Add($"{c.Pid}|{c.Local}|{c.Remote}"))
                    AddHistory(new MapEvent(now, c.ProcessName, c.Remote.Address.ToString(), c.Remote.Port, geo.Name, geo.IsoCode, inbound));
            }
            // The set is emptied past 20000 keys to bound memory. Sockets still open are then
            // recorded again on the next snapshot.
            if (_seenSockets.Count > 20000) _seenSockets.Clear();
            // Follows the newest event only when this snapshot added history.
            if (_history.Count != before) FollowNewest();
            // Flows are rebuilt from this snapshot's counts alone, then drawn on the globe or the
            // flat map, whichever is shown.
            _mapFlows.Clear();
            foreach (KeyValuePair<(string Iso, bool Inbound), int> country in countries)
                _mapFlows.Add(new MapFlow(country.Key.Iso, country.Key.Inbound, country.Value));
            if (_globeShown) UpdateGlobeFlows();
            else
            {
                RedrawArcs();
                RebuildPulses();
            }
        }

        /// <summary>
        /// Uses the same key format as `UpdateMapFlows`; if the two differ, seeded sockets would be
        /// recorded again.
        /// </summary>
        private void SeedSeenSockets(MonitorSnapshot s)
        {
            foreach (ConnectionInfo c in s.Connections)
                if (c.Remote is not null)
                    _seenSockets.Add($"{c.Pid}|{c.Local}|{c.Remote}");
        }

        /// <summary>
        /// The newest event goes first. Once a list is at its cap, each insert drops the oldest
        /// entry from the end: `MaxHistory` for the saved list, `MaxListed` for the view.
        /// </summary>
        private void AddHistory(MapEvent e)
        {
            _history.Insert(0, e);
            if (_history.Count > MaxHistory) _history.RemoveRange(MaxHistory, _history.Count - MaxHistory);
            _historyView.Insert(0, e);
            while (_historyView.Count > MaxListed) _historyView.RemoveAt(_historyView.Count - 1);
            _historyDirty = true;
        }

        private async Task RefreshPublicIpAsync()
        {
            string? ip = await PublicIp.GetAsync();
            _publicIp = ip;
            // `_home` is cleared before the lookup, so a failed fetch, an unparsable address or an
            // unknown country leaves no home position.
            _home = null;
            if (ip is not null && IPAddress.TryParse(ip, out IPAddress? address) && CountryCentroids.TryGet(GeoService.Lookup(address)?.IsoCode, out var pos)) _home = pos;
            // The label stays null until `EnsureMapLand` has built the map, which can happen when
            // the timer fires first.
            if (_publicIpLabel is not null)
                _publicIpLabel.Text = ip is null ? Localization.T("MapIpUnavailable") : Localization.T("MapPublicIp") + ": " + ip;
            PositionHome();
            RedrawArcs();
            RebuildPulses();
            if (_globeShown) UpdateGlobeFlows();
        }

        private void EnsureMapLand()
        {
            // Builds the canvas elements once; a non-null `_landPath` marks that this has been
            // done. Canvas children draw in the order added, so the land path stays beneath
            // everything added later.
            if (_landPath is not null) return;
            _landPath = new System.Windows.Shapes.Path { Fill = Frozen(221, 232, 236), Stroke = Frozen(196, 211, 217), StrokeThickness = 0.6 };
            MapCanvas.Children.Add(_landPath);
            // Country shapes load in the background; `LoadCountriesAsync` adds labels and redoes
            // the layout when they arrive.
            _ = LoadCountriesAsync();
            _followToggle = new ToggleButton
            {
                Content = Localization.T("FollowFlow"),
                FontSize = 11,
                Padding = new Thickness(10, 3, 10, 3),
                Cursor = Cursors.Hand,
                ToolTip = Localization.T("FollowFlowTip")
            };
            // Checking the toggle turns following on and jumps straight to the newest event.
            _followToggle.Checked += (_, _) => { _mapFollow = true; FollowNewest(); };
            _followToggle.Unchecked += (_, _) => _mapFollow = false;
            Canvas.SetRight(_followToggle, 12);
            Canvas.SetTop(_followToggle, 12);
            MapCanvas.Children.Add(_followToggle);
            // The home markers start hidden; `PositionHome` shows them once `_home` is known.
            _homeRing = new System.Windows.Shapes.Ellipse { Stroke = HomeBrush, StrokeThickness = 1.5, Width = 16, Height = 16, Visibility = Visibility.Collapsed };
            _homeDot = new System.Windows.Shapes.Ellipse { Width = 10, Height = 10, Fill = HomeBrush, Stroke = Brushes.White, StrokeThickness = 2, Visibility = Visibility.Collapsed };
            _homeIpText = new TextBlock { FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = HomeBrush, Visibility = Visibility.Collapsed };
            MapCanvas.Children.Add(_homeRing);
            MapCanvas.Children.Add(_homeDot);
            MapCanvas.Children.Add(_homeIpText);
            _publicIpLabel = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = InkBrush };
            Canvas.SetLeft(_publicIpLabel, 14);
            Canvas.SetTop(_publicIpLabel, 12);
            MapCanvas.Children.Add(_publicIpLabel);
            _publicIpLabel.Text = Localization.T("MapIpWaiting");
            CreateHoverCard();
            TextBlock legend = new() { FontSize = 11, Foreground = MutedInkBrush, Text = Localization.T("MapLegend") };
            MapCanvas.Children.Add(legend);
            Canvas.SetLeft(legend, 14);
            Canvas.SetBottom(legend, 12);
            LayoutMap();
        }

        private async Task LoadCountriesAsync()
        {
            // On a failed load the land path stays empty and no labels are created. On success,
            // labels are added first and then the layout is redone.
            if (!await CountryShapes.LoadAsync()) return;
            CreateCountryLabels();
            LayoutMap();
        }
    }
}
