using System.Collections;
using System.Globalization;

namespace NetSentinel;

public readonly record struct TrafficBucket(DateTime Time, double Down, double Up);

/// Ten-second traffic means of this session, kept in memory and written to the activity
/// log; ranges before the session are read back from that log. The chart resamples any
/// window into bars.
public sealed class TrafficHistory
{
    public const int BucketSeconds = 10;

    readonly List<TrafficBucket> _buckets = new();
    double _sumDown, _sumUp;
    int _count;

    public DateTime SessionStart { get; } = DateTime.Now;

    public IReadOnlyList<TrafficBucket> Buckets => _buckets;

    /// Adds one reading; every ten readings become one bucket, kept and logged.
    public void Add(DateTime time, double down, double up)
    {
        _sumDown += down;
        _sumUp   += up;
        _count++;
        // The count is of readings, not seconds, so a bucket is ten seconds only if readings
        // arrive once a second.
        if (_count < BucketSeconds) return;

        // The bucket is stamped with the time of its tenth reading, for example readings at 0 to 9
        // s give a bucket at 9 s.
        var bucket = new TrafficBucket(time, _sumDown / _count, _sumUp / _count);
        _buckets.Add(bucket);

        ActivityLog.Write("traffic", "INFO",
            $"down={bucket.Down.ToString("F0", CultureInfo.InvariantCulture)} " +
            $"up={bucket.Up.ToString("F0", CultureInfo.InvariantCulture)}");

        _sumDown = _sumUp = 0;
        _count   = 0;
    }

    /// Resample the [from, to) window into `count` bars, averaging the points that fall
    /// into each bar.
    public (double[] down, double[] up) Resample(DateTime from, DateTime to, int count)
    {
        var down = new double[count];
        var up   = new double[count];
        // Both arrays are still returned, zero-filled, for an empty or reversed window; a negative
        // count would already have thrown.
        if (count <= 0 || to <= from) return (down, up);

        var points = Points(from, to).ToList();
        var width  = (to - from).TotalSeconds / count;
        int i = 0;
        double lastDown = 0, lastUp = 0;
        for (int b = 0; b < count; b++)
        {
            // Bar b ends at (b + 1) × width seconds from `from`; with 60 s and 6 bars each bar
            // spans 10 s.
            var end = (b + 1) * width;
            double sumDown = 0, sumUp = 0;
            int n = 0;
            // Points are sorted by time, so one pass with index i hands each point to exactly one
            // bar.
            while (i < points.Count && (points[i].Time - from).TotalSeconds < end)
            {
                sumDown += points[i].Down;
                sumUp   += points[i].Up;
                n++;
                i++;
            }
            // A bar covering no sample holds the last value instead of dropping to zero.
            if (n > 0) { lastDown = sumDown / n; lastUp = sumUp / n; }
            down[b] = lastDown;
            up[b]   = lastUp;
        }
        return (down, up);
    }

    IEnumerable<TrafficBucket> Points(DateTime from, DateTime to)
    {
        var rows = new List<TrafficBucket>();
        if (from < SessionStart)                 // the past, up to the session or `to`
        {
            // Only the part before the session is read from the log, since the session's own
            // buckets come from memory.
            var pastTo = to < SessionStart ? to : SessionStart;
            foreach (var (time, kind, message) in ActivityLog.Read(from, pastTo))
            {
                if (kind != "traffic" || !TryParseRates(message, out var down, out var up)) continue;
                rows.Add(new TrafficBucket(time, down, up));
            }
        }
        // In-memory buckets are filtered by time so that both sources cover the same window before
        // sorting.
        return rows.Concat(_buckets.Where(b => b.Time >= from && b.Time <= to))
                   .OrderBy(b => b.Time);
    }

    /// Reads "down=123 up=456" from the first two words of a log message.
    static bool TryParseRates(string message, out double down, out double up)
    {
        down = up = 0;
        // Any extra words after the two rates are ignored.
        var parts = message.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) return false;
        return TryValue(parts[0], "down=", out down) && TryValue(parts[1], "up=", out up);
    }

    static bool TryValue(string part, string key, out double value)
    {
        value = 0;
        return part.StartsWith(key, StringComparison.Ordinal)
               && double.TryParse(part[key.Length..], NumberStyles.Float,
                                  CultureInfo.InvariantCulture, out value);
    }
}
