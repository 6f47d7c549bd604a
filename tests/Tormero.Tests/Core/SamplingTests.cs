using Tormero.Core.Sensors;

namespace Tormero.Tests.Core;

public class SamplingTests
{
    [Fact]
    public void Live_sensors_are_kept_in_history_and_written_to_the_csv_log()
    {
        if (!OperatingSystem.IsLinux()) return;
        using var sampler = new SamplingService();
        var dir = Directory.CreateTempSubdirectory().FullName;
        using var history = new HistoryStore(Path.Combine(dir, "history"));
        using var csv = new CsvLog();
        csv.Configure(true, Path.Combine(dir, "csv"), 1, 30);

        var t0 = DateTime.UtcNow;
        for (int i = 0; i < 3; i++)
        {
            sampler.SampleOnce();
            history.OnSample(sampler.Sensors, t0.AddSeconds(i));
            csv.OnSample(sampler.Sensors, DateTime.Now.AddSeconds(2 * i));
            Thread.Sleep(50);
        }

        // LinuxSensorSource reads /proc/stat and /proc/meminfo.
        Assert.Contains("cpu.load.total", sampler.Sensors.Keys);
        long ms = new DateTimeOffset(t0).ToUnixTimeMilliseconds();
        Assert.NotEmpty(history.Query("cpu.load.total", ms - 1000, ms + 10_000, 100));
        // The trial grants CSV logging: one header and a row per interval.
        Assert.True(CsvLog.Allowed);
        Assert.True(csv.RowsWritten >= 2);
        Assert.Contains("CPU load", File.ReadLines(csv.CurrentFile!).First());
    }
}
