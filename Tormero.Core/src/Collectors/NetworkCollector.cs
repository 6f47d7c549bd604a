/*
 * Builds the "Network" section: machine name and domain or workgroup from WMI, identity and
 * internet-reachability lines, then one sub-section per IP-enabled adapter configuration, the
 * adapter the PC connects through, the adapters not connected, and further details appended by
 * NetworkDetails. Each adapter merges three sources: the WMI configuration row, the WMI adapter
 * row matched on InterfaceIndex, and the .NET NetworkInterface matched on SettingID. Where the
 * adapter row or interface is missing, fields fall back to the other source or are left null.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Tormero.Core.Collectors;

/// <summary>
/// IP-enabled adapters (Wi-Fi, VPN, USB tether, virtual...) with the DHCP lease that ties the
/// PC to a site, the remaining adapters, and whether the internet is reachable.
/// </summary>
public sealed class NetworkCollector : ICollector
{
    public string Title => "Network";

    public Section Collect()
    {
        var sec = new Section(Title);
        sec.Add("Computer name", Environment.MachineName);

        // Only the first row is used. If the query yields no rows, no domain or workgroup entries
        // are added.
        foreach (ManagementObject cs in Wmi.Query("SELECT Domain, Workgroup, PartOfDomain FROM Win32_ComputerSystem"))
        {
            // A null PartOfDomain counts as not joined, so the Workgroup name is reported.
            bool domain = Wmi.Bool(cs, "PartOfDomain") == true;
            sec.Add(domain ? "Domain" : "Workgroup", domain ? Wmi.Str(cs, "Domain") : Wmi.Str(cs, "Workgroup"));
            sec.Add("Membership", domain ? "Domain member" : "Workgroup");
            break;
        }

        NetworkDetails.CollectIdentity(sec);
        sec.Add("Internet", InternetState());

        // Physical adapter entries give the human names (Wi-Fi, Ethernet, Tailscale) and speeds.
        var named = new Dictionary<uint, ManagementObject>();
        // Rows without an InterfaceIndex are skipped. If two rows share an index, the later row
        // wins.
        foreach (ManagementObject na in Wmi.Query("SELECT * FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE OR NetConnectionID IS NOT NULL"))
            if (Wmi.U32(na, "InterfaceIndex") is uint idx) named[idx] = na;

        var managed = new Dictionary<string, NetworkInterface>();
        // If enumeration throws, the map stays empty and every adapter falls back to its WMI
        // values.
        try { foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces()) managed[n.Id] = n; } catch { }

        Section adapters = sec.Sub("Adapters");
        string? viaAdapter = null;
        foreach (ManagementObject ac in Wmi.Query("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE"))
        {
            // A missing index is looked up as uint.MaxValue, which finds nothing unless an adapter
            // actually reports that index.
            named.TryGetValue(Wmi.U32(ac, "InterfaceIndex") ?? uint.MaxValue, out ManagementObject? phy);
            managed.TryGetValue(Wmi.Str(ac, "SettingID") ?? "", out NetworkInterface? iface);
            string name = Wmi.Str(ac, "Description") ?? "Adapter";
            Section s = adapters.Sub(name);
            s.Add("Connection name", phy != null ? Wmi.Str(phy, "NetConnectionID") : null);
            s.Add("Adapter type", phy != null ? Wmi.Str(phy, "AdapterType") : iface?.NetworkInterfaceType.ToString());
            // The WMI connection-status code is used when an adapter row matched, otherwise the
            // .NET operational status. Codes outside 0 to 12 give null.
            s.Add("Status", phy != null ? Wmi.U32(phy, "NetConnectionStatus") switch
            {
                0 => "Disconnected", 1 => "Connecting", 2 => "Connected", 3 => "Disconnecting",
                4 => "Hardware not present", 5 => "Hardware disabled", 6 => "Hardware malfunction",
                7 => "Media disconnected", 8 => "Authenticating", 9 => "Authentication succeeded",
                10 => "Authentication failed", 11 => "Invalid address", 12 => "Credentials required", _ => null,
            } : iface?.OperationalStatus.ToString());
            // The .NET speed is preferred unless it is 0 or long.MaxValue, otherwise the WMI Speed
            // is used. For example, 866700000 shows as "866.7 Mbps" and 2500000000 as "2.5 Gbps".
            long? speed = iface is { Speed: > 0 and < long.MaxValue } ? iface.Speed : (phy != null ? (long?)Wmi.U64(phy, "Speed") : null);
            if (speed is > 0 and < long.MaxValue) s.Add("Link speed", speed >= 1_000_000_000 ? $"{(double)speed / 1e9:0.#} Gbps" : $"{(double)speed / 1e6:0.#} Mbps");
            s.Add("MAC address", Wmi.Str(ac, "MACAddress"));
            var ips = Wmi.StrArray(ac, "IPAddress");
            var masks = Wmi.StrArray(ac, "IPSubnet");
            // Addresses are split by family on the colon, so IPv4 and IPv6 are listed separately.
            var v4 = ips.Where(ip => !ip.Contains(':')).ToList();
            var v6 = ips.Where(ip => ip.Contains(':')).ToList();
            s.Add("IPv4 address", string.Join(", ", v4));
            // Only entries containing a dot are kept, so the IPv4 masks are shown and the
            // non-dotted entries for IPv6 addresses are left out.
            s.Add("Subnet mask", string.Join(", ", masks.Where(m => m.Contains('.'))));
            s.Add("IPv6 address", string.Join(", ", v6));
            string[] gw = Wmi.StrArray(ac, "DefaultIPGateway");
            s.Add("Gateway", string.Join(", ", gw));
            s.Add("DNS servers", string.Join(", ", Wmi.StrArray(ac, "DNSServerSearchOrder")));
            s.Add("DNS suffix", Wmi.Str(ac, "DNSDomain"));
            s.Add("DHCP", Wmi.Bool(ac, "DHCPEnabled") is bool dh ? (dh ? "Enabled" : "Disabled (static)") : null);
            s.Add("DHCP server", Wmi.Str(ac, "DHCPServer"));
            // Omitted when the lease date is missing or cannot be read, as on static adapters.
            if (Wmi.Date(ac, "DHCPLeaseExpires") is DateTime exp) s.Add("DHCP lease expires", exp.ToString("yyyy-MM-dd HH:mm"));
            s.Add("NetBIOS over TCP/IP", Wmi.U32(ac, "TcpipNetbiosOptions") switch
            {
                0 => "Default (via DHCP)", 1 => "Enabled", 2 => "Disabled", _ => null,
            });
            if (Wmi.Str(ac, "WINSPrimaryServer") is string wins) s.Add("WINS", wins);
            try
            {
                // MTU needs a matched .NET interface. With no match, p is null and nothing is
                // added.
                IPv4InterfaceProperties? p = iface?.GetIPProperties().GetIPv4Properties();
                if (p != null) s.Add("MTU", p.Mtu.ToString());
            }
            catch { /* not all adapters expose this */ }

            // The first adapter in WMI order with any default gateway becomes "Connected through".
            // Later ones are ignored.
            if (gw.Length > 0 && viaAdapter == null) viaAdapter = name;
        }
        // Sub has already attached the adapters section, so it is removed again when no adapter
        // was found.
        if (adapters.IsEmpty) sec.Sections.Remove(adapters);
        sec.Add("Connected through", viaAdapter);

        // Adapters that exist but aren't connected, for the record.
        var idle = new Section("Other adapters");
        // Covers every adapter row gathered above, including ones with no IP configuration.
        foreach (ManagementObject na in named.Values)
        {
            uint? status = Wmi.U32(na, "NetConnectionStatus");
            if (status == 2) continue; // already shown above
            string name = Wmi.Str(na, "Name") ?? "Adapter";
            // Common codes get words, other codes are shown raw, e.g. 3 gives "status 3".
            idle.Add(name, status switch
            {
                0 => "disconnected", 4 => "not present", 5 => "disabled", 7 => "media disconnected (unplugged)",
                null => "no connection", _ => $"status {status}",
            });
        }
        // The section is attached only when at least one adapter is not connected.
        if (!idle.IsEmpty) sec.Sections.Add(idle);

        NetworkDetails.CollectWifi(sec);
        NetworkDetails.CollectRemoteDesktop(sec);
        NetworkDetails.CollectProxy(sec);
        NetworkDetails.CollectSharing(sec);
        NetworkDetails.CollectInternetState(sec);
        NetworkDetails.CollectWinHttpDefaults(sec);
        return sec;
    }

    /// <summary>
    /// Returns null when the COM class is not registered or any call on it throws.
    /// </summary>
    private static string? InternetState()
    {
        // Late-bound COM object: IsConnectedToInternet / IsConnected give the three-way answer.
        try
        {
            Type? t = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"));
            if (t == null) return null;
            dynamic? hints = Activator.CreateInstance(t);
            bool internet = hints.IsConnectedToInternet;
            bool connected = hints.IsConnected;
            // Internet reachability wins. Without it, a local connection gives "Local network
            // only", and neither gives "Not connected".
            return internet ? "Connected" : connected ? "Local network only - no internet access" : "Not connected";
        }
        catch { return null; }
    }
}
