/*
 * Builds one "CPU" section with a sub-section per row of the WMI Win32_Processor query, taking
 * most rows from WMI and adding code name, process, virtualization and instruction sets from
 * CpuIdentity. CpuIdentity.Get is called once and shared by every package, and each row that reads
 * it tolerates a null result.
 */
using Tormero.Core.Sensors;

namespace Tormero.Core.Collectors;

/// <summary>
/// Each processor package on Windows, one sub-section titled with its name (reports read that
/// title), with CPUID details where the CPU can be identified.
/// </summary>
public sealed class CpuCollector : ICollector
{
    public string Title => "CPU";

    public Section Collect()
    {
        var root = new Section(Title);
        var ident = CpuIdentity.Get();
        foreach (var p in Wmi.Query("SELECT * FROM Win32_Processor"))
        {
            // The title falls back from the WMI name to the CPUID brand and then to "Processor",
            // so a sub-section always has a title.
            var s = root.Sub(Wmi.Str(p, "Name") ?? ident?.Brand ?? "Processor");
            s.Add("Manufacturer", Wmi.Str(p, "Manufacturer"));
            s.Add("Code name", ident?.CodeName);
            s.Add("Technology", ident?.Process);
            s.Add("Socket", Wmi.Str(p, "SocketDesignation"));
            s.Add("Cores", Wmi.U32(p, "NumberOfCores")?.ToString());
            s.Add("Threads", Wmi.U32(p, "NumberOfLogicalProcessors")?.ToString());
            s.Add("Base clock", Wmi.Mhz(Wmi.U32(p, "MaxClockSpeed")));
            // WMI gives the cache size in kilobytes, so 512 becomes 524288 bytes before
            // formatting; a zero or missing size gives null.
            s.Add("L2 cache", Wmi.U32(p, "L2CacheSize") is > 0 and { } l2 ? Wmi.Bytes(l2 * 1024UL) : null);
            s.Add("L3 cache", Wmi.U32(p, "L3CacheSize") is > 0 and { } l3 ? Wmi.Bytes(l3 * 1024UL) : null);
            if (ident is not null)
            {
                s.Add("Virtualization", ident.VirtualizationSupported ? "Supported" : "Not supported");
                if (ident.Instructions.Count > 0) s.Add("Instructions", string.Join(", ", ident.Instructions));
            }
        }
        // If the query yields no processors, a note explains the empty section.
        if (root.IsEmpty) root.Note("No processor information available");
        return root;
    }
}
