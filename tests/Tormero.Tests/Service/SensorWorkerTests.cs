using Microsoft.Extensions.Logging.Abstractions;
using Tormero.Core;
using Tormero.Core.Kernel;
using Tormero.Service;

namespace Tormero.Tests.Service;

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
            SensorSnapshot? snap = null;
            for (int i = 0; i < 50 && snap is null; i++)
            {
                snap = new SensorServiceClient().TryGetSnapshot();
                if (snap is null) await Task.Delay(100);
            }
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
            Assert.NotNull(new SensorServiceClient().TryGetSnapshot());
        }
        finally { await worker.StopAsync(CancellationToken.None); }
    }
}
