/*
 * Reads per-card AMD GPU telemetry through ADL functions that are bound as delegates over a loaded
 * native library and an ADL context. Read enumerates adapter entries and keeps present AMD cards
 * that have a distinct PCI address and are not reported inactive. It hands each such card to
 * ReadAdapter, which builds one GpuSnapshot. ReadAdapter fills the snapshot from the PMLog block
 * first, lets the OverdriveN and OD6 calls fill gaps or override fields, and drops snapshots with
 * no reading. Each native buffer is allocated, zeroed and freed within one call, and Dispose
 * destroys the context before unloading the library.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Tormero.Core.Sensors.Gpu;

/// <summary>
/// AMD GPU telemetry through ADL, without an SDK. The PMLog block is read first; the
/// OverdriveN temperature and the OD6 temperature are used only when it gave none, while
/// the OverdriveN clocks, activity and voltage and the OD6 fan and power readings replace
/// what PMLog reported whenever they are valid.
/// </summary>
internal sealed class Adl : IDisposable
{
    /// <summary>
    /// Signature matching the callback parameter of FnCreate: native code passes a byte count and
    /// gets back a pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint MallocCallback(int size);
    private nint _lib, _context;
    private readonly MallocCallback _malloc; // held so the delegate stays alive while native code may call it

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FnCreate(nint callback, int enumConnected, out nint context);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FnDestroy(nint context);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FnNumAdapters(nint context, out int count);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FnAdapterInfo(nint context, nint info, int inputSize);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FnActive(nint context, int adapter, out int status);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FnOdnTemp(nint context, int adapter, int tempType, out int millidegrees);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FnOdnPerf(nint context, int adapter, nint status);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FnOd6Temp(nint context, int adapter, out int millidegrees);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FnOd6Fan(nint context, int adapter, nint fanSpeedInfo);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FnOd6Power(nint context, int adapter, int type, out int power);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FnPmLog(nint context, int adapter, nint output);

    /// <summary>
    /// Each binding is null when its export is absent. Read needs the adapter count and info
    /// bindings, and every other binding is checked for null before it is called, so an absent
    /// export only removes that sensor source.
    /// </summary>
    private FnDestroy? _destroy;
    private FnNumAdapters? _numAdapters;
    private FnAdapterInfo? _adapterInfo;
    private FnActive? _active;
    private FnOdnTemp? _odnTemp;
    private FnOdnPerf? _odnPerf;
    private FnOd6Temp? _od6Temp;
    private FnOd6Fan? _od6Fan;
    private FnOd6Power? _od6Power;
    private FnPmLog? _pmLog;

    /// <summary>
    /// ADL calls report success with this code; on any other value the out values and buffers are
    /// not used.
    /// </summary>
    private const int AdlOk = 0;
    private const int AdlMaxPath = 256;

    // PMLog sensor indices: 1=gfx MHz, 2=mem MHz, 8=edge C, 9=mem C, 14=fan RPM,
    // 15=fan %, 19/20=activity %, 21=gfx mV, 23=ASIC power, 27=hotspot C, 28=gfx C,
    // 73=board power.
    private const int PmLogSensors = 256;
    private const int PmGfxClock = 1;    // MHz
    private const int PmMemClock = 2;    // MHz
    private const int PmTempEdge = 8;    // C
    private const int PmTempMem = 9;     // C
    private const int PmFanRpm = 14;
    private const int PmFanPercent = 15;
    private const int PmActivityGfx = 19; // %
    private const int PmActivityMem = 20; // %
    private const int PmGfxVoltage = 21;  // mV
    private const int PmAsicPower = 23;
    private const int PmTempHotspot = 27; // C
    private const int PmTempGfx = 28;     // C
    private const int PmBoardPower = 73;  // W

    public bool Available { get; private set; }
    public string? Detail { get; private set; }
    public string? UnavailableReason { get; private set; }

    /// <summary>
    /// Resolves one export of the loaded library. An absent export or a zero address yields null
    /// instead of throwing, so callers can treat each function as optional.
    /// </summary>
    private T? Bind<T>(string export) where T : Delegate
    {
        if (!NativeLibrary.TryGetExport(_lib, export, out var p) || p == 0) return null;
        return Marshal.GetDelegateForFunctionPointer<T>(p);
    }

    /// <summary>
    /// Builds one snapshot per readable AMD card. It returns an empty list when the library is
    /// unavailable, a required binding is null, or enumeration fails early.
    /// </summary>
    public List<GpuSnapshot> Read()
    {
        var results = new List<GpuSnapshot>();
        if (!Available || _numAdapters is null || _adapterInfo is null) return results;

        // A failed count call and a count of zero or less are handled alike, and this return comes
        // before the try, so Detail keeps "no adapters" here.
        if (_numAdapters(_context, out var count) != AdlOk || count <= 0)
        {
            Detail = "no adapters";
            return results;
        }

        var amd = 0;
        var inactive = 0;
        var unreadable = 0;
        // At most 64 entries are read, which bounds the buffer: a reported count of 100 still
        // reads only the first 64.
        count = Math.Min(count, 64);
        var infoSize = Marshal.SizeOf<AdapterInfo>();
        var buffer = Marshal.AllocHGlobal(infoSize * count);
        try
        {
            for (var b = 0; b < infoSize * count; b++) Marshal.WriteByte(buffer, b, 0); // native memory is never zeroed by AllocHGlobal
            // The info call writes count entries back to back into the buffer. On failure the
            // empty list is returned, but the finally block still frees the buffer and writes
            // Detail.
            if (_adapterInfo(_context, buffer, infoSize * count) != AdlOk) return results;

            // Keyed by PCI bus, device and function; the first entry seen for an address is the
            // one read.
            var distinct = new HashSet<(int Bus, int Device, int Function)>();
            for (var i = 0; i < count; i++)
            {
                var info = Marshal.PtrToStructure<AdapterInfo>(buffer + i * infoSize);
                // An entry is skipped only when both flags are zero.
                if (info.Present == 0 && info.Exist == 0) continue;
                if (info.VendorId != 1002 && info.VendorId != 0x1002) continue;
                // ADL can list one card several times, under different adapter indices
                // but with the same PCI address.
                if (!distinct.Add((info.BusNumber, info.DeviceNumber, info.FunctionNumber))) continue;
                amd++;

                // A card counts as inactive only when the query exists, succeeds and reports
                // status 0. Without the query, or when it fails, the card is read anyway.
                if (_active is not null && _active(_context, info.AdapterIndex, out var status) == AdlOk && status == 0)
                {
                    inactive++;
                    continue;
                }

                // The ordinal is the number of snapshots already kept, so indices stay contiguous
                // across skipped entries. A name that cleans to nothing becomes, for example, "AMD
                // GPU 2" for the third kept card.
                var snap = ReadAdapter(info.AdapterIndex, Clean(info.AdapterName) ?? $"AMD GPU {results.Count}", results.Count);
                if (snap is not null) results.Add(snap);
                else unreadable++;
            }
        }
        catch (Exception ex)
        {
            // An exception from marshaling or a native call ends enumeration early.
            UnavailableReason = "ADL enumeration failed: " + ex.Message;
            return results; // snapshots read from earlier adapters are kept
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
            // The pmlog figure comes from the shared _pmLogResult, so it shows the result of the
            // last PMLog call, from whichever adapter made it.
            Detail = $"entries {count}, AMD {amd}, inactive {inactive}, no reading {unreadable}, read {results.Count}, pmlog {(_pmLog is null ? "absent" : _pmLogResult == int.MinValue ? "not called" : _pmLogResult.ToString())}";
        }

        return results;
    }

    /// <summary>
    /// The order of calls sets precedence. PMLog fills fields first, the temperature fallbacks only
    /// fill a gap, and the OverdriveN and OD6 readings overwrite earlier values whenever they pass
    /// their range checks.
    /// </summary>
    private GpuSnapshot? ReadAdapter(int adapterIndex, string name, int ordinal)
    {
        var snap = new GpuSnapshot { Index = ordinal, Vendor = "AMD", Source = "ADL", Name = name };

        ReadPmLog(adapterIndex, snap);

        // Temperature type 1 is requested in millidegrees, so 65000 becomes 65.0 C. A value
        // outside Sane's range leaves the field null, so the OD6 call below can still try.
        if (snap.TemperatureC is null && _odnTemp is not null && _odnTemp(_context, adapterIndex, 1, out var temp) == AdlOk)
            snap.TemperatureC = Sane(temp / 1000.0);

        if (snap.TemperatureC is null && _od6Temp is not null && _od6Temp(_context, adapterIndex, out temp) == AdlOk)
            snap.TemperatureC = Sane(temp / 1000.0);

        if (_odnPerf is not null)
        {
            var size = Marshal.SizeOf<OdnPerformanceStatus>();
            var p = Marshal.AllocHGlobal(size);
            try
            {
                // Zeroed before the call so fields the driver does not write read as 0 and fail
                // the positive checks below.
                for (var b = 0; b < size; b++) Marshal.WriteByte(p, b, 0);
                if (_odnPerf(_context, adapterIndex, p) == AdlOk)
                {
                    var s = Marshal.PtrToStructure<OdnPerformanceStatus>(p);
                    // A GfxClock of 180000 gives 1800.0 MHz; CoreClock is used only when GfxClock
                    // is not positive.
                    if (s.GfxClock > 0) snap.CoreClockMhz = s.GfxClock / 100.0; // centi-MHz.
                    else if (s.CoreClock > 0) snap.CoreClockMhz = s.CoreClock / 100.0;
                    if (s.MemoryClock > 0) snap.MemoryClockMhz = s.MemoryClock / 100.0;
                    // Activity 0 is accepted here, so an idle card reports 0 % load, while voltage
                    // must be from 1 to 1999 mV.
                    if (s.GpuActivityPercent is >= 0 and <= 100) snap.LoadPercent = s.GpuActivityPercent;
                    if (s.Vddc is > 0 and < 2000) snap.VoltageMv = s.Vddc;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(p);
            }
        }

        if (_od6Fan is not null)
        {
            var size = Marshal.SizeOf<Od6FanSpeedInfo>();
            var p = Marshal.AllocHGlobal(size);
            try
            {
                for (var b = 0; b < size; b++) Marshal.WriteByte(p, b, 0);
                if (_od6Fan(_context, adapterIndex, p) == AdlOk)
                {
                    var f = Marshal.PtrToStructure<Od6FanSpeedInfo>(p);
                    // Zero fan values are not accepted, so a stopped fan keeps whatever PMLog
                    // reported.
                    if (f.FanSpeedPercent is > 0 and <= 100) snap.FanPercent = f.FanSpeedPercent;
                    if (f.FanSpeedRpm is > 0 and < 20000) snap.FanRpm = f.FanSpeedRpm;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(p);
            }
        }

        // Power type 0 is requested; a failed or non-positive reading leaves the PMLog power
        // untouched.
        if (_od6Power is not null && _od6Power(_context, adapterIndex, 0, out var powerScaled) == AdlOk && powerScaled > 0)
        {
            var watts = powerScaled / 256.0; // fixed point, 8 fraction bits.
            // For example 38400 / 256 gives 150.0 W; results of 1000 W or more are discarded.
            if (watts > 0 && watts < 1000) snap.PowerWatts = Math.Round(watts, 1);
        }

        // A snapshot where no source passed its checks is dropped, and Read counts it as
        // unreadable.
        return snap.HasAnyReading ? snap : null;
    }

    /// <summary>
    /// int.MinValue marks that PMLog was never called; the field is shared across adapters and
    /// overwritten by each call.
    /// </summary>
    private int _pmLogResult = int.MinValue;

    /// <summary>
    /// Fills only fields that are still null, reading raw integers from a fixed buffer. Any
    /// exception inside is swallowed so the other sources in ReadAdapter still run.
    /// </summary>
    private void ReadPmLog(int adapterIndex, GpuSnapshot snap)
    {
        if (_pmLog is null) return;
        const int size = 2052; // a 4-byte header, then sensor/value pairs of 4 bytes each
        var p = Marshal.AllocHGlobal(size);
        // Reads a sensor as two 32-bit words after the 4-byte header: a nonzero word at 4 + sensor
        // * 8 marks it valid, and the next word holds the value. Sensor 73 has its flag at offset
        // 588 and its value at 592, and index 255 would end exactly at byte 2052.
        int? Get(int sensor)
        {
            if (Marshal.ReadInt32(p, 4 + sensor * 8) == 0) return null;
            return Marshal.ReadInt32(p, 4 + sensor * 8 + 4);
        }
        try
        {
            for (var b = 0; b < size; b++) Marshal.WriteByte(p, b, 0);
            // The result is stored before it is checked, so Read's Detail can report the driver's
            // code even on failure.
            _pmLogResult = _pmLog(_context, adapterIndex, p);
            if (_pmLogResult != AdlOk) return;

            // The edge temperature wins over the gfx temperature. PMLog values are whole degrees,
            // so Sane only range-checks them: 0 or 150 gives null.
            snap.TemperatureC ??= Get(PmTempEdge) is int t1 ? Sane(t1) : (Get(PmTempGfx) is int t2 ? Sane(t2) : null);
            snap.HotspotC ??= Get(PmTempHotspot) is int t3 ? Sane(t3) : null;
            snap.MemoryTempC ??= Get(PmTempMem) is int t4 ? Sane(t4) : null;
            // Each pattern binds the value only after the range check, so an out-of-range reading
            // leaves the field for the later sources.
            if (Get(PmGfxClock) is > 0 and var c1) snap.CoreClockMhz ??= c1;
            if (Get(PmMemClock) is > 0 and var c2) snap.MemoryClockMhz ??= c2;
            if (Get(PmActivityGfx) is >= 0 and <= 100 and var u1) snap.LoadPercent ??= u1;
            if (Get(PmActivityMem) is >= 0 and <= 100 and var u2) snap.MemoryControllerPercent ??= u2;
            if (Get(PmGfxVoltage) is > 0 and < 2000 and var v) snap.VoltageMv ??= v;
            if (Get(PmFanRpm) is > 0 and < 20000 and var f1) snap.FanRpm ??= f1;
            if (Get(PmFanPercent) is > 0 and <= 100 and var f2) snap.FanPercent ??= f2;
            // Board power is preferred whenever that sensor is flagged valid, even if its value
            // then fails the range check. ASIC power is used only when board power is not flagged.
            if ((Get(PmBoardPower) ?? Get(PmAsicPower)) is > 0 and < 1000 and var w) snap.PowerWatts ??= w;
        }
        catch
        {
            // the PMLog layout is an internal driver structure: a wrong read must not cost the other sensors.
        }
        finally
        {
            Marshal.FreeHGlobal(p);
        }
    }

    /// <summary>
    /// Accepts Celsius strictly between 0 and 150 and rounds to one decimal, so 64.96 becomes 65.0,
    /// while 0 or 150 gives null.
    /// </summary>
    private static double? Sane(double c) => c is > 0 and < 150 ? Math.Round(c, 1) : null;

    /// <summary>Adapter names come back NUL-padded and sometimes with control characters;
    /// keep the visible part only.</summary>
    private static string? Clean(string? s)
    {
        // Removes every control character, NUL included, then trims. A name made only of those
        // characters or spaces yields null, so Read falls back to a numbered name.
        if (string.IsNullOrWhiteSpace(s)) return null;
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var ch in s)
            if (!char.IsControl(ch)) sb.Append(ch);
        var t = sb.ToString().Trim();
        return t.Length == 0 ? null : t;
    }

    /// <summary>
    /// Can be called more than once: the handles are cleared on the first call, so later calls skip
    /// the destroy and the unload.
    /// </summary>
    public void Dispose()
    {
        try
        {
            // The context is destroyed before the library is freed, since the destroy function
            // lives in that library.
            if (_context != 0) _destroy?.Invoke(_context);
        }
        catch
        {
            // shutting the library down must not throw.
        }
        _context = 0;
        if (_lib != 0)
        {
            try
            {
                NativeLibrary.Free(_lib);
            }
            catch
            {
                // unloading the library must not throw either.
            }
            _lib = 0;
        }
        // After disposal Read returns an empty list at once.
        Available = false;
    }

    /// <summary>
    /// Fields must match the native adapter record in order. Read steps through the buffer by this
    /// struct's marshaled size, so adding, removing or reordering fields shifts every entry after
    /// the first.
    /// </summary>
    private struct AdapterInfo
    {
        public int Size;
        public int AdapterIndex;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AdlMaxPath)] public string Udid;
        public int BusNumber;
        public int DeviceNumber;
        public int FunctionNumber;
        public int VendorId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AdlMaxPath)] public string AdapterName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AdlMaxPath)] public string DisplayName;
        public int Present;
        public int Exist;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AdlMaxPath)] public string DriverPath;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AdlMaxPath)] public string DriverPathExt;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = AdlMaxPath)] public string PnpString;
        public int OsDisplayIndex;
    }

    /// <summary>
    /// Read from the OverdriveN performance call; only the clock, activity and Vddc fields are
    /// used, and the field order must match the native layout.
    /// </summary>
    private struct OdnPerformanceStatus
    {
        public int CoreClock;
        public int MemoryClock;
        public int DcefClock;
        public int GfxClock;
        public int UvdClock;
        public int VceClock;
        public int GpuActivityPercent;
        public int CurrentCorePerformanceLevel;
        public int CurrentMemoryPerformanceLevel;
        public int CurrentDcefPerformanceLevel;
        public int CurrentGfxPerformanceLevel;
        public int UvdPerformanceLevel;
        public int VcePerformanceLevel;
        public int CurrentBusSpeed;
        public int CurrentBusLanes;
        public int MaximumBusLanes;
        public int Vddc;
        public int Vddci;
    }

    /// <summary>
    /// Filled by the OD6 fan call; only the percent and RPM fields are used.
    /// </summary>
    private struct Od6FanSpeedInfo
    {
        public int SpeedType;
        public int FanSpeedPercent;
        public int FanSpeedRpm;
        public int ExtValue;
        public int ExtMask;
    }
}
