using System;
using Tormero.Core.App;

namespace Tormero.Core.Sensors;

/// <summary>
/// Structured catalog row: a sensor's identity plus its current and max
/// values. Suggesting a threshold needs Unit and the seen maximum, which the
/// SensorReading shape does not carry.
/// </summary>
public readonly record struct SensorCatalogEntry(
    string Id,
    string Label,
    string Unit,
    string Group,
    SensorKind Kind,
    double Current,
    double Max)
{
    /// <summary>
    /// Default threshold: a configured default if one exists, °C → 60 disks /
    /// 90 others, percent → 95, otherwise max(seen) x 1.3 rounded up to a
    /// step of 1, 5, 10 or 100.
    /// </summary>
    public double SuggestedThreshold()
    {
        // Explicit defaults from the settings win.
        if (AppSettings.DefaultThresholds.TryGetValue(Id, out var fixedValue))
            return fixedValue;

        // The temperature rule comes before the percent rule. Only Ids starting with "disk" get
        // 60.
        if (Kind == SensorKind.Temperature)
            return Id.StartsWith("disk", StringComparison.Ordinal) ? 60.0 : 90.0;
        if (Unit == "%") return 95.0;
        double ceiling = Math.Max(Current, Max);
        // When nothing positive has been seen, the suggestion is 0.
        if (ceiling <= 0) return 0;
        double raw = ceiling * 1.3;
        // With max 47, raw is 61.1, the step is 5 and the result is 65. With max 800, raw is 1040,
        // the step is 100 and the result is 1100.
        int step = raw >= 1000 ? 100 : raw >= 100 ? 10 : raw >= 10 ? 5 : 1;
        return Math.Ceiling(raw / step) * step;
    }
}
