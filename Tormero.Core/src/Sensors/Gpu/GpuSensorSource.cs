using System.Diagnostics;

namespace Tormero.Core.Sensors.Gpu;

/// <summary>
/// Vendor-agnostic GPU source: reads NVML (NVIDIA), ADL (AMD) and IGCL (Intel) and folds every detected adapter into
/// one list of <see cref="GpuSnapshot"/> (see <see cref="Snapshots"/>), emitting each as a sensor reading group if the
/// DLL is present. The Windows performance counters fill gaps and add adapters no vendor layer reports.
/// </summary>
public sealed class GpuSensorSource : ISensorSource, IDisposable
{
    private readonly Nvml? _nvml;
    private readonly Adl? _adl;
    private readonly Igcl? _igcl;

    public GpuSensorSource()
    {
        // A missing vendor library or a failing init leaves that layer null, and every later use
        // goes through ?. so the source still runs on counters alone.
        try { _nvml = new Nvml(); } catch { _nvml = null; }
        try { _adl = new Adl(); } catch { _adl = null; }
        try { _igcl = new Igcl(); } catch { _igcl = null; }
    }

    public string Name => "GPU (" + string.Join(" + ", DescribeLayers()) + ")";

    // The Windows counters work with any vendor adapter, so the source is always available.
    public bool IsAvailable => true;

    /// <summary>Latest per-adapter detail (clocks/power/memory/load/fan/voltage/temp).
    /// Populated on each <see cref="ReadSnapshots"/>; empty until the first read.</summary>
    public IReadOnlyList<GpuSnapshot> Snapshots => _last;

    private IEnumerable<string> DescribeLayers()
    {
        if (_nvml?.Available == true) yield return "NVML";
        if (_adl?.Available == true) yield return "ADL";
        if (_igcl?.Available == true) yield return "IGCL";
        // The Task-Manager-grade counters are always displayed even without a vendor layer.
        yield return "Windows counters";
    }

    /// <summary>One line per layer: available or why not, so a missing reading can be diagnosed
    /// as "layer not loaded" vs "adapter declined the query" instead of guessed at.</summary>
    public string Diagnostics
    {
        get
        {
            var parts = new List<string>
            {
                _nvml?.Available == true ? "NVML: ok" : "NVML: " + (_nvml?.UnavailableReason ?? "not loaded"),
                _adl?.Available == true ? "ADL: ok (" + _adl.Detail + ")" : "ADL: " + (_adl?.UnavailableReason ?? "not loaded"),
                _igcl?.Available == true ? "IGCL: ok" : "IGCL: " + (_igcl?.UnavailableReason ?? "not loaded"),
                $"counters: {_counters.Count} adapter(s)",
            };
            return string.Join("; ", parts);
        }
    }

    // Load + dedicated video memory from the Windows per-adapter performance counters — the same
    // source Task Manager's GPU tab uses, so memory and load appear for every adapter (AMD APUs,
    // Intel iGPUs included). The vendor layers (NVML/ADL/IGCL) are richer for sensors but may
    // return nothing for some adapters, and their memory figures can be absent.
    private static readonly TimeSpan CounterInterval = TimeSpan.FromSeconds(3);
    private readonly Stopwatch _sinceCounters = Stopwatch.StartNew();
    private List<GpuCounters.AdapterCounters> _counters = new();
    private bool _countersPrimed;

    private List<GpuSnapshot> _last = new();

    public List<GpuSnapshot> ReadSnapshots()
    {
        var snaps = new List<GpuSnapshot>();
        // Each layer is isolated, so one vendor throwing keeps the others' adapters. The order
        // NVML, ADL, IGCL fixes the positions that the counter pairing below relies on.
        try { if (_nvml?.Available == true) snaps.AddRange(_nvml.Read()); } catch { }
        try { if (_adl?.Available == true) snaps.AddRange(_adl.Read()); } catch { }
        try { if (_igcl?.Available == true) snaps.AddRange(_igcl.Read()); } catch { }

        // Index is assigned by the order the snapshots are added; reassign so it's a clean 0..N-1 regardless.
        for (int i = 0; i < snaps.Count; i++) snaps[i].Index = i;
        LabelIntelAdapters(snaps);

        // Refresh counters at most every 3 s — the WMI queries are comparatively expensive and
        // GPU load barely moves faster. Idle ticks reuse the cached values.
        if (!_countersPrimed || _sinceCounters.Elapsed >= CounterInterval)
        {
            // A WMI failure clears the cache instead of keeping stale values. Adapters then fall
            // back to vendor data only until the next refresh.
            try { _counters = GpuCounters.Read(); } catch { _counters = new(); }
            _countersPrimed = true;
            _sinceCounters.Restart();
        }

        // Extra counter adapters with no vendor twin (APUs, a second discrete card, a VM) are
        // appended as their own rows.
        int vendorCount = snaps.Count;
        if (_counters.Count > snaps.Count)
        {
            var names = GpuCounters.AdapterNames();
            for (int i = snaps.Count; i < _counters.Count; i++)
            {
                var cc = _counters[i];
                // When vendor adapters exist, a counter row without a matching WMI name is skipped
                // rather than shown as a bare "GPU n". With no vendor layer, every row is kept.
                if (snaps.Count > 0 && i >= names.Count) continue;
                var snap = new GpuSnapshot
                {
                    Index = i,
                    Vendor = "unknown",
                    Source = "Windows counters",
                    Name = i < names.Count ? names[i] : $"GPU {i}",
                    LoadPercent = cc.LoadPercent,
                    MemoryUsedMb = cc.DedicatedMb is > 0 ? cc.DedicatedMb : null,
                };
                snap.MemoryUsedMb ??= cc.SharedMb is > 0 ? cc.SharedMb : null; // APUs: shared only
                // Rows with no load and no memory are dropped, so a counter row that reported
                // nothing adds no empty group.
                if (snap.HasAnyReading) snaps.Add(snap);
            }
        }
        for (int i = 0; i < vendorCount && i < _counters.Count; i++)
        {
            // Counter values fill only gaps; a vendor reading is never overwritten. Zero
            // dedicated memory is treated as absent.
            snaps[i].MemoryUsedMb ??= _counters[i].DedicatedMb is > 0 ? _counters[i].DedicatedMb : null;
            snaps[i].LoadPercent ??= _counters[i].LoadPercent;
        }
        // Snapshots are replaced as a whole list, so readers of Snapshots see either the previous
        // read or the new one.
        _last = snaps;
        return snaps;
    }

