using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NetSentinel.Monitoring;

/// <summary>What a device announced over mDNS (Bonjour) — its local hostname and offered services.</summary>
public sealed record MdnsInfo(List<string> Services, List<string> Names);

/// <summary>
/// Multicast DNS (Bonjour / zeroconf) service discovery — the mDNS counterpart to <see cref="Dns"/>.
/// Sends one multicast question for <c>_services._dns-sd._udp.local</c> (the enumeration name every
/// mDNS responder answers) plus asks for the common device service types, then collects the answers
/// for a window, keyed by the responding device's IPv4 address. A device that announces nothing simply
/// won't appear. Best‑effort and strictly read‑only: one‑shot packets, no joining/leaving the group.
/// </summary>
public static class Mdns
{
    private static readonly IPEndPoint Group = new(IPAddress.Parse("224.0.0.251"), 5353);

    // Service types asked about alongside the general enumeration — the ones that identify a device.
    private static readonly string[] DeviceServices =
    [
        "_airplay._tcp.local", "_raop._tcp.local", "_googlecast._tcp.local", "_androidtvremote2._tcp.local",
        "_mediaremotetv._tcp.local", "_companion-link._tcp.local", "_apple-mobdev2._tcp.local", "_airdrop._tcp.local",
        "_device-info._tcp.local", "_homekit._tcp.local", "_hap._tcp.local", "_spotify-connect._tcp.local",
        "_ipp._tcp.local", "_printer._tcp.local", "_smb._tcp.local", "_workstation._tcp.local", "_http._tcp.local",
    ];

