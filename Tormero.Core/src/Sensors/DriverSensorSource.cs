using System.Diagnostics;
using Tormero.Core.Kernel;

namespace Tormero.Core.Sensors;

/// <summary>
/// Sensors the driver exposes - CPU temperatures and power, board and DIMM sensors.
///
/// Two paths to the same data:
///   1. Direct: is the driver installed and device nodes reachable right now?
///   2. Via the SYSTEM service: the service reads the same data and hands over a snapshot
///
/// Without a direct handle, <see cref="IsAvailable"/> is true only when the
/// service answers with a snapshot.
/// </summary>
public sealed class DriverSensorSource : ISensorSource, IDisposable
{
    readonly SensorDriver _driver = new();
    readonly SensorServiceClient? _service;
    readonly bool _isAmd;
    readonly string? _boardMaker;
    readonly string? _boardProduct;
    SuperIoMonitor? _sio;
    bool _sioProbed;
    List<DimmSpd>? _dimms;
    DateTime _dimmTempsAt = DateTime.MinValue;
    List<MemoryTimings>? _timings;
    bool _timingsProbed;
    List<FanCurve>? _fanCurves;
    DateTime _fanCurvesAt = DateTime.MinValue;
    AsusAtk? _asus;
    bool _asusProbed;

    // Energy status counters; we difference them into W.
    double _energyUnit = -1;            // joules per count; -1 = not probed, 0 = unsupported
    readonly Dictionary<string, (uint raw, long ticks)> _energy = new();
    int _tjMax = -1;                    // -1 = not probed, 0 = unavailable
    List<(int core, int logical, byte eff)>? _coreMap;  // cores → (core, logical CPU the MSRs are read on, efficiency class), cached

    /// <param name="allowService">False in the service process itself, so it
    /// does not try to connect to its own pipe.</param>
    public DriverSensorSource(bool allowService = true)
    {
        // Connection happens lazily, and a null client disables every service path below.
        _service = allowService ? new SensorServiceClient() : null;

        // CPU vendor decides between the AMD and Intel sensor paths.
        string cpuVendor = "";
        foreach (var p in Wmi.Query("SELECT Manufacturer FROM Win32_Processor"))
        {
            cpuVendor = Wmi.Str(p, "Manufacturer") ?? "";
            break;
        }
        // An unknown or missing vendor leaves this false, so such machines take the Intel path.
        _isAmd = cpuVendor.Contains("AMD", StringComparison.OrdinalIgnoreCase);

        // Which board - and so which ATK mapping and which register set.
        foreach (var p in Wmi.Query("SELECT Manufacturer, Product FROM Win32_BaseBoard"))
        {
            _boardMaker = Wmi.Str(p, "Manufacturer");
            _boardProduct = Wmi.Str(p, "Product");
            break;
        }
    }

    /// <summary>What the driver can tell us about the board, for --probe.</summary>
    public List<string> ProbeReport
    {
        get
        {
            var lines = new List<string>();
            if (!_driver.IsAvailable)
            {
                lines.Add("driver: no direct handle (" + Diagnostics + ")");
                return lines;
            }

            lines.Add($"driver: v{VersionText(_driver.Version)}" +
                      (_driver.HasSioSmbus ? "" : " - predates Super-I/O / SMBus (v0.3)"));

            // Touching these properties runs their one-time probes, so the diagnostics that follow
            // reflect a real attempt.
            _ = BoardMonitor;   // probes on demand
            lines.AddRange(SuperIoMonitor.LastDiagnostics.Select(x => $"super-io {x}"));

            _ = Dimms;
            lines.AddRange(SpdReader.LastDiagnostics.Select(x => $"spd {x}"));
            if (_dimms is { Count: > 0 } d)
                lines.Add($"spd: {d.Count} module(s) decoded");

            _ = Timings;
            // 0x0301 is the packed form of 0.3.1 (major in bits 23:16, minor in 15:8, patch in
            // 7:0). VersionText decodes it the same way.
            lines.Add(_timings is { Count: > 0 } t
                ? $"timings: {t.Count} channel(s)"
                : _driver.Version is { } v && v >= 0x0301
                    ? "timings: no populated UMC found or not AMD Zen"
                    : "timings: need driver v0.3.1");

            if (Asus is { } a)
                lines.Add(a.Diagnostics);

            return lines;
        }
    }

    /// <summary>
    /// Example: 0x00000301 becomes "0.3.1".
    /// </summary>
    static string VersionText(uint? v) =>
        v is { } x ? $"{x >> 16 & 0xFF}.{x >> 8 & 0xFF}.{x & 0xFF}" : "?";

