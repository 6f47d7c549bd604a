/*
 * Tests LAN discovery on loopback. A fake device answers SSDP and mDNS queries from its own
 * loopback address, an HTTP listener serves its description page, and the test checks that the
 * scan merges all of this into one device. A last test answers a NetBIOS node status query with a
 * fixed name. Respond joins a multicast group on loopback and replies from the device's address,
 * so the scanner credits the answers to that device.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using global::NetSentinel.Monitoring;
using Xunit;

namespace Tormero.Tests.NetSentinel;

public class LanScanTests
{
    [Fact]
    public void InterfacesAreThisMachinesNetworks()
    {
        var interfaces = LanScanner.Interfaces();
        Assert.NotEmpty(interfaces);
        // Every interface must be IPv4 and not loopback.
        Assert.All(interfaces, i =>
        {
            Assert.Equal(AddressFamily.InterNetwork, i.Address.AddressFamily);
            Assert.False(IPAddress.IsLoopback(i.Address));
        });
    }

    [Fact]
    public async Task ScanJoinsTheSsdpDescriptionAndMdnsAnswersOfADevice()
    {
        // A device at 127.0.0.2 that answers SSDP (with a description page) and mDNS.
        var device = IPAddress.Parse("127.0.0.2");
        using var http = new HttpListener();
        var port = FreePort();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        // The page server answers a single request and then stops accepting.
        _ = Task.Run(async () =>
        {
            var context = await http.GetContextAsync();
            var xml = Encoding.UTF8.GetBytes("""
                <root xmlns="urn:schemas-upnp-org:device-1-0"><device>
                <deviceType>urn:schemas-upnp-org:device:MediaRenderer:1</deviceType>
                <friendlyName>Living Room TV</friendlyName><manufacturer>Acme</manufacturer><modelName>TV-1</modelName>
                </device></root>
                """);
            await context.Response.OutputStream.WriteAsync(xml);
            context.Response.Close();
        });
        using var cancel = new CancellationTokenSource();
        // Every SSDP query gets the same reply, which carries the description's address and a
        // SERVER header.
        var ssdp = Respond(IPAddress.Parse("239.255.255.250"), 1900, device, cancel.Token, _ => Encoding.ASCII.GetBytes(
            $"HTTP/1.1 200 OK\r\nLOCATION: http://127.0.0.1:{port}/desc.xml\r\nSERVER: Linux UPnP/1.0 Test/1\r\n\r\n"));
        var mdns = Respond(IPAddress.Parse("224.0.0.251"), 5353, device, cancel.Token, _ => MdnsAnswer());

        var found = await LanScanner.ScanAsync(new LanInterface("lo", IPAddress.Loopback, IPAddress.Parse("255.0.0.0"), ""));
        // Cancelling stops both responders once the scan has returned.
        cancel.Cancel();

        var tv = Assert.Single(found, d => d.Ip == "127.0.0.2");
        // The name, manufacturer and model come from the description page, the system comes from
        // the SERVER header, and the evidence is mDNS.
        Assert.Equal(("Living Room TV", "Media", "Linux UPnP/1.0 Test/1", "Acme TV-1", "Mdns", true),
            (tv.Name, tv.Kind, tv.System, tv.Description, tv.Evidence, tv.Online));
        // The scanning machine is listed as well, with the evidence "Self".
        Assert.Contains(found, d => d.Ip == "127.0.0.1" && d.Evidence == "Self");
    }

    [Fact]
    public async Task NodeStatusAnswerGivesTheWorkstationName()
    {
        // A Windows machine at 127.0.0.3 answering the node status query on port 137.
        using var machine = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.3"), 137));
        _ = Task.Run(async () =>
        {
            // The responder reads one query and answers it once.
            var query = await machine.ReceiveAsync();
            var packet = new List<byte> { 0x12, 0x34, 0x84, 0, 0, 0, 0, 1, 0, 0, 0, 0 };
            // Copies the query's bytes from index 12 up to 46 into the reply, after the fixed
            // header bytes.
            packet.AddRange(query.Buffer[12..46]);
            packet.AddRange([0, 0x21, 0, 1, 0, 0, 0, 0, 0, 25, 1]);
            // The name is padded with spaces, and the expected result has them trimmed.
            packet.AddRange(Encoding.ASCII.GetBytes("DESKTOP-01     "));
            packet.AddRange([0, 0x04, 0]);
            packet.AddRange(new byte[6]);
            // The reply goes back to the endpoint that sent the query.
            await machine.SendAsync(packet.ToArray(), packet.Count, query.RemoteEndPoint);
        });

        Assert.Equal("DESKTOP-01", await DeviceDiscovery.NetBiosNameAsync(IPAddress.Parse("127.0.0.3")));
    }

    // PTR _airplay._tcp.local -> "Living Room TV._airplay._tcp.local", as a response.
    static byte[] MdnsAnswer()
    {
        var packet = new List<byte> { 0, 0, 0x84, 0, 0, 0, 0, 1, 0, 0, 0, 0 };
        packet.AddRange(Name("_airplay._tcp.local"));
        var target = Name("Living Room TV._airplay._tcp.local");
        // The byte just before the target is its length, so the target must stay under 256 bytes.
        packet.AddRange([0, 12, 0, 1, 0, 0, 0, 120, 0, (byte)target.Length]);
        packet.AddRange(target);
        return packet.ToArray();
    }

    static byte[] Name(string name)
    {
        var bytes = new List<byte>();
        // Each label is its length byte followed by its text, and a zero byte ends the name, so
        // "_tcp" becomes 4 followed by the four characters.
        foreach (var label in name.Split('.')) { bytes.Add((byte)label.Length); bytes.AddRange(Encoding.UTF8.GetBytes(label)); }
        bytes.Add(0);
        return bytes.ToArray();
    }

    /// <summary>Listens on the group over loopback and answers each query from the device's address.</summary>
    static Task Respond(IPAddress group, int port, IPAddress from, CancellationToken token, Func<byte[], byte[]> answer)
    {
        var listen = new UdpClient { ExclusiveAddressUse = false };
        // ReuseAddress lets this socket share the port with other sockets on the machine, such as
        // the scanner's.
        listen.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listen.Client.Bind(new IPEndPoint(IPAddress.Any, port));
        // The group is joined on the loopback interface, where the scan sends its queries.
        listen.JoinMulticastGroup(group, IPAddress.Loopback);
        // The reply socket is bound to the device's address on any free port, so answers appear to
        // come from the device.
        var reply = new UdpClient(new IPEndPoint(from, 0));
        return Task.Run(async () =>
        {
            using (listen)
            using (reply)
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Cancelling the token makes ReceiveAsync throw
                        // OperationCanceledException, which ends the loop and disposes both
                        // sockets.
                        var query = await listen.ReceiveAsync(token);
                        var bytes = answer(query.Buffer);
                        await reply.SendAsync(bytes, bytes.Length, query.RemoteEndPoint);
                    }
                    catch (OperationCanceledException) { return; }
                }
            }
        });
    }

    static int FreePort()
    {
        // Binding port 0 and stopping the probe yields a port that was free a moment ago.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
