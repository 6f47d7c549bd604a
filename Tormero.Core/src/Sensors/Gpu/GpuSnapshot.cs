namespace Tormero.Core.Sensors.Gpu;

/// <summary>One detected GPU's live state, normalised across vendors. Properties a vendor/layer can't report are null.</summary>
public sealed class GpuSnapshot
{
    /// <summary>
    /// Index is reassigned on every read to the snapshot's list position, so it is not stable
    /// across reads if adapters come or go.
    /// </summary>
    public int Index { get; set; }
    public required string Vendor { get; init; }
    public required string Source { get; init; }          // "NVML", "ADL", "IGCL" or "Windows counters"
    /// <summary>
    /// Name is settable because IGCL snapshots are renamed from WMI after they are created.
    /// </summary>
    public required string Name { get; set; }

    public double? TemperatureC { get; set; }
    public double? HotspotC { get; set; }
    public double? MemoryTempC { get; set; }
    /// <summary>
    /// May be filled from the Windows counters when the vendor layer leaves it null; counter load
    /// is already capped at 100.
    /// </summary>
    public double? LoadPercent { get; set; }              // GPU core busy %
    public double? MemoryControllerPercent { get; set; }  // memory controller busy %
    public double? CoreClockMhz { get; set; }
    public double? MemoryClockMhz { get; set; }
    public double? PowerWatts { get; set; }
    public double? FanPercent { get; set; }
    public double? FanRpm { get; set; }                   // absolute RPM; FanPercent is on the 0–100 scale
    public double? VoltageMv { get; set; }
    /// <summary>
    /// On counter-only rows this can hold shared memory (for APUs) rather than dedicated VRAM.
    /// </summary>
    public double? MemoryUsedMb { get; set; }
    /// <summary>
    /// Only a positive total enables the VRAM percentage reading.
    /// </summary>
    public double? MemoryTotalMb { get; set; }
    public string? Architecture { get; set; }
    public string? ProcessNode { get; set; }
    public int? PcieWidth { get; set; }
    public int? PcieGen { get; set; }
    public int? PcieMaxWidth { get; set; }
    public int? PcieMaxGen { get; set; }
    public string? VbiosVersion { get; set; }
    /// <summary>One row per performance level: (label, core clock MHz, memory clock MHz). Best-effort; empty when the
    /// layer can't report them.</summary>
    public List<(string Label, double ClockMhz, double MemoryMhz)> PerformanceLevels { get; set; } = new();

    /// <summary>True when any live value was read (a temperature, load, clock, power, fan,
    /// voltage or memory figure); the static identity fields don't count.</summary>
    public bool HasAnyReading =>
        new[] { TemperatureC, HotspotC, MemoryTempC, LoadPercent, MemoryControllerPercent, CoreClockMhz,
                MemoryClockMhz, PowerWatts, FanPercent, FanRpm, VoltageMv, MemoryUsedMb }.Any(v => v is not null);
}
