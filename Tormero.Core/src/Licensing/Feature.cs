namespace Tormero.Core.Licensing;

/// <summary>One capability TORMERO can grant or withhold.</summary>
public enum Feature
{
    /// <summary>The board-temperature reading.</summary>
    LiveBoardSensors,
    /// <summary>The memory timings and voltage.</summary>
    LiveMemoryTimings,
    /// <summary>The temperature written on each memory module.</summary>
    DimmTemperatures,
    /// <summary>Alert rules of a kind that are not the built-in one.</summary>
    CustomAlerts,
    /// <summary>Keeping more than the default number of samples.</summary>
    LongHistory,
    /// <summary>Comparing a second snapshot against the one open on screen.</summary>
    SnapshotCompare,
    /// <summary>Exporting readings and alerts to a file on a schedule.</summary>
    CsvLogging,
    /// <summary>Sending a triggered alert out by e-mail, to a web address, Discord, Telegram, or a syslog collector.</summary>
    AlertDelivery,
    /// <summary>Using it in business or paid support.</summary>
    CommercialUse,
    /// <summary>Putting the technician's name on a report handed to a client.</summary>
    BrandedReports,
    /// <summary>Writing results next to the program, to carry from machine to machine.</summary>
    PortableMode,
    /// <summary>Watching a group of installs from one screen, and alerting when one changes.</summary>
    Fleet,
    /// <summary>A small window of the numbers that stays above other windows, so a running
    /// test can be watched while working.</summary>
    TrayOverlay,
    /// <summary>Timing a test of the processor, the memory or the storage, comparing
    /// it with other machines, and checking a machine before it is handed over.</summary>
    Benchmarks,
    /// <summary>Readings of a laptop's battery: how worn it is, how many charge cycles it has
    /// had, and how much it will hold.</summary>
    BatteryHealth,
    /// <summary>Print a sheet that lets anyone check the machine once it is in the box.</summary>
    HealthCertificate,
}
