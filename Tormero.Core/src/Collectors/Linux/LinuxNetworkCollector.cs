/*
 * Builds the Network section from kernel files, resolv.conf, the routing table, .NET interface
 * data and, for wireless links, the iw tool. Host-wide values come first. Each non-loopback sysfs
 * interface then gets its own subsection, with IP addresses taken from the matching .NET interface
 * and the gateway attached only to the interface that carries the default route. The Adapters
 * subsection is removed when nothing was added to it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace Tormero.Core.Collectors.Linux;

public sealed class LinuxNetworkCollector : ICollector
{
    public string Title => "Network";

    public Section Collect()
    {
        var sec = new Section(Title);
        sec.Add("Host name", Fs.Text("/proc/sys/kernel/hostname"));
        var domain = Fs.Text("/proc/sys/kernel/domainname");
        sec.Add("Domain", domain is not null && domain != "(none)" ? domain : null);

        var resolv = Fs.Lines("/etc/resolv.conf");
        // The slice skips the 10-character keyword, and Trim removes the whitespace after it;
        // search lines skip 6 characters the same way.
        sec.Add("DNS servers", string.Join(", ", resolv.Where(l => l.StartsWith("nameserver")).Select(l => l[10..].Trim())));
        sec.Add("DNS search", string.Join(", ", resolv.Where(l => l.StartsWith("search")).Select(l => l[6..].Trim())));

        string? defaultIface = null, gateway = null;
        foreach (var line in Fs.Lines("/proc/net/route").Skip(1))
        {
            var f = line.Split('\t', StringSplitOptions.RemoveEmptyEntries);
            // A destination of all zeros marks the default route, and only the first such line is
            // used.
            if (f.Length >= 3 && f[1] == "00000000")
            {
                defaultIface = f[0];
                // The gateway is stored as little-endian hex, so the lowest byte is the first
                // octet: 0101A8C0 gives 192.168.1.1.
                uint g = Convert.ToUInt32(f[2], 16);
                gateway = $"{g & 0xff}.{(g >> 8) & 0xff}.{(g >> 16) & 0xff}.{(g >> 24)}";
                break;
            }
        }
        sec.Add("Connected through", defaultIface);

        System.Net.NetworkInformation.NetworkInterface[] ifaces;
        // If enumeration throws, adapters are still listed but without IP rows.
        try { ifaces = NetworkInterface.GetAllNetworkInterfaces(); } catch { ifaces = []; }

        var adapters = sec.Sub("Adapters");
        foreach (var dir in Fs.Dirs("/sys/class/net"))
        {
            string name = Path.GetFileName(dir);
            if (name == "lo") continue;
            var a = adapters.Sub(name);
            var ni = ifaces.FirstOrDefault(n => n.Name == name);

            string deviceDir = Path.Combine(dir, "device");
            a.Add("Description", Fs.KeyValues(Path.Combine(deviceDir, "uevent"), '=').GetValueOrDefault("DRIVER") is { } drv ? "driver " + drv : null);
            // Type 1 is Ethernet; any other link type is shown as its raw number.
            a.Add("Adapter type", Directory.Exists(Path.Combine(dir, "wireless")) ? "Wi-Fi"
                : Fs.Text(Path.Combine(dir, "type")) == "1" ? "Ethernet" : Fs.Text(Path.Combine(dir, "type")));
            a.Add("Status", Fs.Text(Path.Combine(dir, "operstate")));
            // Speed is reported in Mbps and may be negative when unknown; 2500 prints as 2.5 Gbps.
            a.Add("Link speed", Fs.Long(Path.Combine(dir, "speed")) is > 0 and var sp
                ? (sp >= 1000 ? $"{sp / 1000.0:0.#} Gbps" : $"{sp} Mbps") : null);
            a.Add("MAC address", Fs.Text(Path.Combine(dir, "address"))?.ToUpperInvariant());
            a.Add("MTU", Fs.Text(Path.Combine(dir, "mtu")));
            if (ni is not null)
            {
                // A failure reading IP properties leaves out the address rows instead of aborting
                // the whole section.
                try
                {
                    var ip = ni.GetIPProperties();
                    var v4 = ip.UnicastAddresses.Where(u => u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToList();
                    var v6 = ip.UnicastAddresses.Where(u => u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6).ToList();
                    a.Add("IPv4 address", string.Join(", ", v4.Select(u => u.Address.ToString())));
                    a.Add("Subnet mask", string.Join(", ", v4.Select(u => u.IPv4Mask?.ToString()).Where(s => s is not null)));
                    a.Add("IPv6 address", string.Join(", ", v6.Select(u => u.Address.ToString())));
                }
                catch { }
            }
            if (name == defaultIface)
                a.Add("Gateway", gateway);

            if (Directory.Exists(Path.Combine(dir, "wireless")))
            {
                var link = Fs.Run("iw", $"dev {name} link", 5000);
                if (link is not null)
                {
                    // A field that is missing from the iw output yields an empty string from the
                    // unmatched group.
                    a.Add("SSID", Regex.Match(link, @"SSID: (.+)").Groups[1].Value.Trim());
                    a.Add("Signal", Regex.Match(link, @"signal: (.+)").Groups[1].Value.Trim());
                    a.Add("Link rate", Regex.Match(link, @"tx bitrate: (.+)").Groups[1].Value.Trim());
                    string? freq = Regex.Match(link, @"freq: (\d+)").Groups[1].Value;
                    a.Add("Frequency", freq is { Length: > 0 } ? freq + " MHz" : null);
                }
            }
        }
        if (adapters.IsEmpty) sec.Sections.Remove(adapters);
        return sec;
    }
}
