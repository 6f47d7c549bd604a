using Microsoft.Extensions.Logging.Abstractions;
using Tormero.Core;
using Tormero.Core.Kernel;
using Tormero.Service;

namespace Tormero.Tests.Service;

// The dashboard tests serve a snapshot on the same pipe name, so the two take turns.
[Collection("sensor pipe")]
public class SensorWorkerTests
{
    [Fact]
    public async Task The_pipe_serves_one_snapshot_per_connection_that_the_app_side_client_reads()
    {
        var worker = new SensorWorker(NullLogger<SensorWorker>.Instance);
        await worker.StartAsync(CancellationToken.None);
        try
        {
            UpdateWorker.Status = "up to date (test)";
            var snap = await Read();
            Assert.NotNull(snap);
            Assert.Equal(1, snap.Protocol);
            Assert.Equal("up to date (test)", snap.UpdateStatus);
            // The version the service reports is compared exactly with the installed one.
            Assert.Equal(SystemScanner.ToolVersion, snap.ServiceVersion);
            Assert.DoesNotContain('+', snap.ServiceVersion);
            // No driver here: the service says so and why.
            Assert.False(snap.DriverPresent);
            Assert.Contains("not installed", snap.DriverStatus);
            // A second connection gets a fresh snapshot.
            Assert.NotNull(await Read());
        }
        finally { await worker.StopAsync(CancellationToken.None); }

        // The worker opens the pipe again after each client, so a client may have to try twice.
        static async Task<SensorSnapshot?> Read()
        {
            for (int i = 0; i < 50; i++)
            {
                if (new SensorServiceClient().TryGetSnapshot() is { } s) return s;
                await Task.Delay(100);
            }
            return null;
        }
    }
}
