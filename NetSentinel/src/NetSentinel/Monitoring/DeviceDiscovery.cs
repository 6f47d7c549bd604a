using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace NetSentinel.Monitoring;

/// <summary>
/// SSDP announces and the UPnP device description. Entirely passive and well
/// mannered, which is the point: this program will not scan ports. SSDP is a
/// discovery protocol for exactly this purpose; nobody advertises over it
/// expecting to be ignored. A device that does not answer SSDP is still
/// reachable, it is simply not one of the tidy ones.
/// </summary>
public static class DeviceDiscovery
{
    /// <summary>
    /// SSDP's fixed multicast group and port; every search is sent here and answers come back
    /// unicast to the socket that sent it.
    /// </summary>
    private static readonly IPEndPoint SsdpGroup = new(IPAddress.Parse("239.255.255.250"), 1900);

    private static readonly byte[] SsdpSearch = Encoding.ASCII.GetBytes(
        "M-SEARCH * HTTP/1.1\r\n" +
        "HOST: 239.255.255.250:1900\r\n" +
        "MAN: \"ssdp:discover\"\r\n" +
        "MX: 2\r\n" +
        "ST: ssdp:all\r\n" +
        "\r\n");

    // A dedicated client: descriptions live on the LAN, and a slow one must not
    // hold up the rest of the list. The timeout is the whole budget.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(2) };

    /// <summary>
    /// Sends M-SEARCH and collects the answers for the length of the window,
    /// one per address that gave a location.
    /// </summary>
    public static async Task<Dictionary<string, (string Location, string Server)>> SsdpAsync(
        IPAddress local, TimeSpan window)
    {
        var answers = new Dictionary<string, (string, string)>();

        // Binding to the chosen local address with port zero lets the system pick a free port, and
        // the answers arrive on that port.
        using var udp = new UdpClient(new IPEndPoint(local, 0));
        // Without this the search leaves by whichever interface the routing table prefers, which
        // may not be the network the caller asked about.
        udp.Client.SetSocketOption(
            SocketOptionLevel.IP,
            SocketOptionName.MulticastInterface,
            BitConverter.ToInt32(local.GetAddressBytes())
        );

        await udp.SendAsync(SsdpSearch, SsdpSearch.Length, SsdpGroup);
        // One repeat is enough to catch the devices that did not hear the
        // first one; after that it is just background chatter.
        await udp.SendAsync(SsdpSearch, SsdpSearch.Length, SsdpGroup);

        // The window counts from the second send, so devices get its whole length to answer.
        var end = DateTime.UtcNow + window;

        while (true)
        {
            var left = end - DateTime.UtcNow;

            if (left <= TimeSpan.Zero)
                break;

            // Each pass starts a new receive and races it against what is left of the window, so a
            // silent network still ends on time.
            var receive = udp.ReceiveAsync();

            if (await Task.WhenAny(receive, Task.Delay(left)) != receive)
            {
                // Do not ignore a faulted receive: if one somehow completes
                // after the window closes, an ignored exception would take the
                // process down, and a device that answered too late is simply
                // not ours.
                AbandonedReceive.Observe(receive);
                break;
            }

            var datagram = await receive;

            // Bytes are read as ASCII, so any non-ASCII bytes in a header come out as '?'.
            var text = Encoding.ASCII.GetString(datagram.Buffer);
            var ip = datagram.RemoteEndPoint.Address.ToString();
            var location = Header(text, "LOCATION");

            // Only the first answer from an address is kept; a device often answers once per
            // service, and later answers would overwrite it.
            if (location.Length > 0 && !answers.ContainsKey(ip))
            {
                answers[ip] = (location, Header(text, "SERVER"));
            }
        }

        return answers;
    }

