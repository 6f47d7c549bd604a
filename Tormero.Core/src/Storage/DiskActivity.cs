using System.Globalization;
using Tormero.Core.Sensors;

namespace Tormero.Core.Storage;

/// <summary>
/// Live disk activity from the PhysicalDisk performance counters: per disk (disk{N}.*, N being
/// Windows' disk number) and in total (disk.*), read and write MB/s, the average response time of
/// a transfer and the share of time the disk was busy. The counters are raw and cumulative, so
/// each value is the change since the previous <see cref="Sample"/>; the first call only primes.
/// Never throws: without the counters it adds nothing.
/// </summary>
public sealed class DiskActivity
{
    readonly record struct Raw(ulong Read, ulong Write, ulong Idle, ulong Time, ulong Latency, ulong Transfers, ulong Freq);

    readonly Dictionary<string, Raw> _last = new();

    public void Sample(List<SensorReading> readings)
    {
        try
        {
            foreach (var d in Wmi.Query("SELECT Name, DiskReadBytesPersec, DiskWriteBytesPersec, PercentIdleTime, Timestamp_Sys100NS, " +
                                        "AvgDisksecPerTransfer, AvgDisksecPerTransfer_Base, Frequency_PerfTime FROM Win32_PerfRawData_PerfDisk_PhysicalDisk"))
            {
                string? name = Wmi.Str(d, "Name");
                if (name is null) continue;
                var now = new Raw(Wmi.U64(d, "DiskReadBytesPersec") ?? 0, Wmi.U64(d, "DiskWriteBytesPersec") ?? 0,
                    Wmi.U64(d, "PercentIdleTime") ?? 0, Wmi.U64(d, "Timestamp_Sys100NS") ?? 0,
                    Wmi.U64(d, "AvgDisksecPerTransfer") ?? 0, Wmi.U64(d, "AvgDisksecPerTransfer_Base") ?? 0,
                    Wmi.U64(d, "Frequency_PerfTime") ?? 0);
                bool had = _last.TryGetValue(name, out var was);
                _last[name] = now;
                if (!had || now.Time <= was.Time) continue;

                // "_Total" is the sum; "0 C:" is disk 0 with its volumes.
                string prefix, label;
                if (name == "_Total") { prefix = "disk"; label = "Disks"; }
                else if (int.TryParse(name.Split(' ')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) { prefix = "disk" + n; label = "Disk " + n; }
                else continue;

                double seconds = (now.Time - was.Time) / 1e7;
                double Mbs(ulong a, ulong b) => a >= b ? (a - b) / seconds / (1024 * 1024) : 0;
                readings.Add(new SensorReading(prefix + ".read.mbs", label + " read", "MB/s", SensorKind.Throughput, Mbs(now.Read, was.Read), "Storage"));
                readings.Add(new SensorReading(prefix + ".write.mbs", label + " write", "MB/s", SensorKind.Throughput, Mbs(now.Write, was.Write), "Storage"));
                // Idle time counts in 100 ns units, like the timestamp; "_Total" averages the disks.
                double idle = now.Idle >= was.Idle ? 100.0 * (now.Idle - was.Idle) / (now.Time - was.Time) : 100;
                readings.Add(new SensorReading(prefix + ".active.pct", label + " active time", "%", SensorKind.Load, Math.Clamp(100 - idle, 0, 100), "Storage"));
                // Latency is in performance-counter ticks per transfer.
                ulong transfers = now.Transfers - was.Transfers;
                double ms = transfers > 0 && now.Freq > 0 && now.Latency >= was.Latency
                    ? (now.Latency - was.Latency) / (double)now.Freq / transfers * 1000 : 0;
                readings.Add(new SensorReading(prefix + ".resp.ms", label + " response time", "ms", SensorKind.Load, Math.Round(ms, 2), "Storage"));
            }
        }
        catch (Exception e) { App.AppLog.Warn("disk activity: " + e.Message); }
    }
}
