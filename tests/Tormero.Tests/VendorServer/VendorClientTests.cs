/*
 * Sets up the shared vendor-server fixture and runs the support, licensing, settings, crash and
 * telemetry clients against it. VendorServerTest starts a server on a free loopback port with
 * scratch data and release folders and points the clients there through environment variables. Its
 * Dispose stops the server, clears every variable in Vars and deletes the root. Because those
 * variables are process-wide, the tests of this collection run one at a time.
 */
using System.Net;
using System.Net.Sockets;
using Tormero.Core.App;
using Tormero.Core.Licensing;
using Tormero.Core.Support;
using Tormero.Core.Telemetry;
using Tormero.Stubs;

namespace Tormero.Tests.Vendor;

/// <summary>These tests repoint the clients through process-wide environment variables, so they
/// run apart from every other test.</summary>
[CollectionDefinition("vendor server", DisableParallelization = true)]
public class VendorServerCollection;

/// <summary>Starts the vendor-server stand-in on a free loopback port with scratch folders and
/// points the clients at it through the settings they read.</summary>
[Collection("vendor server")]
public abstract class VendorServerTest : IDisposable
{
    /// <summary>
    /// A new temp folder per test instance holds the server's data and releases and the clients'
    /// files.
    /// </summary>
    protected readonly string Root = Directory.CreateTempSubdirectory("tormero-vendor-").FullName;
    protected readonly VendorServer Server;
    protected string Data => Path.Combine(Root, "data");
    protected string Releases => Path.Combine(Root, "releases");

    /// <summary>
    /// The constructor does not set TORMERO_SETTINGS_DIR, but it is in this list, so the tests that
    /// set it are cleaned up too.
    /// </summary>
    static readonly string[] Vars = ["TORMERO_LICENCE_SERVER", "TORMERO_UPDATE_URL", "TORMERO_SUPPORT_DIR", "TORMERO_TELEMETRY_DIR", "TORMERO_LICENCE_DIR", "TORMERO_SETTINGS_DIR"];

    protected VendorServerTest()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // Binding to port 0 lets the OS pick a free port, which is read and then released for the
        // server to bind.
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Server = new VendorServer(port, Data, Releases);
        Server.Start();
        // Only Releases is created here; the data folder may not exist, which Kept treats as no
        // reports.
        Directory.CreateDirectory(Releases);
        // The update URL adds the check path to the same base URL, and the three client folders
        // all share Root/client.
        Environment.SetEnvironmentVariable("TORMERO_LICENCE_SERVER", Server.BaseUrl);
        Environment.SetEnvironmentVariable("TORMERO_UPDATE_URL", Server.BaseUrl + "/v1/update/check");
        Environment.SetEnvironmentVariable("TORMERO_SUPPORT_DIR", Path.Combine(Root, "client"));
        Environment.SetEnvironmentVariable("TORMERO_TELEMETRY_DIR", Path.Combine(Root, "client"));
        Environment.SetEnvironmentVariable("TORMERO_LICENCE_DIR", Path.Combine(Root, "client"));
    }

    /// <summary>The reports the server kept of one kind.</summary>
    protected string[] Kept(string kind) =>
        Directory.Exists(Path.Combine(Data, kind)) ? Directory.GetFiles(Path.Combine(Data, kind)).Select(File.ReadAllText).ToArray() : [];

    public void Dispose()
    {
        Server.Dispose();
        foreach (string v in Vars) Environment.SetEnvironmentVariable(v, null);
        Directory.Delete(Root, true);
    }
}

