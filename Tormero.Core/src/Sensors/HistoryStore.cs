using System.Globalization;
using System.Text;

namespace Tormero.Core.Sensors;

/// <summary>
/// Long-running history: append-only daily files on disk.
///
/// Records are columnar: one line carries every sensor's avg/min/max for a whole minute, and the
/// names are not repeated on every line.
///
/// File format (tab separated, UTF-8):
///   S  id  label  unit  group              - description of a sensor, written once per file
///   C  id  id  id ...                      - the column order under the lines that follow
///   T  minute  avg;min;max  ...            - one row per minute, a value per column
/// A new "C" line is only written when the set of sensors changes.
///
/// The last <see cref="RawWindow"/> is read from memory; everything older is read from the daily
/// files at minute resolution.
/// </summary>
public sealed class HistoryStore : IDisposable
{
    /// <summary>How far back the memory-only trace reaches.</summary>
    public static readonly TimeSpan RawWindow = TimeSpan.FromHours(1);

    /// <summary>Days kept on disk; older files are pruned.</summary>
    public int KeepDays { get; set; } = 30;

    public string Folder { get; }

    public bool Persist { get; set; }
    public string? LastError { get; private set; }

    public HistoryStore(string? folder = null)
    {
        Folder = folder ?? (Environment.GetEnvironmentVariable("TORMERO_HISTORY_DIR") is { Length: > 0 } dir
                 ? dir : Path.Combine(Tormero.Core.App.AppPaths.Root, "history"));
    }

    /// <summary>A recorded sensor.</summary>
    public sealed record Meta(string Id, string Label, string Unit, string Group);

    /// <summary>min/max/avg over a span, or over a single instant when the span is a minute or less.</summary>
    public readonly record struct Point(long T, double Avg, double Min, double Max);

    /// <summary>Running total for the current minute.</summary>
    private sealed class Acc
    {
        public double Sum;
        public int N;
        public double Min = double.MaxValue;
        public double Max = double.MinValue;
    }

    private readonly object _gate = new();

    // One entry per sensor, holding the last RawWindow of readings.
    private readonly Dictionary<string, Queue<(long T, double V)>> _raw = new();
    private readonly Dictionary<string, Meta> _meta = new();
    private Dictionary<string, Acc> _minute = new();      // accumulating minute
    private long _minuteKey = -1;

    private StreamWriter? _writer;
    private string? _fileDay;
    private readonly HashSet<string> _describedInFile = new();   // sensors whose "S" line is present
    private string[]? _columns;                                  // column order of the last record line
    private DateTime _lastPrune = DateTime.MinValue;

    // A query can ask for the same window repeatedly and parsing a day of tab separated text is
    // the expensive part. Keyed by file length: a day still being written keeps growing.
    private readonly Dictionary<(string Day, string Id), (long Length, List<Point> Points)> _cache = new();

