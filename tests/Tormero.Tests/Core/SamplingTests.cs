/*
 * Tests the live-sensor pipeline: SamplingService fills its Sensors dictionary, and each sample is
 * passed to a HistoryStore and a CsvLog. The first test reads the real machine and runs only on
 * Linux. The second feeds hand-built sensors to a persisting HistoryStore and checks that a past
 * instant still returns a sensor that has stopped reporting.
 */
using Tormero.Core.Sensors;

namespace Tormero.Tests.Core;

public class SamplingTests
{
    [Fact]
    public void Live_sensors_are_kept_in_history_and_written_to_the_csv_log()
    {
        // On other platforms the test returns without asserting, so it passes.
        if (!OperatingSystem.IsLinux()) return;
        using var sampler = new SamplingService();
        var dir = Directory.CreateTempSubdirectory().FullName;
        using var history = new HistoryStore(Path.Combine(dir, "history"));
        using var csv = new CsvLog();
        // The CSV log is enabled and writes to its own folder under the same temp directory.
        csv.Configure(true, Path.Combine(dir, "csv"), 1, 30);

        var t0 = DateTime.UtcNow;
        for (int i = 0; i < 3; i++)
        {
            sampler.SampleOnce();
            // History gets UTC times one second apart, while the CSV gets local times two seconds
            // apart, so its samples are not all in one interval.
            history.OnSample(sampler.Sensors, t0.AddSeconds(i));
            csv.OnSample(sampler.Sensors, DateTime.Now.AddSeconds(2 * i));
            Thread.Sleep(50);
        }

        // LinuxSensorSource reads /proc/stat and /proc/meminfo.
        Assert.Contains("cpu.load.total", sampler.Sensors.Keys);
        long ms = new DateTimeOffset(t0).ToUnixTimeMilliseconds();
        // The query window runs from one second before t0 to ten seconds after it, so it covers
        // all three samples.
        Assert.NotEmpty(history.Query("cpu.load.total", ms - 1000, ms + 10_000, 100));
        // The trial grants CSV logging: one header and a row per interval.
        Assert.True(CsvLog.Allowed);
        Assert.True(csv.RowsWritten >= 2);
        Assert.Contains("CPU load", File.ReadLines(csv.CurrentFile!).First());
    }

    [Fact]
    public void A_past_instant_shows_every_sensor_after_one_stopped_reporting()
    {
        // Make builds a temperature sensor whose series holds a single value.
        Sensor Make(string id, double v)
        {
            var s = new Sensor { Id = id, Label = id, Unit = "°C", Kind = SensorKind.Temperature, Group = "CPU" };
            s.Series.Add(v);
            return s;
        }
        using var history = new HistoryStore(Directory.CreateTempSubdirectory().FullName) { Persist = true };
        var t0 = DateTime.UtcNow.AddHours(-3);
        var both = new Dictionary<string, Sensor> { ["a"] = Make("a", 40), ["b"] = Make("b", 50) };
        history.OnSample(both, t0);
        // Two samples one second apart put "a" and "b" together into history.
        history.OnSample(both, t0.AddSeconds(1));
        // Only "b" goes on; two hours later the minute of t0 is on disk.
        history.OnSample(new Dictionary<string, Sensor> { ["b"] = Make("b", 55) }, t0.AddHours(2));

        var at = history.At(new DateTimeOffset(t0).ToUnixTimeMilliseconds());
        // Both sensors come back for t0, even though "a" is missing from the last sample.
        Assert.Equal(new[] { "a", "b" }, at.Select(x => x.Meta.Id).Order());
    }
}