public class VendorClientTests : VendorServerTest
{
    [Fact]
    public async Task Support_ticket_comes_back_in_the_list_with_its_attachment_and_takes_a_reply()
    {
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        var (error, id) = await SupportClient.CreateAsync(SupportCategory.Problem, "Fan noise", "It hums.", null, null,
            [new SupportClient.Attachment("system.txt", "CPU: test")],
            [new SupportClient.Upload("shot.png", "image/png", Convert.ToBase64String(png))]);

        Assert.Null(error);
        Assert.Equal("Fan noise", SupportClient.All().Single(t => t.Id == id).Subject);
        Assert.Null(await SupportClient.ReplyAsync(id!, "Still hums.", null, null));
        // A reply to an unknown id comes back as the text "gone" rather than null.
        Assert.Equal("gone", await SupportClient.ReplyAsync(Guid.NewGuid().ToString("N"), "x", null, null));

        var thread = await SupportClient.OpenAsync(id!);
        Assert.Equal(["It hums.", "Still hums."], thread!.Messages.Select(m => m.Body));
        // The attachment is picked by its display name, then downloaded and compared byte for
        // byte.
        string shot = thread.Messages[0].Attachments.Single(a => SupportClient.DisplayName(a) == "shot.png");
        var (path, _) = await SupportClient.DownloadAttachmentAsync(id!, shot);
        Assert.Equal(png, File.ReadAllBytes(path!));
        Assert.Equal(0, SupportClient.Unread);
    }

    [Fact]
    public async Task Licence_activation_is_refused_with_the_servers_reason_and_nothing_is_stored()
    {
        Assert.Equal(VendorServer.Refusal, await Licensing.ActivateAsync(PurchaseKey.New()));
        Assert.Null(Licensing.Store.Load().Certificate);
    }

    [Fact]
    public void A_fresh_profile_starts_on_the_14_day_trial_as_the_app_starts()
    {
        Environment.SetEnvironmentVariable("TORMERO_SETTINGS_DIR", Path.Combine(Root, "client"));
        // The settings folder is set before LoadSettings, so the start writes into Root/client.
        Tormero.App.Program.LoadSettings();

        // Recomputed from what the start left on disk: settings.json must not read as an earlier install.
        var state = Licensing.Refresh();
        Assert.Equal(LicenceSource.Trial, state.Source);
        Assert.Equal(14, state.DaysLeft);
    }

    [Fact]
    public void An_unreadable_settings_file_gives_defaults_and_stays_on_disk()
    {
        Environment.SetEnvironmentVariable("TORMERO_SETTINGS_DIR", Path.Combine(Root, "client"));
        Directory.CreateDirectory(Path.Combine(Root, "client"));
        // The value "fast" makes the file unreadable as settings; Load must fall back to the
        // default interval without rewriting the file.
        File.WriteAllText(AppSettings.FilePath, "{ \"SampleIntervalMs\": \"fast\" }");

        Assert.Equal(new AppSettings().SampleIntervalMs, AppSettings.Load().SampleIntervalMs);
        Assert.Equal("{ \"SampleIntervalMs\": \"fast\" }", File.ReadAllText(AppSettings.FilePath));
    }

    [Fact]
    public async Task A_recorded_crash_arrives_and_is_marked_sent()
    {
        CrashReporter.Record(new InvalidOperationException("boom"), "test");
        // One recorded crash is sent, and the server keeps exactly one crash report, which names
        // the exception type and message.
        await CrashReporter.SendPendingAsync();

        Assert.Contains("InvalidOperationException: boom", Assert.Single(Kept("crash")));
        Assert.Empty(CrashReporter.Pending());
    }

    [Fact]
    public async Task A_telemetry_report_arrives_at_the_endpoint_in_telemetry_json()
    {
        var settings = TelemetrySettings.Load();
        settings.Endpoint = Server.BaseUrl + "/v1/telemetry";
        settings.Save();

        // The endpoint is read back through a fresh Load, so it matches only if Save persisted it.
        var (ok, status) = await TelemetryClient.SendAsync(new TelemetryReport { InstallId = settings.InstallId, Version = "1.0.0" },
            TelemetrySettings.Load().Endpoint);

        // status is passed as the failure message, so a failed send shows why it failed.
        Assert.True(ok, status);
        Assert.Contains(settings.InstallId, Assert.Single(Kept("telemetry")));
    }
}