    /// <summary>
    /// Board-level temperatures/fans/volts via the driver, or null if the
    /// board or chip is unknown. Detected on demand: the Super-I/O is not
    /// generic x86 and there is nothing to assume before looking.
    /// </summary>
    public SuperIoMonitor? BoardMonitor
    {
        get
        {
            if (!_sioProbed && _driver.IsAvailable)
            {
                // The flag is set before detection, so a throwing detect is never retried and null
                // stays cached.
                _sioProbed = true;
                try { _sio = SuperIoMonitor.Detect(_driver, _boardMaker, _boardProduct); }
                catch { _sio = null; }
            }
            return _sio;
        }
    }

    /// <summary>
    /// The board's fan point curves. Cached for ten minutes rather than read
    /// once, since the firmware may rewrite them while the system runs.
    /// </summary>
    public IReadOnlyList<FanCurve>? FanCurves
    {
        get
        {
            // Failures are cached for the same ten minutes. A null curve list is not re-read on
            // every access.
            if (DateTime.UtcNow - _fanCurvesAt < TimeSpan.FromMinutes(10))
                return _fanCurves;
            // The timestamp is taken before the read, so a slow or throwing read still holds off
            // retries.
            _fanCurvesAt = DateTime.UtcNow;

            try { _fanCurves = BoardMonitor?.FanCurves(); }
            catch { _fanCurves = null; }
            return _fanCurves;
        }
    }

    /// <summary>
    /// Live memory timings from the memory controller. Null unless the driver
    /// can read them. Read once: these are firmware decisions made at POST,
    /// not live counters.
    /// </summary>
    public IReadOnlyList<MemoryTimings>? Timings
    {
        get
        {
            if (!_timingsProbed && _driver.IsAvailable)
            {
                _timingsProbed = true;
                try { _timings = MemoryTimings.Read(_driver, 100); }
                catch { _timings = null; }
            }
            return _timings;
        }
    }

    /// <summary>
    /// DIMMs decoded from their SPD EEPROMs: manufacturer, part, density,
    /// speed. Null unless the driver exposes SMBus (v0.3+). Read once: SPD
    /// never changes under us.
    /// </summary>
    public IReadOnlyList<DimmSpd>? Dimms
    {
        get
        {
            if (_dimms is null && _driver.IsAvailable && _driver.HasSioSmbus)
            {
                // A throwing read caches an empty list rather than null. Null would make every
                // later access retry the bus scan.
                try { _dimms = SpdReader.ReadAll(_driver); }
                catch { _dimms = []; }
                // Starting the 30 s DIMM temperature clock here means the first Sample does not
                // refresh right after the initial read.
                _dimmTempsAt = DateTime.UtcNow;
            }
            return _dimms;
        }
    }

    /// <summary>The service's snapshot, for the panel to show how fresh it is.</summary>
    public SensorSnapshot? ServiceSnapshot => _service?.Last;

    /// <summary>
    /// True only when the driver cannot be reached directly and the service has delivered at least
    /// one snapshot.
    /// </summary>
    public bool ViaService => _service?.Last is not null && !_driver.IsAvailable;

    /// <summary>True whenever the driver is working for this process: either
    /// directly, or behind the service. The hardware-management features are
    /// gated on this rather than on IsAvailable, which legitimately reads false
    /// when the service owns the driver.
    ///
    /// DriverPresent is the service's own answer, so it is not capped by this
    /// process's elevation.</summary>
    public bool DriverPresent => _driver.IsAvailable || _service?.Last?.DriverPresent == true;

    /// <summary>The directly opened driver's version ("0.3.1"); null without a direct handle.</summary>
    public string? DriverVersion => _driver.IsAvailable ? VersionText(_driver.Version) : null;

    public string Name => ViaService ? "kernel driver (via service)" : "kernel driver (MSR/IO/PCI)";

    /// <summary>
    /// Evaluated left to right: the last step makes a pipe round trip, and only when no direct
    /// handle and no cached snapshot exist.
    /// </summary>
    public bool IsAvailable => _driver.IsAvailable
        || _service?.Last is not null                // we are the client
        || ProbeService();

    bool ProbeService() => _service?.TryGetSnapshot() is not null;

    /// <summary>Why driver-backed sensors are not being delivered, for the panel.</summary>
    public string Diagnostics
    {
        get
        {
            if (_driver.IsAvailable) return "direct handle";
            if (_service is null) return "service disabled";
            var snap = _service.Last;
            if (snap is not null)
                return snap.DriverPresent ? $"service ok, driver v{snap.DriverVersion}"
                                          : "service ok, " + (snap.DriverStatus ?? "driver absent");
            return "service: " + (_service.UnavailableReason ?? "not probed");
        }
    }