    /// <summary>Called on every sampling cycle; <paramref name="sensors"/> is the complete snapshot.</summary>
    public void OnSample(IReadOnlyDictionary<string, Sensor> sensors, DateTime utcNow)
    {
        long ms = new DateTimeOffset(DateTime.SpecifyKind(utcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
        long minute = ms / 60000;

        lock (_gate)
        {
            // The minute boundary is the only place anything reaches disk: one line per minute,
            // whatever the interval the sensors are polled at.
            if (_minuteKey >= 0 && minute != _minuteKey)
                FlushMinute();
            _minuteKey = minute;

            long cutoff = ms - (long)RawWindow.TotalMilliseconds;

            // Each reading goes into the memory trace and into the accumulating minute.
            foreach (var (id, s) in sensors)
            {
                // A sensor with no series is only described; it gets no trace, no accumulator and
                // no description entry here.
                if (s.Series.Count == 0) continue;    // description only: nothing to keep
                double v = s.Current;
                // NaN and infinity are dropped so they never poison a minute's sum, minimum or
                // maximum.
                if (double.IsNaN(v) || double.IsInfinity(v)) continue;

                // The first description seen is kept; later label, unit or group changes are not
                // picked up.
                if (!_meta.ContainsKey(id)) _meta[id] = new Meta(id, s.Label, s.Unit, s.Group);

                if (!_raw.TryGetValue(id, out var q)) _raw[id] = q = new Queue<(long, double)>();
                q.Enqueue((ms, v));
                while (q.Count > 0 && q.Peek().T < cutoff) q.Dequeue();

                if (!_minute.TryGetValue(id, out var a)) _minute[id] = a = new Acc();
                a.Sum += v; a.N++;
                if (v < a.Min) a.Min = v;
                if (v > a.Max) a.Max = v;
            }
        }
    }

    /// <summary>Known sensors, ordered by group and label.</summary>
    public List<Meta> Sensors()
    {
        lock (_gate)
            return _meta.Values.OrderBy(m => m.Group, NaturalOrder.Instance).ThenBy(m => m.Label, NaturalOrder.Instance).ToList();
    }

    public Meta? Describe(string id)
    {
        lock (_gate)
            return _meta.GetValueOrDefault(id) ?? FindMetaOnDisk(id);
    }

    // ---- queries ---------------------------------------------------------

    /// <summary>
    /// Points of a sensor over a span, thinned to roughly <paramref name="maxPoints"/> as the window
    /// is zoomed out. Each point is the avg/min/max of its bucket.
    /// </summary>
    public List<Point> Query(string id, long fromMs, long toMs, int maxPoints)
    {
        maxPoints = Math.Clamp(maxPoints, 10, 5000);
        var pts = new List<Point>();

        lock (_gate)
        {
            long memoryFrom = long.MaxValue;
            if (_raw.TryGetValue(id, out var q) && q.Count > 0) memoryFrom = q.Peek().T;

            // Whatever lies before the memory trace comes from the minute records.
            if (fromMs < memoryFrom)
                foreach (var p in MinutesFromDisk(id, fromMs, Math.Min(toMs, memoryFrom - 1)))
                    pts.Add(p);

            if (q != null)
                foreach (var (T, V) in q)
                    if (T >= fromMs && T <= toMs)
                        pts.Add(new Point(T, V, V, V));
        }

        // Disk minutes and memory readings are already each in order, but the sort keeps the
        // combined list ordered for bucketing.
        pts.Sort((a, b) => a.T.CompareTo(b.T));
        return Bucket(pts, fromMs, toMs, maxPoints);
    }

    private static List<Point> Bucket(List<Point> pts, long fromMs, long toMs, int maxPoints)
    {
        if (pts.Count <= maxPoints) return pts;

        // Bucket width in milliseconds: a 3600000 ms span over 1000 points gives 3600 ms buckets;
        // at least 1 ms so a tiny span cannot divide by zero.
        double span = Math.Max(1d, (double)(toMs - fromMs) / maxPoints);
        var outp = new List<Point>(maxPoints + 1);
        int i = 0;
        while (i < pts.Count)
        {
            long bucket = (long)((pts[i].T - fromMs) / span);
            double sum = 0, mn = double.MaxValue, mx = double.MinValue;
            long tSum = 0; int n = 0;
            // Points are sorted, so a bucket is a run of consecutive points with the same bucket
            // index; empty buckets produce no point.
            while (i < pts.Count && (long)((pts[i].T - fromMs) / span) == bucket)
            {
                var p = pts[i++];
                sum += p.Avg; tSum += p.T; n++;
                if (p.Min < mn) mn = p.Min;
                if (p.Max > mx) mx = p.Max;
            }
            // Each point still carries the true min and max of everything it covers, so the band
            // is not flattened out by the down-sampling.
            outp.Add(new Point(tSum / n, sum / n, mn, mx));
        }
        return outp;
    }

    /// <summary>
    /// The nearest stored value of every sensor at one instant.
    /// </summary>
    public List<(Meta Meta, Point Point)> At(long atMs)
    {
        var result = new List<(Meta, Point)>();

        lock (_gate)
        {
            // While the instant is recent, answer from the memory trace with the reading as it was.
            bool inMemory = false;
            bool recent = _minuteKey >= 0 && atMs >= _minuteKey * 60000 - (long)RawWindow.TotalMilliseconds;
            foreach (var (id, q) in _raw)
            {
                // A trace that starts more than five seconds after the instant cannot answer it,
                // so that sensor is skipped; one that starts earlier marks the instant as within
                // memory.
                if (!recent || q.Count == 0 || atMs < q.Peek().T - 5000) continue;
                inMemory = true;
                (long T, double V) best = default;
                long bestDist = long.MaxValue;
                foreach (var s in q) { var d = Math.Abs(s.T - atMs); if (d < bestDist) { bestDist = d; best = s; } }
                // A reading is only used when it lies within ten seconds of the instant; otherwise
                // the sensor is left out of the snapshot.
                if (bestDist <= 10_000 && _meta.TryGetValue(id, out var m))
                    result.Add((m, new Point(best.T, best.V, best.V, best.V)));
            }
            // If the instant is within memory but no sensor had a reading close enough, the answer
            // falls through to the day file.
            if (inMemory && result.Count > 0) return result;

            long target = atMs / 60000;
            string day = DateTimeOffset.FromUnixTimeMilliseconds(atMs).UtcDateTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            string file = Path.Combine(Folder, day + ".hist");
            if (!File.Exists(file)) return result;

            // Starts from the live descriptions; "S" lines in the file only add sensors not known
            // in memory, so live labels win.
            var meta = new Dictionary<string, Meta>(_meta);
            string[]? columns = null;
            string[]? row = null;
            string[]? cols = null;
            long rowDistance = long.MaxValue;

            try
            {
                using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var sr = new StreamReader(fs, Encoding.UTF8);
                string? line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (line.Length < 2) continue;
                    var f = line.Split('\t');
                    switch (line[0])
                    {
                        case 'S':
                            if (f.Length >= 5) meta.TryAdd(f[1], new Meta(f[1], f[2], f[3], f[4]));
                            break;
                        case 'C':
                            cols = f;
                            break;
                        case 'T':
                            if (cols == null || !long.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long m)) break;
                            long d = Math.Abs(m - target);
                            // The row and the column set it was written under are captured
                            // together, since a later "C" line may reorder the columns before the
                            // file ends.
                            if (d < rowDistance) { rowDistance = d; row = f; columns = cols; }
                            break;
                    }
                }
            }
            catch (IOException) { return result; }

            // Only a row within two minutes of the instant counts; further away the day has a gap
            // there and the answer is empty.
            if (row == null || columns == null || rowDistance > 2) return result;
            // Minute rows are stamped at mid-minute: minute 29000000 becomes 1740000000000 + 30000
            // ms.
            long t = long.Parse(row[1], CultureInfo.InvariantCulture) * 60000 + 30000;

            // Column c of the captured "C" line maps to row field c+1 because the minute occupies
            // field 1; c starts at 1 to skip the "C" tag.
            for (int c = 1; c < columns.Length && c + 1 < row.Length; c++)
            {
                var v = row[c + 1].Split(';');
                if (v.Length != 3) continue;
                if (!meta.TryGetValue(columns[c], out var m)) continue;
                if (!double.TryParse(v[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double a)) continue;
                if (!double.TryParse(v[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double mn)) continue;
                if (!double.TryParse(v[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double mx)) continue;
                result.Add((m, new Point(t, a, mn, mx)));
            }
        }
        return result;
    }

    /// <summary>Day files on disk, newest first.</summary>
    public List<string> Days()
    {
        try
        {
            return Directory.GetFiles(Folder, "*.hist")
                .Select(Path.GetFileNameWithoutExtension)
                .OfType<string>()
                .Where(d => d.Length == 8 && d.All(char.IsDigit))
                .OrderDescending()
                .ToList();
        }
        catch { return new List<string>(); }
    }

    /// <summary>
    /// Minutes of the persisted days for one sensor, in time order. The minute still accumulating
    /// only lives in memory and is reassembled from its sums.
    /// </summary>
    private IEnumerable<Point> MinutesFromDisk(string id, long fromMs, long toMs)
    {
        if (toMs < fromMs) yield break;

        var day = DateTimeOffset.FromUnixTimeMilliseconds(fromMs).UtcDateTime.Date;
        var last = DateTimeOffset.FromUnixTimeMilliseconds(toMs).UtcDateTime.Date;
        while (day <= last)
        {
            foreach (var p in DayPoints(day.ToString("yyyyMMdd", CultureInfo.InvariantCulture), id))
                if (p.T >= fromMs && p.T <= toMs) yield return p;
            day = day.AddDays(1);
        }

        // The accumulating minute is not yet on disk, so it is appended from its running sums; it
        // is stamped at mid-minute like disk rows.
        if (_minuteKey >= 0 && _minute.TryGetValue(id, out var acc) && acc.N > 0)
        {
            long t = _minuteKey * 60000 + 30000;
            if (t >= fromMs && t <= toMs)
                yield return new Point(t, acc.Sum / acc.N, acc.Min, acc.Max);
        }
    }

    private List<Point> DayPoints(string day, string id)
    {
        string file = Path.Combine(Folder, day + ".hist");
        long len;
        // A missing or unreadable file reads as no points rather than an error.
        try { len = new FileInfo(file).Exists ? new FileInfo(file).Length : -1; } catch { len = -1; }
        if (len < 0) return new List<Point>();

        // The cache is only valid while the file length is unchanged; an appended minute changes
        // the length and forces a reparse.
        if (_cache.TryGetValue((day, id), out var hit) && hit.Length == len)
            return hit.Points;

        var pts = new List<Point>();
        try
        {
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var sr = new StreamReader(fs, Encoding.UTF8);
            int index = -1;          // which column this sensor has, -1 when not recorded this day
            string? line;
            while ((line = sr.ReadLine()) != null)
            {
                if (line.Length < 2) continue;

                if (line[0] == 'C')
                {
                    // Column order changes when a sensor comes and goes: never carry it over.
                    int at = Array.IndexOf(line.Split('\t'), id);
                    // The "C" line holds the tag at 0 and ids from 1, while "T" lines hold the
                    // tag, then the minute, then values, so a sensor at C position k sits at T
                    // position k+1; position 0 (the tag) is never a sensor.
                    index = at < 1 ? -1 : at + 1;          // record lines carry the minute ahead of the values
                    continue;
                }
                // Record lines before the first "C" line, or while this sensor is absent from the
                // current column set, are skipped because index is below 2.
                if (line[0] != 'T' || index < 2) continue;

                var f = line.Split('\t');
                if (index >= f.Length || f[index].Length == 0) continue;
                var v = f[index].Split(';');
                if (v.Length != 3) continue;
                if (!long.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var m)) continue;
                if (!double.TryParse(v[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var avg)) continue;
                if (!double.TryParse(v[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var mn)) continue;
                if (!double.TryParse(v[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var mx)) continue;
                pts.Add(new Point(m * 60000 + 30000, avg, mn, mx));
            }
        }
        catch (IOException) { }

        // Clearing everything once past 400 entries bounds memory across many days and sensors
        // without tracking use order.
        if (_cache.Count > 400) _cache.Clear();
        _cache[(day, id)] = (len, pts);
        return pts;
    }

    // ---- persistence -----------------------------------------------------

    private Meta? FindMetaOnDisk(string id)
    {
        // A sensor that has since stopped being recorded is in no in-memory set, so its description
        // has to come back from the newest file that holds one.
        try
        {
            // Files are read newest first so the most recent description of the sensor is
            // returned.
            foreach (var file in Directory.GetFiles(Folder, "*.hist").OrderDescending())
                foreach (var line in File.ReadLines(file))
                    if (line.StartsWith("S\t" + id + "\t", StringComparison.Ordinal))
                    {
                        var f = line.Split('\t');
                        if (f.Length >= 5) return new Meta(f[1], f[2], f[3], f[4]);
                    }
        }
        catch { }
        return null;
    }

    /// <summary>Every sensor a file on disk ever mentioned.</summary>
    public List<Meta> SensorsOnDisk()
    {
        var seen = new Dictionary<string, Meta>();
        try
        {
            foreach (var file in Directory.GetFiles(Folder, "*.hist").OrderDescending())
                foreach (var line in File.ReadLines(file))
                    if (line.StartsWith("S\t", StringComparison.Ordinal))
                    {
                        var f = line.Split('\t');
                        // Newest files are read first, so the first description met for an id is
                        // the one kept.
                        if (f.Length >= 5 && !seen.ContainsKey(f[1])) seen[f[1]] = new Meta(f[1], f[2], f[3], f[4]);
                    }
        }
        catch { }
        return seen.Values.ToList();
    }

    /// <summary>
    /// Writes the finished minute: one line carrying every sensor as avg;min;max. A sensor first
    /// seen has its description written once, ahead of the column line that names it.
    /// </summary>
    private void FlushMinute()
    {
        // The accumulator is swapped out first, so the minute is discarded even when persistence
        // is off or the write fails.
        var minute = _minute;
        _minute = new Dictionary<string, Acc>();
        if (!Persist || minute.Count == 0) return;

        try
        {
            var t = DateTimeOffset.FromUnixTimeMilliseconds(_minuteKey * 60000).UtcDateTime;
            string day = t.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            // A day change opens a new file, which resets the described set and column order so
            // each file stands on its own.
            if (_writer == null || day != _fileDay) OpenDay(day);

            // Ordinal sorting makes the column order depend only on the set of sensors, so an
            // unchanged set never rewrites the "C" line.
            string[] cols = minute.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray();

            foreach (var id in cols)
                if (_describedInFile.Add(id) && _meta.TryGetValue(id, out var m))
                    _writer!.WriteLine($"S\t{id}\t{Clean(m.Label)}\t{Clean(m.Unit)}\t{Clean(m.Group)}");

            if (_columns == null || !_columns.SequenceEqual(cols))
            {
                _columns = cols;
                _writer!.WriteLine("C\t" + string.Join('\t', cols));
            }

            var sb = new StringBuilder("T\t").Append(_minuteKey.ToString(CultureInfo.InvariantCulture));
            foreach (var id in cols)
            {
                var a = minute[id];
                sb.Append('\t').Append(F(a.Sum / a.N)).Append(';').Append(F(a.Min)).Append(';').Append(F(a.Max));
            }
            _writer!.WriteLine(sb.ToString());
            LastError = null;

            // Pruning lists the directory and deletes files: every six hours is plenty.
            if (DateTime.UtcNow - _lastPrune > TimeSpan.FromHours(6))
            {
                _lastPrune = DateTime.UtcNow;
                Prune();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LastError = ex.Message;
            CloseFile();
        }
    }

    private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    private static string Clean(string s) => s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');

    private void OpenDay(string day)
    {
        CloseFile();
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, day + ".hist");
        var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
        // No byte order mark, since appending to an existing file would otherwise put one
        // mid-file; AutoFlush puts each line on disk as written so readers see it.
        _writer = new StreamWriter(fs, new UTF8Encoding(false)) { AutoFlush = true };
        _fileDay = day;
        _describedInFile.Clear();
        _columns = null;
    }

    private void Prune()
    {
        if (KeepDays <= 0) return;
        // With KeepDays 30 on the 31st of a month, files dated before the 1st are deleted; the
        // file of the cutoff day itself stays.
        var cutoff = DateTime.UtcNow.Date.AddDays(-KeepDays);
        try
        {
            foreach (var f in Directory.GetFiles(Folder, "*.hist"))
            {
                if (!DateTime.TryParseExact(Path.GetFileNameWithoutExtension(f), "yyyyMMdd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) continue;
                if (d < cutoff) { try { File.Delete(f); } catch { } }
            }
        }
        catch { }
    }

    private void CloseFile()
    {
        try { _writer?.Dispose(); } catch { }
        _writer = null;
        _fileDay = null;
        _columns = null;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // The minute in progress is written out on disposal rather than lost.
            if (_minuteKey >= 0) FlushMinute();
            CloseFile();
        }
    }
}
