/*
 * Tests the WindowRules helpers behind the connection list and the log view: filtering by
 * protocol, state or search text, showing an endpoint as a name or an address, and clamping a log
 * page. The three connections cover an established TCP connection, a listening TCP socket and a
 * stateless UDP socket. The two sockets have no remote endpoint, so the filters must cope with
 * that.
 */
using System.Net;
using global::NetSentinel;
using global::NetSentinel.Models;
using Xunit;

namespace Tormero.Tests.NetSentinel;

public class WindowRulesTests
{
    static readonly ConnectionInfo Browser = new(10, "Browser", "/opt/browser", Protocol.Tcp, "ESTABLISHED",
        IPEndPoint.Parse("192.168.1.5:50000"), IPEndPoint.Parse("203.0.113.8:443"));
    /// <summary>
    /// A listening socket is given a null remote endpoint, so the matching code must handle one
    /// being absent.
    /// </summary>
    static readonly ConnectionInfo Listener = new(11, "Server", "/opt/server", Protocol.Tcp, "LISTEN",
        IPEndPoint.Parse("0.0.0.0:8080"), null!);
    static readonly ConnectionInfo Dns = new(12, "Resolver", "/opt/resolver", Protocol.Udp, "",
        IPEndPoint.Parse("0.0.0.0:5353"), null!);

    [Fact]
    public void ConnectionFiltersPassOnlyWhatTheCaptionsAndSearchAskFor()
    {
        ConnectionInfo[] all = [Browser, Listener, Dns];
        Assert.Equal([Browser, Listener], all.Where(c => WindowRules.ProtocolMatches(c, "TCP")));
        // The caption "Tutti" lets every connection through.
        Assert.Equal(all, all.Where(c => WindowRules.ProtocolMatches(c, "Tutti")));
        Assert.Equal([Listener], all.Where(c => WindowRules.StateMatches(c, "LISTEN")));
        // The caption "Senza stato (UDP)" matches the UDP entry, whose state is empty.
        Assert.Equal([Dns], all.Where(c => WindowRules.StateMatches(c, "Senza stato (UDP)")));
        // The search ignores case and matches the process name, the remote endpoint text and the
        // local port.
        Assert.Equal([Browser], all.Where(c => WindowRules.Matches(c, "BROWSER")));
        Assert.Equal([Browser], all.Where(c => WindowRules.Matches(c, "113.8:443")));
        Assert.Equal([Listener], all.Where(c => WindowRules.Matches(c, ":8080")));
    }

    [Fact]
    public void AddressModeShowsANameOnlyWhenAskedAndKnown()
    {
        var remote = IPEndPoint.Parse("203.0.113.8:443");
        // A name replaces the address only when names are asked for and one is known, and the port
        // is kept either way.
        Assert.Equal("example.net:443", WindowRules.Endpoint(remote, true, "example.net"));
        Assert.Equal("203.0.113.8:443", WindowRules.Endpoint(remote, false, "example.net"));
        Assert.Equal("203.0.113.8:443", WindowRules.Endpoint(remote, true, null));
    }

    [Fact]
    public void LogPagingCountsPagesAndKeepsThePageInRange()
    {
        // The arguments are row count, requested page and page size, and the result is the page
        // used and the page count: no rows still gives one page.
        Assert.Equal((0, 1), WindowRules.LogPage(0, 0, 50));
        // 101 rows at 50 per page make 3 pages, and page 2 is in range, so it is kept.
        Assert.Equal((2, 3), WindowRules.LogPage(101, 2, 50));
        // 100 rows make 2 pages, so page 5 is clamped to the last page, 1.
        Assert.Equal((1, 2), WindowRules.LogPage(100, 5, 50));
        // A negative page is raised to 0.
        Assert.Equal((0, 2), WindowRules.LogPage(51, -1, 50));
    }
}