    public AsusAtk? Asus
    {
        get
        {
            if (!_asusProbed)
            {
                _asusProbed = true;
                try { _asus = AsusAtk.Open(_boardMaker); }
                catch { _asus = null; }
            }
            return _asus;
        }
    }

    public IEnumerable<SensorReading> Sample()
    {
        var readings = new List<SensorReading>();

        // ASUS WMI, when the board has it. Only when nothing better answered -
        // the Super-I/O overrides the same labels.
        if (BoardMonitor is null && Asus is { HasFans: true } a)
            try { a.Sample(readings); } catch { }

        // Direct read first - avoids the pipe hop when we are the service
        // ourselves or running elevated with the driver installed.
        if (_driver.IsAvailable)
        {
            if (_isAmd) SampleAmd(readings);
            else
            {
                SampleIntel(readings);
                // A single core failing must not drop the package temperature already added, or
                // the power readings that follow.
                try { SampleIntelCores(readings); }
                catch { }
            }

            try { SamplePower(readings); }
            catch { }

            if (BoardMonitor is { } sio)
                try { readings.AddRange(sio.Sample()); }
                catch { /* bus not answering this sample */ }

            // DIMM temperatures from the SPD hubs on the same SMBus.
            // Read on their own 30 s clock rather than every sample - the hub is
            // one byte over a polled bus, and DDR5 temperature granularity is
            // 0.0625 °C, so there is nothing to gain by sampling it faster.
            if (Dimms is { Count: > 0 } dimms)
            {
                // The refresh updates each module's TemperatureC in place, so between refreshes
                // the cached values are reported again.
                if (DateTime.UtcNow - _dimmTempsAt >= TimeSpan.FromSeconds(30))
                {
                    _dimmTempsAt = DateTime.UtcNow;
                    try { SpdReader.RefreshTemperatures(_driver, (List<DimmSpd>)dimms); }
                    catch { /* bus not answering this pass */ }
                }

                // Values outside -20 to 120 °C are treated as non-readings and skipped.
                foreach (var d in dimms)
                    if (d.TemperatureC is { } t && t is > -20 and < 120)
                        readings.Add(new SensorReading($"mem.dimm{d.Slot}.temp",
                            $"DIMM {d.Slot + 1} temperature", "°C", SensorKind.Temperature,
                            Math.Round(t, 1), "Memory"));
            }

            return readings;
        }

        // Otherwise the service's snapshot. Not having sampled yet is not an
        // error the UI should surface - it is identical to "no service".
        var snapshot = _service?.TryGetSnapshot();
        // The service path never merges with direct readings, because the direct branch returns
        // first.
        if (snapshot is not null)
            foreach (var r in snapshot.Readings)
                readings.Add(r.ToReading());
        return readings;
    }

    // ---------------------------------------------------------------------------

    /// <summary>
    /// Zen Tctl from SMN 0x59800: bits 31:21 are the temperature in 0.125 °C
    /// steps, and bit 19 selects the range that is offset by -49 °C.
    /// Families 10h-16h go to the northbridge path instead.
    /// </summary>
    void SampleAmd(List<SensorReading> readings)
    {
        var id = CpuIdentity.Get();
        // Families 10h-16h have no SMN Tctl; 17h and later, or an unknown identity, read SMN.
        if (id is not null && id.DisplayFamily >= 0x10 && id.DisplayFamily < 0x17)
        {
            SampleAmdPreZen(readings, id);
            return;
        }

        if (_driver.ReadSmn(0x59800) is not { } raw)
            return;

        // Raw 0x05A00000 has field 0x2D0 = 720, giving 90.0 °C. With bit 19 set, that becomes 41.0
        // °C.
        var tctl = ((raw >> 21) & 0x7FF) * 0.125;
        if ((raw & 0x80000) != 0)
            tctl -= 49.0;

        // The range check rejects an all-zero or saturated register.
        if (tctl is > 0 and < 125)
            readings.Add(new SensorReading("cpu.tctl.temp", "CPU (Tctl)", "°C", SensorKind.Temperature, Math.Round(tctl, 1), "CPU"));
    }

