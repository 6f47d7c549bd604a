/*
 * Checks that a fleet console polls a second machine's remote API, records its readings, facts and
 * hardware changes, and then marks it offline, and that an audit writes a workbook and CSV files
 * from that fleet. Agent starts a dashboard server with a remote API in front of it on loopback,
 * waits for a memory reading, and sets a limit below it. PolledTwice polls once, edits the
 * inventory the console kept, and polls again, so the second poll finds a difference. Both tests
 * share this setup and the temp folders from ReportTests.
 */
using System.IO.Compression;
using System.Text.Json;
using Tormero.Core;
using Tormero.Core.Fleet;
using Tormero.Core.Web;
using static Tormero.Tests.Core.ReportTests;

namespace Tormero.Tests.Core;

public class FleetTests
{
    /// <summary>
    /// The Agent's RemoteApi and the fleet's Add both use this token, so the console's requests are
    /// accepted.
    /// </summary>
    const string Token = "spr_0123456789abcdef";

    /// <summary>A second machine as the app starts it: its dashboard server and remote API on
    /// loopback, with its token, and an alert limit below one of its live readings.</summary>
    sealed class Agent : IDisposable
    {
        readonly CancellationTokenSource _cts = new();
        readonly DashboardServer _server;
        readonly RemoteApi _api;
        public readonly string Url;

        public Agent()
        {
            // The dashboard server and the API each get their own free port.
            _server = new DashboardServer($"http://127.0.0.1:{DashboardServerTests.FreePort()}/", _cts.Token);
            var port = DashboardServerTests.FreePort();
            _api = new RemoteApi(_server, new RemoteOptions { Enabled = true, Port = port }, Token);
            // Start returns false on failure, and the assertion then shows Error as its message.
            Assert.True(_api.Start(), _api.Error);
            // The fleet reaches the machine through the API's port over https, not through the
            // dashboard's port.
            Url = "https://127.0.0.1:" + port;
            // Waits up to 20 s for the first memory reading, because a threshold is only useful
            // once a reading exists.
            Assert.True(SpinWait.SpinUntil(() => _server.Readings().Any(r => r.Entry.Id == "mem.used.pct"), 20_000));
            // A limit of 0.001 puts any positive memory reading over the limit, which is why the
            // test expects OverLimit to be 1.
            _server.ApplyThresholds(new Dictionary<string, double> { ["mem.used.pct"] = 0.001 });
        }

        public void Dispose()
        {
            // The API is disposed before the server it wraps, and the server's token is cancelled
            // before the server itself is disposed.
            _api.Dispose();
            _cts.Cancel();
            _server.Dispose();
        }
    }

    /// <summary>A fleet of one machine, polled twice; between the polls the inventory kept from the
    /// first says the RAM was 16 GB and the uptime 1 h.</summary>
    static async Task<(FleetConsole Fleet, string Id, List<string> Events)> PolledTwice(Agent agent)
    {
        var fleet = new FleetConsole(TempDir());
        var id = fleet.Add(agent.Url, Token, "desk").Id;
        var events = new List<string>();
        // Each event is stored as its kind followed by the change count, for example "hardware1"
        // or "offline0".
        fleet.Changed += (_, kind, ch) => events.Add(kind + ch.Count);
        await fleet.PollNowAsync(id);
        // The first poll leaves the inventory under the fleet folder, in a subfolder named by the
        // machine id.
        var kept = Path.Combine(fleet.Folder, id, "inventory.json");
        var inv = JsonSerializer.Deserialize<Inventory>(File.ReadAllText(kept))!;
        inv.Sections.First(s => s.Title == "RAM").Entries.First(e => e.Title == "Total physical").Value = "16 GB";
        inv.Sections.First(s => s.Title == "Operating System").Entries.First(e => e.Title == "Uptime").Value = "1 h";
        // The rewritten file becomes the baseline for the next poll, so the live RAM total and
        // uptime now differ from it.
        File.WriteAllText(kept, JsonSerializer.Serialize(inv));
        await fleet.PollNowAsync(id);
        return (fleet, id, events);
    }

    [Fact]
    public async Task A_poll_records_readings_facts_and_hardware_changes_then_going_offline()
    {
        var agent = new Agent();
        var (fleet, id, events) = await PolledTwice(agent);
        var m = fleet.Machines().Single();
        // The agent runs on this machine, so the reported machine name is this one and the version
        // is the scanner's own.
        Assert.Equal((Environment.MachineName, SystemScanner.ToolVersion, null), (m.Machine, m.Version, m.LastError));
        Assert.Equal(1, m.OverLimit);
        Assert.Contains(m.Readings, r => r.Id == "mem.used.pct" && r.Value > 0 && r.Limit == 0.001);
        // The uptime moved too, but only the hardware change is recorded.
        var c = Assert.Single(fleet.Changes(id, DateTime.MinValue));
        // The new value equals the machine's RAM fact, so Facts holds the live RAM total.
        Assert.Equal(("changed", "RAM / Total physical", "16 GB", m.Facts["RAM"]), (c.Kind, c.Path, c.Old, c.New));
        // The agent is disposed by hand rather than through using, because the last poll must find
        // it stopped.
        agent.Dispose();
        await fleet.PollNowAsync(id);
        Assert.NotNull(fleet.Machines().Single().LastError);
        // Events arrive in order: one hardware change from the second poll, then an offline event
        // with no changes.
        Assert.Equal(["hardware1", "offline0"], events);
        fleet.Dispose();
    }

    [Fact]
    public async Task An_audit_writes_the_workbook_and_the_csv_files()
    {
        using var agent = new Agent();
        var (fleet, _, _) = await PolledTwice(agent);
        var ram = fleet.Machines().Single().Facts["RAM"];
        // Run returns the workbook first, then the assets CSV, then the changes CSV, in the order
        // the indexes below read them.
        var files = new AuditSchedule { Every = "daily", Folder = TempDir() }.Run(fleet, DateTime.UtcNow);
        // The workbook is a zip archive, and its xl/workbook.xml lists the sheet names.
        using (var zip = ZipFile.OpenRead(files[0]))
        {
            using var wb = new StreamReader(zip.GetEntry("xl/workbook.xml")!.Open());
            var xml = wb.ReadToEnd();
            Assert.Contains("name=\"Assets\"", xml);
            Assert.Contains("name=\"Changes\"", xml);
        }
        Assert.StartsWith("Name,Address,Machine", File.ReadAllText(files[1]));
        // The row ends with CRLF and carries the old value "16 GB" and the live RAM total as the
        // new value.
        Assert.Contains($",desk,changed,RAM / Total physical,16 GB,{ram}\r\n", File.ReadAllText(files[2]));
        // A field holding a comma or a quote is quoted, its quotes doubled.
        Assert.Equal("a\r\n\"x, \"\"y\"\"\"\r\n", FleetExport.Csv(["a"], [["x, \"y\""]]));
        fleet.Dispose();
    }
}
