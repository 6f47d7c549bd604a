/*
 * Each Sample call reads the current kernel counters and turns them into readings, with loads and
 * rates worked out as the change since the previous call. The previous CPU, network and disk
 * counters and the time of that call are kept in fields between calls. The first call has no
 * baseline, so it yields no CPU load, network or disk rates, only clocks, memory and the hwmon
 * values, which are appended at the end as they are returned.
 */
namespace Tormero.Core.Collectors.Linux;

using Tormero.Core.Sensors;

/// <summary>Live hardware readings on Linux: utilisation and throughput from /proc, clocks from cpufreq, and temperatures, fans and power from the hwmon bus that modern sensor chips and GPU drivers appear on.</summary>
public sealed class LinuxSensorSource : ISensorSource
{
    public string Name => "linux (/proc, /sys, hwmon)";
    public bool IsAvailable => OperatingSystem.IsLinux();

    private long[]? _lastCpu;
    private readonly Dictionary<string, (long rx, long tx)> _lastNet = [];
    private (long read, long write)? _lastDisk;
    private DateTime _lastAt;

    public IEnumerable<SensorReading> Sample()
    {
        var now = DateTime.UtcNow;
        // An elapsed of 0 marks the first call, and the network and disk blocks check for it.
        var elapsed = _lastAt == default ? 0 : (now - _lastAt).TotalSeconds;
        var readings = new List<SensorReading>();

        // CPU utilisation: first line is the total, then one per core.
        var cpu = Fs.Lines("/proc/stat").Where(l => l.StartsWith("cpu")).ToList();
        // Holds an idle count at 2i and a total at 2i+1 for each cpu line, to become _lastCpu.
        var cpuCounters = new long[cpu.Count * 2];
        for (var i = 0; i < cpu.Count; i++)
        {
            var p = cpu[i].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            long total = 0, idle = 0;
            // Guest time, which comes after the eighth counter, is not added.
            for (var k = 1; k < p.Length && k <= 8; k++)        // user nice system idle iowait irq softirq steal
            {
                var v = long.Parse(p[k], System.Globalization.CultureInfo.InvariantCulture);
                total += v;
                // Fields 4 and 5, idle and iowait, both count as idle.
                if (k is 4 or 5) idle += v;
            }
            cpuCounters[i * 2] = idle;
            cpuCounters[i * 2 + 1] = total;
            // The two samples are compared only if the number of cpu lines matches; otherwise no
            // load is reported and the new counters become the baseline.
            if (_lastCpu is not null && _lastCpu.Length == cpuCounters.Length)
            {
                var dt = total - _lastCpu[i * 2 + 1];
                var di = idle - _lastCpu[i * 2];
                if (dt > 0)
                {
                    // Example: total up by 400 and idle up by 300 gives 100 × 100 / 400 = 25.0 %.
                    var pct = Math.Round(100.0 * (dt - di) / dt, 1);
                    if (p[0] == "cpu") readings.Add(new SensorReading("cpu.load.total", "CPU load", "%", SensorKind.Load, pct, "CPU"));
                    else readings.Add(new SensorReading("cpu.load.core" + p[0][3..], "CPU core " + p[0][3..], "%", SensorKind.Load, pct, "CPU"));
                }
            }
        }
        _lastCpu = cpuCounters;

        // Per-core clocks where the driver reports them.
        foreach (var dir in Fs.Dirs("/sys/devices/system/cpu").Where(d => System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(d), @"^cpu\d+$")))
        {
            var f = Fs.Long(Path.Combine(dir, "cpufreq/scaling_cur_freq"));
            // scaling_cur_freq is in kHz, so 2400000 becomes 2400 MHz.
            if (f is > 0) readings.Add(new SensorReading("cpu.clock.core" + Path.GetFileName(dir)[3..], "Core " + Path.GetFileName(dir)[3..] + " clock", "MHz", SensorKind.Frequency, f.Value / 1000.0, "CPU"));
        }

