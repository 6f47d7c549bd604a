using System.Windows;
using System.Windows.Controls;
using NetSentinel.Firewall;
using NetSentinel.Models;

namespace NetSentinel;

// Network Control page: block a program from reaching chosen remote
// addresses, and enumerate everything currently blocked by it.
public partial class MainWindow
{
    private void InitNetworkRules()
    {
        _networkRules = AddressBlocker.Load();
        BlocksGrid.ItemsSource = _networkRules;
        // The Connections screen binds to the live connection rows.
        ConnectionsGrid.ItemsSource = _connectionRows;
        UpdateBlocksEmpty();

        // Reapply saved blocks on Pro. Snapshot first so the background
        // apply works on a stable list.
        var rulesToApply = _networkRules.ToList();
        if (License.IsPro)
            Task.Run(() => AddressBlocker.ApplyAll(rulesToApply));

        _domainTimer.Tick += async (_, _) =>
        {
            // Refreshes the domain-based rules on each timer tick; the grid is redrawn after the
            // await so it shows updated values.
            await AddressBlocker.RefreshDomainsAsync(_networkRules);
            BlocksGrid.Items.Refresh();
        };
        _domainTimer.Start();
    }

    private async void AddBlock_Click(object sender, RoutedEventArgs e)
    {
        if (!FirewallAllowed()) return;
        string input = BlockInput.Text.Trim();
        if (input.Length == 0) return;
        var item = BlockPort.SelectedItem as ComboBoxItem;
        // A port choice is required for every kind except application blocks (index 1).
        if (BlockKind.SelectedIndex != 1 && item == null)
        {
            ShowInfo(Localization.T("ChoosePort"));
            return;
        }
        // Choosing "any" port asks for confirmation first; declining cancels the block.
        if (((string?)item?.Tag) == "any" && !ConfirmBroadPort(input)) return;
        try
        {
            // Index 1 blocks a program, index 2 a port, anything else an address with the selected
            // port attached.
            NetSentinel.Firewall.NetworkRule added = BlockKind.SelectedIndex switch
            {
                1 => AddressBlocker.AddApplication(_networkRules, input),
                2 => AddressBlocker.AddPortBlock(_networkRules, input),
                _ => AddressBlocker.AddAddress(_networkRules, AddressBlocker.WithPort(input, item?.Tag)),
            };
            UserActionLog.Record("block-address", added.Value, "blocks");
            // Re-blocking lifts a prior whitelist: otherwise Add wakes the rule
            // but the "already whitelisted" check keeps it switched off forever.
            _settings.WhitelistAddresses.RemoveAll(a => a.Equals(added.Value, StringComparison.OrdinalIgnoreCase));
            _settings.WhitelistApps.RemoveAll(a => a.Equals(added.Value, StringComparison.OrdinalIgnoreCase));
            _settings.Save();
            BlockInput.Clear();
            BlocksGrid.Items.Refresh();
            UpdateBlocksEmpty();
            ShowInfo(string.Format(Localization.T("BlockedRule"), added.Value));
            // Remote match is best-effort: a failed resolve/connect must
            // not report the block as failed after it already applied.
            if (added.Kind != AddressBlocker.ApplicationKind)
                try { await AddressBlocker.ApplyOneAsync(added); } catch { /* rule stays pending */ }
            BlocksGrid.Items.Refresh();
            UpdateSystemSummaries();
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidOperationException)
        {
            ShowInfo(ex.Message);
        }
    }

