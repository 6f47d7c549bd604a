/*
 * Telemetry collection switch and send interval in days; the default collects every 7 days.
 */
using System.Text.Json.Serialization;

namespace Tormero.Core.Telemetry;
public readonly record struct TelemetryPolicy(bool Collect, int IntervalDays)
{
    public static TelemetryPolicy Default => new(true, TelemetrySchedule.DefaultIntervalDays);
}
