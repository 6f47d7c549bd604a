using System.Text.Json;
using System.Text.Json.Serialization;
using Tormero.Core.Kernel;

namespace Tormero.Core.Telemetry;

// One PC's hardware report: which sensor signals the machine exposes. Hardware identity only:
// no user or host name, no serial numbers. Built from Win32 inventory plus the sensor service's
// shared snapshot.
public sealed class TelemetryReport
{
    public string Schema { get; set; } = "tormero.telemetry/1";
    public string Tool { get; set; } = "TORMERO";
    public string? InstallId { get; set; }
    public string? Version { get; set; }
    public string? SubmittedUtc { get; set; }

    public OsInfo Os { get; set; } = new();
    public CpuInfo Cpu { get; set; } = new();
    public BoardInfo Board { get; set; } = new();
    public List<MemModule> Memory { get; set; } = new();
    public List<GpuInfo> Gpu { get; set; } = new();
    public List<DiskInfo> Storage { get; set; } = new();
    public SensorCoverage Sensors { get; set; } = new();

    public static TelemetryReport Build(string installId)
    {
        // "T" and "Z" are not format specifiers here, so they are copied literally, giving an
        // ISO-8601 UTC stamp to the second.
        var r = new TelemetryReport { InstallId = installId, Version = SystemScanner.ToolVersion, SubmittedUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture) };

        // Only the first instance is read, thanks to the break. The same pattern keeps the CPU and
        // board to one entry on multi-socket or multi-board results.
        foreach (var o in Wmi.Query("SELECT Caption, BuildNumber, OSArchitecture FROM Win32_OperatingSystem"))
        { r.Os.Product = Wmi.Str(o, "Caption"); r.Os.Build = Wmi.Str(o, "BuildNumber"); r.Os.Arch = Wmi.Str(o, "OSArchitecture"); break; }

        foreach (var c in Wmi.Query("SELECT Manufacturer, Name, Description, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor"))
        { r.Cpu.Vendor = Wmi.Str(c, "Manufacturer"); r.Cpu.Name = Wmi.Str(c, "Name"); r.Cpu.Signature = Wmi.Str(c, "Description");
          // A missing property stays null rather than becoming 0 cores.
          r.Cpu.Cores = Wmi.U32(c, "NumberOfCores") is uint co ? (int)co : null;
          r.Cpu.Threads = Wmi.U32(c, "NumberOfLogicalProcessors") is uint th ? (int)th : null; break; }

        foreach (var b in Wmi.Query("SELECT Manufacturer, Product FROM Win32_BaseBoard"))
        { r.Board.Manufacturer = Wmi.Str(b, "Manufacturer"); r.Board.Product = Wmi.Str(b, "Product"); break; }
        r.Board.Chassis = Chassis();

        foreach (var m in Wmi.Query("SELECT Manufacturer, PartNumber, SMBIOSMemoryType, Capacity, ConfiguredClockSpeed FROM Win32_PhysicalMemory"))
        { r.Memory.Add(new MemModule { Manufacturer = Wmi.Str(m, "Manufacturer"), PartNumber = Wmi.Str(m, "PartNumber"),
            Type = MemType(Wmi.U32(m, "SMBIOSMemoryType")), SizeMB = Wmi.U64(m, "Capacity") is ulong cap ? (long)(cap / (1024UL * 1024UL)) : null,
            SpeedMHz = Wmi.U32(m, "ConfiguredClockSpeed") is uint sp ? (int)sp : null }); }

        foreach (var g in Wmi.Query("SELECT Name, AdapterCompatibility, PNPDeviceID, DriverVersion FROM Win32_VideoController"))
        { r.Gpu.Add(new GpuInfo { Vendor = Wmi.Str(g, "AdapterCompatibility"), Name = Wmi.Str(g, "Name"),
            Ids = ModelIdsOnly(Wmi.Str(g, "PNPDeviceID")), Driver = Wmi.Str(g, "DriverVersion") }); }

