using Tormero.Core.Kernel;
using Tormero.Core.Sensors;

namespace Tormero.Core.Collectors;

/// <summary>
/// Reads what only the kernel driver can: memory sticks from the SMBus SPD, and
/// the board's own sensor chip from its Super-I/O hardware monitor.
///
/// Each read prefers the sensor service's shared snapshot and otherwise opens
/// the driver for that one call and disposes it again.
/// </summary>
internal static class DriverData
{
    public static bool Available
    {
        get
        {
            // Prefer the background service's snapshot over a direct open;
            // the fallback opens the driver only for this check.
            var snap = Kernel.SensorServiceClient.SharedSnapshot();
            if (snap?.DriverPresent == true) return true;
            // Opened only when the snapshot does not confirm the driver, and disposed as soon as
            // the check returns.
            using var d = new SensorDriver();
            return d.IsAvailable;
        }
    }

    /// <summary>
    /// Whether the driver offers SMBus and the Super-I/O hardware monitor,
    /// which only appeared in v0.3.
    /// </summary>
    public static bool HasV03
    {
        get
        {
            var snap = SensorServiceClient.SharedSnapshot();
            // An unparsable version in the snapshot falls through to asking the driver directly.
            if (snap?.DriverPresent == true
                && Version.TryParse(snap.DriverVersion, out var v))
                return v >= new Version(0, 3);
            using var d = new SensorDriver();
            return d.HasSioSmbus;
        }
    }

    /// <summary>
    /// A line saying why a hardware-level section is empty, in the
    /// order that points the reader at the right fix: driver not running,
    /// driver too old to have the API, or driver fine but nothing answered.
    /// </summary>
    public static string MissingNote(string feature, string notFound)
    {
        // The checks run in this order on purpose: a missing driver must be reported before an old
        // one, since HasV03 would open the driver again.
        if (!Available) return $"{feature} need the TORMERO kernel driver (v0.3) and its service.";
        return HasV03
            ? notFound
            : $"{feature} need driver v0.3; the installed driver predates Super-I/O and SMBus support.";
    }

    /// <summary>
    /// The sticks' SPD reads, and whether they came from the service's
    /// snapshot rather than a direct open; null when neither could deliver.
    /// </summary>
    public static (List<DimmSpd>? Dimms, bool FromService) Dimms()
    {
        var snap = SensorServiceClient.SharedSnapshot();
        // An empty list in the snapshot counts as no data and falls through to the driver.
        if (snap?.Dimms is { Count: > 0 } dimms)
            return (dimms, true);

        try
        {
            using var d = new DriverSensorSource(allowService: false);
            var fromDriver = d.Dimms;
            if (fromDriver is { Count: > 0 })
                return (fromDriver.ToList(), false);
        }
        catch { }
        return (null, false);
    }

    /// <summary>
    /// What the SMBus scan reported, or null when neither the service nor
    /// the driver has a report.
    /// </summary>
    public static List<string>? Probe()
    {
        var snap = SensorServiceClient.SharedSnapshot();
        if (snap?.Diagnostics is { Count: > 0 } svc) return svc;
        try
        {
            using var d = new DriverSensorSource(allowService: false);
            // An available driver returns its report even when that report is null.
            if (d.IsAvailable) return d.ProbeReport;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// The board's fan controllers with the curve each one has, from the
    /// service's snapshot or a one-shot open of the driver.
    /// </summary>
    public static List<Kernel.FanCurve>? FanCurves()
    {
        var snap = SensorServiceClient.SharedSnapshot();
        if (snap?.FanCurves is { Count: > 0 } svc) return svc;
        try
        {
            using var d = new DriverSensorSource(allowService: false);
            var fromDriver = d.FanCurves;
            // Copied to a new list so the caller does not hold the driver's collection after it is
            // disposed.
            if (fromDriver?.Count > 0) return fromDriver.ToList();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// The memory timing registers, from the service's snapshot when it has
    /// them, otherwise from a one-shot open of the driver.
    /// </summary>
    public static List<Kernel.MemoryTimings>? Timings()
    {
        var snap = SensorServiceClient.SharedSnapshot();
        if (snap?.MemoryTimings is { Count: > 0 } svc) return svc;
        try
        {
            using var d = new DriverSensorSource(allowService: false);
            var fromDriver = d.Timings;
            if (fromDriver is { Count: > 0 }) return fromDriver.ToList();
        }
        catch { }
        return null;
    }

    /// <summary>The driver's board monitor, named and sampled.</summary>
    public static (string? Name, List<SensorReading> Readings) Board()
    {
        var snap = Kernel.SensorServiceClient.SharedSnapshot();
        // A snapshot that names a board monitor wins even when it carries no motherboard readings.
        if (snap?.BoardMonitor is string name)
            return (name, snap.Readings
                .Where(r => r.Group == "Motherboard")
                .Select(r => r.ToReading()).ToList());

        try
        {
            using var d = new DriverSensorSource(allowService: false);
            var fromDriver = d.BoardMonitor;
            // The monitor is sampled while the driver is still open, before the using block
            // disposes it.
            if (fromDriver is not null) return (fromDriver.Diagnostics, fromDriver.Sample());
        }
        catch { }
        // Always returns a list, never null, so callers can enumerate the readings without a
        // check.
        return (null, new List<SensorReading>());
    }
}
