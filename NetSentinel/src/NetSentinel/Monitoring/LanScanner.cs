/*
 * Builds a picture of the devices on one of this machine's IPv4 networks without probing any port.
 * Interfaces lists the candidate networks. ScanAsync starts SSDP and mDNS listening, reads the
 * neighbour table meanwhile, and merges every address found on the interface's subnet. It then
 * works on each address concurrently: a NetBIOS lookup, a DNS request, and an SSDP description
 * fetch where one was announced. Each device gets a name from the first non-blank source, plus a
 * kind from KindOf. Neighbours reads the ARP table, through GetIpNetTable on Windows or
 * /proc/net/arp elsewhere.
 */
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace NetSentinel.Monitoring;

/// <summary>
/// Who is on this machine's own network. Put together from what the network already tells: the
/// neighbour (ARP) table, SSDP announces, mDNS answers, NetBIOS names and reverse DNS. No port is
/// probed.
/// </summary>
public static class LanScanner
{
    /// <summary>
    /// Listening time shared by the SSDP and mDNS discovery, which run side by side, so a scan
    /// waits about this long before the per-address work starts.
    /// </summary>
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(3);

    [DllImport("iphlpapi.dll")]
    private static extern uint GetIpNetTable(IntPtr table, ref int size, bool order);

