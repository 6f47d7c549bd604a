/*
 * Builds one snapshot of machine load on each call to Read. CPU comes from the change in Windows
 * system times since the previous call, physical memory from GlobalMemoryStatusEx, and disk and
 * GPU figures from performance counters. The disk and GPU memory counters are created on the first
 * Read. The set of GPU engine counters is matched against the live instances on every call. CPU
 * baselines and counters persist between calls, so the first sample reports 0 CPU, and Dispose
 * releases the counters.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace NetSentinel.Monitoring;

public sealed class SystemResources : IDisposable
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out FileTime idle, out FileTime kernel, out FileTime user);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    [StructLayout(LayoutKind.Sequential)]
    private struct FileTime
    {
        public uint Low;
        public uint High;
        /// <summary>
        /// Joins the two 32-bit halves into one 64-bit count of 100-nanosecond units; High 1 and
        /// Low 5 give 4294967301.
        /// </summary>
        public readonly ulong Ticks => ((ulong)High << 32) | Low;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    /// <summary>
    /// Tick totals from the previous successful GetSystemTimes call, used as the baseline for the
    /// next CPU delta.
    /// </summary>
    private ulong _prevIdle, _prevKernel, _prevUser;
    /// <summary>
    /// False until the first baseline is stored; the call that stores it reports 0 CPU.
    /// </summary>
    private bool _primed;
    private PerformanceCounter? _diskRead, _diskWrite;
    private readonly List<PerformanceCounter> _gpuEngines = [];
    private readonly List<PerformanceCounter> _gpuMemory = [];
    private bool _countersLoaded;

    public ResourceSample Read()
    {
        LoadCounters();
        RefreshGpuEngines();
        var cpu = ReadCpu();
        // Length must hold the structure size before the call, as the API requires.
        var memory = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        GlobalMemoryStatusEx(ref memory);
        double total = memory.TotalPhys;
        double used = total - memory.AvailPhys;

        var diskRead = NextValue(_diskRead);
        var diskWrite = NextValue(_diskWrite);
        // Each 3D engine instance reports its own utilization, so the sum can pass 100 and is
        // capped there.
        var gpu = Math.Min(100, _gpuEngines.Sum(pc => NextValue(pc)));
        var gpuMemory = _gpuMemory.Sum(pc => NextValue(pc));

        // When TotalPhys is 0, memory percent is reported as 0 instead of dividing by zero.
        return new ResourceSample(cpu, total > 0 ? used / total * 100 : 0, used, total, diskRead, diskWrite, gpu, gpuMemory);
    }

    private double ReadCpu()
    {
        if (!GetSystemTimes(out var idle, out var kernel, out var user))
            return 0;

        var current = idle.Ticks;
        var currentKernel = kernel.Ticks;
        var currentUser = user.Ticks;

        if (!_primed)
        {
            _primed = true;
            _prevIdle = current;
            _prevKernel = currentKernel;
            _prevUser = currentUser;
            return 0;
        }

        var idleDelta = current - _prevIdle;
        // Kernel time from GetSystemTimes includes idle time, so kernel plus user is the total
        // elapsed CPU time, and subtracting idle leaves busy time.
        var systemDelta = (currentKernel - _prevKernel) + (currentUser - _prevUser);
        _prevIdle = current;
        _prevKernel = currentKernel;
        _prevUser = currentUser;

        // Example: kernel delta 800, user delta 200 and idle delta 600 give a total of 1000 and
        // 400 busy, which is 40 percent; the result is clamped to 0 to 100.
        return systemDelta == 0 ? 0 : Math.Clamp((systemDelta - idleDelta) * 100.0 / systemDelta, 0, 100);
    }

    private void LoadCounters()
    {
        if (_countersLoaded)
            return;

        // Set before the counters are created, so a failed creation is not retried on later reads;
        // a missing counter stays null or absent and reads as 0.
        _countersLoaded = true;
        _diskRead = Create("PhysicalDisk", "Disk Read Bytes/sec", "_Total");
        _diskWrite = Create("PhysicalDisk", "Disk Write Bytes/sec", "_Total");
        _gpuMemory.AddRange(CreateAll("GPU Adapter Memory", "Dedicated Usage", _ => true));
    }

    // 3D engine instances are per process, so they are brought up to date on every sample.
    private void RefreshGpuEngines()
    {
        try
        {
            var names = new PerformanceCounterCategory("GPU Engine").GetInstanceNames()
                .Where(name => name.Contains("engtype_3D", StringComparison.OrdinalIgnoreCase)).ToHashSet();
            // Counters whose instance has disappeared are removed and disposed; the ToList copy
            // allows the list to change during the loop.
            foreach (var pc in _gpuEngines.Where(pc => !names.Contains(pc.InstanceName)).ToList())
            {
                _gpuEngines.Remove(pc);
                pc.Dispose();
            }
            // Only instance names without an existing counter get a new one.
            foreach (var name in names.Except(_gpuEngines.Select(pc => pc.InstanceName)).ToList())
            {
                var pc = Create("GPU Engine", "Utilization Percentage", name);
                if (pc is not null)
                    _gpuEngines.Add(pc);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or Win32Exception) { }
    }

    private static PerformanceCounter? Create(string category, string counter, string instance)
    {
        try
        {
            // Opens the counter read-only, and the immediate NextValue primes it, because rate
            // counters return 0 on their first read.
            var pc = new PerformanceCounter(category, counter, instance, true);
            pc.NextValue();
            return pc;
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or Win32Exception)
        {
            // A category, counter or instance that cannot be opened yields null instead of an
            // exception.
            return null;
        }
    }

    private static List<PerformanceCounter> CreateAll(string category, string counter, Func<string, bool> filter)
    {
        var counters = new List<PerformanceCounter>();
        try
        {
            var pcc = new PerformanceCounterCategory(category);
            foreach (var name in pcc.GetInstanceNames().Where(filter))
            {
                var pc = Create(category, counter, name);
                if (pc is not null)
                    counters.Add(pc);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or Win32Exception) { }
        // Returns the counters created before any failure, which may be none.
        return counters;
    }

    /// <summary>
    /// Null counters and read failures both contribute 0 to the sample.
    /// </summary>
    private static double NextValue(PerformanceCounter? pc)
    {
        if (pc is null)
            return 0;

        try { return pc.NextValue(); }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException) { return 0; }
    }

    public void Dispose()
    {
        _diskRead?.Dispose();
        _diskWrite?.Dispose();
        foreach (var pc in _gpuEngines.Concat(_gpuMemory))
            pc.Dispose();
    }
}