    // Warn before the most common ports, where one rule hits far more than the typed address.
    private bool ConfirmBroadPort(string key)
    {
        // Picks the service name shown in the warning.
        string service = AddressBlocker.PortOf(key) switch
        {
            53 => "DNS",
            80 => "HTTP",
            443 => "HTTPS",
            _ => "HTTPS",
        };
        return MessageBox.Show(this,
            $"{string.Format(Localization.T("BlockPortWarn"), AddressBlocker.PortOf(key), service)}\n\n{Localization.T("ContinueQuestion")}",
            "Porta molto usata",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    private void UpdateBlocksEmpty()
        => BlocksEmpty.Visibility = _networkRules.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    // Block the selected connection's remote address for its program.
    // Protected system processes and loopback addresses are refused.
    private void SocketAppBlock_Click(object sender, RoutedEventArgs e)
    {
        if (!FirewallAllowed()) return;

        // Log the click identity for diagnostics of log-less processes.
        TrayNotifier.Log($"socket click: dc={((FrameworkElement)sender).DataContext?.GetType().Name} tag={((Button)sender).Tag}");

        var row = ((Button)sender).DataContext as ConnectionRow;
        // Rows without a remote endpoint, such as listening sockets, cannot be blocked.
        if (row?.RemoteEndpoint == null) return;

        string ip = row.RemoteEndpoint.Address.ToString();
        // The button's Tag holds the direction: "out" or "in".
        string dir = (string)((Button)sender).Tag; // "out" / "in"

        // Checked before loopback, so protected system processes get their own message.
        if (WfpFirewall.IsProtected(row.ProcessPath))
        {
            ShowInfo(string.Format(Localization.T("ProcSystemNoBlock"), row.ProcessName));
            return;
        }
        if (System.Net.IPAddress.IsLoopback(row.RemoteEndpoint.Address))
        {
            ShowInfo(Localization.T("LocalLinkNoBlock"));
            return;
        }

        try
        {
            AddressBlocker.AddAppAddress(_networkRules, row.ProcessPath, ip, dir);
            UserActionLog.Record("block-address", ip, "connections");
            string how = dir == "out"
                ? string.Format(Localization.T("ToAddrOut"), ip)
                : string.Format(Localization.T("FromAddrIn"), ip);
            ShowInfo(string.Format(Localization.T("BlockedInfo"), row.ProcessName, how));
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidOperationException)
        {
            ShowInfo(ex.Message);
            return;
        }
        // The grid refreshes only after a successful add; the catch returns early.
        BlocksGrid.Items.Refresh();
        UpdateBlocksEmpty();
    }

    private void RemoveBlock_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: NetSentinel.Firewall.NetworkRule rule }) return;
        try
        {
            AddressBlocker.Remove(_networkRules, rule);
            UnblockedAddress(rule.Value, "blocks");
            BlocksStatus.Text = string.Format(Localization.T("UnblockedStatus"), rule.Value);
        }
        catch (InvalidOperationException ex) { BlocksStatus.Text = ex.Message; }
        BlocksGrid.Items.Refresh();
        UpdateBlocksEmpty();
    }

    // ---- Connection contextual menu: act on the selected remote address ----
    private void BlockRemoteIp_Click(object sender, RoutedEventArgs e)
        => BlockAddress(SelectedConnection?.RemoteEndpoint?.Address.ToString(), 32);

    private void BlockRemoteRange_Click(object sender, RoutedEventArgs e)
        => BlockAddress(SelectedConnection?.RemoteEndpoint?.Address.ToString(), 24);

    // ---- Summary bars: act on the row's IP ----
    private void BarBlockIp_Click(object sender, RoutedEventArgs e) => BlockAddress(BarIp(sender), 32);

    private void BarBlockRange_Click(object sender, RoutedEventArgs e) => BlockAddress(BarIp(sender), 24);

    private void BarCopyIp_Click(object sender, RoutedEventArgs e)
    {
        string ip = BarIp(sender);
        if (ip.Length > 0) System.Windows.Clipboard.SetText(ip);
    }

    private void BarResolve_Click(object sender, RoutedEventArgs e) => ResolveAddress(BarIp(sender));

    private void BarVirusTotal_Click(object sender, RoutedEventArgs e) => OpenVirusTotalIp(BarIp(sender));

    private void ResolveRemote_Click(object sender, RoutedEventArgs e)
        => ResolveAddress(SelectedConnection?.RemoteEndpoint?.Address.ToString());

    private void VirusTotalRemote_Click(object sender, RoutedEventArgs e)
        => OpenVirusTotalIp(SelectedConnection?.RemoteEndpoint?.Address.ToString());

    private static string BarIp(object sender) => (((System.Windows.FrameworkElement)sender).DataContext as BarRow)?.Ip ?? string.Empty;

    private void BlockAddress(string? ip, int prefix)
    {
        if (!FirewallAllowed()) return;
        if (string.IsNullOrEmpty(ip)) return;
        // Prefix 24 blocks the enclosing /24 range; any other prefix blocks the single address.
        string value = prefix == 24 ? $"{ip}/24" : ip;
        try
        {
            var rule = AddressBlocker.AddAddress(_networkRules, value);
            // Re-blocking an address the user previously whitelisted has to wake the
            // rule back up: `Add` returns the existing one, but the "click
            // again to unblock" gate sees it as whitelisted and stops short.
            _settings.WhitelistAddresses.RemoveAll(a => a.Equals(rule.Value, StringComparison.OrdinalIgnoreCase));
            _settings.Save();
            UserActionLog.Record("block-address", rule.Value, "blocks");
            ShowInfo(string.Format(Localization.T("BlockedRule"), rule.Value));
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException)
        {
            ShowInfo(ex.Message);
        }
        // Runs after both success and error, so the grid always reflects the current rules.
        BlocksGrid.Items.Refresh();
    }

    private async void ResolveAddress(string? ip)
    {
        if (string.IsNullOrEmpty(ip)) return;
        try
        {
            // Reverse lookup of the address; SocketException means no name was found.
            var entry = await System.Net.Dns.GetHostEntryAsync(ip);
            ShowInfo($"{ip}\n\nNome: {entry.HostName}");
        }
        catch (Exception ex) when (ex is System.Net.Sockets.SocketException or ArgumentException)
        {
            ShowInfo($"{ip}\n\n{Localization.T("NoNameRegistered")}");
        }
    }
}
