using System.Globalization;
using System.Text.Json;
using Tormero.Core.App;

namespace Tormero.Core.Storage;

/// <summary>One reading of how worn a drive is.</summary>
public sealed record WearPoint(
    string Day,            // yyyy-MM-dd
    double? PercentUsed,   // drive's own wear estimate, 0-100
    ulong? PowerOnHours,
    double? WrittenGb,     // GiB written over the drive's life
    ulong? Reallocated);   // remapped sectors - rising = dying

/// <summary>
/// The honest answer to "when will my drive die": not a guess in years,
/// but how long the wear said it has lasted so far, and either a date or a
/// straight "not enough data yet".
/// </summary>
public sealed record WearOutlook(
    string? Life,          // short headline, null = nothing to say
    string? Detail,
    double? DaysLeft,      // null = unknown / infinite
    string? Warning);      // extra line when the drive is already failing

public static class WearLog
{
    // One file for the whole machine: the drive bay polls quickly, so this
    // lock is what stops two snapshots trampling each other's append.
    private static readonly object Gate = new();

    public static string FilePath =>
        Environment.GetEnvironmentVariable("TORMERO_WEAR_FILE")
        is { Length: > 0 } over ? over
        : Path.Combine(AppPaths.Root, "drives", "wear.json");

    /// <summary>
    /// Drives are told apart by trimmed model plus capacity; two identical drives of the same size
    /// share one history. A missing capacity keys as 0.
    /// </summary>
    public static string Key(DriveHealth d) =>
        $"{d.Model.Trim()}|{d.CapacityBytes ?? 0}";

    private static Dictionary<string, List<WearPoint>> Load()
    {
        try
        {
            // A missing, unreadable or malformed file yields an empty history rather than an
            // error, so the next write replaces it.
            return JsonSerializer
                       .Deserialize<Dictionary<string, List<WearPoint>>>(
                           File.ReadAllText(FilePath))
                   ?? new();
        }
        catch { return new(); }
    }

    /// <summary>
    /// Records today's wear for every drive showing any. Cheap enough to
    /// call on every poll: it only writes when a new day starts, and keeps
    /// about two years per drive.
    /// </summary>
    public static void Record(
        IEnumerable<DriveHealth> drives,
        DateTime? today = null)
    {
        // Invariant culture keeps the yyyy-MM-dd day string stable across locales, since days are
        // compared as strings and parsed back later.
        var day = (today ?? DateTime.Now).ToString(
            "yyyy-MM-dd", CultureInfo.InvariantCulture);

        lock (Gate)
        {
            var all = Load();
            var dirty = false;

            foreach (var d in drives)
            {
                // Only drives that actually report wear.
                if (d.PercentUsed is null && d.PowerOnHours is null
                    && d.ReallocatedSectors is null) continue;

                var key = Key(d);
                if (!all.TryGetValue(key, out var list))
                    all[key] = list = new List<WearPoint>();

                // One point per day, so a long-running poll doesn't
                // flood the file.
                if (list.Count > 0 && list[^1].Day == day) continue;

                list.Add(new WearPoint(
                    day, d.PercentUsed, d.PowerOnHours,
                    d.DataWrittenGb, d.ReallocatedSectors));
                // Keeps the newest 730 daily points, about two years; older entries are dropped
                // from the front so the first point stays the oldest kept reading.
                if (list.Count > 730) list.RemoveRange(0, list.Count - 730);
                dirty = true;
            }

            // Nothing new today means the file is left untouched, which keeps per-poll calls
            // cheap.
            if (!dirty) return;

            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
        }
    }

    /// <summary>The outlook for one drive, judged from its recorded history.</summary>
    public static WearOutlook Outlook(DriveHealth d, DateTime? now = null)
    {
        List<WearPoint> list;
        lock (Gate)
        {
            // Loaded under the lock so a concurrent Record cannot be caught mid-write.
            list = Load().TryGetValue(Key(d), out var l) ? l : new();
        }
        return Project(d, list, now ?? DateTime.Now);
    }

