/*
 * Decides whether a telemetry report should be sent now and returns that choice with a readable
 * reason. The checks run in a fixed order and the first match wins: user switch, policy switch,
 * endpoint, recent attempt, version change, then the send interval.
 */
using System.Globalization;

namespace Tormero.Core.Telemetry;

public static class TelemetrySchedule
{
    public readonly record struct Decision(bool Send, string Reason);

    public const int DefaultIntervalDays = 7;
    public static readonly TimeSpan FailureBackoff = TimeSpan.FromHours(24);

    public static Decision Evaluate(TelemetrySettings settings, TelemetryPolicy policy, string currentVersion, DateTime nowUtc)
    {
        if (!settings.Enabled) return new Decision(false, "switched off for this user");
        if (!policy.Collect) return new Decision(false, "collection is switched off on the server");
        if (string.IsNullOrWhiteSpace(settings.Endpoint)) return new Decision(false, "no endpoint configured");

        // Any parseable LastAttemptUtc under 24 hours old blocks sending, and because this comes
        // before the version check it also holds back the report after an upgrade; an attempt at
        // 10:00 and now 09:00 the next day waits until 10:00.
        if (Parse(settings.LastAttemptUtc) is { } lastAttempt && nowUtc - lastAttempt < FailureBackoff)
            return new Decision(false, $"a recent attempt failed; not retrying before {lastAttempt + FailureBackoff:u}");

        if (!string.Equals(settings.LastSentVersion, currentVersion, StringComparison.Ordinal))
            return new Decision(true, string.IsNullOrEmpty(settings.LastSentVersion)
                ? "first report from this install"
                : $"version changed ({settings.LastSentVersion} -> {currentVersion})");

        // A missing or unparseable LastSentUtc counts as never sent.
        if (Parse(settings.LastSentUtc) is not { } lastSent)
            return new Decision(true, "never sent");

        // Out-of-range intervals are pulled into 1 to 365 days, so 0 becomes 1. With 7 days and a
        // last send at 12:00 on the 1st, the report is due at 12:00 on the 8th, and sending starts
        // at exactly that moment.
        var interval = Math.Clamp(policy.IntervalDays, 1, 365);
        var due = lastSent.AddDays(interval);
        return nowUtc >= due
            ? new Decision(true, $"{interval} day interval elapsed (last sent {lastSent:u})")
            : new Decision(false, $"next due {due:u}");
    }

    /// <summary>
    /// RoundtripKind keeps a trailing Z or offset; a time without one is converted as local time.
    /// Null or invalid text gives null.
    /// </summary>
    private static DateTime? Parse(string? iso)
        => DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t)
            ? t.ToUniversalTime() : null;
}