    /// <summary>
    /// Pre-Zen Tctl is on the *northbridge* (device 0x18, function 3, register
    /// 0xA4), read through PCI config space. Same encoding as Zen: bits 31:21
    /// in 0.125 °C steps, bit 19 subtracts 49 °C.
    /// </summary>
    void SampleAmdPreZen(List<SensorReading> readings, CpuIdentity id)
    {
        // Family 15h models 60h-7Fh are skipped: this register does not give
        // a usable temperature there.
        if (id.DisplayFamily == 0x15 && id.DisplayModel is >= 0x60 and < 0x80)
            return;

        // Only when the device at 0:18.3 is AMD's (vendor 0x1022).
        if (_driver.ReadPciConfig(0, 0x18, 3, 0x00, 4) is not { } ids
            || (ids & 0xFFFF) != 0x1022)
            return;

        if (_driver.ReadPciConfig(0, 0x18, 3, 0xA4, 4) is not { } raw)
            return;

        double celsius = ((raw >> 21) & 0x7FF) * 0.125;
        if ((raw & (1u << 19)) != 0)
            celsius -= 49.0;

        if (celsius is > 0 and < 125)
            readings.Add(new SensorReading("cpu.tctl.temp", "CPU (Tctl)", "°C",
                SensorKind.Temperature, Math.Round(celsius, 1), "CPU"));
    }

    /// <summary>
    /// Intel package temperature: IA32_TEMPERATURE_TARGET (MSR 0x1A2) gives
    /// TjMax, IA32_PACKAGE_THERM_STATUS (MSR 0x1B1) the readout below it.
    /// </summary>
    void SampleIntel(List<SensorReading> readings)
    {
        var target = _driver.ReadMsr(0x1A2, 0);
        var pkg = _driver.ReadMsr(0x1B1, 0);
        if (target is null || pkg is null)
            return;

        uint tjMax = (uint)((target.Value >> 16) & 0xFF);
        uint readout = (uint)((pkg.Value >> 16) & 0x7F);
        // The readout counts down from TjMax. A readout of 30 with TjMax 100 gives 70 °C. A
        // readout above TjMax would make the reading negative.
        if (tjMax > 0 && tjMax < 130 && readout <= tjMax)
            readings.Add(new SensorReading("cpu.pkg.temp", "CPU package", "°C", SensorKind.Temperature, (int)(tjMax - readout), "CPU"));
    }

    /// <summary>
    /// Fallback TjMax for older Intel parts whose IA32_TEMPERATURE_TARGET gives
    /// no usable value, by model, stepping and core count. 0 when unknown.
    /// </summary>
    internal static int OlderIntelTjMax(CpuIdentity? id, int cores)
    {
        if (id is null || id.DisplayFamily != 6)
            return 0;
        return id.DisplayModel switch
        {
            0x0F => (id.Stepping, cores) switch      // Conroe
            {
                (6, 2) => 90,
                (6, 4) => 100,
                (6, _) => 95,
                (11, _) => 100,
                _ => 95,
            },
            0x17 => 100,           // Penryn
            0x1C => id.Stepping == 10 ? 100 : 90,   // Atom
            _ => 0,
        };
    }

    /// <summary>
    /// Intel per-core digital thermal sensors, with P/E classification. Each
    /// core's IA32_THERM_STATUS (MSR 0x19C) holds a readout below TjMax, valid
    /// only when bit 31 is set. On hybrid parts the cores on the highest efficiency
    /// class are tagged P and the rest E; on a uniform part no tag is given.
    /// </summary>
    void SampleIntelCores(List<SensorReading> readings)
    {
        if (_tjMax < 0)
        {
            // Bits 23:16 of MSR 0x1A2. Probed once: even a failure is cached, so the MSR is not
            // re-read on every sample.
            _tjMax = (int)((_driver.ReadMsr(0x1A2, 0) ?? 0) >> 16 & 0xFF);
            if (_tjMax <= 0 || _tjMax >= 130)
                _tjMax = OlderIntelTjMax(CpuIdentity.Get(), CoreMap().Count);
        }
        // A fallback of 0 also lands here, so per-core readings stop for good.
        if (_tjMax <= 0 || _tjMax >= 130) return;   // no usable TjMax - do not guess

        var map = CoreMap();
        // A hybrid part is detected purely by seeing more than one distinct efficiency class in the core
        // map.
        bool hybrid = map.Select(c => c.eff).Distinct().Count() > 1;
        var topEff = map.Count > 0 ? map.Max(c => c.eff) : (byte)0;

        foreach (var (core, logical, eff) in map)   // logical selects the thread the MSR is read on
        {
            var status = _driver.ReadMsr(0x19C, (uint)logical);
            // Bit 31 clear means the readout field is stale, so that core is skipped for this
            // sample.
            if (status is not { } s || (s & 0x80000000) == 0) continue;   // readout not valid
            int readout = (int)((s >> 16) & 0x7F);
            if (readout > _tjMax) continue;
            string tag = hybrid ? (eff == topEff ? " (P)" : " (E)") : "";
            readings.Add(new SensorReading($"cpu.temp.core{core}", $"Core {core}{tag}", "°C",
                SensorKind.Temperature, _tjMax - readout, "CPU"));
        }
    }

