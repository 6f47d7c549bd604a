/*
 * Handles the connections grid's filters and context-menu actions: ending a TCP connection,
 * killing or blocking a process, copying details and opening the program's folder. It also builds
 * grid rows, country labels and flags from each ConnectionInfo, and drives the selection bars for
 * checked sockets and checked programs. Handlers start from SelectedConnection, so group-header
 * rows never trigger an action. Both firewall-changing paths check FirewallAllowed first and
 * finish by re-rendering from _last with force. Expansion and check state live in the static
 * FirewallSelection and SocketSelection collections, so they survive grid re-renders.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using NetSentinel.Firewall;
using NetSentinel.Models;
using NetSentinel.Monitoring;
using NetSentinel.Native;
using Microsoft.Win32;
using Point = System.Windows.Point;

namespace NetSentinel;

public partial class MainWindow : Window
{
    /// <summary>
    /// Null when nothing is selected, when the item is not a ConnectionRow, or when it is a group
    /// header.
    /// </summary>
    private NetSentinel.Models.ConnectionRow? SelectedConnection =>
        ConnectionsGrid.SelectedItem as NetSentinel.Models.ConnectionRow is { IsGroupHeader: false } row ? row : null;

    private void ConnectionFilter_Changed(object sender, SelectionChangedEventArgs e) => RenderConnections();

    private bool ProtocolMatches(ConnectionInfo c)
    {
        // Null when no item is selected or its content is not a string; WindowRules decides what a
        // null caption matches.
        string? caption = (ProtocolFilter.SelectedItem as ComboBoxItem)?.Content as string;
        return WindowRules.ProtocolMatches(c, caption);
    }

    private bool StateMatches(ConnectionInfo c)
    {
        string? caption = (StateFilter.SelectedItem as ComboBoxItem)?.Content as string;
        return WindowRules.StateMatches(c, caption);
    }

    // ---- Menu contestuale ----

    private void KillConnection_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedConnection is not { } row) return;
        // TcpKill needs both endpoints of a TCP connection, so UDP rows and rows without a remote
        // endpoint get a message instead.
        if (!row.IsTcp || row.LocalEndpoint is null || row.RemoteEndpoint is null)
        {
            ShowInfo(Localization.T("TcpOnlyEnd"));
            return;
        }
        if (MessageBox.Show(this,
                string.Format(Localization.T("EndConnQuestion"), row.Local, row.Remote, row.ProcessName) + "\n\n" + Localization.T("EndSocketNote"),
                Localization.T("EndConnection"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Returns a Win32 error code, where 0 means success; any other value is logged and
        // formatted into the failure message.
        uint error = TcpKill.Terminate(row.LocalEndpoint, row.RemoteEndpoint);
        TrayNotifier.Log($"terminate connection {row.Local} -> {row.Remote}: win32={error}");
        ShowInfo(error == 0 ? Localization.T("ConnEnded") : string.Format(Localization.T("EndConnFailed"), error));
    }

    private void KillProcess_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedConnection is not { } row) return;
        // Protected processes are refused before any confirmation is shown.
        if (WfpFirewall.IsProtected(row.ProcessPath))
        {
            ShowInfo(string.Format(Localization.T("SystemProcNoEnd"), row.ProcessName));
            return;
        }
        if (MessageBox.Show(this,
                string.Format(Localization.T("EndProcQuestion"), row.ProcessName, row.Pid) + "\n\n" + Localization.T("UnsavedLost"),
                Localization.T("EndProcess"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            // The process may have exited, or its PID may have been reused, since the grid
            // refreshed. The listed exception types are shown to the user; any other exception
            // propagates.
            Process.GetProcessById(row.Pid).Kill();
            TrayNotifier.Log($"terminated process {row.ProcessName} pid={row.Pid}");
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            ShowInfo(string.Format(Localization.T("EndProcFailed"), ex.Message));
        }
    }

    private void BlockProcess_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedConnection is not { } row) return;
        SetAppBlock(row.ProcessPath, row.ProcessName, block: true);
    }

    /// <summary>Blocco/sblocco del programma, segnato nello storico.</summary>
    private void SetAppBlock(string path, string name, bool block)
    {
        // Failing either precondition returns without a message or a re-render.
        if (!FirewallAllowed()) return;
        if (string.IsNullOrEmpty(path)) return;
        // Only blocking is refused for protected paths; unblocking them still goes through.
        if (block && WfpFirewall.IsProtected(path))
        {
            ShowInfo(string.Format(Localization.T("SystemProcBlockWarn"), name));
            return;
        }
        try
        {
            // The firewall change comes first, so if it throws, the stored rules and history stay
            // untouched and only the message is shown.
            _firewall.SetAppBlocked(path, block);
            // Drops any existing rule for the path, compared case-insensitively, so each path
            // keeps at most one entry. Unblocking simply leaves it removed.
            _rules.RemoveAll(r => r.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
            if (block) _rules.Add(new AppRule(path, true, DateTime.UtcNow));
            _store.Save(_rules);
            RecordProgramDecision(path, name, block, "firewall");
        }
        catch (Exception ex)
        {
            ShowInfo(ex.Message);
        }
        // Runs after a failure too, so the firewall view is redrawn either way.
        if (_last is not null) RenderFirewall(_last, force: true);
    }

    private void CopyConnection_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedConnection is not { } row) return;
        // Tab-separated fields on one line, ending with the PID.
        Clipboard.SetText($"{row.ProcessName}\t{row.Protocol}\t{row.State}\t{row.Local}\t{row.Remote}\tPID {row.Pid}");
    }

    private void CopyRemote_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedConnection is not { } row) return;
        Clipboard.SetText(row.Remote);
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // File.Exists is also false for an empty or missing path, so nothing is launched then.
        if (SelectedConnection is not { } row || !File.Exists(row.ProcessPath)) return;
        // Explorer's /select opens the containing folder with the file highlighted; the quotes
        // keep paths with spaces in one argument.
        Process.Start("explorer.exe", "/select,\"" + row.ProcessPath + "\"");
    }

    private void ShowInfo(string text)
    {
        MessageBox.Show(this, text, "Tormero", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Empty when there is no remote endpoint or when the lookup returns nothing.
    /// </summary>
    internal static string CountryCode(ConnectionInfo c)
    {
        var remote = c.Remote;
        return remote is null ? string.Empty : GeoService.Lookup(remote.Address)?.IsoCode ?? string.Empty;
    }

    private static string CountryPath(ConnectionInfo c)
    {
        string code = CountryCode(c);
        // Only two-letter codes become an icon path; for example "IT" gives "iso:IT", which
        // IconFor turns back into a flag.
        return code.Length == 2 ? "iso:" + code : string.Empty;
    }

    /// <summary>
    /// Strings that are not IP addresses, such as the "—" placeholder, give no flag.
    /// </summary>
    private static ImageSource? FlagOf(string ip) =>
        System.Net.IPAddress.TryParse(ip, out var address)
        && GeoService.Lookup(address)?.IsoCode is { Length: 2 } code ? FlagImages.Get(code) : null;

    /// <summary>
    /// path[4..] strips the "iso:" prefix, so "iso:IT" gives FlagImages.Get("IT"); any other
    /// non-empty path is treated as a program.
    /// </summary>
    private static ImageSource? IconFor(string path) =>
        path.Length == 0 ? null
        : path.StartsWith("iso:", StringComparison.Ordinal)
            ? FlagImages.Get(path[4..])
            : AppInfo.Icon(path);

    private static string CountryLabel(ConnectionInfo c)
    {
        var remote = c.Remote;
        // Order matters: no remote endpoint means listening, and loopback is checked before the
        // local-network test and the geo lookup.
        if (remote is null) return "In ascolto";
        if (System.Net.IPAddress.IsLoopback(remote.Address)) return "Loopback";
        if (IsLocalNetwork(remote.Address)) return "Rete locale";
        return GeoService.Lookup(remote.Address)?.Name ?? "Sconosciuto";
    }

    // ---- Righe della griglia Connessioni ----

    internal NetSentinel.Models.ConnectionRow ToRow(ConnectionInfo c) => new(
        AppInfo.Icon(c.ProcessPath),
        c.ProcessName,
        c.Protocol == Protocol.Tcp ? "TCP" : "UDP",
        c.State.Length == 0 ? "—" : c.State,
        c.Local.ToString(),
        c.Remote is null ? "—" : DisplayEndpoint(c.Remote),
        ServiceName(c),
        c.Pid,
        c.Protocol == Protocol.Tcp ? TcpBrush : UdpBrush,
        c.Protocol == Protocol.Tcp ? TcpBackground : UdpBackground,
        StateBrushOf(c.State))
    {
        ProcessPath = c.ProcessPath,
        LocalEndpoint = c.Local,
        RemoteEndpoint = c.Remote,
        IsTcp = c.Protocol == Protocol.Tcp,
        Country = CountryCode(c),
    };

    private void ToggleSockets_Click(object sender, RoutedEventArgs e)
    {
        // Walks up from the clicked control to its DataGridRow; clicks in rows not bound to an
        // AppRow are ignored.
        if (FindAncestor<DataGridRow>((DependencyObject)sender) is not DataGridRow
            {
                DataContext: AppRow app
            } row)
        {
            return;
        }
        // The state is kept in the static Expanded set, keyed by program path, so
        // FirewallGrid_LoadingRow can restore it when rows are rebuilt.
        bool open = !NetSentinel.Models.FirewallSelection.Expanded.Contains(app.Path);
        if (open) NetSentinel.Models.FirewallSelection.Expanded.Add(app.Path);
        else NetSentinel.Models.FirewallSelection.Expanded.Remove(app.Path);
        row.DetailsVisibility = open ? Visibility.Visible : Visibility.Collapsed;
    }

    private void FirewallGrid_LoadingRow(object? sender, DataGridRowEventArgs e)
    {
        if (e.Row.DataContext is AppRow app)
        {
            // Rows can be reused for other items, so details visibility is reset from Expanded on
            // every load. Otherwise a reused row could keep another program's expanded state.
            e.Row.DetailsVisibility = NetSentinel.Models.FirewallSelection.Expanded.Contains(app.Path)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    // ---- Azioni sulle connessioni (barra + spunte) ----

    private void UpdateSocketBar()
    {
        int n = NetSentinel.Models.SocketSelection.Chosen.Count;
        // Hidden at zero; exactly one selection uses the singular text.
        SocketBar.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        SocketCountText.Text = n == 1 ? Localization.T("OneConnSelected") : string.Format(Localization.T("ManyConnSelected"), n);
    }

    private void SocketCheck_Click(object sender, RoutedEventArgs e) => UpdateSocketBar();

    private void SocketBlockOut_Click(object sender, RoutedEventArgs e) => BlockSelectedSockets("out");

    private void SocketBlockIn_Click(object sender, RoutedEventArgs e) => BlockSelectedSockets("in");

    private void SocketClear_Click(object sender, RoutedEventArgs e)
    {
        NetSentinel.Models.SocketSelection.Chosen.Clear();
        UpdateSocketBar();
        // Re-renders so the cleared ticks disappear from the grid.
        if (_last is not null) RenderFirewall(_last, force: true);
    }

    private void BlockSelectedSockets(string direction)
    {
        if (!FirewallAllowed()) return;
        // Copied to a list so the loop runs over a fixed snapshot; Chosen is cleared after the
        // loop.
        var chosen = NetSentinel.Models.SocketSelection.Chosen.Values.ToList();
        int done = 0;
        var skipped = new List<string>();
        foreach (var row in chosen)
        {
            // Rows without a remote address are passed over silently; they are neither counted nor
            // named as skipped.
            if (row.RemoteEndpoint is null) continue;
            // Protected processes and loopback destinations are listed as skipped instead of
            // blocked.
            if (WfpFirewall.IsProtected(row.ProcessPath)
                || System.Net.IPAddress.IsLoopback(row.RemoteEndpoint.Address))
            {
                skipped.Add(row.ProcessName);
                continue;
            }
            try
            {
                // Adds a per-program address rule in the given direction, "out" or "in", to
                // _networkRules. Parse or argument errors skip only this row.
                AddressBlocker.AddAppAddress(_networkRules, row.ProcessPath, row.RemoteEndpoint.Address.ToString(), direction);
                done++;
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidOperationException)
            {
                TrayNotifier.Log("selected connection not blocked: " + ex.Message);
                skipped.Add(row.ProcessName);
            }
        }
        // The selection is cleared whether each row was blocked or skipped.
        NetSentinel.Models.SocketSelection.Chosen.Clear();
        BlocksGrid.Items.Refresh();
        UpdateBlocksEmpty();
        UpdateSocketBar();
        if (_last is not null) RenderFirewall(_last, force: true);
        string way = direction == "out" ? Localization.T("DirOut") : Localization.T("DirIn");
        // Distinct names each process once; for example, three skipped connections from two
        // programs list two names.
        string extra = skipped.Count == 0 ? string.Empty : " " + string.Format(Localization.T("NotBlockedNote"), string.Join(", ", skipped.Distinct()));
        // The count covers successful blocks only.
        ShowInfo(string.Format(Localization.T("BlockedConnsInfo"), done, way) + extra);
    }

    // ---- Azioni sui programmi (barra + spunte) ----

    private void UpdateSelectionBar()
    {
        int n = NetSentinel.Models.FirewallSelection.Checked.Count;
        SelectionBar.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        SelectionCountText.Text = n == 1
            ? Localization.T("OneAppSelected")
            : string.Format(Localization.T("ManyAppsSelected"), n);

        // Select-all is ticked only when the list is non-empty and every program is checked, so an
        // empty grid leaves it unticked.
        if (FirewallGrid.ItemsSource is IEnumerable<AppRow> apps)
        {
            var all = apps.ToList();
            SelectAllApps.IsChecked = all.Count > 0 && all.All(a => a.Checked);
        }
    }

    /// <summary>
    /// Runs after the checkbox binding has updated, so the bar reads the current count.
    /// </summary>
    private void AppCheck_Click(object sender, RoutedEventArgs e) => UpdateSelectionBar();
}