    public IEnumerable<SensorReading> Sample()
    {
        var readings = new List<SensorReading>();
        var snaps = ReadSnapshots();

        // With a single adapter the labels leave out the index ("GPU load"). With two or more they
        // read "GPU 0 load", so labels change when an adapter appears.
        bool multi = snaps.Count > 1;
        foreach (var s in snaps)
        {
            var id = "gpu" + s.Index;
            var group = multi ? "GPU " + s.Index : "GPU";
            var prefix = multi ? $"GPU {s.Index} " : "GPU ";

            void Add(string suffix, string label, string unit, SensorKind kind, double? value)
            {
                if (value is null) return;
                // Values are rounded to 2 decimals here, on top of the 1-decimal rounding already
                // applied to counter values.
                readings.Add(new SensorReading(id + "." + suffix, prefix + label, unit, kind, Math.Round(value.Value, 2), group));
            }

            Add("temp", "temperature", "°C", SensorKind.Temperature, s.TemperatureC);
            Add("hotspot", "hotspot", "°C", SensorKind.Temperature, s.HotspotC);
            Add("mem.temp", "memory temperature", "°C", SensorKind.Temperature, s.MemoryTempC);
            Add("load", "load", "%", SensorKind.Load, s.LoadPercent);
            Add("mem.load", "memory controller", "%", SensorKind.Load, s.MemoryControllerPercent);
            Add("core.mhz", "core clock", "MHz", SensorKind.Frequency, s.CoreClockMhz);
            Add("mem.mhz", "memory clock", "MHz", SensorKind.Frequency, s.MemoryClockMhz);
            Add("power", "power", "W", SensorKind.Power, s.PowerWatts);
            Add("fan", "fan", "%", SensorKind.Fan, s.FanPercent);
            Add("fan.rpm", "fan speed", "RPM", SensorKind.Fan, s.FanRpm);
            Add("vddc", "core voltage", "mV", SensorKind.Voltage, s.VoltageMv);
            Add("vram", "VRAM used", "MB", SensorKind.Usage, s.MemoryUsedMb);
            // The percentage needs both used and a positive total, e.g. 2048 used of 8192 gives
            // 25.0. A zero total is skipped to avoid dividing by it.
            if (s.MemoryUsedMb is not null && s.MemoryTotalMb is { } tot && tot > 0)
                Add("vram.pct", "VRAM used", "%", SensorKind.Usage, 100.0 * s.MemoryUsedMb / tot);
        }
        return readings;
    }

    /// <summary>IGCL adapters take their friendly name from WMI: pair the Nth IGCL snapshot
    /// with the Nth Intel Win32_VideoController.</summary>
    private static void LabelIntelAdapters(List<GpuSnapshot> snaps)
    {
        var igcl = snaps.Where(s => s.Source == "IGCL").ToList();
        if (igcl.Count == 0) return;
        var names = new List<string>();
        try
        {
            foreach (var mo in Wmi.Query("SELECT Name FROM Win32_VideoController"))
            {
                var n = Wmi.Str(mo, "Name");
                if (!string.IsNullOrEmpty(n) && n!.Contains("Intel", StringComparison.OrdinalIgnoreCase)) names.Add(n);
            }
        }
        catch { return; }
        // The match is positional and by name substring; extra names or extra snapshots are left
        // as they are. Because the WMI query is repeated on every read, the names are refreshed
        // each tick.
        for (int i = 0; i < igcl.Count && i < names.Count; i++) igcl[i].Name = names[i];
    }

    public void Dispose()
    {
        _nvml?.Dispose();
        _adl?.Dispose();
        _igcl?.Dispose();
    }
}