    /// <summary>One‑shot mDNS query for all service types; returns the announcements of every device that replied.</summary>
    public static async Task<Dictionary<string, MdnsInfo>> QueryAsync(IPAddress localAddress, TimeSpan window)
    {
        UdpReceiveResult packet = default;
        // ip → (offered service types, advertised instance names)
        var answers = new Dictionary<string, (HashSet<string> Services, HashSet<string> Names)>();
        using var udp = new UdpClient(new IPEndPoint(localAddress, 0));
        try
        {
            // The option takes the IPv4 address as an int whose in-memory byte layout matches the
            // address bytes, so the bytes are reinterpreted rather than converted; this sends the
            // query out through the chosen interface instead of the default one.
            udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, BitConverter.ToInt32(localAddress.GetAddressBytes()));
            var query = BuildQuestions(["_services._dns-sd._udp.local", .. DeviceServices]);
            await udp.SendAsync(query, query.Length, Group);

            var deadline = DateTime.UtcNow + window;
            while (true)
            {
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) break;
                var receive = udp.ReceiveAsync();
                // The deadline is recomputed on every pass, so a steady stream of replies cannot
                // keep the loop past the window.
                if (await Task.WhenAny(receive, Task.Delay(left)) != receive) { AbandonedReceive.Observe(receive); break; }
                try { packet = receive.Result; }
                catch (AggregateException e) when (e.InnerException is SocketException) { await Task.Delay(10); continue; }
                var ip = packet.RemoteEndPoint.Address.ToString();
                try { Collect(packet.Buffer, ip, answers); }
                catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException) { }  // malformed packet — skip it
                packet = default;
            }
            return answers.ToDictionary(p => p.Key, p => new MdnsInfo([.. p.Value.Services], [.. p.Value.Names]));
        }
        finally { udp.Dispose(); }
    }

    /// <summary>A DNS question packet (sent as multicast, so no transaction id or recursion flags needed) for the given names.</summary>
    private static byte[] BuildQuestions(IReadOnlyList<string> names)
    {
        // Flags are zero, which marks a query. Only the low byte of QDCOUNT is set, so at most 255
        // names fit; 18 are sent here.
        var pkt = new List<byte> { 0, 0, 0, 0, 0, (byte)names.Count, 0, 0, 0, 0, 0, 0 };
        foreach (var name in names)
        {
            // Each label needs its own length byte, and labels must stay under 64 bytes because
            // the top two bits of that byte mark a compression pointer.
            foreach (var label in name.Split('.')) { var raw = Encoding.UTF8.GetBytes(label); pkt.Add((byte)raw.Length); pkt.AddRange(raw); }
            pkt.Add(0);
            pkt.AddRange([0, 12, 0x80, 0x01]);  // QTYPE=PTR, QCLASS=IN with the unicast‑response bit set
        }
        return pkt.ToArray();
    }

    /// <summary>Pulls the service types (PTR answers) and advertised names (SRV answers, falling back to the
    /// PTR payload) out of a response, folding them into <paramref name="answers"/> for that IP.</summary>
    private static void Collect(byte[] b, string ip, Dictionary<string, (HashSet<string> Services, HashSet<string> Names)> answers)
    {
        if (b.Length < 12) return;
        if ((((b[2] << 8) | b[3]) & 0x8000) == 0) return;  // response bit clear → this is our own question, not an answer
        int qd = (b[4] << 8) | b[5], an = (b[6] << 8) | b[7], ns = (b[8] << 8) | b[9], ar = (b[10] << 8) | b[11];
        int pos = 12;
        for (var i = 0; i < qd; i++) { ReadName(b, ref pos); pos += 4; }  // QTYPE + QCLASS
        // Any response with the QR bit set creates an entry for its sender, even one that yields
        // no services or names.
        if (!answers.TryGetValue(ip, out var info)) { info = (new HashSet<string>(StringComparer.OrdinalIgnoreCase), new HashSet<string>(StringComparer.OrdinalIgnoreCase)); answers[ip] = info; }
        // Answer, authority and additional records are all scanned. A record cut short throws, and
        // the caller catches it; whatever was folded in before that point is kept.
        for (var i = 0; i < an + ns + ar && pos < b.Length; i++)
        {
            var owner = ReadName(b, ref pos);
            var type = ((b[pos] << 8) | b[pos + 1]);
            // The record layout is TYPE(2) CLASS(2) TTL(4) RDLENGTH(2), with RDATA starting 10
            // bytes after the owner name.
            var rdLen = ((b[pos + 8] << 8) | b[pos + 9]);
            var rd = pos + 10;
            // pos moves past the RDATA before it is parsed, so reading a name inside the RDATA
            // cannot throw off the position of the next record.
            pos = rd + rdLen;
            if (type == 12)  // PTR — the owner is a service type, the RDATA names a service instance
            {
                var p = rd; var instance = ReadName(b, ref p);
                AddService(info.Services, owner);
                AddName(info.Names, instance);
            }
            else if (type == 33) { var p = rd + 6; AddName(info.Names, ReadName(b, ref p)); }  // SRV (priority+weight+port) — target = instance name up to the first label
        }
    }

    /// <summary>Adds a service type — a lowercased <c>_name._tcp.local</c> / <c>_name._udp.local</c>.</summary>
    private static void AddService(HashSet<string> services, string name)
    {
        if (name.Contains("._tcp", StringComparison.OrdinalIgnoreCase) || name.Contains("._udp", StringComparison.OrdinalIgnoreCase))
            services.Add(name.ToLowerInvariant());
    }

    /// <summary>Adds a device name (first DNS label, not an underscore service label).</summary>
    private static void AddName(HashSet<string> names, string name)
    {
        // For example, "Living Room._airplay._tcp.local" gives "Living Room".
        var first = name.Split('.')[0];
        if (first.Length > 0 && !first.StartsWith('_')) names.Add(first);
    }

    /// <summary>Reads a (possibly compressed) DNS name starting at <paramref name="pos"/>; leaves <paramref name="pos"/> just past it.</summary>
    private static string ReadName(byte[] b, ref int pos)
    {
        var labels = new List<string>();
        var cur = pos;
        var jumped = false;
        // The 128-step cap stops pointer loops in hostile or corrupt packets.
        for (var guard = 0; guard < 128 && cur < b.Length; guard++)
        {
            var len = b[cur];
            if (len == 0) { if (!jumped) pos = cur + 1; return string.Join('.', labels); }       // terminator
            // pos is set only at the first pointer, two bytes past it. Later jumps affect only
            // cur.
            if ((len & 0xC0) == 0xC0) { if (!jumped) pos = cur + 2; jumped = true; cur = ((len & 0x3F) << 8) | b[cur + 1]; continue; }  // pointer — follow around
            if (cur + 1 + len > b.Length) break;
            labels.Add(Encoding.UTF8.GetString(b, cur + 1, len)); cur += 1 + len;
        }
        // A name with no terminator moves pos to the end of the buffer, so the caller's loop
        // stops.
        if (!jumped) pos = b.Length;
        return string.Join('.', labels);
    }
}