        // Memory.
        var mem = Fs.KeyValues("/proc/meminfo", ':');
        // Reads a meminfo value in kB, or 0 when the key is missing or won't parse.
        long K(string k) => mem.TryGetValue(k, out var v) && long.TryParse(v.Replace(" kB", ""), out var n) ? n : 0;
        var memTotal = K("MemTotal");
        var avail = K("MemAvailable");
        // Older kernels have no MemAvailable line, so free plus buffers plus cached stands in for
        // it.
        if (avail == 0) avail = K("MemFree") + K("Buffers") + K("Cached");
        if (memTotal > 0)
        {
            readings.Add(new SensorReading("mem.used.pct", "RAM used", "%", SensorKind.Usage, Math.Round(100.0 * (memTotal - avail) / memTotal, 1), "Memory"));
            // kB divided by 1048576 gives GB, so 8388608 kB reads as 8.0.
            readings.Add(new SensorReading("mem.avail.gb", "RAM available", "GB", SensorKind.Usage, Math.Round(avail / 1048576.0, 2), "Memory"));
        }

        // Network, summed over real interfaces.
        long rx = 0, tx = 0;
        bool have = false;
        foreach (var iface in Fs.Dirs("/sys/class/net"))
        {
            var name = Path.GetFileName(iface);
            if (name == "lo") continue;
            var r = Fs.Long(Path.Combine(iface, "statistics/rx_bytes"));
            var t = Fs.Long(Path.Combine(iface, "statistics/tx_bytes"));
            if (r is null || t is null) continue;
            // An interface seen for the first time only records its baseline, and Max(0, …) keeps
            // a counter that went down from giving a negative rate.
            if (_lastNet.TryGetValue(name, out var prev) && elapsed > 0) { rx += Math.Max(0, r.Value - prev.rx); tx += Math.Max(0, t.Value - prev.tx); have = true; }
            _lastNet[name] = (r.Value, t.Value);
        }
        if (have && elapsed > 0)
        {
            readings.Add(new SensorReading("net.rx.kbs", "Network down", "KB/s", SensorKind.Throughput, Math.Round(rx / elapsed / 1024.0, 1), "Network"));
            readings.Add(new SensorReading("net.tx.kbs", "Network up", "KB/s", SensorKind.Throughput, Math.Round(tx / elapsed / 1024.0, 1), "Network"));
        }

        // Disks: whole devices only, so a partition is not counted twice against its parent.
        long read = 0, write = 0;
        bool haveDisk = false;
        foreach (var line in Fs.Lines("/proc/diskstats"))
        {
            var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (p.Length < 10) continue;
            var name = p[2];
            var numbered = name.StartsWith("nvme") || name.StartsWith("mmcblk");
            // sda and vda count and sda1 is skipped for ending in a digit; nvme0n1 and mmcblk0
            // count, while nvme0n1p1 and mmcblk0p1 are skipped for containing 'p'.
            var whole = (name.StartsWith("sd") || name.StartsWith("nvme") || name.StartsWith("mmcblk") || name.StartsWith("vd"))
                        && (!char.IsDigit(name[^1]) || numbered) && !(numbered && name.Contains('p'));
            if (!whole) continue;
            // Fields 5 and 9 are sectors read and written, always in 512-byte units.
            read += long.Parse(p[5], System.Globalization.CultureInfo.InvariantCulture) * 512;
            write += long.Parse(p[9], System.Globalization.CultureInfo.InvariantCulture) * 512;
            haveDisk = true;
        }
        if (haveDisk)
        {
            // On the first call only the baseline is stored.
            if (_lastDisk is (var rd, var wr) && elapsed > 0)
            {
                var rdiff = (read - rd) / elapsed / 1048576.0;
                var wdiff = (write - wr) / elapsed / 1048576.0;
                readings.Add(new SensorReading("disk.read.mbs", "Disk read", "MB/s", SensorKind.Throughput, Math.Round(rdiff, 2), "Storage"));
                readings.Add(new SensorReading("disk.write.mbs", "Disk write", "MB/s", SensorKind.Throughput, Math.Round(wdiff, 2), "Storage"));
                readings.Add(new SensorReading("disk.bytes.mbs", "Disk activity", "MB/s", SensorKind.Throughput, Math.Round(rdiff + wdiff, 2), "Storage"));
            }
            _lastDisk = (read, write);
        }

        // hwmon: everything below.
        foreach (var (_, reading) in Hwmon.Read()) readings.Add(reading);

        // Set last, so the next elapsed covers the full interval between calls.
        _lastAt = now;
        return readings;
    }
}
