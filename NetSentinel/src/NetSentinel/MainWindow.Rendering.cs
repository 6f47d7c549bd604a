/*
 * Turns monitor snapshots into the rows shown in the connection list, the firewall program grid
 * and the alert log, and handles manual and automatic blocking plus the notifications that follow.
 * RenderConnections filters and sorts the last snapshot's sockets. RenderFirewall merges live
 * connections per program path with stored rules and recent traffic, then SyncFirewallRows updates
 * the bound collection in place and reports whether its structure changed. AddLog screens each
 * event, may block an unsigned program through BlockIfUnsigned, and hands it to Publish, which
 * logs it, updates the paged alert view and queues it for FlushNotifications.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NetSentinel.Firewall;
using NetSentinel.Models;
using System.Windows.Input;
using NetSentinel.Monitoring;
using MessageBox = System.Windows.MessageBox;
using Clipboard = System.Windows.Clipboard;
using System.Collections.Concurrent;
using Forms = System.Windows.Forms;

namespace NetSentinel;

public partial class MainWindow
{
    private void RenderConnections()
    {
        // Nothing can be drawn before the first snapshot arrives.
        if (_last == null) return;
        var query = SearchConnections.Text.Trim();
        // An empty search keeps every socket. Sorting by process name, case-insensitively, and
        // then by PID keeps each program's sockets next to each other. An empty state shows as a
        // dash, and loopback remotes get no flag.
        var rows = _last.Connections
            .Where(c => query.Length == 0 || Matches(c, query))
            .Where(ProtocolMatches).Where(StateMatches)
            .OrderBy(c => c.ProcessName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.Pid)
            .Select(c => new ConnectionRow(
                AppInfo.Icon(c.ProcessPath),
                c.ProcessName,
                c.Protocol == Protocol.Tcp ? "TCP" : "UDP",
                c.State.Length == 0 ? "—" : c.State,
                c.Local.ToString(),
                c.Remote == null ? "—" : DisplayEndpoint(c.Remote),
                ServiceName(c),
                c.Pid,
                c.Protocol == Protocol.Tcp ? TcpBrush : UdpBrush, c.Protocol == Protocol.Tcp ? TcpBackground : UdpBackground, StateBrushOf(c.State))
            { ProcessPath = c.ProcessPath, LocalEndpoint = c.Local, RemoteEndpoint = c.Remote, IsTcp = c.Protocol == Protocol.Tcp,
              Country = CountryCode(c), Flag = c.Remote == null || IPAddress.IsLoopback(c.Remote.Address) ? null : FlagOf(c.Remote.Address.ToString()),
              IsLoopback = c.Remote != null && IPAddress.IsLoopback(c.Remote.Address),
              RemoteTitle = RemoteTitle(c, out var remoteSub, out var remoteTag), RemoteSub = remoteSub, RemoteTag = remoteTag })
            .ToList();
        SyncConnections(WithGroupHeaders(rows));
        // The first number counts the filtered connection rows, taken before WithGroupHeaders is
        // applied. The second is every socket in the snapshot.
        ConnectionsCount.Text = string.Format(Localization.T("SocketsShown"), rows.Count.ToString("N0"), _last.Connections.Count.ToString("N0"));
    }

    /// <summary>Title line and sub-line for a remote address, per the show-names setting.</summary>
    private string RemoteTitle(ConnectionInfo c, out string sub, out string tag)
    {
        // Both out values are assigned before the early return because C# requires it on every
        // path.
        sub = string.Empty;
        tag = string.Empty;
        if (c.Remote == null) return "—";
        var address = c.Remote.Address.ToString();
        var port = c.Remote.Port.ToString();

        // The lookup is requested even when names are hidden; the resolved name is used only when
        // ShowHostNames is on.
        DnsNames.Request(c.Remote.Address);
        var name = _settings.ShowHostNames ? DnsNames.Name(address) : null;

        // Loopback remotes get the fixed tag "locale"; any other remote takes its organisation tag
        // from the host name, or an empty string when none is returned.
        if (IPAddress.IsLoopback(c.Remote.Address)) tag = "locale";
        else tag = Organisations.Of(name) ?? string.Empty;

        // With no name available, the title is "address:port" and the sub-line stays empty.
        if (name == null)
        {
            return $"{address}:{port}";
        }
        sub = $"{address}:{port}";
        // With a name, the name becomes the title, middle-cut to 38 characters, and the address
        // and port move to the sub-line.
        return MiddleCut(name, 38);
    }

    /// <summary>Shortens text to at most max characters by cutting out its middle.</summary>
    internal static string MiddleCut(string text, int max) =>
        text.Length <= max ? text : string.Concat(text.AsSpan(0, (max - 1) * 3 / 5), "…", text.AsSpan(text.Length - (max - 1 - (max - 1) * 3 / 5)));

    /// <summary>
    /// Any state not listed, including the empty state of UDP sockets, falls back to MutedBrush.
    /// </summary>
    private static Brush StateBrushOf(string state) => state switch
    {
        "ESTABLISHED" => (Brush)Application.Current.FindResource("AllowBrush"),
        "LISTEN" => (Brush)Application.Current.FindResource("AccentBrush"),
        "SYN_SENT" or "SYN_RCVD" => (Brush)Application.Current.FindResource("OrangeBrush"),
        _ => (Brush)Application.Current.FindResource("MutedBrush")
    };

    private static bool Matches(ConnectionInfo c, string query) => WindowRules.Matches(c, query);

    /// <summary>
    /// force makes the detail pane and selection bar refresh even when the grid only received new
    /// values.
    /// </summary>
    private void RenderFirewall(MonitorSnapshot s, bool force = false)
    {
        // Throughput of the last observed second.
        var rates = s.Traffic
            .GroupBy(t => t.Connection.ProcessPath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => (Down: g.Sum(t => t.BytesDown), Up: g.Sum(t => t.BytesUp)), StringComparer.OrdinalIgnoreCase);
        // Data over the whole movement window, not just the latest second. Ranking by
        // instantaneous rate made the bars jump around and left most of them empty.
        var traffic = _window
            .SelectMany(t => t)
            .GroupBy(t => t.Connection.ProcessPath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(t => Total(t)), StringComparer.OrdinalIgnoreCase);
        // DefaultIfEmpty keeps Max from throwing on an empty window; a zero maximum gives every
        // bar a width of zero.
        var maxTraffic = traffic.Values.DefaultIfEmpty(0).Max();

        // Sockets without a process path are dropped, and paths differing only in case are grouped
        // as one program.
        var apps = s.Connections
            .Where(c => c.ProcessPath.Length > 0)
            .GroupBy(c => c.ProcessPath, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // Only the first distinct remote address is displayed; MoreHosts counts the
                // others.
                var hosts = g.Where(c => c.Remote != null).Select(c => c.Remote!.Address.ToString()).Distinct().ToList();
                // A program with no traffic in the last second keeps the default (0, 0) rate.
                rates.TryGetValue(g.Key, out var rate);
                // Bar width is proportional to the program's share of the busiest program's total:
                // one with half that total gets half of LabelSpacing, and the busiest gets all of
                // it.
                var span = traffic.TryGetValue(g.Key, out var t) && maxTraffic > 0
                    ? LabelSpacing * t / maxTraffic : 0;
                var inBlocked = _firewall.BlockedIn(g.Key);
                var outBlocked = _firewall.BlockedOut(g.Key);
                // A program counts as blocked when either direction is blocked. Its name is taken
                // from the first socket in its group.
                return new AppRow(g.First().ProcessName, g.Key, g.Count(), inBlocked || outBlocked)
                {
                    InBlocked = inBlocked,
                    OutBlocked = outBlocked, Icon = AppInfo.Icon(g.Key),
                    Sockets = g.Select(c => ToRow(c)).ToList(),
                    Publisher = AppInfo.SignatureOf(g.Key).Publisher,
                    Signed = AppInfo.SignatureOf(g.Key).Signed,
                    Suspicious = AppInfo.SignatureOf(g.Key).Suspicious,
                    Version = AppInfo.Version(g.Key),
                    Hosts = hosts.Count > 0 ? hosts[0] : string.Empty,
                    HostFlag = hosts.Count > 0 ? FlagOf(hosts[0]) : null,
                    MoreHosts = Math.Max(0, hosts.Count - 1),
                    DownRate = FormatRate(rate.Down),
                    UpRate = FormatRate(rate.Up),
                    Traffic = traffic.TryGetValue(g.Key, out var total) ? FormatBytes(total) : FormatBytes(0),
                    TrafficWidth = span
                };
            })
            .ToList();
        var known = new HashSet<string>(apps.Select(a => a.Path), StringComparer.OrdinalIgnoreCase);
        // Rules for programs with no socket in this snapshot still get a row with zero sockets.
        // Direction "out" blocks only outbound, "in" only inbound, and any other value blocks
        // both.
        apps.AddRange(_rules.Where(r => !known.Contains(r.Path)).Select(r => new AppRow(Path.GetFileName(r.Path), r.Path, 0, true)
        {
            Icon = AppInfo.Icon(r.Path),
            InBlocked = r.Direction != "out",
            OutBlocked = r.Direction != "in",
            Publisher = AppInfo.SignatureOf(r.Path).Publisher,
            Signed = AppInfo.SignatureOf(r.Path).Signed,
            Suspicious = AppInfo.SignatureOf(r.Path).Suspicious,
            Version = AppInfo.Version(r.Path),
            DownRate = FormatRate(0),
            UpRate = FormatRate(0)
        }));
        // Blocked programs are listed first, then by name.
        apps = apps.OrderByDescending(a => a.Blocked).ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // Blocked programs are counted before the search and the blocked-only filter, so the
        // summary covers every program.
        var blocked = apps.Count(a => a.Blocked);
        // Firewall errors are shown only when the engine is not open; otherwise the blocked count
        // is shown. Non-Pro users see the Pro footer instead.
        FirewallSummary.Text = !License.IsPro
            ? Localization.T("ProFooterText")
            : (_firewallErrors.Count > 0 && !_firewall.IsOpen
                ? Localization.T("FwNotActive") + string.Join(" · ", _firewallErrors)
                : string.Format(Localization.T("BlockedAppsCount"), blocked) + " " + Localization.T("BlockAppliesNew"));
        EngineSwitch.Background = _firewall.IsOpen ? (Brush)FindResource("AllowBrush") : new SolidColorBrush(Color.FromRgb(174, 183, 196));
        EngineText.Text = _firewall.IsOpen ? "ON" : "OFF";

        var query = FirewallSearch.Text.Trim();
        if (query.Length > 0)
        {
            apps = apps.Where(a => a.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || a.Path.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        if (FilterBlocked.IsChecked == true) apps = [.. apps.Where(a => a.Blocked)];
        // This count reflects the search and the filter, unlike the summary above.
        ActiveAppsTitle.Text = string.Format(Localization.T("ActiveAppsCount"), apps.Count.ToString("N0"));

        // Rebuilding the collection instead of updating each row in place drops the current
        // selection and sends the grid back to its first page on every observation.
        if (!SyncFirewallRows(apps) && !force) return;
        // When rows only had their values copied and force is false, the method has already
        // returned before reaching this refresh.
        RefreshDetail(apps);
        UpdateSelectionBar();
    }

    /// <summary>
    /// Updates the grid's source collection in place, so selection, scroll position and focus
    /// survive a refresh. Existing rows keep their object identity and only their values change.
    /// </summary>
    private bool SyncFirewallRows(List<AppRow> apps)
    {
        // Set only when a row is added, removed or replaced. Moving or updating a row in place
        // leaves it false.
        var structural = false;
        // The selected path is read before any change, so the selection can be restored
        // afterwards.
        var selectedPath = (FirewallGrid.SelectedItem as AppRow)?.Path;
        // The grid is bound to the shared collection the first time through.
        FirewallGrid.ItemsSource ??= _firewallRows;
        var wanted = new HashSet<string>(apps.Select(a => a.Path), StringComparer.OrdinalIgnoreCase);
        // Rows are removed back to front so the indices still to be visited do not shift.
        for (var i = _firewallRows.Count - 1; i >= 0; i--)
        {
            if (wanted.Contains(_firewallRows[i].Path)) continue;
            _firewallRows.RemoveAt(i);
            structural = true;
        }
        // Each target index either already holds the wanted path, receives it from a later
        // position by Move, or gets the new row inserted. For example, with rows [A,B,C] and a
        // wanted list [C,A], B is removed first, then C is moved to index 0, and A already sits at
        // index 1.
        for (var i = 0; i < apps.Count; i++)
        {
            var wantedRow = apps[i];
            if (i >= _firewallRows.Count || !string.Equals(_firewallRows[i].Path, wantedRow.Path, StringComparison.OrdinalIgnoreCase))
            {
                var at = -1;
                // Only positions after i are searched, since earlier ones are already settled.
                for (var j = i + 1; j < _firewallRows.Count; j++)
                {
                    if (!string.Equals(_firewallRows[j].Path, wantedRow.Path, StringComparison.OrdinalIgnoreCase)) continue;
                    at = j;
                    break;
                }
                // An inserted row is the wanted object itself, so the signature check is skipped
                // for it.
                if (at > i) _firewallRows.Move(at, i);
                else { _firewallRows.Insert(i, wantedRow); structural = true; continue; }
            }
            var row = _firewallRows[i];
            // An equal signature keeps the existing object and copies only live values into it. A
            // differing signature replaces the object, which counts as structural.
            if (StructureSignature(row) == StructureSignature(wantedRow)) row.TakeLiveValues(wantedRow);
            else { _firewallRows[i] = wantedRow; structural = true; }
        }
        // Removes any rows left past the end of the wanted list.
        while (_firewallRows.Count > apps.Count)
        {
            _firewallRows.RemoveAt(_firewallRows.Count - 1);
            structural = true;
        }
        // The selection comes back only if its path is still present in the grid.
        if (selectedPath != null)
        {
            var kept = _firewallRows.FirstOrDefault(r => string.Equals(r.Path, selectedPath, StringComparison.OrdinalIgnoreCase));
            if (kept != null && FirewallGrid.SelectedItem != kept) FirewallGrid.SelectedItem = kept;
        }
        return structural;
    }

    /// <summary>
    /// The fields that decide whether a row may be updated in place. Rates, traffic and host values
    /// are not included, so a change in them never replaces a row.
    /// </summary>
    private static string StructureSignature(AppRow a) =>
        string.Join('|', a.Path, a.Name, a.Blocked, a.InBlocked, a.OutBlocked, a.Version);
    private void ToggleBlock_Click(object sender, RoutedEventArgs e)
    {
        if (!FirewallAllowed()) return;
        if (((FrameworkElement)sender).DataContext is not AppRow app) return;
        // Rows with an empty path are ignored.
        if (string.IsNullOrEmpty(app.Path)) return; // a service row: the kernel acts on programs
        var block = !app.Blocked;
        // Protected processes cannot be blocked, but an existing block on one can still be lifted.
        if (block && WfpFirewall.IsProtected(app.Path))
        {
            MessageBox.Show(this, string.Format(Localization.T("SystemProcBlockWarn"), app.Name), "Processo protetto", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            // The firewall change comes first. If it throws, the stored rules and the decision
            // record are left untouched and the error is shown.
            _firewall.SetAppBlocked(app.Path, block);
            // Any previous rule for the path is dropped before a new one is added, so a path never
            // holds two rules. Unblocking leaves no rule at all.
            _rules.RemoveAll(r => r.Path.Equals(app.Path, StringComparison.OrdinalIgnoreCase));
            if (block) _rules.Add(new AppRule(app.Path, true, DateTime.UtcNow));
            _store.Save(_rules);
            RecordProgramDecision(app.Path, app.Name, block, "firewall");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Firewall", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // The forced render runs even after a failure, so the grid shows the firewall's real
        // state.
        if (_last != null) RenderFirewall(_last, true);
    }
    private void AddLog(NetworkEvent e)
    {
        // Background activity is noise, and logging it would ring the Windows notification
        // channel too — System Idle Process reports under its localised name ("Processo di
        // inattività del sistema"), so it cannot be matched against a fixed string.
        // "System" is compared as a fixed string; the idle process name is looked up through
        // localisation.
        if (e.ProcessName == Localization.T("ProcSystemIdle") || e.ProcessName == "System") return;
        // Tormero's own connections must not trip its own detectors.
        if (string.Equals(e.ProcessPath, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase)) return;
        var signature = AppInfo.SignatureOf(e.ProcessPath);
        // Automatic blocking runs before the notice setting is checked.
        var blocked = BlockIfUnsigned(e, signature.Signed);
        // With new-activity notices off an unsigned program is still blocked, but not listed.
        if (!_settings.NotifyNewActivity) return;
        // Whitelisted programs are never flagged as warnings. Otherwise a warning comes from a
        // fresh automatic block, a suspicious signature, or a missing signature while WarnUnsigned
        // is on.
        var warning = !_settings.WhitelistPrograms.Contains(e.ProcessPath, StringComparer.OrdinalIgnoreCase)
            && (blocked || signature.Suspicious || (!signature.Signed && _settings.WarnUnsigned));
        Publish(e with { Warning = warning });
    }

    /// <summary>Shuts an unsigned program out the moment it is seen; once blocked it stays blocked.</summary>
    /// <remarks>
    /// Loopback traffic is never cut off, nor are protected, already handled or whitelisted programs.
    /// </remarks>
    private bool BlockIfUnsigned(NetworkEvent e, bool signed)
    {
        // Checks run from cheapest to costliest. The method returns true only when this call
        // placed the block.
        if (!_settings.BlockUnsigned || signed || e.Remote == null || IPAddress.IsLoopback(e.Remote.Address)) return false;
        if (!_firewall.IsOpen || WfpFirewall.IsProtected(e.ProcessPath)) return false;
        if (_settings.HandledUnsigned.Contains(e.ProcessPath, StringComparer.OrdinalIgnoreCase)) return false;
        if (_settings.WhitelistPrograms.Contains(e.ProcessPath, StringComparer.OrdinalIgnoreCase)) return false;
        try { _firewall.SetAppBlocked(e.ProcessPath, true); }
        catch (InvalidOperationException ex) { TrayNotifier.Log($"automatic block failed for {e.ProcessPath}: {ex.Message}"); return false; }
        // Once recorded and saved, later events for the same program stop at the HandledUnsigned
        // check, so only the first event reports it as blocked.
        _settings.HandledUnsigned.Add(e.ProcessPath);
        _settings.Save();
        UpdateRule(e.ProcessPath);
        return true;
    }

    private void RefreshLogPage()
    {
        (_logPage, var pages) = WindowRules.LogPage(_log.Count, _logPage, LogPageSize);
        _logView.Clear();
        // The log is kept newest first, so page 0 holds the most recent entries.
        foreach (var e in _log.Skip(_logPage * LogPageSize).Take(LogPageSize)) _logView.Add(e);
        LogPageText.Text = $"{_logPage + 1} / {pages}";
        LogPrevButton.IsEnabled = _logPage > 0;
        LogNextButton.IsEnabled = _logPage < pages - 1;
    }

    /// <summary>
    /// The changed index reaches the view only after passing through LogPage in RefreshLogPage.
    /// </summary>
    private void LogPrev_Click(object sender, RoutedEventArgs e) { _logPage--; RefreshLogPage(); }
    private void LogNext_Click(object sender, RoutedEventArgs e) { _logPage++; RefreshLogPage(); }

    private void Publish(NetworkEvent alert)
    {
        // Empty parts, such as a missing remote, are left out instead of leaving double spaces.
        var text = string.Join(' ', new[] { alert.ProcessName, alert.Verb, alert.Remote?.ToString(), alert.Suffix }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        // Warnings go to the "security" category at WARN level; all other events go to "access" at
        // INFO level.
        ActivityLog.Write(alert.Warning ? "security" : "access", alert.Warning ? "WARN" : "INFO",
            text + " path=" + alert.ProcessPath);
        // New entries go in front, and the oldest ones are trimmed past MaxLogEntries.
        _log.Insert(0, alert);
        while (_log.Count > MaxLogEntries) _log.RemoveAt(_log.Count - 1);
        RefreshLogPage();
        Redraw();
        // Analysis starts without being awaited; its task is discarded.
        if (ShouldAutoAnalyze(alert)) _ = AnalyzeAlertAsync(alert);
        ShowToast(alert);
        // The unread count only grows while the alerts tab is not open.
        if (NavLog.IsChecked != true)
        {
            _unread++;
            NavLog.Content = $"{Localization.T("NavAlerts")} ({_unread})";
            NavLog.Foreground = (Brush)FindResource("OrangeBrush");
        }
        // Queued events wait for FlushNotifications.
        if (_settings.SystemNotifications) _pending.Add(alert);
    }

    /// <summary>Sends the first cards at once and folds the rest into a summary toast.</summary>
    /// <remarks>
    /// The tray balloon is used only as a fallback when a card cannot be sent.
    /// </remarks>
    private void FlushNotifications()
    {
        if (_pending.Count == 0) return;
        // The queue is copied and then cleared, so events added during sending wait for the next
        // flush.
        var all = _pending.ToList();
        _pending.Clear();
        const int cardLimit = 3;
        foreach (var e in all.Take(cardLimit))
        {
            // Only a decision the user made from this card counts as blocked; a detector
            // that fired on an already-blocked program means nobody actually asked.
            var protect = e.Warning && _firewall.IsBlocked(e.ProcessPath);
            // The tray balloon is used only when the card could not be sent.
            if (!ToastCard.Send(e, e.Warning, protect))
            {
                TrayNotifier.Log("toast unavailable: using the tray balloon");
                _tray?.Show(e.ProcessName, $"{e.Verb} {e.Remote}{e.Suffix}", e.Warning);
            }
        }
        // With 5 pending events, 3 cards are sent and the summary toast reports 2 more. With 3 or
        // fewer, no summary is shown.
        var more = all.Count - cardLimit;
        if (more > 0) WindowsToast.Show("Tormero", string.Format(Localization.T("MoreActivity"), more));
        TrayNotifier.Log($"sent {Math.Min(all.Count, cardLimit)} card(s), {Math.Max(0, all.Count - cardLimit)} summarised");
    }

    private void ShowAlerts()
    {
        // Restores a minimized window before activating it; checking NavLog switches the view to
        // the alerts page.
        WindowState = WindowState.Normal;
        Activate();
        NavLog.IsChecked = true;
    }

}