    // ---- power ---------------------------------------------------------------

    /// <summary>
    /// RAPL-style power from the energy status registers. AMD: the RAPL unit MSR
    /// 0xC0010299 sets the scale; package energy is 0xC001029B and each core's is
    /// 0xC001029A, summed into a cores total. Intel: the power-unit MSR 0x606 sets
    /// the scale; package 0x611, cores (PP0) 0x639, DRAM 0x619.
    /// </summary>
    void SamplePower(List<SensorReading> readings)
    {
        if (_energyUnit < 0)
        {
            // Joules per count: 1 / 2^ESU, ESU in bits 12:8 of the power-unit MSR.
            // Unsupported (0) when the MSR cannot be read.
            var unitMsr = _isAmd ? 0xC0010299u : 0x606u;
            // An ESU of 14 gives 1/16384 J per count, about 61 µJ.
            _energyUnit = _driver.ReadMsr(unitMsr, 0) is { } unit
                ? 1.0 / (1UL << (int)((unit >> 8) & 0x1F))
                : 0;
        }
        // Once marked unsupported, power is never probed again.
        if (_energyUnit == 0) return;

        void Watt(string id, string label, double? w)
        {
            if (w is { } v) readings.Add(new SensorReading(id, label, "W", SensorKind.Power, v, "CPU"));
        }

        if (_isAmd)
        {
            // Each key holds its own previous sample, so the first call for every key yields no
            // reading.
            Watt("cpu.package.power", "CPU package power", Watts("pkg", _driver.ReadMsr(0xC001029B, 0)));
            // Per core - MSR 0xC001029A exists per core.
            var cores = CoreMap();
            double sum = 0;
            int n = 0;
            foreach (var (core, logical, _) in cores)
            {
                var w = Watts($"core{core}", _driver.ReadMsr(0xC001029A, (uint)logical));
                Watt($"cpu.power.core{core}", $"Core {core} power", w);
                // Cores whose reading was discarded are left out of the sum, so the total can
                // undercount on a given sample.
                if (w is double d) { sum += d; n++; }
            }
            if (n > 0) Watt("cpu.cores.power", "CPU cores power", Math.Round(sum, 2));
        }
        else
        {
            Watt("cpu.package.power", "CPU package power", Watts("pkg", _driver.ReadMsr(0x611, 0)));
            Watt("cpu.cores.power", "CPU cores power", Watts("pp0", _driver.ReadMsr(0x639, 0)));
            Watt("cpu.dram.power", "Memory power", Watts("dram", _driver.ReadMsr(0x619, 0)));
        }
    }

    /// <summary>Counter → W, by differencing against the last sample. The counter wraps
    /// (32-bit), so a negative delta is taken modulo 2^32.</summary>
    double? Watts(string key, ulong? raw)
    {
        // An unreadable MSR leaves the stored previous sample untouched, so the next delta spans
        // the gap.
        if (raw is not { } r || _energyUnit <= 0) return null;
        // Only the low 32 bits are kept, so that the unsigned wrap below applies.
        uint cur = (uint)(r & 0xFFFFFFFF);
        long now = Stopwatch.GetTimestamp();

        double? watts = null;
        // Example: a previous count of 0xFFFFFF00 and a current count of 0x100 give a delta of
        // 0x200 counts.
        if (_energy.TryGetValue(key, out var prev))
        {
            double seconds = (now - prev.ticks) / (double)Stopwatch.Frequency;
            // Unsigned subtraction handles the 32-bit wrap.
            uint delta = cur - prev.raw;
            // Skip intervals too short to give a meaningful rate.
            if (seconds > 0.05) watts = delta * _energyUnit / seconds;
        }
        // The stored sample is updated even on intervals of 50 ms or less. A quick second call
        // therefore resets the baseline and yields nothing.
        _energy[key] = (cur, now);
        // 2000 W is already past anything sold; values outside (0, 2000) W are
        // discarded as bad deltas.
        return watts is > 0 and < 2000 ? Math.Round(watts.Value, 2) : null;
    }

    /// <summary>
    /// Cores as (core, logical CPU the MSRs are read on, efficiency class), from
    /// <see cref="CpuIdentity"/>; cached after the first call.
    /// </summary>
    List<(int core, int logical, byte eff)> CoreMap() => _coreMap ??= CpuIdentity.CoreMap();

    /// <summary>
    /// Only the driver handle is released here; the service client is not disposed.
    /// </summary>
    public void Dispose() => _driver.Dispose();
}