        foreach (var d in Wmi.Query("SELECT Model, InterfaceType, Size, MediaType FROM Win32_DiskDrive"))
        { r.Storage.Add(new DiskInfo { Model = Wmi.Str(d, "Model"), Interface = Wmi.Str(d, "InterfaceType"),
            SizeGB = Wmi.U64(d, "Size") is ulong sz ? (long)(sz / 1_000_000_000UL) : null, Media = Wmi.Str(d, "MediaType") }); }

        // Sensor coverage: the driver presence check, then the sensor service's snapshot of the board.
        var snap = SensorServiceClient.SharedSnapshot();
        bool serviceDriver;
        // The driver handle is disposed right after the presence check and is not kept open while
        // the report is built.
        using (var drv = new SensorDriver()) serviceDriver = drv.IsAvailable;
        // The driver counts as present if either the local handle opens or the service's snapshot
        // reports it, so a service-owned driver still counts.
        bool driverPresent = serviceDriver || (snap?.DriverPresent ?? false);
        var readingIds = snap?.Readings.Select(x => x.Id).ToList() ?? new List<string>();
        bool svcRunning = snap != null;
        // Why no driver is available; used for every driver-backed path.
        string gap = OperatingSystem.IsWindows() && !OperatingSystem.IsWindowsVersionAtLeast(10) ? "gap:driver-needs-windows-10"
                     : svcRunning ? "gap:kernel-driver-absent" : "gap:service-not-running";
        r.Board.SuperIo = BoardChip(snap);
        r.Board.Smbus = SmbusProbe(snap);
        // Keeps the text after "; reads " but without the leading "; ", so "NCT6799 at 0x2E; reads
        // Temp1=29C" yields "reads Temp1=29C", capped at 120 characters.
        r.Board.SuperIoReads = snap?.BoardMonitor is { } bm && bm.IndexOf("; reads ", StringComparison.Ordinal) is var ri && ri >= 0 ? Cut(bm[(ri + 2)..], 120) : null;
        // Laptop fans live behind a vendor embedded-controller interface (ASUS ATK), probed separately.
        bool isLaptop = r.Board.Chassis == "laptop";
        bool isVirtual = r.Board.Chassis == "virtual";
        // Soldered memory reports no module identity: every module's manufacturer and part number
        // are blank or placeholder values.
        bool solderedMemory = r.Memory.Count > 0 && r.Memory.All(m => IsBlank(m.Manufacturer) && IsBlank(m.PartNumber));
        r.Sensors = new SensorCoverage
        {
            DriverPresent = driverPresent,
            // Says why there is no driver.
            DriverStatus = driverPresent ? null : Cut(snap?.DriverStatus ?? (svcRunning ? null : "the TORMERO service is not running"), 120),
            CpuTemperature = !driverPresent ? gap
                : svcRunning ? (readingIds.Any(IsCpuTemp) ? "available"
                    : isVirtual ? "gap:virtual-machine" : "gap:no-cpu-sensor") : "available",
            BoardVoltagesFans = !driverPresent ? gap
                : svcRunning ? (readingIds.Any(i => i.StartsWith("board.", StringComparison.Ordinal)) ? "available"
                    : r.Board.Chassis == "virtual" ? "gap:virtual-machine"
                    : r.Board.SuperIo?.StartsWith("unsupported", StringComparison.Ordinal) == true ? "gap:superio-unsupported"
                    : isLaptop ? "gap:laptop-embedded-controller" : "gap:no-superio-chip") : "available",
            MemorySpdTimings = !driverPresent ? gap
                : svcRunning ? ((snap!.Dimms?.Count ?? 0) > 0 ? "available"
                    : isVirtual ? "gap:virtual-machine"
                    : solderedMemory ? "gap:soldered-memory"
                    : r.Board.Smbus?.Contains(" host at ", StringComparison.Ordinal) == true ? "gap:no-module-answered"
                    : "gap:smbus-not-found") : "available",
            GpuSensors = ProbeGpuCoverage(out string? adlDetail),
            DriveHealth = ProbeDriveCoverage(),
            LaptopFans = !isLaptop ? null
                : readingIds.Any(i => i == "board.fan.cpu" || i == "board.fan.gpu") ? "available:asus-atk"
                : snap?.Diagnostics?.FirstOrDefault(d => d.StartsWith("asus-atk", StringComparison.Ordinal)) is string f ? f.Contains("no instance") ? "gap:asus-atk-absent"
                  : f.Contains("=0x") ? "gap:asus-atk-no-fan" : "gap:asus-atk-error:" + Cut(f.Replace("asus-atk: ", ""), 90)
                : r.Board.Manufacturer?.Contains("ASUS", StringComparison.OrdinalIgnoreCase) == true ? "gap:asus-atk-not-probed"
                : "gap:vendor-not-supported:" + Vendor(r.Board.Manufacturer)
        };
        r.Board.AdlDetail = adlDetail;
        return r;
    }

    // Manufacturers whose boards carry a vendor EC interface rather than a standard Super-I/O part.
    static string Vendor(string? maker) => maker is null ? "unknown" :
        System.Text.RegularExpressions.Regex.Match(maker, @"LENOVO|Dell|HP|Hewlett|Acer|MSI|Micro-Star|Samsung|Huawei|Microsoft|Razer|Gigabyte|Medion|Toshiba|Dynabook|Fujitsu|Xiaomi|Honor", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            is var m && m.Success ? m.Value.ToLowerInvariant().Replace("hewlett", "hp").Replace("micro-star", "msi") : "other";

    /// <summary>
    /// Null and empty strings pass through unchanged. Only strings longer than max are cut, and
    /// they are never padded.
    /// </summary>
    static string? Cut(string? s, int max) => s is { Length: > 0 } && s.Length > max ? s[..max] : s;

    // Machine form factor: virtual-machine markers in manufacturer/model are checked first because
    // VMs claim desktop chassis types, then a Notebook/Laptop word in manufacturer/model.
    // Otherwise the enclosure's chassis-type codes decide laptop, server, desktop or other.
    internal static string? Chassis()
    {
        try
        {
            foreach (var o in Wmi.Query("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
            {
                string id = Wmi.Str(o, "Manufacturer") + " " + Wmi.Str(o, "Model");
                if (System.Text.RegularExpressions.Regex.IsMatch(id, @"Virtual Machine|VMware|VirtualBox|QEMU|KVM|Xen|Google Compute Engine|Parallels|Amazon EC2|HVM domU", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    return "virtual";
                // The word boundaries keep "Notebook" or "Laptop" from matching inside a longer
                // word.
                if (System.Text.RegularExpressions.Regex.IsMatch(id, @"\b(Notebook|Laptop)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    return "laptop";
            }
            foreach (var o in Wmi.Query("SELECT ChassisTypes FROM Win32_SystemEnclosure"))
            {
                var t = o["ChassisTypes"] as ushort[];
                if (t is not { Length: > 0 }) continue;
                // Only the first enclosure that has codes decides. Laptop codes win over server,
                // and server over desktop, when several are listed.
                if (t.Any(c => c is 8 or 9 or 10 or 14 or 30 or 31 or 32)) return "laptop";
                if (t.Any(c => c is 17 or 23 or 25 or 28 or 29)) return "server";
                if (t.Any(c => c is 3 or 4 or 5 or 6 or 7 or 13 or 15 or 16 or 24 or 34 or 35 or 36)) return "desktop";
                return "other";
            }
        }
        catch { }
        // Null when WMI throws or no enclosure lists any chassis type. Callers compare against
        // "laptop" and "virtual", so null counts as neither.
        return null;
    }

    // What the enumeration actually went to read: the Intel PCH SMBus host and whether a DIMM
    // answered. This separates "no host found" from "host found, nothing on it".
    static string? SmbusProbe(SensorSnapshot? snap)
    {
        // The "spd " prefix is stripped before filtering, so the filter prefixes apply to the text
        // after it.
        var lines = snap?.Diagnostics?.Where(d => d.StartsWith("spd ", StringComparison.Ordinal))
            .Select(d => d[4..])
            .Where(d => d.StartsWith("PCI 0:20.0", StringComparison.Ordinal) || d.StartsWith("SMBus", StringComparison.Ordinal) || d.StartsWith("driver predates SMBus", StringComparison.Ordinal))
            .ToList();
        // Null when the snapshot or its diagnostics are missing or nothing matched. Otherwise the
        // entries are joined with " | " and capped at 400 characters.
        return lines is null || lines.Count == 0 ? null : Cut(string.Join(" | ", lines), 400);
    }

    internal static bool IsCpuTemp(string id) => id.StartsWith("cpu.", StringComparison.Ordinal) && id.Contains(".temp", StringComparison.Ordinal);

    // Blank or placeholder module identity values.
    internal static bool IsBlank(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return true;
        string t = s.Trim();
        // "0", "Unknown" and "Undefined" are the placeholder values treated as blank after
        // trimming.
        return t == "0" || t == "Unknown" || t == "Undefined";
    }

    static string? BoardChip(SensorSnapshot? snap)
    {
        if (snap is not { DriverPresent: true }) return null;
        // Prefer an identified hardware monitor; a chip without a register map is reported as
        // "unsupported: ".
        string? mb = snap.BoardMonitor;
        // Only the chip name before " at " is kept, and the port address is dropped.
        if (mb is { Length: > 0 }) return Cut(mb.Split(" at ")[0], 60);
        string? registerMap = snap.Diagnostics?.FirstOrDefault(d => d.Contains("no register map", StringComparison.Ordinal));
        if (registerMap is not null)
        {
            var m = System.Text.RegularExpressions.Regex.Match(registerMap, @"0x[0-9A-F]{2}: (.+?) at HWM");
            if (m.Success) return Cut("unsupported: " + m.Groups[1].Value, 60);
        }
        string? inactive = snap.Diagnostics?.FirstOrDefault(d => d.Contains("logical device is inactive", StringComparison.Ordinal));
        if (inactive is not null)
        {
            // This reports the chip family and its four-hex-digit ID when the logical device is
            // switched off.
            var m = System.Text.RegularExpressions.Regex.Match(inactive, @"0x[0-9A-F]{2}: (\w+) chip ([0-9A-F]{4})");
            if (m.Success) return "inactive: " + m.Groups[1].Value + " " + m.Groups[2].Value;
        }
        // "none" means the driver was present but no monitor chip was identified, which differs
        // from null (no driver snapshot).
        return "none";
    }

    // Names why a vendor library gave no readings, from its entry in the diagnostics line.
    internal static string LibraryCause(string lib, string diagnostics)
    {
        var m = System.Text.RegularExpressions.Regex.Match(diagnostics, System.Text.RegularExpressions.Regex.Escape(lib) + @": ([^;]*)");
        string tail = m.Success ? m.Groups[1].Value : "";
        string stem = lib.ToLowerInvariant();
        // The checks run in order: "ok" first, then absent, too old, then an error code before the
        // no-adapter wording. A tail of "failed =-3" gives "adl-failed--3", since only the '=' is
        // trimmed.
        if (tail.StartsWith("ok")) return stem + "-ok-no-adapter-match";
        if (tail.Contains("not present")) return stem + "-absent";
        if (tail.Contains("missing") || tail.Contains("has no")) return stem + "-too-old";
        var code = System.Text.RegularExpressions.Regex.Match(tail, @"0x[0-9A-F]{8}|=-?\d+");
        if (code.Success) return stem + "-failed-" + code.Value.TrimStart('=');
        if (tail.Contains("no Intel adapters") || tail.Contains("no adapter")) return stem + "-no-adapter";
        if (tail.Contains("threw")) return stem + "-exception";
        return stem + "-not-loaded";
    }

    // Whether a vendor GPU library answered, or only the Windows counters.
    static string ProbeGpuCoverage(out string? adlDetail)
    {
        adlDetail = null;
        try
        {
            // The GPU source is disposed after this probe, so its diagnostics are read before it
            // goes out of scope.
            using var src = new Tormero.Core.Sensors.Gpu.GpuSensorSource();
            var snaps = src.ReadSnapshots();
            // Keep ADL's detail only when it reported at least one AMD adapter.
            var m = System.Text.RegularExpressions.Regex.Match(src.Diagnostics, @"ADL: ok \(([^)]*)\)");
            // "AMD 0," in ADL's detail means zero AMD adapters, so the detail is dropped then. It
            // is set before the empty-snapshot return, so it survives that case.
            if (m.Success && !m.Groups[1].Value.Contains("AMD 0,")) adlDetail = m.Groups[1].Value;
            if (snaps.Count == 0) return "gap:no-adapter-reported";
            // Only these three source names count as vendor readings. Anything else is treated as
            // Windows performance counters.
            bool sensed = snaps.Any(g => g.Source is "NVML" or "ADL" or "IGCL");
            bool temp = snaps.Any(g => g.Name.Contains("GPU Temperature"));
            if (sensed && temp) return "available:vendor-api";
            if (sensed) return "partial:vendor-api-no-temperature";
            // Name the library expected for the adapters present and why it gave nothing.
            string names = string.Join(" ", snaps.Select(g => g.Vendor + " " + g.Name));
            // Intel is tested first, so a machine with an Intel iGPU next to a discrete card is
            // attributed to IGCL.
            string? lib = names.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? "IGCL"
                        : names.Contains("AMD", StringComparison.OrdinalIgnoreCase) || names.Contains("Radeon", StringComparison.OrdinalIgnoreCase) ? "ADL"
                        : names.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ? "NVML" : null;
            return lib is null ? "partial:windows-counters" : "partial:windows-counters:" + LibraryCause(lib, src.Diagnostics);
        }
        catch (Exception ex) { return "gap:" + Reason(ex); }
    }

    // Drive telemetry coverage: "available" = an NVMe drive or a drive with ATA SMART attributes;
    // "partial" = attributes need elevation or only the pass/fail prediction was read;
    // "gap" = no physical drives or nothing exposed.
    static string ProbeDriveCoverage()
    {
        try
        {
            var drives = Tormero.Core.Storage.SmartReader.ReadAll(true);
            if (drives.Count == 0) return "gap:no-physical-drives";
            bool anyNvme = drives.Any(d => d.Protocol == "nvme");
            bool anySmart = drives.Any(d => d.Attributes.Count > 0);
            // NVMe outranks ATA attributes, so a mixed machine reports "available:nvme-log-page".
            if (anyNvme) return "available:nvme-log-page";
            if (anySmart) return "available:ata-attributes";
            // This must match SmartReader's note text exactly. If that note is reworded, the
            // result quietly falls through to "gap:no-smart-exposed".
            bool elevGap = drives.Any(d => d.Note == "S.M.A.R.T. attributes need the TORMERO sensor service (installed with the kernel driver) or an elevated run");
            if (elevGap) return "partial:needs-elevation";
            bool predictOnly = drives.Any(d => d.Note == "ATA thresholds (pass only; needs the sensor service or an elevated run)");
            return predictOnly ? "partial:predict-only" : "gap:no-smart-exposed";
        }
        catch (Exception ex) { return "gap:" + Reason(ex); }
    }
    /// <summary>
    /// Only the exception type name goes into the status, never its message text.
    /// </summary>
    static string Reason(Exception ex) => ex.GetType().Name;

    /// <summary>
    /// Null members are omitted, so LaptopFans, DriverStatus and AdlDetail disappear from desktop
    /// or driver-present reports.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });

    // Win32 SMBIOSMemoryType codes. The code is reported even for unnamed types.
    static string? MemType(uint? code) => code switch
    {
        20 => "DDR", 21 => "DDR2", 24 => "DDR3", 26 => "DDR4", 34 => "DDR5",
        null or 0 => null, _ => $"type{code}",
    };

    // Keeps only the hardware identifiers (VEN/DEV/SUBSYS/REV) of a PNP device ID; the instance
    // tokens that could identify the physical adapter are dropped.
    static string? ModelIdsOnly(string? pnp)
    {
        if (string.IsNullOrEmpty(pnp)) return null;
        // Only these four tokens survive:
        // "PCI\VEN_1234&DEV_5678&SUBSYS_00000000&REV_01\3&ABC&0&08" becomes
        // "VEN_1234&DEV_5678&SUBSYS_00000000&REV_01".
        var parts = System.Text.RegularExpressions.Regex.Matches(pnp, @"(VEN|DEV|SUBSYS|REV)_[0-9A-Fa-f]+").Select(m => m.Value);
        string ids = string.Join("&", parts);
        // If the ID has none of the four tokens, the result is null rather than an empty string.
        return string.IsNullOrEmpty(ids) ? null : ids;
    }
}

public sealed class OsInfo
{
    public string? Product { get; set; }
    public string? Build { get; set; }   // kernel build number from WMI
    public string? Arch { get; set; }
}
public sealed class CpuInfo
{
    public string? Vendor { get; set; }
    public string? Name { get; set; }
    public string? Signature { get; set; }   // Win32_Processor Description (e.g. "Family 6 Model 186 Stepping 3") - hardware identity, not an install artifact
    public int? Cores { get; set; }
    public int? Threads { get; set; }
}
public sealed class BoardInfo
{
    public string? Manufacturer { get; set; }
    public string? Product { get; set; }
    /// <summary>Chipset model from PCI device identity when it can be resolved.</summary>
    public string? Chipset { get; set; }
    public string? Chassis { get; set; }     // machine form factor: desktop / laptop / server / virtual / other
    public string? SuperIo { get; set; }     // e.g. NCT6799 / IT8689 / F71889A when present
    public string? SuperIoReads { get; set; } // proof it responded, e.g. "Temp1=29C, +3.3V=3.264V, FanIn2=2609RPM"
    public string? Smbus { get; set; }       // what the SMBus host enumeration found, and where
    public string? AdlDetail { get; set; }   // ADL's detail text when it reported an AMD adapter
}
public sealed class MemModule
{
    public string? Manufacturer { get; set; }
    public string? PartNumber { get; set; }
    public string? Type { get; set; }
    public long? SizeMB { get; set; }
    public int? SpeedMHz { get; set; }
}
public sealed class GpuInfo
{
    public string? Vendor { get; set; }
    public string? Name { get; set; }
    // Hardware IDENTIFIERS only (VEN/DEV/SUBSYS/REV) - never the rest of the WMI PNPDeviceID,
    // whose instance tokens re-identify the physical adapter.
    public string? Ids { get; set; }
    public string? Driver { get; set; }
}
public sealed class DiskInfo
{
    public string? Model { get; set; }
    public string? Interface { get; set; }
    public long? SizeGB { get; set; }
    public string? Media { get; set; }
}
// What this PC yielded per sensor path.
// Statuses: "available", "partial:<reason>" or "gap:<reason>".
public sealed class SensorCoverage
{
    public bool DriverPresent { get; set; }
    public string? DriverStatus { get; set; }    // why there is no driver - absent when the driver is present
    public string CpuTemperature { get; set; } = "gap:unprobed";
    public string BoardVoltagesFans { get; set; } = "gap:unprobed";
    public string MemorySpdTimings { get; set; } = "gap:unprobed";
    public string GpuSensors { get; set; } = "gap:unprobed";
    public string DriveHealth { get; set; } = "gap:unprobed";
    // Laptop fans ride the vendor embedded-controller interface that ASUS ATK talks to; null on
    // non-laptop chassis. "available:asus-atk", "gap:<reason>", or
    // "gap:vendor-not-supported:<maker>".
    public string? LaptopFans { get; set; }
}
