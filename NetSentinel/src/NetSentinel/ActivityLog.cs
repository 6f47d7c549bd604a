using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace NetSentinel;

public static class ActivityLog
    {
    private static readonly UTF8Encoding Utf8 = new(false);
    private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NetSentinel", "logs");
    private static readonly string Archive = Path.Combine(Root, "archive");
    private static readonly Regex FileName = new(@"^tormero-(\d{4}-\d{2}-\d{2})\.log$", RegexOptions.Compiled);
    private static readonly Regex LineStart = new(@"^(\d{4}-\d{2}-\d{2}) \d{2}:\d{2}:\d{2} ", RegexOptions.Compiled);
    private static BlockingCollection<string> Queue = new();
    private static readonly object Gate = new();
    private static Thread? _writer;
    private static volatile bool _enabled;

    /// <summary>Column header of every daily file, so it stays readable on its own.</summary>
    public const string Fields = "date time level category message";

    public static string Folder { get { return Root; } }

    public static bool Enabled { get { return _enabled; } }

    public static void Start(int retentionDays)
        {
        lock (Gate)
            {
            if (_enabled) return;
            // Maintenance runs before the writer thread exists, so nothing appends to a day file
            // while it is being split, archived or deleted.
            Maintain(retentionDays);
            // Stop completes the queue for good, so a start after a stop writes through a new one.
            var queue = Queue.IsAddingCompleted ? Queue = new() : Queue;
            _enabled = true;
            _writer = new Thread(() => WriteLoop(queue)) { IsBackground = true, Name = "Tormero activity log" };
            _writer.Start();
            }
        // Called outside the lock; Write itself only checks the flag and queues, so it must come
        // after _enabled is set.
        Write("system", "INFO", "start version=" + Version() + " log=on");
        }

    public static void Stop()
        {
        // Make sure it really ends up on disk.
        lock (Gate)
            {
            if (!_enabled) return;
            // Queued before CompleteAdding so the stop event is still accepted and drained by the
            // writer before it exits.
            Write("system", "INFO", "stop");
            _enabled = false;
            Queue.CompleteAdding();
            // The wait is bounded at three seconds; anything still queued after that is not
            // guaranteed to reach disk.
            _writer?.Join(TimeSpan.FromSeconds(3));
            _writer = null;
            }
        }

    public static void Write(string category, string level, string message)
        {
        // Between Stop and the next Start the queue is completed and takes nothing.
        if (!_enabled || Queue.IsAddingCompleted) return;
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {category} {Clean(message)}";
        try
            {
            Queue.Add(line);
            }
        catch (InvalidOperationException)
            {
            // Stopped between the check and the add.
            }
        }

    /// <summary>Daily files and archives together, oldest first.</summary>
    public static IEnumerable<(DateTime stamp, string category, string message)> Read(DateTime from, DateTime to)
        {
        foreach (var path in DayFiles().OrderBy(p => p, StringComparer.Ordinal))
            {
            // The date in the file name is enough to skip whole days without opening them.
            var day = DayOf(path);
            // A day file may hold rows from a neighbouring day, so the name only rules out days
            // wholly outside the range; each row is still checked.
            if (day.Date > to.Date || day.Date.AddDays(1) <= from.Date) continue;
            foreach (var line in LinesOf(path))
                {
                // Nineteen timestamp characters plus a space is the least a data row can have;
                // header lines start with '#'.
                if (line.Length < 20 || line[0] == '#') continue;
                if (!DateTime.TryParseExact(line.Substring(0, 19), "yyyy-MM-dd HH:mm:ss",
                        null, System.Globalization.DateTimeStyles.None, out var stamp)) continue;
                if (stamp < from || stamp > to) continue;
                var rest = line[20..];
                var firstSpace = rest.IndexOf(' ');
                if (firstSpace < 0) continue;
                var afterLevel = rest[(firstSpace + 1)..];
                var secondSpace = afterLevel.IndexOf(' ');
                yield return (stamp, secondSpace < 0 ? afterLevel : afterLevel[..secondSpace],
                              secondSpace < 0 ? string.Empty : afterLevel[(secondSpace + 1)..]);
                }
            }
        }

    // Each writer drains the queue it was started with, even after a later Start replaces it.
    private static void WriteLoop(BlockingCollection<string> queue)
        {
        var block = new StringBuilder();
        foreach (var first in queue.GetConsumingEnumerable())
            {
            // One event per disk write is the worst pattern on USB storage; take
            // whatever else is already waiting and write it in one go.
            block.Clear();
            block.AppendLine(first);
            // Each batch holds at most 200 lines: the first blocking take plus up to 199 already
            // waiting.
            for (var i = 1; i < 200 && queue.TryTake(out var next); i++) block.AppendLine(next);
            try
                {
                Directory.CreateDirectory(Root);
                foreach (var part in SplitByDay(block.ToString()))
                    {
                    var path = Path.Combine(Root, "tormero-" + part.Key + ".log");
                    // A new day starts with a small header so a day file stays
                    // self-describing even outside this app.
                    if (!File.Exists(path)) File.WriteAllText(path, Header(), Utf8);
                    File.AppendAllText(path, part.Value, Utf8);
                    }
                }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                // The log never takes the app down. Remember why and carry on.
                TrayNotifier.Log("activity log write: " + e.Message);
                }
            }
        }

    private static IEnumerable<KeyValuePair<string, string>> SplitByDay(string text)
        {
        // Events near midnight or after the clock jumps can carry another date.
        var groups = new Dictionary<string, StringBuilder>();
        foreach (var line in text.Split('\n'))
            {
            // The trailing empty piece after the last newline is dropped here, as is any line too
            // short to carry a date.
            if (line.Length < 10) continue;
            // The first ten characters are the yyyy-MM-dd date written by Write, so each row lands
            // in the file of its own date.
            var day = line[..10];
            if (!groups.TryGetValue(day, out var sb)) groups[day] = sb = new StringBuilder();
            sb.Append(line).Append('\n');
            }
        return groups.Select(g => new KeyValuePair<string, string>(g.Key, g.Value.ToString()));
        }

    private static string Header()
        {
        return "#Software: Tormero\n" +
               "#Version: " + Version() + "\n" +
               $"#Date: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n" +
               "#Fields: " + Fields + "\n";
        }

    // ── History, archiving and retention ──

    public static void Maintain(int retentionDays)
        {
        try
            {
            Directory.CreateDirectory(Archive);
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            // Only the plain day files; the archives are already sealed.
            foreach (var path in DayFiles().Where(p => !p.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)))
                {
                var day = DayOf(path);
                var dayKey = day.ToString("yyyy-MM-dd");
                // Each row keeps its own date. A file whose rows disagree with its
                // name (clock jumps, manual edits) is sealed as a complete record —
                // never decompressed and appended into.
                var inOrder = new List<string>();
                var odd = new List<string>();
                foreach (var line in LinesOf(path))
                    {
                    var stamp = LineStart.Match(line);
                    // Lines without a leading timestamp (the '#' header) count as in order, so the
                    // header travels into the day archive with its rows.
                    if (stamp.Success && stamp.Groups[1].Value != dayKey) odd.Add(line);
                    else inOrder.Add(line);
                    }
                if (odd.Count > 0)
                    {
                    // The time suffix keeps a second sealing of the same day within one run from
                    // reusing an earlier name, except within the same second.
                    var at = DateTime.Now.ToString("HHmmss");
                    WriteArchive(Path.Combine(Archive, $"tormero-{dayKey}.inconsistent-{at}.log.gz"), odd);
                    }
                if (dayKey == today)
                    {
                    // The day still being written to is never moved or compressed.
                    if (odd.Count > 0) File.WriteAllLines(path, inOrder, Utf8);
                    continue;
                    }
                // File.Create replaces any existing archive for this day. Only the rows matching
                // the file name go here.
                WriteArchive(Path.Combine(Archive, "tormero-" + dayKey + ".log.gz"), inOrder);
                File.Delete(path);
                }
            // Expiry runs on every start, not only on the day rollover.
            var cutoff = DateTime.Today.AddDays(-retentionDays);
            foreach (var path in Directory.EnumerateFiles(Archive))
                {
                var name = Path.GetFileName(path);
                // Matches both plain and inconsistent archives, so both expire by the day in their
                // name.
                var m = Regex.Match(name, @"^tormero-(\d{4}-\d{2}-\d{2})");
                if (m.Success && DateTime.TryParse(m.Groups[1].Value, out var day) && day < cutoff) File.Delete(path);
                }
            }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            TrayNotifier.Log("activity log maintenance: " + e.Message);
            }
        }

    private static void WriteArchive(string path, IEnumerable<string> lines)
        {
        using var file = File.Create(path);
        using var gz = new GZipStream(file, CompressionLevel.Optimal);
        using var writer = new StreamWriter(gz, Utf8);
        foreach (var line in lines) writer.WriteLine(line);
        }

    private static IEnumerable<string> LinesOf(string path)
        {
        if (path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase))
            {
            using var file = File.OpenRead(path);
            using var gz = new GZipStream(file, CompressionMode.Decompress);
            using var reader = new StreamReader(gz, Utf8);
            while (reader.ReadLine() is { } line) yield return line;
            yield break;
            }
        foreach (var line in File.ReadLines(path, Utf8)) yield return line;
        }

    private static IEnumerable<string> DayFiles()
        {
        if (!Directory.Exists(Root)) return Enumerable.Empty<string>();
        // The stricter regex filters what the wildcard lets through, such as names with extra text
        // after the date.
        return Directory.EnumerateFiles(Root, "tormero-*.log").Where(p => FileName.IsMatch(Path.GetFileName(p)))
            .Concat(Directory.Exists(Archive) ? Directory.EnumerateFiles(Archive, "tormero-*.log.gz").Where(p => Regex.IsMatch(Path.GetFileName(p), @"^tormero-\d{4}-\d{2}-\d{2}\.(inconsistent-\d{6}\.)?log\.gz$")) : Enumerable.Empty<string>());
        }

    private static DateTime DayOf(string path)
        {
        var m = Regex.Match(Path.GetFileName(path), @"^tormero-(\d{4}-\d{2}-\d{2})");
        // A name that fails to parse yields MinValue, which sorts such a file before every real
        // day.
        return DateTime.TryParse(m.Groups[1].Value, out var d) ? d : DateTime.MinValue;
        }

    private static string Clean(string message)
        {
        // One event is one line: a stray newline would break the columns.
        return message.Replace('\r', ' ').Replace('\n', ' ').Trim();
        }

    private static string Version()
        {
        // Three parts (major.minor.build); "1.0" when the assembly carries no version.
        return Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0";
        }
    }
