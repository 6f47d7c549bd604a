using global::NetSentinel;
using Xunit;

namespace Tormero.Tests.NetSentinel;

public class TrafficLogTests
{
    [Fact]
    public void TrafficBucketsAreKeptAndReadBackFromTheActivityLog()
    {
        ActivityLog.Start(30);
        var session = new TrafficHistory();
        var start = DateTime.Now;
        // Ten readings make one bucket; the eleventh starts the next.
        for (int i = 0; i < 11; i++) session.Add(start.AddSeconds(i), 100 + i * 2, 50);
        ActivityLog.Stop();

        var bucket = Assert.Single(session.Buckets);
        Assert.Equal((109.0, 50.0), (bucket.Down, bucket.Up));
        var row = Assert.Single(ActivityLog.Read(start.AddMinutes(-1), DateTime.Now), r => r.category == "traffic");
        Assert.Equal("down=109 up=50", row.message);

        // A later session sees the earlier one only through the log.
        Thread.Sleep(1100);
        var later = new TrafficHistory();
        var (down, up) = later.Resample(start.AddMinutes(-1), later.SessionStart, 2);
        Assert.Equal([0.0, 109.0], down);
        Assert.Equal([0.0, 50.0], up);

        // Turned off and on again in one run, the log writes again.
        ActivityLog.Start(30);
        ActivityLog.Write("test", "INFO", "after restart");
        ActivityLog.Stop();
        Assert.Contains(ActivityLog.Read(start, DateTime.Now), r => r.message == "after restart");

        // A past day is archived at the next start and stays readable through the starts after it.
        var past = DateTime.Today.AddDays(-2);
        File.WriteAllText(Path.Combine(ActivityLog.Folder, $"tormero-{past:yyyy-MM-dd}.log"), $"{past:yyyy-MM-dd} 10:00:00 INFO test kept\n");
        for (int i = 0; i < 2; i++) { ActivityLog.Start(30); ActivityLog.Stop(); }
        Assert.Contains(ActivityLog.Read(past, past.AddDays(1)), r => r.message == "kept");
    }
}
