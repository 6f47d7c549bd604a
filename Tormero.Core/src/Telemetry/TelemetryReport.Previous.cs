namespace Tormero.Core.Telemetry;

/// <summary>
/// Operating system identity.
/// </summary>
public sealed class OsInfo
{
    public string? Product { get; set; }
    /// <summary>
    /// Windows DisplayVersion such as 23H2.
    /// </summary>
    public string? Build { get; set; }
    /// <summary>
    /// x64, Arm64, and similar values.
    /// </summary>
    public string? Arch { get; set; }
}

/// <summary>
/// CPU identity.
/// </summary>
public sealed class CpuInfo
{
    public string? Vendor { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// Family, model, stepping formatted as an eight-digit hex string.
    /// </summary>
    public string? Signature { get; set; }
    /// <summary>
    /// Nullable like the other counts here, so a count that wasn't read stays distinct from 0.
    /// </summary>
    public int? Cores { get; set; }
    public int? Threads { get; set; }
}

/// <summary>
/// Motherboard identity.
/// </summary>
public sealed class BoardInfo
{
    public string? Manufacturer { get; set; }
    public string? Product { get; set; }
    /// <summary>
    /// Chipset model from PCI device identity when it can be resolved.
    /// </summary>
    public string? Chipset { get; set; }
    public string? Chassis { get; set; }
    /// <summary>
    /// Super I/O chip and sensor bases when one was found.
    /// </summary>
    public string? SuperIo { get; set; }

    /// <summary>
    /// Motherboard SMBus controller found on the PCI bus, ACPI ID of a PNP0C14
    /// mailbox device, or unknown.
    /// </summary>
    public string? Smbus { get; set; }

    /// <summary>
    /// Super I/O temperature and fan reads, register banks separated by whitespace.
    /// </summary>
    public string? SuperIoReads { get; set; }

    /// <summary>
    /// ADL sensors found locally as index:type pairs separated by whitespace.
    /// </summary>
    public string? AdlDetail { get; set; }
}

/// <summary>
/// One installed memory module.
/// </summary>
public sealed class MemModule
{
    public string? Manufacturer { get; set; }
    public string? PartNumber { get; set; }
    public string? Type { get; set; }        // DDR4, DDR5...
    /// <summary>
    /// In megabytes, e.g. 16384 for a 16 GB module. Disks use whole gigabytes instead.
    /// </summary>
    public long? SizeMB { get; set; }
    public int? SpeedMHz { get; set; }
}

/// <summary>
/// GPU identity.
/// </summary>
public sealed class GpuInfo
{
    public string? Vendor { get; set; }      // AMD, Intel...
    public string? Name { get; set; }
    public string? Ids { get; set; }
    public string? Driver { get; set; }
}

/// <summary>
/// One physical drive.
/// </summary>
public sealed class DiskInfo
{
    public string? Model { get; set; }
    public string? Interface { get; set; }     // SATA, NVMe, USB...
    /// <summary>
    /// In whole gigabytes, unlike MemModule.SizeMB.
    /// </summary>
    public long? SizeGB { get; set; }
    public string? Media { get; set; }       // SSD, HDD, unspecified
}

/// <summary>
/// What TORMERO could actually read from the hardware on this machine, one field per
/// sensor area.
/// </summary>
public sealed class SensorCoverage
{
    // Driver layer - whether motherboard/GPU sensors are reachable at all.
    public bool DriverPresent { get; set; }
    /// <summary>
    /// Free text kept alongside DriverPresent, so the reason can be reported even when the driver
    /// is present.
    /// </summary>
    public string? DriverStatus { get; set; }

    /// <summary>
    /// Which source the CPU temperature came from, or <c>none</c>.
    /// </summary>
    public string? CpuTemperature { get; set; }

    // Board voltages and fans
    public string? BoardVoltagesFans { get; set; }
    public string? MemorySpdTimings { get; set; }

    // GPU sensors - hotspot temp, ppt, voltage, VRAM temp/clk/usage
    public string? GpuSensors { get; set; }

    // NVMe SMART
    public string? DriveHealth { get; set; }

    // laptop EC fans
    public string? LaptopFans { get; set; }
}
