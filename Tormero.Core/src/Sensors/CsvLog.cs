using System.Globalization;
using System.Text;
using Tormero.Core.Licensing;

namespace Tormero.Core.Sensors;

/// <summary>
/// The Pro export of one monitoring session: one row per interval across all
/// loaded sensors.
/// </summary>
public sealed class CsvLog : IDisposable
{
    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "TORMERO logs");

    public static bool Allowed => Licensing.Licensing.Has(Feature.CsvLogging);

    private readonly object _gate = new();
    private StreamWriter? _writer;
    private string[]? _columns;
    private DateTime _nextRow = DateTime.MinValue;
    private DateTime _fileDay;
    private int _part;
    private DateTime _lastPrune = DateTime.MinValue;

    public bool Enabled { get; private set; }
    public string Folder { get; private set; } = DefaultFolder;
    public int EverySeconds { get; private set; } = 5;
    public int KeepDays { get; private set; } = 30;
    public string? CurrentFile { get; private set; }
    public long RowsWritten { get; private set; }
    /// <summary>Write failure (disk full, folder gone): retried on the next
    /// row.</summary>
    public string? LastError { get; private set; }

    /// <summary>Config lands on the next row.</summary>
    public void Configure(bool enabled, string folder, int everySeconds, int keepDays)
    {
        lock (_gate)
        {
            var f = string.IsNullOrWhiteSpace(folder) ? DefaultFolder : folder.Trim();
            // A folder change or disabling closes the file so the next row opens one in the new
            // folder; interval or retention changes keep writing to the current file.
            if (!string.Equals(f, Folder, StringComparison.OrdinalIgnoreCase) || !enabled)
                Close();
            Enabled = enabled;
            Folder = f;
            EverySeconds = Math.Clamp(everySeconds, 1, 3600);
            KeepDays = Math.Max(0, keepDays);
            // Resetting the throttle makes the next sample write at once.
            _nextRow = DateTime.MinValue;
            LastError = null;
        }
    }

    /// <summary>One row per interval across all sensors. Called once per
    /// sample, throttled separately via <see cref="_nextRow"/> so a short
    /// sample interval with a longer log interval still writes one row per
    /// log interval.</summary>
    public void OnSample(IReadOnlyDictionary<string, Sensor> sensors, DateTime now)
    {
        // This unlocked check is only a fast path; Enabled is checked again under the lock because
        // Configure may disable logging in between.
        if (!Enabled || now < _nextRow)
            return;
        lock (_gate)
        {
            if (!Enabled)
                return;
            if (!Allowed)
            {
                // Lost the license: no rows without Pro.
                Close();
                LastError = "CSV logging is part of TORMERO Pro";
                return;
            }
            // The 250 ms slack absorbs timer jitter: with 5 s, a row at 10:00:05.0 allows the next
            // one from 10:00:09.75. It is set before the write, so a failing write waits a full
            // interval before retrying.
            _nextRow = now.AddSeconds(EverySeconds).AddMilliseconds(-250);
            try
            {
                if (sensors.Count == 0)
                    return;
                var ids = sensors.Keys
                    .OrderBy(k => Sort(sensors[k]), StringComparer.OrdinalIgnoreCase)
                    .ThenBy(k => k, StringComparer.Ordinal)
                    .ToArray();
                // A new file starts when none is open, the day changed, or the sensor set differs.
                // _writer and _columns are always set and cleared together.
                if (_writer is null ||
                    now.Date != _fileDay ||
                    !_columns!.SequenceEqual(ids))
                    Open(sensors, ids, now);
                var row = new StringBuilder(now.ToString("yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture));
                foreach (var id in _columns!)
                {
                    row.Append(',');
                    // A missing or empty sensor still gets an empty cell so columns stay aligned
                    // with the header.
                    if (sensors.TryGetValue(id, out var s) && s.Series.Count > 0)
                        row.Append(s.Current.ToString("0.###", CultureInfo.InvariantCulture));
                }
                _writer!.WriteLine(row.ToString());
                RowsWritten++;
                LastError = null;
                // Pruning runs at most every 6 hours; the first row always prunes because
                // _lastPrune starts at MinValue.
                if (now - _lastPrune > TimeSpan.FromHours(6))
                {
                    _lastPrune = now;
                    Prune(now);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                LastError = ex.Message;
                Close();
            }
        }
    }

    // Human reading order: by group, then label;
    // the sensor id breaks exact ties so the column set is deterministic.
    private static string Sort(Sensor s) => s.Group + "\x01" + s.Label;

    private void Open(IReadOnlyDictionary<string, Sensor> sensors, string[] ids, DateTime now)
    {
        // The part number grows only when the same day's file is replaced; the loop below still
        // skips any name already on disk, so a reopen never appends.
        var rotate = _writer is not null && now.Date == _fileDay;
        Close();
        Directory.CreateDirectory(Folder);
        _fileDay = now.Date;
        _part = rotate ? _part + 1 : 1;
        string path;
        while (true)
        {
            path = Path.Combine(Folder,
                $"tormero-{now:yyyyMMdd}{(_part > 1 ? "-" + _part : "")}.csv");
            if (!File.Exists(path))
                break;
            _part++;
        }
        // CreateNew never overwrites. The BOM helps spreadsheet apps detect UTF-8, and AutoFlush
        // puts each row on disk as written.
        _writer = new StreamWriter(new FileStream(path, FileMode.CreateNew,
            FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete),
            new UTF8Encoding(true))
        { AutoFlush = true };
        _columns = ids;
        CurrentFile = path;
        var offsetNow = TimeZoneInfo.Local.GetUtcOffset(now);
        // TimeSpan formatting drops the sign, so it is added by hand, e.g. "time (UTC-05:00)".
        var header = new StringBuilder($"time (UTC{(offsetNow < TimeSpan.Zero ? "-" : "+")}{offsetNow:hh\\:mm})");
        foreach (var id in ids)
        {
            var s = sensors[id];
            header.Append(',').Append(Quote(string.IsNullOrEmpty(s.Unit)
                ? s.Label : s.Label + " [" + s.Unit + "]"));
        }
        _writer.WriteLine(header.ToString());
    }

    /// <summary>
    /// Quoted only when needed, with embedded quotes doubled: a"b becomes "a""b".
    /// </summary>
    private static string Quote(string v) =>
        v.IndexOfAny([',', '"', '\n', '\r']) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\"";

    /// <summary>Only our own tormero-*.csv files, dated by name; KeepDays 0 keeps everything.</summary>
    private void Prune(DateTime now)
    {
        if (KeepDays <= 0)
            return;
        try
        {
            var cutoff = now.Date.AddDays(-KeepDays);
            foreach (var f in Directory.GetFiles(Folder, "tormero-*.csv"))
            {
                var stem = Path.GetFileNameWithoutExtension(f);
                // "tormero-yyyyMMdd" is 16 characters with the date at offset 8; "-N" part
                // suffixes match too. A file dated exactly on the cutoff is kept, and the open
                // file is never deleted.
                if (stem.Length >= 16 &&
                    DateTime.TryParseExact(stem.Substring(8, 8), "yyyyMMdd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) &&
                    d < cutoff &&
                    !string.Equals(f, CurrentFile, StringComparison.OrdinalIgnoreCase))
                {
                    // Per-file failures are ignored so one locked file doesn't stop the rest.
                    try { File.Delete(f); } catch { }
                }
            }
        }
        catch { }
    }

    private void Close()
    {
        try { _writer?.Dispose(); } catch { }
        _writer = null;
        _columns = null;
    }

    public void Dispose()
    {
        lock (_gate)
            Close();
    }
}
