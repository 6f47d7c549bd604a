using System.Runtime.InteropServices;

namespace Tormero.Core.Sensors.Gpu;

/// <summary>
/// Intel GPU telemetry through Intel's IGCL (Intel Graphics Control Library),
/// the metrics API Intel ships with its driver.
///
/// <para>
/// It used to be left to the gauge family behind the <c>IntelGpuMetric*</c>
/// counters, which exist only on some Arc/newer parts; on an integrated iGPU
/// (a UHD or Iris Xe in a laptop) they simply are not there, and Intel GPU
/// went on showing nothing but the load and a dash. Every recent Intel driver
/// ships IGCL regardless of whether a discrete card is present, and it is what
/// Intel's own tuning utility reads, so it covers the same hardware the counter
/// set did and the hardware it did not.
/// </para>
///
/// <para>
/// Loaded at runtime, tolerating every failure, for the same reasons as the
/// other vendor libraries: a machine without an Intel GPU does not have the
/// DLL, a machine whose driver is new enough has the symbols and an older one
/// does not, and none of that may take the sensor down.
/// </para>
/// </summary>
internal sealed class Igcl : IDisposable
{
    // -------- ABI constants ------------------------------------------------
    //
    // Every struct is versioned and carries its own allowed size in the first
    // four bytes, so a newer driver (which appends fields) and an older one
    // (which does not) both parse correctly — the reason those two fields are
    // written before the call, never assumed.

    private const int CtlResultSuccess = 0;

    // ctl_init_flag_t bits.
    private const uint InitFlagUseLevelZero = 0x1;

    // ctl_init_args_t field offsets. The `version` member at offset 4 is the
    // init-argument revision and is written as zero. The field after `flags`
    // is what the driver writes back.
    private const int InitSize = 36;
    private const int InitOffVersion = 4;
    private const int InitOffAppVersion = 8;
    private const int InitOffFlags = 12;
    private const int InitOffSupported = 16;

    // API version 1.1, passed as the application version.
    private const uint ImplVersion = 0x0001_0001;

    // ctl_energy_counter_t / ctl_oc_telemetry_item_t inner layout:
    //   { ctl_result_t result; ctl_units_t units; ctl_data_type_t type;
    //     char _pad[4]; <value> value[8]; }
    // A zero first byte marks the slot as not supported; it then holds junk.
    private const int ItemSize = 24;
    private const int ItemOffUnits = 4;
    private const int ItemOffType = 8;
    private const int ItemOffValue = 16;

    // ctl_power_telemetry_t layout, read into a 1024-byte (0x400) buffer:
    //   0   back-pointers + packed flags, ends with the 8-byte timeStamp @8
    //   32  gpuEnergyCounter        56  gpuVoltage
    //   80  gpuCurrentClockFreq     104 gpuCurrentTemperature
    //   128 globalActivityCounter   152 renderComputeActivityCounter
    //   176 mediaActivityCounter    208 VRAM energy counter
    //   256 VRAM clock               352 VRAM temperature
    //   384 totalCardEnergyCounter   408 psu[4]
    //   688 fanSpeed[5]              880 gpuCurrentEffectiveClockFreq
    //   928 gpuPowerLimitExceededPercent
    private const int TOffTimeStamp = 8;
    private const int TOffGpuEnergy = 32;
    private const int TOffGpuVoltage = 56;
    private const int TOffGpuClock = 80;
    private const int TOffGpuTemperature = 104;
    private const int TOffGlobalActivity = 128;
    private const int TOffRenderActivity = 152;
    private const int TOffMediaActivity = 176;
    private const int TOffVramEnergy = 208;
    private const int TOffVramClock = 256;
    private const int TOffVramTemperature = 352;
    private const int TOffTotalCardEnergy = 384;
    private const int TOffPsu = 408;
    private const int TOffFanSpeed = 688;
    private const int TOffGpuEffectiveClock = 880;
    private const int TOffGpuPowerPercent = 928;

    private const int TelemetrySize = 0x400;

    // ctl_units_t.
    private const uint UnitsPowerWatts = 4;
    private const uint UnitsEnergyJoules = 6;
    private const uint UnitsRpm = 9;
    private const uint UnitsPowerMilliwatts = 10;
    private const uint UnitsVoltageMillivolts = 13;

    // ---- delegates ------------------------------------------------------

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FnInit(nint args, out nint api);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FnClose(nint api);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FnEnumerate(nint api, ref uint count, nint devices);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FnTelemetry(nint device, nint telemetry);

