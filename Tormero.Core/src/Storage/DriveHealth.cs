namespace Tormero.Core.Storage;

/// <summary>
/// A single normalized SMART attribute.
///
/// The tricky semantics are <see cref="Failing"/>: a drive is in real
/// trouble only when its NORMALIZED current value has sunk to or below the
/// vendor threshold. Raw values differ from vendor to vendor, so the
/// normalized value is what has to be consulted for a health verdict.
/// </summary>
public sealed record SmartAttribute(
    byte Id,
    string Name,
    int Current,
    int Worst,
    int Threshold,
    ulong Raw)
{
    /// <summary>
    /// True when Current has dropped to or below Threshold. A Threshold or
    /// Current of 0 never counts as failing.
    /// </summary>
    public bool Failing => Threshold > 0 && Current > 0 && Current <= Threshold;
}

/// <summary>
/// Protocol-independent SMART summary, covering NVMe and SATA in one shape.
///
/// Nullable fields are a hard requirement rather than a convenience: a drive
/// whose passthrough interface is broken still reports its size but not its
/// temperature, and displaying "Critical 0 °C" instead of "unknown" tells
/// the user the drive is freezing.
/// </summary>
public sealed class DriveHealth
{
    /// <summary>\\.\PhysicalDriveN index the reading came from.</summary>
    public int PhysicalDrive { get; init; }
    /// <summary>
    /// Starts empty rather than null until a model is read.
    /// </summary>
    public string Model { get; set; } = "";
    /// <summary>
    /// Nullable, unlike Model, so a missing firmware revision stays distinct from one that was
    /// read.
    /// </summary>
    public string? Firmware { get; set; }
    /// <summary>
    /// Starts as the text "unknown" rather than null, so it can be shown as is before the bus is
    /// detected.
    /// </summary>
    public string BusType { get; set; } = "unknown";

    /// <summary>
    /// SMART protocol the attributes below are phrased in: "nvme", "ata" or
    /// "none".
    /// </summary>
    public string Protocol { get; set; } = "none";

    /// <summary>
    /// Stays null when no size is read, rather than showing a zero-byte drive.
    /// </summary>
    public ulong? CapacityBytes { get; set; }

    /// <summary>
    /// SMART self-assessment as the controller reports it.
    /// </summary>
    public bool? PredictFailure { get; set; }

    /// <summary>Current internal temperature, °C.</summary>
    public double? TemperatureC { get; set; }

    /// <summary>
    /// Vendor warning temperature threshold where the controller defines one.
    /// </summary>
    public double? WarningTempC { get; set; }

    /// <summary>
    /// NVMe percentage_used: vendor-estimated rated endurance consumed, can
    /// exceed 100 on a drive running past rating.
    /// </summary>
    public double? PercentUsed { get; set; }

    /// <summary>Percentage of spare blocks still available.</summary>
    public double? SpareAvailablePct { get; set; }

    /// <summary>
    /// Null means the drive gave no count. A zero would claim a brand-new drive, the same trap the
    /// class summary describes for temperature.
    /// </summary>
    public ulong? PowerOnHours { get; set; }
    /// <summary>
    /// Same rule as PowerOnHours: null when unreported, so a zero is read as a real count.
    /// </summary>
    public ulong? PowerCycles { get; set; }

    /// <summary>Power losses without a clean flush.</summary>
    public ulong? UnsafeShutdowns { get; set; }

    /// <summary>Media/data-integrity errors.</summary>
    public ulong? MediaErrors { get; set; }

    /// <summary>ATA attribute 5, Reallocated_Sector_Ct: defective sectors the drive has already remapped onto spares.</summary>
    public ulong? ReallocatedSectors { get; set; }

    /// <summary>ATA attribute 197, Current_Pending_Sector: unstable sectors waiting for reallocation.</summary>
    public ulong? PendingSectors { get; set; }

    /// <summary>ATA attribute 199, UDMA_CRC_Error_Count: cable/interface CRC failures.</summary>
    public ulong? CrcErrors { get; set; }

    /// <summary>Total host data read/written in GB. Null when the drive doesn't report it.</summary>
    public double? DataReadGb { get; set; }
    /// <summary>
    /// Null when the drive doesn't report it, independently of DataReadGb, so one can be known
    /// while the other stays null.
    /// </summary>
    public double? DataWrittenGb { get; set; }

    /// <summary>NVMe critical_warning bitfield verbatim (bit 0 available
    /// spare, 1 temperature, 2 reliability, 3 read-only, 4 volatile memory
    /// backup, 5 persistent memory region). Zero is the only healthy value.</summary>
    public byte? CriticalWarning { get; set; }

    /// <summary>All normalized ATA attributes.</summary>
    public List<SmartAttribute> Attributes { get; set; } = new();

    /// <summary>
    /// SMART reading path; "local" unless set otherwise.
    /// </summary>
    public string Via { get; set; } = "local";

    /// <summary>Optional short note about the reading.</summary>
    public string? Note { get; set; }

    /// <summary>0..100, null unless a wear/life indicator exists.</summary>
    public double? HealthPercent => PercentUsed is { } p ? Math.Max(0, 100 - p) : null;
}
