namespace Tormero.Core.Licensing;

/// <summary>
/// Which plan grants each <see cref="Feature"/>, and the names shown for both. Pro is the tool
/// licence (readings, history, comparison, export); Technician adds what a one-person business
/// hands to clients; Business adds the fleet.
/// </summary>
public static class Features
{
    /// <summary>The lowest tier that grants <paramref name="f"/>.</summary>
    public static Tier Required(Feature f) => f switch
    {
        Feature.Fleet => Tier.Business,
        Feature.CommercialUse or Feature.BrandedReports or Feature.PortableMode
            or Feature.BatteryHealth or Feature.HealthCertificate => Tier.Technician,
        _ => Tier.Pro,
    };

    /// <summary>The feature's name as a sentence starts it ("Battery health is part of...").</summary>
    public static string Name(Feature f) => f switch
    {
        Feature.LiveBoardSensors => "The board temperature",
        Feature.LiveMemoryTimings => "Live memory timings",
        Feature.DimmTemperatures => "Memory module temperatures",
        Feature.CustomAlerts => "Custom alert rules",
        Feature.LongHistory => "Long history",
        Feature.SnapshotCompare => "Snapshot comparison",
        Feature.CsvLogging => "CSV logging",
        Feature.AlertDelivery => "Alert delivery",
        Feature.CommercialUse => "Commercial use",
        Feature.BrandedReports => "Branded client reports",
        Feature.PortableMode => "Portable mode",
        Feature.Fleet => "The fleet console",
        Feature.TrayOverlay => "The overlay",
        Feature.Benchmarks => "Benchmarks",
        Feature.BatteryHealth => "Battery health",
        Feature.HealthCertificate => "The health certificate",
        _ => f.ToString(),
    };

    /// <summary>The plan's name as the product spells it.</summary>
    public static string TierName(Tier t) => t.ToString();
}