    // -------- instance --------------------------------------------------

    public bool Available { get; private set; }
    public string? UnavailableReason { get; private set; }

    private nint _lib;
    private nint _api;
    private FnClose? _close;
    private FnTelemetry? _telemetry;
    private nint[] _devices = Array.Empty<nint>();

    /// <summary>
    /// The last reading per adapter, for deriving power and load between two
    /// reads. IGCL hands back energy as a running total and busy-time as a
    /// running total, so both are differences — dividing by the interval is
    /// what turns them into the watts and the per-second figure the tile
    /// shows. The first read has nothing to difference against and reports
    /// neither, rather than twenty-odd thousand watts.
    /// </summary>
    private readonly Dictionary<int, Prev> _prev = new();

    public Igcl()
    {
        if (!NativeLibrary.TryLoad("ControlLib.dll", out _lib))
        {
            UnavailableReason = "ControlLib.dll not present (no Intel graphics driver)";
            return;
        }

        var init = Bind<FnInit>("ctlInit");
        var enumerate = Bind<FnEnumerate>("ctlEnumerateDevices");
        _close = Bind<FnClose>("ctlClose");
        _telemetry = Bind<FnTelemetry>("ctlPowerTelemetryGet");

        if (init is null || enumerate is null || _telemetry is null)
        {
            UnavailableReason = "ControlLib.dll is missing ctlInit/ctlEnumerateDevices/ctlPowerTelemetryGet";
            return;
        }

        // The level-zero flag first, then no flags as a fallback.
        var result = TryInit(init, InitFlagUseLevelZero);
        // The fallback runs only when the first attempt failed. Its result, including the -1 from
        // a throw, decides availability.
        if (result != CtlResultSuccess) result = TryInit(init, 0);

        if (result != CtlResultSuccess)
        {
            UnavailableReason = $"ctlInit failed (ctl_result_t=0x{result:X8})";
            return;
        }

        // Enumerate sets UnavailableReason itself on failure.
        if (!Enumerate(enumerate)) return;

        Available = _devices.Length > 0;
        if (!Available) UnavailableReason = "IGCL initialised but reported no Intel adapters";
    }

    private int TryInit(FnInit init, uint flags)
    {
        var buf = Marshal.AllocHGlobal(InitSize);

        try
        {
            Zero(buf, InitSize);
            // The size field must be written first so the driver knows which revision of the
            // struct it is reading.
            Marshal.WriteInt32(buf, 0, InitSize);        // structSize
            Marshal.WriteByte(buf, InitOffVersion, 0);   // args revision
            Marshal.WriteInt32(buf, InitOffAppVersion, unchecked((int)ImplVersion));
            Marshal.WriteInt32(buf, InitOffFlags, unchecked((int)flags));
            Marshal.WriteInt32(buf, InitOffSupported, 0);

            // The driver writes its API handle straight into _api; the caller checks the result
            // before using it.
            try { return init(buf, out _api); }
            catch (Exception ex) { UnavailableReason = "ctlInit threw: " + ex.Message; return -1; }
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
        }
    }

    /// <summary>
    /// A deliberate size/list query then a second call with the array filled —
    /// the documented pattern, and what keeps this correct on machines with
    /// more than one Intel GPU rather than hardcoding index 0.
    /// </summary>
    private bool Enumerate(FnEnumerate enumerate)
    {
        uint count = 0;
        var result = enumerate(_api, ref count, 0);
        if (result != CtlResultSuccess)
        {
            UnavailableReason = $"ctlEnumerateDevices failed (0x{result:X8})";
            return false;
        }
        if (count == 0)
        {
            UnavailableReason = "IGCL reported no Intel adapters";
            return false;
        }

        // A laptop has one adapter; the list is capped at eight.
        count = Math.Min(count, 8u);
        var list = Marshal.AllocHGlobal(IntPtr.Size * (int)count);

        try
        {
            Zero(list, IntPtr.Size * (int)count);
            // The driver may lower count, and the loop below reads only as many entries as it
            // reports.
            result = enumerate(_api, ref count, list);
            if (result != CtlResultSuccess)
            {
                UnavailableReason = $"ctlEnumerateDevices(list) failed (0x{result:X8})";
                return false;
            }

            var devices = new List<nint>();
            for (var i = 0; i < count; i++)
            {
                var d = Marshal.ReadIntPtr(list, i * IntPtr.Size);
                // Null handles are dropped so that every stored device can be passed to the
                // telemetry call.
                if (d != 0) devices.Add(d);
            }

            _devices = devices.ToArray();
            return true;
        }
        finally
        {
            Marshal.FreeHGlobal(list);
        }
    }