    /// <summary>Interfaces that are up and have an IPv4 address on a network, loopback and tunnels left out.</summary>
    public static IReadOnlyList<LanInterface> Interfaces()
    {
        var list = new List<LanInterface>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up
                || nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                continue;
            // Dash-separated uppercase hex pairs, the same format Add produces, so this machine's
            // MAC looks like its neighbours' MACs.
            var mac = string.Join("-", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
            // An interface with several IPv4 addresses yields one entry per address, each with its
            // own mask; the address in the display name tells them apart.
            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(unicast.Address)) continue;
                list.Add(new LanInterface($"{nic.Name} ({unicast.Address})", unicast.Address, unicast.IPv4Mask, mac));
            }
        }
        return list;
    }

    /// <summary>The devices that gave a sign on the interface's network, this machine included.</summary>
    public static async Task<IReadOnlyList<LanDevice>> ScanAsync(LanInterface iface)
    {
        // Both discovery tasks start before the neighbour table is read, so that read overlaps
        // their listening window.
        var ssdpTask = DeviceDiscovery.SsdpAsync(iface.Address, Window);
        var mdnsTask = Mdns.QueryAsync(iface.Address, Window);
        var neighbours = Neighbours().Where(n => SameNetwork(n.Key, iface)).ToDictionary(n => n.Key.ToString(), n => n.Value);
        var ssdp = await ssdpTask;
        var mdns = await mdnsTask;

        // Strings in a set, so an address reported by several sources appears once; the
        // interface's own address is always added so the scan reports this machine.
        var ips = new HashSet<string>(neighbours.Keys) { iface.Address.ToString() };
        // SSDP and mDNS keys are strings; any that do not parse as an address, or that lie outside
        // the subnet, are dropped.
        ips.UnionWith(ssdp.Keys.Concat(mdns.Keys).Where(ip => IPAddress.TryParse(ip, out var a) && SameNetwork(a, iface)));

        // Taken once, so every device from one scan carries the same timestamp.
        var now = DateTime.Now;
        return await Task.WhenAll(ips.Select(async ip =>
        {
            var address = IPAddress.Parse(ip);
            DnsNames.Request(address);
            var netbios = await DeviceDiscovery.NetBiosNameAsync(address);
            (string Manufacturer, string Model, string Name, string Type) description = default;
            var server = string.Empty;
            if (ssdp.TryGetValue(ip, out var answer))
            {
                description = await DeviceDiscovery.DescriptionAsync(answer.Location);
                server = answer.Server;
            }
            mdns.TryGetValue(ip, out var announced);
            bool self = address.Equals(iface.Address);

            // Priority order: SSDP description name, first mDNS name, NetBIOS, DNS name, then the
            // machine name for self only; blank values count as missing, and the result is empty
            // when none remain.
            var name = FirstOf(description.Name, announced?.Names.FirstOrDefault(), netbios, DnsNames.Name(ip),
                self ? Environment.MachineName : null);
            var evidence = self ? "Self" : announced is not null ? "Mdns" : answer.Location is not null ? "Ssdp" : "Arp";
            return new LanDevice(
                ip,
                self ? iface.Mac : neighbours.GetValueOrDefault(ip, string.Empty),
                name,
                KindOf(self, description.Type, announced?.Services ?? [], netbios),
                server,
                string.Join(" ", new[] { description.Manufacturer, description.Model }.Where(s => !string.IsNullOrEmpty(s))),
                now,
                true,
                evidence);
        }));
    }

    /// <summary>
    /// What kind of device it is, from what it announced: a gateway description, a printing or
    /// media service, a phone's Apple services, or a Windows name.
    /// </summary>
    internal static string KindOf(bool self, string deviceType, IReadOnlyCollection<string> services, string netbios)
    {
        // Prefix match, case-insensitive, so a service such as "_ipp._tcp.local" matches "_ipp.".
        bool Has(params string[] names) => names.Any(n => services.Any(s => s.StartsWith(n, StringComparison.OrdinalIgnoreCase)));
        // Check order sets priority, e.g. a device announcing both "_airplay." and
        // "_apple-mobdev2." is Media, not Phone.
        if (self) return "Computer";
        deviceType ??= string.Empty;
        if (deviceType.Contains("InternetGatewayDevice", StringComparison.OrdinalIgnoreCase)) return "Router";
        if (deviceType.Contains("Printer", StringComparison.OrdinalIgnoreCase) || Has("_ipp.", "_printer.")) return "Printer";
        if (deviceType.Contains("MediaRenderer", StringComparison.OrdinalIgnoreCase)
            || Has("_airplay.", "_raop.", "_googlecast.", "_androidtvremote2.", "_spotify-connect.", "_mediaremotetv.")) return "Media";
        if (Has("_apple-mobdev2.", "_companion-link.")) return "Phone";
        if (netbios.Length > 0 || Has("_smb.", "_workstation.")) return "Computer";
        return "Unknown";
    }

    private static string FirstOf(params string?[] names) => names.FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? string.Empty;

    private static bool SameNetwork(IPAddress address, LanInterface iface)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        var a = address.GetAddressBytes();
        var b = iface.Address.GetAddressBytes();
        var m = iface.Mask.GetAddressBytes();
        for (int i = 0; i < 4; i++)
            if ((a[i] & m[i]) != (b[i] & m[i])) return false;
        return true;
    }

    /// <summary>IPv4 neighbours with a hardware address: address -> MAC.</summary>
    private static Dictionary<IPAddress, string> Neighbours()
    {
        var result = new Dictionary<IPAddress, string>();
        if (OperatingSystem.IsWindows())
        {
            int size = 0;
            // This first call, with no buffer, only reports the byte size the table needs;
            // Math.Max keeps at least room for the row count read below.
            GetIpNetTable(IntPtr.Zero, ref size, false);
            IntPtr buffer = Marshal.AllocHGlobal(Math.Max(size, 4));
            try
            {
                // Any failure of the real call, including a table that grew since the size call,
                // gives an empty result.
                if (GetIpNetTable(buffer, ref size, false) != 0) return result;
                int count = Marshal.ReadInt32(buffer);
                // MIB_IPNETROW: index, MAC length, MAC[8], address, type; 24 bytes each.
                for (int i = 0; i < count; i++)
                {
                    // Each row sits after the 4-byte count: MAC length at offset 4, MAC at 8,
                    // address at 16, type at 20. The length is capped at 8 so the copy stays
                    // inside the MAC field.
                    IntPtr row = buffer + 4 + i * 24;
                    int type = Marshal.ReadInt32(row, 20);
                    int length = Math.Min(8, Marshal.ReadInt32(row, 4));
                    if (type == 2 || length == 0) continue;   // invalid entry
                    var mac = new byte[length];
                    Marshal.Copy(row + 8, mac, 0, length);
                    // The address is stored in network byte order; on a little-endian machine
                    // BitConverter gives those bytes back in their original order.
                    Add(result, new IPAddress(BitConverter.GetBytes(Marshal.ReadInt32(row, 16))), mac);
                }
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        else if (File.Exists("/proc/net/arp"))
        {
            // IP address, HW type, flags, HW address, mask, device.
            foreach (var line in File.ReadLines("/proc/net/arp").Skip(1))
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Columns are split on runs of spaces after the header line; rows whose hardware
                // address does not parse are skipped.
                if (parts.Length >= 4 && IPAddress.TryParse(parts[0], out var ip) && PhysicalAddress.TryParse(parts[3], out var mac))
                    Add(result, ip, mac.GetAddressBytes());
            }
        }
        return result;
    }

    private static void Add(Dictionary<IPAddress, string> into, IPAddress ip, byte[] mac)
    {
        // Broadcast and multicast entries are not devices.
        if (mac.All(b => b == 0) || mac.All(b => b == 0xFF) || (mac[0] & 1) == 1) return;
        // A later entry for the same address replaces an earlier one.
        into[ip] = string.Join("-", mac.Select(b => b.ToString("X2")));
    }
}
