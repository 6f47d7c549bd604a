/*
 * Reads processor identity once from WMI Win32_Processor and caches it, then on every Read copies
 * that identity into a fresh CpuState and appends one CoreState per logical processor from the
 * ProcessorInformation performance counters. Identity uses double-checked locking on Gate, so
 * concurrent first callers run the identity query only once. Read itself caches nothing and
 * queries the counters again on each call.
 */
using System.Management;
using System.Text.RegularExpressions;

namespace Tormero.Core.Sensors;

/// <summary>
/// Live state of one logical processor. LoadPercent is "% Processor Time",
/// clamped to 0..100. ClockMhz is read at runtime (Processor Performance),
/// not a static WMI value.
/// </summary>
public readonly record struct CoreState(int Index, double LoadPercent, double? ClockMhz);

/// <summary>
/// Read copies the identity properties one by one, so a property added here must also be added
/// there.
/// </summary>
public sealed class CpuState
{
    public string? Vendor { get; set; }
    public string? Signature { get; set; }
    public string? Socket { get; set; }
    public int? Cores { get; set; }
    public int? Threads { get; set; }
    public double? MaxClockMhz { get; set; }
    public double? L3CacheMb { get; set; }
    public string Name { get; set; } = "Processor";
    public List<CoreState> CoreStates { get; } = [];
}

/// <summary>
/// CPU identity (one-shot WMI) plus per-logical-processor runtime state
/// (Win32_PerfFormattedData_Counters_ProcessorInformation, continuous).
/// </summary>
public static class CpuTopology
{
    private static readonly object Gate = new();
    /// <summary>
    /// Set only inside the lock, after every field is filled, and never cleared afterwards.
    /// </summary>
    private static CpuState? _identity;

    private static CpuState Identity()
    {
        // Lock-free fast path once the identity has been cached.
        if (_identity is not null)
            return _identity;
        lock (Gate)
        {
            // Checked again because another thread may have filled it while this one waited for
            // the lock.
            if (_identity is not null)
                return _identity;
            var s = new CpuState();
            foreach (var mo in Wmi.Query(
                "SELECT Name, Manufacturer, Description, SocketDesignation, NumberOfCores, " +
                "NumberOfLogicalProcessors, MaxClockSpeed, L3CacheSize FROM Win32_Processor",
                @"root\cimv2"))
            {
                s.Name = Clean(Wmi.Str(mo, "Name")) ?? "Processor";
                s.Vendor = Wmi.Str(mo, "Manufacturer");
                s.Signature = Wmi.Str(mo, "Description");
                var sock = Wmi.Str(mo, "SocketDesignation");
                // Keeps the socket text only when it is non-empty, not "None" and contains no
                // "Filled"; anything else becomes null.
                s.Socket = sock is { Length: > 0 } &&
                           !sock.Equals("None", StringComparison.OrdinalIgnoreCase) &&
                           !sock.Contains("Filled", StringComparison.OrdinalIgnoreCase)
                    ? sock : null;
                s.Cores = (int?)Wmi.U32(mo, "NumberOfCores");
                s.Threads = (int?)Wmi.U32(mo, "NumberOfLogicalProcessors");
                s.MaxClockMhz = Wmi.U32(mo, "MaxClockSpeed");
                var l3 = Wmi.U32(mo, "L3CacheSize");
                // WMI reports L3 size in KB, so 16384 becomes 16.0 MB; zero or missing leaves the
                // value null.
                if (l3 is { } v && v > 0)
                    s.L3CacheMb = v / 1024.0;
                // Only the first returned processor row is used.
                break;
            }
            // If the query returns no rows, the default "Processor" state is cached and never
            // queried again.
            _identity = s;
            return s;
        }
    }

    /// <summary>
    /// Identity template cloned per call (vendor/socket/etc - cheap, only
    /// the perf-counter half hits WMI live) plus one CoreState per
    /// non-"_Total" instance. ClockMhz prefers ProcessorFrequency x
    /// ProcessorPerformance% (actual current clock); falls back to raw
    /// ProcessorFrequency; null if neither reads nonzero.
    /// </summary>
    public static CpuState Read()
    {
        var id = Identity();
        var s = new CpuState
        {
            Name = id.Name, Vendor = id.Vendor, Signature = id.Signature, Socket = id.Socket,
            Cores = id.Cores, Threads = id.Threads, MaxClockMhz = id.MaxClockMhz, L3CacheMb = id.L3CacheMb,
        };
        foreach (var mo in Wmi.Query(
            "SELECT Name, PercentProcessorTime, PercentProcessorPerformance, ProcessorFrequency " +
            "FROM Win32_PerfFormattedData_Counters_ProcessorInformation",
            @"root\cimv2"))
        {
            var name = Wmi.Str(mo, "Name");
            // Skips aggregate instances such as "_Total" and "0,_Total".
            if (name is null || name.Contains("Total", StringComparison.OrdinalIgnoreCase))
                continue;
            // Instance names look like "0,3", and the text after the last comma is the index, so
            // "0,3" gives 3.
            if (!int.TryParse(name.Split(',').Last(), out var index))
                continue;
            var load = Wmi.U64(mo, "PercentProcessorTime") ?? 0;
            double? mhz = null;
            var freq = Wmi.U64(mo, "ProcessorFrequency");
            var perf = Wmi.U64(mo, "PercentProcessorPerformance");
            // Current clock is base frequency times performance percent, e.g. 3000 MHz at 120
            // gives 3600 MHz.
            if (freq is > 0 && perf is > 0)
                mhz = freq.Value * perf.Value / 100.0;
            else if (freq is > 0)
                mhz = freq.Value;
            s.CoreStates.Add(new CoreState(index, Math.Clamp(load, 0, 100), mhz));
        }
        // Gives callers ascending Index order whatever order the query returned rows in.
        s.CoreStates.Sort((a, b) => a.Index.CompareTo(b.Index));
        return s;
    }

    /// <summary>
    /// Trims the text and collapses each whitespace run to a single space, so "  A   B " becomes "A
    /// B"; blank input gives null.
    /// </summary>
    private static string? Clean(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : Regex.Replace(s.Trim(), @"\s+", " ");
}