    /// <summary>
    /// The whole judgement in one place. Sector reallocation beats age: a
    /// drive can have enormous endurance left and still be failing.
    /// </summary>
    internal static WearOutlook Project(
        DriveHealth d, List<WearPoint> list, DateTime now)
    {
        string? warning = null;

        // Only a rise between two real readings counts - a drive's first
        // reading of its life is the manufacturing-defect remapping.
        var sectors = list.Where(p => p.Reallocated is not null).ToList();
        // Compares the oldest and newest kept readings, so a rise is measured across the whole
        // retained window, up to about two years.
        if (sectors.Count >= 2)
        {
            var first = sectors[0];
            var last = sectors[^1];
            if (last.Reallocated > first.Reallocated)
                warning = $"{last.Reallocated - first.Reallocated} more sectors "
                    + $"reallocated since {first.Day} - the drive is replacing "
                    + "failing areas; back it up and plan to replace it.";
        }

        var used = d.PercentUsed;
        if (used is null) return new WearOutlook(null, null, null, warning);

        // At or past 100% the days left are reported as 0 and the history is not consulted.
        if (used >= 100)
            return new WearOutlook(
                "Past its rated life",
                "The drive has used all the endurance its maker rates it for. "
                + "It may go on working, but replace it soon and keep backups.",
                0, warning);

        var points = list.Where(p => p.PercentUsed is not null).ToList();
        if (points.Count >= 2)
        {
            var a = points[0];
            var b = points[^1];
            var span = (DateTime.Parse(b.Day, CultureInfo.InvariantCulture)
                      - DateTime.Parse(a.Day, CultureInfo.InvariantCulture)).TotalDays;
            var moved = b.PercentUsed!.Value - a.PercentUsed!.Value;

            // Needs at least two weeks between readings and a real rise. Example: 10% to 12% over
            // 40 days is 0.05%/day; at 12% used, 88 / 0.05 = 1760 days, about 4.8 years.
            if (span >= 14 && moved > 0)
            {
                var rate = moved / span;                  // % per day
                var daysLeft = (100 - used.Value) / rate;
                return new WearOutlook(
                    Years(daysLeft),
                    $"Wear went from {a.PercentUsed:0}% to {b.PercentUsed:0}% "
                    + $"between {a.Day} and {b.Day}: at that rate it reaches its "
                    + $"rated life around {now.AddDays(daysLeft):MMMM yyyy}.",
                    daysLeft, warning);
            }

            // A flat or falling counter only counts as no wear after two months; a shorter span
            // falls through to the powered-on-hours estimate.
            if (span >= 60 && moved <= 0)
                return new WearOutlook(
                    "Many years",
                    "No measurable wear since " + a.Day
                    + " - at this use it will outlast the PC.",
                    null, warning);
        }

        // Only one reading so far: a drive's wear counter runs on POWERED-ON
        // HOURS, not wall-clock days, so a single reading can still be
        // turned into years - just at an assumed 24h/day use. Said plainly,
        // because a PC used for 2 hours a day will get there far later than
        // this says, and there is no more data yet to tell either way.
        if (d.PowerOnHours is { } hours && hours >= 100 && used > 0)
        {
            // % of rated endurance per powered-on hour.
            var perHour = used.Value / hours;
            // Example: 20% used in 5000 hours is 0.004%/hour, so 80 / 0.004 = 20000 hours left.
            // Days left stay null because the hours-per-day rate is unknown.
            var hoursLeft = (100 - used.Value) / perHour;
            var headline = $"About {hoursLeft:N0} more powered-on hours";
            var detail = $"{used.Value:0}% of its rated endurance used in "
                + $"{hours:N0} powered-on hours. How many years that is "
                + "depends on how many hours a day it runs - TORMERO will "
                + "say once it has watched it for a few weeks.";
            return new WearOutlook(headline, detail, null, warning);
        }

        // Reached with used at 0, with under 100 powered-on hours, or with no hours reported; only
        // 0% gets a headline.
        return new WearOutlook(
            used == 0 ? "Like new" : null,
            used == 0 ? "No wear recorded yet." : null,
            null, warning);
    }

    /// <summary>
    /// 30.4 and 365.25 are average month and year lengths; 7300 days is 20 years.
    /// </summary>
    private static string Years(double days) => days switch
    {
        < 60  => $"About {days:0} days left - replace it soon",
        < 365 => $"About {days / 30.4:0} months left",
        < 7300 => $"About {days / 365.25:0.#} years left",
        _ => "More than 20 years left",
    };
}