    /// <summary>
    /// Fetches a description and reads out who made the device and what it is:
    /// manufacturer, model, friendly name and device type. Empty fields when
    /// the description cannot be fetched or read.
    /// </summary>
    public static async Task<(string Manufacturer, string Model, string Name, string Type)> DescriptionAsync(string location)
    {
        try
        {
            var xml = await Http.GetStringAsync(location);
            var document = XDocument.Parse(xml);
            // Descriptions normally carry a default namespace, so field names are looked up in the
            // root's namespace; with none they match plain names.
            var ns = document.Root?.Name.Namespace ?? XNamespace.None;

            // The first matching element anywhere wins, so for a device with embedded devices the
            // root device's fields come first in document order.
            string Field(string name) =>
                document.Descendants(ns + name).FirstOrDefault()?.Value.Trim() ?? string.Empty;

            return (Field("manufacturer"), Field("modelName"), Field("friendlyName"), Field("deviceType"));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
                                    or System.Xml.XmlException or UriFormatException
                                    or InvalidOperationException)
        {
            return (string.Empty, string.Empty, string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// The NetBIOS name of a Windows machine, asked for with a node status
    /// query: UDP 137, one packet, an answer or not.
    ///
    /// The format is the one every Windows machine answers: a NetBIOS name
    /// query for the wildcard name, asking for node status. Boring on purpose;
    /// it has been the same since 1987.
    /// </summary>
    public static async Task<string> NetBiosNameAsync(IPAddress ip)
    {
        try
        {
            using var udp = new UdpClient(0);

            await udp.SendAsync(NbstatRequest, NbstatRequest.Length, new IPEndPoint(ip, 137));

            var receive = udp.ReceiveAsync();

            // 800 ms per address: a NetBIOS answer on a LAN either comes quickly or not at all.
            if (await Task.WhenAny(receive, Task.Delay(800)) != receive)
            {
                AbandonedReceive.Observe(receive);
                return string.Empty;
            }

            var datagram = await receive;

            return ParseNbstat(datagram.Buffer);
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException)
        {
            return string.Empty;
        }
    }

    // Transaction id, flags, one question: the wildcard name, type NBSTAT, class IN.
    private static readonly byte[] NbstatRequest =
    [
        0x12, 0x34, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x20, 0x43, 0x4B, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41,
        0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41,
        0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x41, 0x00, 0x00, 0x21, 0x00, 0x01,
    ];

    // Eighteen bytes each: a fifteen-character name (padded with spaces), a
    // one-byte numeric suffix, and two flag bytes. The suffix says what the name is
    // for - 00 for the workstation, 20 for the file server - and the top flag bit
    // says whether it is a group name. The first unique workstation name is the
    // computer's.
    private static string ParseNbstat(byte[] reply)
    {
        // Answers shorter than the header and the name count cannot hold a name table; 57 is the
        // first length that has the count byte.
        if (reply.Length < 57) return string.Empty;

        // The name count sits at offset 56, and the entries start right after it at 57, eighteen
        // bytes each.
        var count = reply[56];

        // The bound check stops at the end of the reply even when the count promises more entries
        // than were sent.
        for (var i = 0; i < count && 57 + i * 18 + 18 <= reply.Length; i++)
        {
            var offset = 57 + i * 18;
            var suffix = reply[offset + 15];
            var flags = (ushort)((reply[offset + 16] << 8) | reply[offset + 17]);

            var group = (flags & 0x8000) != 0;

            if (suffix == 0x00 && !group)
            {
                // Fifteen bytes, without the suffix; the trailing space padding is trimmed, e.g.
                // "DESKTOP-01     " gives "DESKTOP-01".
                return Encoding.ASCII.GetString(reply, offset, 15).TrimEnd(' ', '\0');
            }
        }

        return string.Empty;
    }

    private static string Header(string text, string name)
    {
        // Multiline and case-insensitive, so "Location:" on any line matches; the name is put into
        // the pattern without escaping, so it must be a plain word.
        var match = Regex.Match(text, "(?im)^" + name + ":\\s*(.+?)\\s*$");

        return match.Success ? match.Groups[1].Value : string.Empty;
    }
}
