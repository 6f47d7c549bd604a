/*
 * Runs the update client and worker against the vendor server that VendorServerTest starts,
 * checking how a release in its folder is offered, how an install-now request is answered, and
 * that a reported outcome is kept.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Tormero.Core.Update;
using Tormero.Service;

namespace Tormero.Tests.Vendor;

public class UpdateClientTests : VendorServerTest
{
    [Fact]
    public async Task Check_offers_the_newer_release_from_the_folder_and_is_up_to_date_on_the_same_version()
    {
        string msi = Path.Combine(Releases, "TORMERO-Setup-1.2.0-x64.msi");
        File.WriteAllBytes(msi, [1, 2, 3, 4]);
        // There are two installers named by version: from 1.1.5 the 4-byte 1.2.0 file is offered
        // with its hash and size, and from 1.2.0 nothing newer is offered.
        File.WriteAllBytes(Path.Combine(Releases, "TORMERO-Setup-1.1.5-x64.msi"), [5]);
        using var client = new UpdateClient();

        var newer = await client.CheckAsync("1.1.5");
        Assert.True(newer!.UpdateAvailable);
        Assert.Equal("1.2.0", newer.Latest);
        Assert.Equal(UpdateClient.Sha256File(msi), newer.Sha256);
        Assert.Equal(4L, newer.Size);

        Assert.False((await client.CheckAsync("1.2.0"))!.UpdateAvailable);
    }

    [Fact]
    public async Task The_running_service_answers_install_now_and_refuses_the_plain_http_download()
    {
        File.WriteAllBytes(Path.Combine(Releases, "TORMERO-Setup-9.0.0-x64.msi"), [1]);
        var worker = new UpdateWorker(NullLogger<UpdateWorker>.Instance);
        await worker.StartAsync(CancellationToken.None);
        try
        {
            // The server's base URL is plain http on loopback, so the worker answers with the
            // refusal text.
            Assert.Equal("failed refusing a non-HTTPS download: http", await UpdateNowPipe.RequestAsync(TimeSpan.FromSeconds(30)));
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task The_install_outcome_is_kept()
    {
        using var client = new UpdateClient { Source = "service" };
        await client.ReportOutcomeAsync("failed", "1.0.0", "1.2.0", "checksum mismatch");

        Assert.Contains("checksum mismatch", Assert.Single(Kept("install-outcome")));
    }
}
