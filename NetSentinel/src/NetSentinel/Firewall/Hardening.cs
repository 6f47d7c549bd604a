using System.Net;
using System.Net.Sockets;

namespace NetSentinel.Firewall;

/// <summary>
/// The Security tab's protections, applied as Windows Firewall rules and IP stack settings with
/// netsh, plus the timed bans of scanners and logon guessers. Every rule is named, so applying
/// again first lifts what a setting put there before.
/// </summary>
public static class Hardening
{
    const string Prefix = "Tormero hardening: ";

    // Addresses outside every private, loopback, link-local and multicast range.
    const string Internet =
        "1.0.0.0-9.255.255.255,11.0.0.0-126.255.255.255,128.0.0.0-169.253.255.255,169.255.0.0-172.15.255.255," +
        "172.32.0.0-192.167.255.255,192.169.0.0-223.255.255.255,2000::-3fff:ffff:ffff:ffff:ffff:ffff:ffff:ffff";

    // Sources that never appear on a real packet from the Internet: "this network", the
    // documentation and benchmark ranges, and the reserved 240/4.
    const string Bogons = "0.0.0.0/8,192.0.0.0/24,192.0.2.0/24,198.18.0.0/15,198.51.100.0/24,203.0.113.0/24,240.0.0.0/4";

    /// <summary>Applies every hardening setting as it now stands; null on success, else what failed.</summary>
    public static Task<string?> ApplyAsync(AppSettings settings)
    {
        if (!OperatingSystem.IsWindows()) return Task.FromResult<string?>("Windows Firewall is only on Windows.");
        return Task.Run(() =>
        {
            var errors = new List<string>();
            void Step(Action action)
            {
                try { action(); }
                catch (Exception e) when (e is InvalidOperationException or FormatException) { errors.Add(e.Message); }
            }

            Step(() =>
            {
                var (routing, redirects) = settings.HardenStack ? ("drop", "disabled") : ("dontforward", "enabled");
                Netsh.Run($"int ipv4 set global sourceroutingbehavior={routing} icmpredirects={redirects}");
                Netsh.Run($"int ipv6 set global sourceroutingbehavior={routing} icmpredirects={redirects}");
            });
            Step(() => Rule("spoofed sources", settings.BlockSpoofedSources, ("in", $"remoteip={Bogons}")));
            // Timestamp, address-mask and redirect requests tell an outsider about this machine
            // and its routes; echo stays allowed.
            Step(() => Rule("icmp", settings.BlockIcmpExtra,
                ("in", "protocol=icmpv4:13,any"), ("in", "protocol=icmpv4:17,any"), ("in", "protocol=icmpv4:5,any")));
            Step(() => Rule("management from internet", settings.BlockManagementFromInternet,
                ("in", $"protocol=tcp localport=135,139,445,3389,5985,5986 remoteip={Internet}")));
            Step(() => Rule("risky egress", settings.BlockRiskyEgress,
                ("out", $"protocol=tcp remoteport=23,135,139,445 remoteip={Internet}")));
            Step(() => Netsh.Run($"advfirewall set allprofiles logging droppedconnections {(settings.FirewallLogging ? "enable" : "disable")}"));
            Step(() =>
            {
                var allowed = settings.BlockDoT || settings.LockDns ? OtherThan(settings.DnsResolvers) : string.Empty;
                Rule("dns over tls", settings.BlockDoT, ("out", $"protocol=tcp remoteport=853 remoteip={allowed}"));
                if (settings.LockDns && ParseResolvers(settings.DnsResolvers).Count == 0)
                    throw new FormatException("DNS lock needs at least one resolver address.");
                Rule("dns lock", settings.LockDns,
                    ("out", $"protocol=udp remoteport=53 remoteip={allowed}"), ("out", $"protocol=tcp remoteport=53 remoteip={allowed}"));
            });
            return errors.Count == 0 ? null : string.Join(" · ", errors);
        });
    }

    /// <summary>Shuts an address out in both directions until UnbanAsync.</summary>
    public static Task BanAsync(string address) => Logged(() =>
    {
        if (!IPAddress.TryParse(address, out var ip)) return;
        Netsh.DeleteRule("Tormero ban " + ip);
        Netsh.AddRule("Tormero ban " + ip, "in", $"remoteip={ip}");
        Netsh.AddRule("Tormero ban " + ip, "out", $"remoteip={ip}");
    });

    public static Task UnbanAsync(string address) => Logged(() =>
    {
        if (IPAddress.TryParse(address, out var ip)) Netsh.DeleteRule("Tormero ban " + ip);
    });

    static Task Logged(Action action)
    {
        if (!OperatingSystem.IsWindows()) return Task.CompletedTask;
        return Task.Run(() =>
        {
            try { action(); }
            catch (InvalidOperationException e) { TrayNotifier.Log("ban: " + e.Message); }
        });
    }

    // Lifts the setting's rules, then adds them again when it is on.
    static void Rule(string name, bool on, params (string Direction, string Conditions)[] rules)
    {
        Netsh.DeleteRule(Prefix + name);
        if (!on) return;
        foreach (var (direction, conditions) in rules) Netsh.AddRule(Prefix + name, direction, conditions);
    }

    internal static List<IPAddress> ParseResolvers(string text) =>
        text.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries)
            .Select(t => IPAddress.TryParse(t, out var a) ? a : null).OfType<IPAddress>().Distinct().ToList();

    /// <summary>
    /// Every address except the resolvers, as netsh ranges: blocking these leaves the resolvers
    /// as the only ones reachable.
    /// </summary>
    internal static string OtherThan(string resolvers)
    {
        var ranges = new List<string>();
        foreach (var (family, bytes) in new[] { (AddressFamily.InterNetwork, 4), (AddressFamily.InterNetworkV6, 16) })
        {
            UInt128 max = bytes == 4 ? uint.MaxValue : UInt128.MaxValue;
            UInt128 start = 0;
            bool open = true;
            foreach (var hole in ParseResolvers(resolvers).Where(a => a.AddressFamily == family).Select(a => ToNumber(a)).Order())
            {
                if (hole > start) ranges.Add($"{FromNumber(start, bytes)}-{FromNumber(hole - 1, bytes)}");
                if (hole == max) { open = false; break; }
                start = hole + 1;
            }
            if (open) ranges.Add($"{FromNumber(start, bytes)}-{FromNumber(max, bytes)}");
        }
        return string.Join(",", ranges);
    }

    static UInt128 ToNumber(IPAddress address)
    {
        UInt128 n = 0;
        foreach (var b in address.GetAddressBytes()) n = (n << 8) | b;
        return n;
    }

    static IPAddress FromNumber(UInt128 n, int length)
    {
        var bytes = new byte[length];
        for (int i = length - 1; i >= 0; i--, n >>= 8) bytes[i] = (byte)(n & 0xFF);
        return new IPAddress(bytes);
    }
}
