using Tormero.Core.Bench;
using Tormero.Core.Kernel;

namespace Tormero.Tests.Core;

public class BenchTests
{
    [Fact]
    public void A_quick_benchmark_scores_cpu_memory_and_disk()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var b = new Benchmark { Quick = true, DiskFolder = dir };
        b.Run(CancellationToken.None);

        Assert.Null(b.Error);
        var ids = b.Scores.Select(s => s.Id).ToList();
        Assert.Contains("cpu.single", ids);
        Assert.Contains("cpu.multi", ids);
        Assert.All(b.Scores.Where(s => s.Id.StartsWith("cpu.")), s => Assert.True(s.Value > 0));
        Assert.False(b.Scores.Single(s => s.Id == "mem.latency").HigherIsBetter);
    }

    [Fact]
    public void The_stress_test_passes_a_sound_cpu_and_fails_one_whose_answers_disagree()
    {
        StressTest Run(int faultEvery)
        {
            var t = new StressTest { Minutes = 1, FaultEvery = faultEvery, Read = () => [] };
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            t.Run(cts.Token);
            return t;
        }
        var good = Run(0);
        Assert.True(good.Units > 0);
        Assert.Equal(0, good.CpuErrors);
        Assert.NotEqual("FAIL", good.Verdict);

        var bad = Run(100);
        Assert.True(bad.CpuErrors > 0);
        Assert.Equal("FAIL", bad.Verdict);
        Assert.NotNull(bad.FirstError);
    }

    [Fact]
    public void Without_the_driver_no_memory_modules_are_read_and_the_reason_is_kept()
    {
        using var drv = new SensorDriver();
        Assert.Empty(SpdReader.ReadAll(drv));
        Assert.Contains(SpdReader.LastDiagnostics, d => d.Contains("SMBus"));
    }
}
