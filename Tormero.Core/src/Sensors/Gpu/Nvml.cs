/*
 * Loads the NVIDIA management library, binds its exports to delegates, and turns each GPU it
 * reports into a GpuSnapshot. The constructor tries candidate library paths in order, initialises
 * the library, then binds each getter separately, so a missing export leaves only its own field
 * unfilled; Available needs just the count and handle exports. Read walks device indices, calls
 * each bound getter and keeps a value only when the call returns success and the value passes a
 * range check, using ReadName and PerformanceLevels as helpers. Dispose shuts the library down if
 * init succeeded and frees the handle, after which Read returns an empty list.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Tormero.Core.Sensors.Gpu;

/// <summary>
/// Reads NVIDIA cards through NVML (<c>nvml.dll</c> / <c>libnvidia-ml.so</c>), the same interface nvidia-smi uses.
/// A machine without NVML, or any export that fails, degrades field by field instead of failing.
/// </summary>
internal sealed class Nvml : IDisposable
{
    /// <summary>
    /// Every native call returns an int status; only this value counts as success, and every
    /// snapshot field is gated on it.
    /// </summary>
    private const int NvmlSuccess = 0;
    /// <summary>
    /// Buffer capacities passed to the name and VBIOS exports together with the buffer; the decoded
    /// text is cut at the first zero byte, or the whole buffer is used if there is none.
    /// </summary>
    private const int NameBufferSize = 96;
    private const int VbiosBufferSize = 64;
    private const uint NvmlMemoryV2Version = 33554472u;   // (2 << 24) | sizeof(nvmlMemory_v2_t)

    /// <summary>
    /// Selector arguments: the sensor type for the temperature call, the clock type for the clock
    /// calls (graphics or memory), and the clock id used for the Base level.
    /// </summary>
    private const uint NvmlTempGpu = 0;
    private const uint ClockGraphics = 0;
    private const uint ClockMem = 2;
    private const uint ClockIdAppTarget = 1;

    /// <summary>
    /// Tried in order and the first that loads wins; bare names go through the platform's normal
    /// library search, and the Windows full paths are later fallbacks.
    /// </summary>
    private static readonly string[] Candidates = OperatingSystem.IsWindows()
        ? new[] { "nvml.dll", @"C:\Program Files\NVIDIA Corporation\NVSMI\nvml.dll",
                  @"C:\Windows\System32\nvml.dll" }
        : new[] { "libnvidia-ml.so.1", "libnvidia-ml.so" };

    /// <summary>
    /// Native library handle; zero means nothing is loaded, which both the constructor and Dispose
    /// test.
    /// </summary>
    private IntPtr _lib;
    /// <summary>
    /// Set only after init returned success, so Dispose calls shutdown only when it pairs with a
    /// successful init.
    /// </summary>
    private bool _initialised;

    /// <summary>
    /// Each delegate stays null when its export is absent; every use checks for null first, so a
    /// missing export only drops its own field.
    /// </summary>
    private FnVoid? _shutdown;
    private FnCount? _getCount;
    private FnHandle? _getHandle;
    private FnName? _getName;
    private FnTemp? _getTemp;
    private FnUtil? _getUtil;
    private FnClock? _getClock;
    private FnUint? _getPower;
    private FnUint? _getFan;
    private FnMemory? _getMemory;
    private FnMemoryV2? _getMemoryV2;
    private FnUint? _getMaxLinkWidth;
    private FnUint? _getMaxLinkGen;
    private FnUint? _getArch;
    private FnUint? _getLinkWidth;
    private FnUint? _getLinkGen;
    private FnName? _getVbios;
    private FnClock? _getMaxClock;
    private FnClockId? _getClockId;
    private FnSupportedClocks? _getSupportedMem;
    private FnSupportedGfx? _getSupportedGfx;

    /// <summary>
    /// True only when the library loaded, init succeeded and both enumeration exports were bound;
    /// Dispose sets it back to false.
    /// </summary>
    public bool Available { get; private set; }
    /// <summary>
    /// Set on each early exit of the constructor to say which step failed; stays null when
    /// Available is true.
    /// </summary>
    public string? UnavailableReason { get; private set; }

    public Nvml()
    {
        // TryLoad leaves _lib at zero on failure, so after the loop it is nonzero only if some
        // candidate loaded.
        foreach (string name in Candidates)
            if (NativeLibrary.TryLoad(name, out _lib)) break;
        if (_lib == 0)
        {
            UnavailableReason = OperatingSystem.IsWindows()
                ? "nvml.dll not present (no NVIDIA driver)"
                : "libnvidia-ml.so not present (no NVIDIA driver)";
            return;
        }

        // The _v2 entry point is preferred and the plain name is the fallback; count and handle
        // below use the same pattern.
        FnVoid? init = Bind<FnVoid>("nvmlInit_v2") ?? Bind<FnVoid>("nvmlInit");
        if (init is null)
        {
            UnavailableReason = "nvml.dll has no nvmlInit entry point";
            return;
        }
        int rc;
        // A throwing init is caught so construction never throws; the exception message becomes
        // the reason.
        try { rc = init(); }
        catch (Exception ex) { UnavailableReason = "nvmlInit threw: " + ex.Message; return; }
        if (rc != NvmlSuccess)
        {
            UnavailableReason = $"nvmlInit failed (nvmlReturn={rc})";
            return;
        }
        // The getters are bound only after init succeeded, so a failed init leaves all of them
        // null.
        _initialised = true;

        _shutdown    = Bind<FnVoid>("nvmlShutdown");
        _getCount    = Bind<FnCount>("nvmlDeviceGetCount_v2")        ?? Bind<FnCount>("nvmlDeviceGetCount");
        _getHandle   = Bind<FnHandle>("nvmlDeviceGetHandleByIndex_v2") ?? Bind<FnHandle>("nvmlDeviceGetHandleByIndex");
        _getName     = Bind<FnName>("nvmlDeviceGetName");
        _getTemp     = Bind<FnTemp>("nvmlDeviceGetTemperature");
        _getUtil     = Bind<FnUtil>("nvmlDeviceGetUtilizationRates");
        _getClock    = Bind<FnClock>("nvmlDeviceGetClockInfo");
        _getPower    = Bind<FnUint>("nvmlDeviceGetPowerUsage");
        _getFan      = Bind<FnUint>("nvmlDeviceGetFanSpeed");
        _getMemory   = Bind<FnMemory>("nvmlDeviceGetMemoryInfo");
        _getMemoryV2 = Bind<FnMemoryV2>("nvmlDeviceGetMemoryInfo_v2");
        _getMaxLinkWidth = Bind<FnUint>("nvmlDeviceGetMaxPcieLinkWidth");
        _getMaxLinkGen   = Bind<FnUint>("nvmlDeviceGetMaxPcieLinkGeneration");
        _getArch         = Bind<FnUint>("nvmlDeviceGetArchitecture");
        _getLinkWidth    = Bind<FnUint>("nvmlDeviceGetCurrPcieLinkWidth");
        _getLinkGen      = Bind<FnUint>("nvmlDeviceGetCurrPcieLinkGeneration");
        _getVbios        = Bind<FnName>("nvmlDeviceGetVbiosVersion");
        _getMaxClock     = Bind<FnClock>("nvmlDeviceGetMaxClockInfo");
        _getClockId      = Bind<FnClockId>("nvmlDeviceGetClock");
        _getSupportedMem = Bind<FnSupportedClocks>("nvmlDeviceGetSupportedMemoryClocks");
        _getSupportedGfx = Bind<FnSupportedGfx>("nvmlDeviceGetSupportedGraphicsClocks");

        // Every other getter is optional; without count and handle no device can be reached at
        // all.
        Available = _getCount != null && _getHandle != null;
        if (!Available) UnavailableReason = "nvml.dll is missing the device enumeration exports";
    }

    /// <summary>
    /// Returns null instead of throwing when the export is missing or resolves to a zero pointer,
    /// which is what lets every getter degrade on its own.
    /// </summary>
    private T? Bind<T>(string export) where T : Delegate
    {
        if (!NativeLibrary.TryGetExport(_lib, export, out IntPtr p) || p == 0) return null;
        return Marshal.GetDelegateForFunctionPointer<T>(p);
    }

    /// <summary>Reads every GPU NVML knows about. Never throws.</summary>
    public List<GpuSnapshot> Read()
    {
        var list = new List<GpuSnapshot>();
        // These checks also cover a Read after Dispose, which clears Available.
        if (!Available || _getCount is null || _getHandle is null) return list;
        if (_getCount(out uint count) != NvmlSuccess) return list;

        // Capped at eight devices: a count of 12 still reads only indices 0 through 7.
        for (uint i = 0; i < count && i < 8; i++)
        {
            // A device whose handle call fails is skipped, so the Index values in the list can
            // have gaps.
            if (_getHandle(i, out IntPtr dev) != NvmlSuccess || dev == 0) continue;
            var snap = new GpuSnapshot
            {
                Index = (int)i,
                Vendor = "NVIDIA",
                Source = "NVML",
                Name = ReadName(dev) ?? $"NVIDIA GPU {i}",
            };

            // All getters return nvmlReturn_t with 0 = success. Always check the return code,
            // never the value alone, because several legitimately return 0 (no fan on a passive card).

            if (_getTemp != null && _getTemp(dev, NvmlTempGpu, out uint temp) == NvmlSuccess
                && temp > 0 && temp < 150)
                snap.TemperatureC = temp;

            // Each percentage is checked on its own; a value over 100 leaves only that field
            // unset.
            if (_getUtil != null && _getUtil(dev, out NvmlUtilization util) == NvmlSuccess)
            {
                if (util.Gpu <= 100) snap.LoadPercent = util.Gpu;
                if (util.Memory <= 100) snap.MemoryControllerPercent = util.Memory;
            }

            if (_getClock != null)
            {
                if (_getClock(dev, ClockGraphics, out uint core) == NvmlSuccess && core > 0)
                    snap.CoreClockMhz = core;
                if (_getClock(dev, ClockMem, out uint mem) == NvmlSuccess && mem > 0)
                    snap.MemoryClockMhz = mem;
            }

            // Power arrives in milliwatts, so 87,500 becomes 87.5 W; a zero reading leaves the
            // field unset.
            if (_getPower != null && _getPower(dev, out uint mw) == NvmlSuccess && mw > 0)
                snap.PowerWatts = mw / 1000.0;

            // A zero fan reading is kept, since this check only has an upper bound.
            if (_getFan != null && _getFan(dev, out uint fan) == NvmlSuccess && fan <= 100)
                snap.FanPercent = fan;

            // The versioned struct must carry its version before the call; the v1 export is used
            // only when v2 is missing, fails or reports a zero total.
            var m2 = new NvmlMemoryV2 { Version = NvmlMemoryV2Version };
            if (_getMemoryV2 != null && _getMemoryV2(dev, ref m2) == NvmlSuccess && m2.Total > 0)
            {
                // For example 8,589,934,592 bytes divided by 1,048,576 gives 8192.0.
                snap.MemoryTotalMb = m2.Total / 1048576.0;   // bytes → MiB
                snap.MemoryUsedMb  = m2.Used / 1048576.0;
            }
            else if (_getMemory != null && _getMemory(dev, out NvmlMemory m1) == NvmlSuccess && m1.Total > 0)
            {
                snap.MemoryTotalMb = m1.Total / 1048576.0;
                snap.MemoryUsedMb  = m1.Used / 1048576.0;
            }

            // Codes 2 to 10 are mapped; any other code sets both Architecture and ProcessNode to
            // null.
            if (_getArch != null && _getArch(dev, out uint archCode) == NvmlSuccess)
            {
                var (arch, node) = archCode switch
                {
                    2  => ("Kepler", "28 nm"),
                    3  => ("Maxwell", "28 nm"),
                    4  => ("Pascal", "16 nm"),
                    5  => ("Volta", "12 nm"),
                    6  => ("Turing", "12 nm"),
                    7  => ("Ampere", "8 nm"),
                    8  => ("Ada Lovelace", "5 nm (4N)"),
                    9  => ("Hopper", "5 nm (4N)"),
                    10 => ("Blackwell", "4 nm (4NP)"),
                    _  => ((string?)null, (string?)null),
                };
                snap.Architecture = arch;
                snap.ProcessNode = node;
            }

            // Current and maximum PCIe values are read independently; a zero from any of them is
            // treated as unknown and left unset.
            if (_getLinkWidth != null && _getLinkWidth(dev, out uint width) == NvmlSuccess && width > 0)
                snap.PcieWidth = (int)width;
            if (_getLinkGen != null && _getLinkGen(dev, out uint gen) == NvmlSuccess && gen > 0)
                snap.PcieGen = (int)gen;
            if (_getMaxLinkWidth != null && _getMaxLinkWidth(dev, out uint maxWidth) == NvmlSuccess && maxWidth > 0)
                snap.PcieMaxWidth = (int)maxWidth;
            if (_getMaxLinkGen != null && _getMaxLinkGen(dev, out uint maxGen) == NvmlSuccess && maxGen > 0)
                snap.PcieMaxGen = (int)maxGen;

            if (_getVbios != null)
            {
                // Decoded as ASCII up to the first zero byte and trimmed; a blank result leaves
                // VbiosVersion unset.
                var vbios = new byte[VbiosBufferSize];
                if (_getVbios(dev, vbios, VbiosBufferSize) == NvmlSuccess)
                {
                    int end = Array.IndexOf(vbios, (byte)0);
                    string version = Encoding.ASCII.GetString(vbios, 0, end < 0 ? vbios.Length : end).Trim();
                    if (version.Length > 0) snap.VbiosVersion = version;
                }
            }

            // Always assigned, possibly an empty list when no level could be read.
            snap.PerformanceLevels = PerformanceLevels(dev);

            list.Add(snap);
        }
        return list;
    }

    /// <summary>Idle, base and boost clock pairs (core MHz, memory MHz). Never throws.</summary>
    private List<(string Name, double CoreMhz, double MemoryMhz)> PerformanceLevels(IntPtr dev)
    {
        // Levels are appended in the order idle, base, boost, each only when its own calls
        // succeed, so any subset may appear.
        var levels = new List<(string Name, double CoreMhz, double MemoryMhz)>();
        try
        {
            if (_getSupportedMem != null && _getSupportedGfx != null)
            {
                // The count goes in as buffer capacity and comes back as the number of entries
                // written; only that many entries are considered.
                uint memCount = 32;
                var memClocks = new uint[32];
                if (_getSupportedMem(dev, ref memCount, memClocks) == NvmlSuccess && memCount > 0)
                {
                    // The idle level pairs the lowest supported memory clock with the lowest
                    // graphics clock supported at it: memory clocks {405, 5001, 7001} give 405,
                    // and graphics clocks {210, 300} at 405 give the pair (210, 405).
                    uint lowestMem = memClocks.Take((int)memCount).Min();
                    uint gfxCount = 64;
                    var gfxClocks = new uint[64];
                    int gfxRc = _getSupportedGfx(dev, lowestMem, ref gfxCount, gfxClocks);
                    // When the call fails and reports a count above 64, it is retried once with a
                    // buffer of exactly that size.
                    if (gfxRc != NvmlSuccess && gfxCount > gfxClocks.Length)
                    {
                        // NVML reports the needed count when the buffer is too small.
                        gfxClocks = new uint[gfxCount];
                        gfxRc = _getSupportedGfx(dev, lowestMem, ref gfxCount, gfxClocks);
                    }
                    if (gfxRc == NvmlSuccess && gfxCount > 0)
                        levels.Add(("Idle (P8)", gfxClocks.Take((int)gfxCount).Min(), lowestMem));
                }
            }

            // Base needs a nonzero core clock but accepts a zero memory clock, as does Boost
            // below; the memory call is skipped when the core call fails.
            if (_getClockId != null
                && _getClockId(dev, ClockGraphics, ClockIdAppTarget, out uint baseCore) == NvmlSuccess && baseCore > 0
                && _getClockId(dev, ClockMem, ClockIdAppTarget, out uint baseMem) == NvmlSuccess)
                levels.Add(("Base", baseCore, baseMem));

            if (_getMaxClock != null
                && _getMaxClock(dev, ClockGraphics, out uint boostCore) == NvmlSuccess && boostCore > 0
                && _getMaxClock(dev, ClockMem, out uint boostMem) == NvmlSuccess)
                levels.Add(("Boost", boostCore, boostMem));
        }
        catch { }
        // Any exception from a native call is discarded, and whatever levels were collected before
        // it are returned.
        return levels;
    }

    /// <summary>
    /// Returns null when the export is missing, the call fails or the trimmed UTF-8 text is blank,
    /// letting Read fall back to a numbered generic name.
    /// </summary>
    private string? ReadName(IntPtr dev)
    {
        if (_getName is null) return null;
        var buf = new byte[NameBufferSize];
        if (_getName(dev, buf, NameBufferSize) != NvmlSuccess) return null;
        int nul = Array.IndexOf(buf, (byte)0);
        string s = Encoding.UTF8.GetString(buf, 0, nul < 0 ? buf.Length : nul).Trim();
        return s.Length > 0 ? s : null;
    }

    /// <summary>
    /// Errors from shutdown and Free are swallowed; a second call does nothing more because the
    /// flag, handle and Available are already cleared.
    /// </summary>
    public void Dispose()
    {
        try { if (_initialised) _shutdown?.Invoke(); } catch { /* may already be gone at teardown */ }
        _initialised = false;
        if (_lib != 0) { try { NativeLibrary.Free(_lib); } catch { } _lib = 0; }
        Available = false;
    }

    /// <summary>
    /// Each delegate returns the status code as int and delivers results through out or ref
    /// parameters, called with the cdecl convention.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FnClock(IntPtr device, uint clockType, out uint clockMhz);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FnClockId(IntPtr device, uint clockType, uint clockId, out uint clockMhz);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FnCount(out uint count);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FnHandle(uint index, out IntPtr device);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FnMemory(IntPtr device, out NvmlMemory memory);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FnMemoryV2(IntPtr device, ref NvmlMemoryV2 memory);

    /// <summary>
    /// The caller allocates the byte buffer and passes its length so the native side knows how much
    /// it may write.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FnName(IntPtr device, byte[] name, uint length);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FnSupportedClocks(IntPtr device, ref uint count, uint[] clocksMhz);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FnSupportedGfx(IntPtr device, uint memClockMhz, ref uint count, uint[] clocksMhz);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FnTemp(IntPtr device, uint sensorType, out uint temp);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FnUint(IntPtr device, out uint value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FnUtil(IntPtr device, out NvmlUtilization util);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FnVoid();

    /// <summary>
    /// Field order fixes the layout the native call fills in: total, free and used bytes.
    /// </summary>
    private struct NvmlMemory
    {
        public ulong Total;
        public ulong Free;
        public ulong Used;
    }

    /// <summary>
    /// The version field comes first, followed by the byte counts; Read uses only Total and Used.
    /// </summary>
    private struct NvmlMemoryV2
    {
        public uint Version;
        public ulong Total;
        public ulong Reserved;
        public ulong Free;
        public ulong Used;
    }

    /// <summary>
    /// Percentages written by the utilisation call; Read drops either one if it exceeds 100.
    /// </summary>
    private struct NvmlUtilization
    {
        public uint Gpu;
        public uint Memory;
    }
}
