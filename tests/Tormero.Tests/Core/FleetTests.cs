using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Tormero.Core;
using Tormero.Core.Fleet;
using static Tormero.Tests.Core.ReportTests;

namespace Tormero.Tests.Core;

public class FleetTests
{
    const string Token = "spr_0123456789abcdef";

    /// <summary>A machine's remote API as FleetConsole polls it, over plain HTTP.</summary>
    sealed class Agent : IDisposable
    {
        readonly HttpListener _l = new();
        public readonly string Url;
        public Inventory Inventory = Sample();

        public Agent()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _l.Prefixes.Add(Url + "/");
            _l.Start();
            _ = Serve();
        }

        async Task Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = await _l.GetContextAsync(); } catch { return; }
                var body = c.Request.Headers["Authorization"] != "Bearer " + Token ? null : c.Request.Url!.AbsolutePath switch
                {
                    "/v1/health" => """{"machine":"PC-7","version":"1.0.0","licence":"Business","driver":true}""",
                    "/v1/sensors" => """{"sensors":[{"id":"cpu.temp","label":"CPU","unit":"C","group":"CPU","current":91.5,"threshold":90},{"id":"fan","label":"Fan","current":null}]}""",
                    _ => JsonSerializer.Serialize(Inventory),
                };
                c.Response.StatusCode = body is null ? 401 : 200;
                await c.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body ?? "{}"));
                c.Response.Close();
            }
        }

        public void Dispose() => _l.Close();
    }

    /// <summary>A fleet of one machine, polled before and after its RAM grew (and its uptime moved).</summary>
    static async Task<(FleetConsole Fleet, string Id, List<string> Events)> PolledTwice(Agent agent)
    {
        var fleet = new FleetConsole(TempDir());
        var id = fleet.Add(agent.Url, Token, "desk").Id;
        var events = new List<string>();
        fleet.Changed += (_, kind, ch) => events.Add(kind + ch.Count);
        await fleet.PollNowAsync(id);
        agent.Inventory = Sample(ram: "32 GB", uptime: "7 h");
        await fleet.PollNowAsync(id);
        return (fleet, id, events);
    }

    [Fact]
    public async Task A_poll_records_readings_facts_and_hardware_changes_then_going_offline()
    {
        var agent = new Agent();
        var (fleet, id, events) = await PolledTwice(agent);
        var m = fleet.Machines().Single();
        Assert.Equal(("PC-7", "1.0.0", true, null), (m.Machine, m.Version, m.Driver, m.LastError));
        Assert.Equal((1, 1), (m.Readings.Count, m.OverLimit));
        Assert.Equal("32 GB", m.Facts["RAM"]);
        // The uptime moved too, but only the hardware change is recorded.
        var c = Assert.Single(fleet.Changes(id, DateTime.MinValue));
        Assert.Equal(("changed", "RAM / Total physical", "16 GB", "32 GB"), (c.Kind, c.Path, c.Old, c.New));
        agent.Dispose();
        await fleet.PollNowAsync(id);
        Assert.NotNull(fleet.Machines().Single().LastError);
        Assert.Equal(["hardware1", "offline0"], events);
        fleet.Dispose();
    }

    [Fact]
    public async Task An_audit_writes_the_workbook_and_the_csv_files()
    {
        using var agent = new Agent();
        var (fleet, _, _) = await PolledTwice(agent);
        var files = new AuditSchedule { Every = "daily", Folder = TempDir() }.Run(fleet, DateTime.UtcNow);
        using (var zip = ZipFile.OpenRead(files[0]))
        {
            using var wb = new StreamReader(zip.GetEntry("xl/workbook.xml")!.Open());
            var xml = wb.ReadToEnd();
            Assert.Contains("name=\"Assets\"", xml);
            Assert.Contains("name=\"Changes\"", xml);
        }
        Assert.StartsWith("Name,Address,Machine", File.ReadAllText(files[1]));
        Assert.Contains(",desk,changed,RAM / Total physical,16 GB,32 GB\r\n", File.ReadAllText(files[2]));
        // A field holding a comma or a quote is quoted, its quotes doubled.
        Assert.Equal("a\r\n\"x, \"\"y\"\"\"\r\n", FleetExport.Csv(["a"], [["x, \"y\""]]));
        fleet.Dispose();
    }
}
