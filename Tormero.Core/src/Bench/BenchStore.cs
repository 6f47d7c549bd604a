using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Tormero.Core.App;

namespace Tormero.Core.Bench;

public sealed record StressSummary(
    string Verdict, int Minutes, double ElapsedSeconds,
    bool Cpu, int MemoryMb,
    long Units, long CpuErrors,
    long MemoryErrors, long MemoryPasses,
    string FirstError, List<string> Findings, List<StressSensor> Sensors);

/// <summary>One benchmark or stress run.</summary>
public sealed record BenchResult(
    string Id, string Kind, string Machine, string Cpu, string When,
    List<BenchScore> Scores, StressSummary Stress);

/// <summary>Saved runs as JSON files in the app data folder.</summary>
public sealed class BenchStore
{
    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    public string Folder { get; }

    /// <summary>
    /// Local time with invariant digits keeps ids matching SafeId on any culture. A second save in
    /// the same second with the same kind overwrites the first file.
    /// </summary>
    public static string NewId(string kind) =>
        DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + kind;

    public BenchStore(string? folder = null)
    {
        // An explicit folder wins, then a non-empty TORMERO_BENCH_DIR; an empty variable falls
        // through to the app data folder.
        Folder = folder
            ?? (Environment.GetEnvironmentVariable("TORMERO_BENCH_DIR") is { Length: > 0 } env ? env
            : Path.Combine(AppPaths.Root, "bench"));
    }

    public void Save(BenchResult r)
    {
        // Creating the folder here lets Save run before any other call.
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, r.Id + ".json"),
            JsonSerializer.Serialize(r, Json));
    }

    /// <summary>All saved runs, newest first. Unreadable files are skipped.</summary>
    public List<BenchResult> List()
    {
        if (!Directory.Exists(Folder)) return new List<BenchResult>();
        var found = new List<BenchResult>();
        foreach (var path in Directory.GetFiles(Folder, "*.json"))
        {
            if (!SafeId.IsMatch(Path.GetFileNameWithoutExtension(path))) continue;
            try
            {
                var r = JsonSerializer.Deserialize<BenchResult>(File.ReadAllText(path), Json);
                if (r is not null) found.Add(r);
            }
            catch
            {
                // a corrupt or foreign file must not break the list
            }
        }
        // Ordinal descending order on the fixed-width timestamp prefix gives newest first. Two
        // runs started in the same second differ only by kind.
        return found.OrderByDescending(r => r.Id, StringComparer.Ordinal).ToList();
    }

    public BenchResult? Load(string id)
    {
        // Corrupt JSON, an unreadable file and a missing file all come back as null, so callers
        // cannot tell them apart.
        if (!SafeId.IsMatch(id)) return null;
        string path = Path.Combine(Folder, id + ".json");
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<BenchResult>(File.ReadAllText(path), Json)
                : null;
        }
        catch
        {
            return null;
        }
    }

    public bool Delete(string id)
    {
        if (!SafeId.IsMatch(id)) return false;
        string path = Path.Combine(Folder, id + ".json");
        if (!File.Exists(path)) return false;
        File.Delete(path);
        return true;
    }

    /// <summary>The earlier plain benchmark on the same machine, for the
    /// delta view. Ids sort chronologically, so id order is run order.</summary>
    public BenchResult? Previous(BenchResult r) =>
        List().FirstOrDefault(x =>
            x.Kind == "bench" && x.Machine == r.Machine &&
            string.CompareOrdinal(x.Id, r.Id) < 0);

    /// <summary>
    /// Ids are a local timestamp plus kind, e.g. 20240131-142530-bench. Anything else is rejected
    /// by Load and Delete and skipped by List, so a caller-supplied id cannot reach a path outside
    /// Folder.
    /// </summary>
    static readonly Regex SafeId =
        new(@"^[0-9]{8}-[0-9]{6}-(bench|stress)$", RegexOptions.Compiled);
}