    private T? Bind<T>(string export) where T : Delegate
    {
        // A missing export or a null address both bind to null, and callers treat that as
        // unavailable.
        if (!NativeLibrary.TryGetExport(_lib, export, out var p) || p == 0) return default;
        return Marshal.GetDelegateForFunctionPointer<T>(p);
    }

    private static void Zero(nint p, int bytes)
    {
        // Clears byte by byte, so any field the driver does not write reads as zero, which Value
        // treats as unsupported.
        for (var i = 0; i < bytes; i++) Marshal.WriteByte(p, i, 0);
    }

    public List<GpuSnapshot> Read()
    {
        var gpus = new List<GpuSnapshot>();
        if (!Available || _telemetry is null) return gpus;

        // The call fails outright if the buffer is shorter than the driver's
        // struct, and the tail carries the temperatures, the activity counters
        // and the effective clock.
        var buf = new byte[TelemetrySize];
        var ptr = Marshal.AllocHGlobal(TelemetrySize);

        try
        {
            for (var i = 0; i < _devices.Length; i++)
            {
                // The buffer is reused across adapters, so it is cleared and its size and version
                // are rewritten before every call; otherwise one adapter's data would leak into
                // the next.
                Zero(ptr, TelemetrySize);
                Marshal.WriteInt32(ptr, 0, TelemetrySize);  // m_Size
                Marshal.WriteByte(ptr, 4, 0);               // m_Version

                int result;
                try { result = _telemetry(_devices[i], ptr); }
                catch (Exception ex) { UnavailableReason = "ctlPowerTelemetryGet threw: " + ex.Message; break; }

                if (result != CtlResultSuccess)
                {
                    UnavailableReason = $"ctlPowerTelemetryGet failed (0x{result:X8})";
                    continue;
                }

                // Decoding works on a managed copy so the native buffer can be freed in the
                // finally whatever happens.
                Marshal.Copy(ptr, buf, 0, TelemetrySize);
                var snapshot = Decode(buf, i);
                if (snapshot is not null) gpus.Add(snapshot);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }

        return gpus;
    }

    // -------- decode ----------------------------------------------------

    private GpuSnapshot? Decode(byte[] b, int index)
    {
        var g = new GpuSnapshot
        {
            Index = index,
            Vendor = "Intel",
            Source = "IGCL",
            Name = $"Intel GPU {index}",
            TemperatureC = Sane(Value(b, TOffGpuTemperature), 0, 150),
            MemoryTempC = Sane(Value(b, TOffVramTemperature), 0, 150),
            CoreClockMhz = Sane(Value(b, TOffGpuClock) ?? Value(b, TOffGpuEffectiveClock), 1, 10000),
            MemoryClockMhz = Sane(Value(b, TOffVramClock), 1, 40000),
        };

        if (Value(b, TOffGpuVoltage) is { } volts)
        {
            // Reported in mV or V depending on the SKU; normalise to millivolts.
            var mv = Units(b, TOffGpuVoltage) == UnitsVoltageMillivolts ? volts : volts * 1000.0;
            g.VoltageMv = Sane(mv, 1, 3000);
        }

        // Fans: up to five. The first slot with a sane reading wins, as RPM
        // when the units say so and as a percentage otherwise.
        for (var i = 0; i < 5; i++)
        {
            var off = TOffFanSpeed + i * ItemSize;
            // Unsupported slots (zero first byte) are skipped rather than read as zero.
            if (Value(b, off) is not { } v) continue;

            if (Units(b, off) == UnitsRpm) g.FanRpm = Sane(v, 1, 20000);
            else g.FanPercent = Sane(v, 0, 100);
            // Stops at the first slot that passed the range check; a slot that was supported but
            // out of range does not end the search.
            if (g.FanRpm is not null || g.FanPercent is not null) break;
        }

        // Energy counters and the activity counter all accumulate, so the
        // value this read carries is only half the number — the other half is
        // the previous read.
        //
        // Power is read off the card-level counter when the driver exposes
        // one, and off the GPU-package counter otherwise. Load comes off the
        // global activity counter.
        var seconds = Value(b, TOffTimeStamp);
        var card = Energy(b, TOffTotalCardEnergy);
        var gpu = Energy(b, TOffGpuEnergy);
        var busy = Value(b, TOffGlobalActivity);

        // Power and load are derived only when this adapter has a previous reading and the
        // timestamp moved forward, so dt is always positive; an equal or earlier timestamp yields
        // neither.
        if (seconds is { } now && _prev.TryGetValue(index, out var prev) && now > prev.Seconds)
        {
            var dt = now - prev.Seconds;

            // A counter that went backwards (c < pc) gives no power rather than a negative figure.
            // The card-level counter wins; the GPU-package counter is used only when the card pair
            // is missing or went backwards.
            if (card is { } c && prev.CardJoules is { } pc && c >= pc)
                g.PowerWatts = Sane(Math.Round((c - pc) / dt, 1), 0, 1000);
            else if (gpu is { } d && prev.GpuJoules is { } pd && d >= pd)
                g.PowerWatts = Sane(Math.Round((d - pd) / dt, 1), 0, 1000);

            // Busy time is a running total in the same time base as the timestamp, so busy seconds
            // over elapsed seconds is the load fraction. Example: 0.36 s busy in 0.5 s gives 72.0
            // percent.
            if (busy is { } busyNow && prev.BusySeconds is { } pb && busyNow >= pb)
                g.LoadPercent = Sane(Math.Round(100.0 * (busyNow - pb) / dt, 1), 0, 100);
        }

        // The baseline is replaced only when the read carried a timestamp, even if power or load
        // were not derivable, so the next read differences against this one. Without a timestamp
        // the old baseline stays.
        if (seconds is { } t) _prev[index] = new Prev(t, gpu, card, busy);

        // A snapshot is kept when it has any reading or a timestamp; a timestamp alone still
        // matters because it seeds the next difference.
        return g.HasAnyReading || seconds is not null ? g : null;
    }

    /// <summary>
    /// Energy counters are reported in joules or in milli-units depending on
    /// the SKU. Converting here keeps the derivation arithmetic in one unit.
    /// </summary>
    private static double? Energy(byte[] b, int off)
    {
        if (Value(b, off) is not { } raw) return null;

        var units = Units(b, off);
        // Every unit except milliwatts passes through unchanged, so only a milliwatt-tagged
        // counter is scaled. Example: 12500 becomes 12.5.
        return units switch
        {
            UnitsEnergyJoules => raw,
            UnitsPowerMilliwatts => raw / 1000.0,
            UnitsPowerWatts => raw,
            _ => raw,
        };
    }

    private static uint Units(byte[] b, int off) => BitConverter.ToUInt32(b, off + ItemOffUnits);

    private static double? Value(byte[] b, int off)
    {
        // An item that would run past the buffer end reads as absent instead of throwing.
        if (off + ItemSize > b.Length) return null;
        if (b[off] == 0) return null;   // unsupported → slot is junk

        var p = off + ItemOffValue;

        // The value's width and signedness come from the item's data-type tag; an unknown tag
        // reads as absent.
        return BitConverter.ToUInt32(b, off + ItemOffType) switch
        {
            0 => (sbyte)b[p],
            1 => b[p],
            2 => BitConverter.ToInt16(b, p),
            3 => BitConverter.ToUInt16(b, p),
            4 => BitConverter.ToInt32(b, p),
            5 => BitConverter.ToUInt32(b, p),
            6 => BitConverter.ToInt64(b, p),
            7 => BitConverter.ToUInt64(b, p),
            8 => BitConverter.ToSingle(b, p),
            9 => BitConverter.ToDouble(b, p),
            _ => null,
        };
    }

    private static double? Sane(double? value, double min, double max)
    {
        // NaN is rejected explicitly because every comparison with NaN is false and would slip
        // past the range check below.
        if (value is null or double.NaN) return null;
        if (value < min || value > max) return null;
        return value;
    }

    public void Dispose()
    {
        // The handle is closed only after a successful init. Failures on teardown are swallowed so
        // Dispose never throws and can be called again.
        try { if (_api != 0) _close?.Invoke(_api); } catch { }
        _api = 0;
        _devices = Array.Empty<nint>();

        if (_lib != 0)
        {
            // The library is freed after ctlClose because the bound delegates point into it.
            try { NativeLibrary.Free(_lib); } catch { }
            _lib = 0;
        }

        // Read returns an empty list from here on.
        Available = false;
    }

    /// <summary>One adapter's previous counter reading.</summary>
    private readonly record struct Prev(double Seconds, double? GpuJoules, double? CardJoules, double? BusySeconds);
}
