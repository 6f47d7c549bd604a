using System.Text.RegularExpressions;

namespace Tormero.Core.Sensors.Gpu;

/// <summary>
/// Vendor-agnostic GPU load + dedicated/shared video memory from the Windows per-adapter performance
/// counters — the same data Task Manager's GPU tab shows. WDDM 2.0 publishes
/// <c>GPU Engine(luid_*_phys_*_eng_*_engtype_*)\Utilization Percentage</c>; max across the engine
/// types is the adapter's load (summing them double-counts NVIDIA 3D+compute).
/// </summary>
internal static class GpuCounters
{
    /// <summary>
    /// Instance names end in engtype_&lt;type&gt;; the type group takes everything after it, so two
    /// engines with the same type on one adapter land in the same bucket.
    /// </summary>
    private static readonly Regex EngineName = new(@"luid_(?<luid>0x[0-9A-Fa-f]+_0x[0-9A-Fa-f]+)_phys_(?<phys>\d+)_eng_\d+_engtype_(?<type>.+)$", RegexOptions.Compiled);
    private static readonly Regex MemoryName = new(@"luid_(?<luid>0x[0-9A-Fa-f]+_0x[0-9A-Fa-f]+)_phys_(?<phys>\d+)$", RegexOptions.Compiled);

    public readonly record struct AdapterCounters(string Key, double? LoadPercent, double? DedicatedMb, double? SharedMb);

    public static List<AdapterCounters> Read()
    {
        var result = new List<AdapterCounters>();

        // ---- load, grouped by adapter instance, maxed across engine types -------------------
        var engines = new Dictionary<string, Dictionary<string, double>>(StringComparer.Ordinal);
        foreach (var mo in Wmi.Query("SELECT Name, UtilizationPercentage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine"))
        {
            var name = Wmi.Str(mo, "Name");
            if (name is null) continue;
            var m = EngineName.Match(name);
            if (!m.Success) continue;
            var pct = Wmi.U64(mo, "UtilizationPercentage");
            // Idle engines are dropped, so an adapter whose engines all read 0 has no entry here
            // and falls back to the memory rule below.
            if (pct is null or 0) continue; // ignore idle engines
            // The key is luid plus physical index, so engines and memory rows for one adapter
            // share a key, and a linked multi-GPU adapter splits into one row per physical GPU.
            var key = m.Groups["luid"].Value + "_phys_" + m.Groups["phys"].Value;
            var type = m.Groups["type"].Value;
            if (!engines.TryGetValue(key, out var byType)) engines[key] = byType = new Dictionary<string, double>(StringComparer.Ordinal);
            // Engines of the same type on one adapter are summed (e.g. two copy engines at 20 and
            // 30 give copy = 50). Only the different types are maxed later.
            byType[type] = byType.TryGetValue(type, out var prev) ? prev + pct.Value : pct.Value;
        }

        // ---- dedicated / shared memory per adapter instance (absent on WDDM 1.x) -------------
        var memory = new Dictionary<string, (double Dedicated, double Shared)>(StringComparer.Ordinal);
        foreach (var mo in Wmi.Query(
            "SELECT Name, DedicatedUsage, SharedUsage FROM Win32_PerfFormattedData_GPUPerformanceCounters_GPUAdapterMemory"))
        {
            var name = Wmi.Str(mo, "Name");
            if (name is null) continue;
            var m = MemoryName.Match(name);
            if (!m.Success) continue;
            var key = m.Groups["luid"].Value + "_phys_" + m.Groups["phys"].Value;
            // Bytes become MB by dividing by 1048576, e.g. 2147483648 bytes gives 2048.0. A
            // missing counter reads as 0 rather than dropping the adapter.
            memory[key] = ((Wmi.U64(mo, "DedicatedUsage") ?? 0) / 1048576.0, (Wmi.U64(mo, "SharedUsage") ?? 0) / 1048576.0);
        }

        // We key by instance name, in ordinal order, and let the caller pair them.
        foreach (var key in engines.Keys.Union(memory.Keys, StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal))
        {
            // Load is the busiest engine type, capped at 100 because summed same-type engines can
            // pass it. An adapter with only memory counters reports 0 (idle), not null.
            double? load = engines.TryGetValue(key, out var byType) && byType.Count > 0
                ? Math.Min(100, Math.Round(byType.Values.Max(), 1)) : memory.ContainsKey(key) ? 0.0 : null;
            double? dedicated = memory.TryGetValue(key, out var mem) ? Math.Round(mem.Dedicated, 1) : null;
            double? shared = memory.TryGetValue(key, out mem) ? Math.Round(mem.Shared, 1) : null;
            result.Add(new AdapterCounters(key, load, dedicated, shared));
        }
        return result;
    }

    /// <summary>Adapter friendly names, with software/basic-display adapters last
    /// — presentation only; pairing is positional against <see cref="Read"/>'s order.</summary>
    public static List<string> AdapterNames()
    {
        var names = new List<string>();
        foreach (var mo in Wmi.Query("SELECT Name FROM Win32_VideoController"))
        {
            var n = Wmi.Str(mo, "Name");
            if (!string.IsNullOrEmpty(n)) names.Add(n!);
        }
        // OrderBy is a stable sort, so WMI order is kept within each group. Only the software and
        // basic-display adapters move to the end.
        return names.OrderBy(n => n.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)
            || n.Contains("Basic Display", StringComparison.OrdinalIgnoreCase) ? 1 : 0).ToList();
    }
}
