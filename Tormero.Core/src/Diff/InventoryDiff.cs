using System.Text.Json;

namespace Tormero.Core.Diff;

/// <summary>One row that differs between two inventories.</summary>
/// <param name="Path">Where the row sits, "Section / Sub / Row"; a note's path is its section's.</param>
public sealed record Change(ChangeKind Kind, string Path, string? OldValue, string? NewValue);

/// <summary>
/// What changed between two inventories of a machine, row by row. Rows are matched on their path;
/// a path that repeats within an inventory (two sticks of the same memory, two notes) is matched
/// by its order of appearance.
/// </summary>
public sealed class InventoryDiff
{
    /// <summary>Changed and removed rows in the older inventory's order, then the added ones.</summary>
    public List<Change> Changes { get; } = new();
    public int Changed => Changes.Count(c => c.Kind == ChangeKind.Changed);
    public int Added => Changes.Count(c => c.Kind == ChangeKind.Added);
    public int Removed => Changes.Count(c => c.Kind == ChangeKind.Removed);
    public bool Any => Changes.Count > 0;

    /// <summary>Compares <paramref name="before"/> with <paramref name="after"/>.</summary>
    public static InventoryDiff Compare(Inventory before, Inventory after)
    {
        var d = new InventoryDiff();
        var a = Rows(before);
        var b = Rows(after);
        foreach (var (key, (path, value)) in a)
        {
            if (!b.TryGetValue(key, out var now)) d.Changes.Add(new Change(ChangeKind.Removed, path, value, null));
            else if (!string.Equals(value, now.Value, StringComparison.Ordinal))
                d.Changes.Add(new Change(ChangeKind.Changed, path, value, now.Value));
        }
        foreach (var (key, (path, value)) in b)
            if (!a.ContainsKey(key)) d.Changes.Add(new Change(ChangeKind.Added, path, null, value));
        return d;
    }

    /// <summary>Every row of an inventory keyed on path and occurrence, in the order written.</summary>
    private static Dictionary<string, (string Path, string? Value)> Rows(Inventory inv)
    {
        var rows = new Dictionary<string, (string, string?)>(StringComparer.Ordinal);
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        void Put(string path, string? value)
        {
            int n = seen[path] = seen.GetValueOrDefault(path) + 1;
            rows[path + "\0" + n] = (path, value);
        }
        void Walk(Section s, string path)
        {
            foreach (var e in s.Entries) Put(e.Title is null ? path : path + " / " + e.Title, e.Value);
            foreach (var c in s.Sections) Walk(c, path + " / " + c.Title);
        }
        foreach (var s in inv.Sections) Walk(s, s.Title);
        return rows;
    }

    /// <summary>Sections whose rows are a moment's state (readings, processes, connections), not
    /// the machine's make-up.</summary>
    private static readonly string[] VolatileSections =
    [
        "Live readings", "Live timings", "Process list", "Current TCP connections",
        "Environment variables", "Attributes",
    ];

    /// <summary>Rows that change from one scan to the next on the same hardware.</summary>
    private static readonly string[] VolatileRows =
    [
        "Uptime", "Last boot", "Available", "In use", "Used", "Free", "Swap", "Commit limit (virtual)",
        "Page file", "Buffers / cache", "Current clock", "Core clock", "Memory clock", "Core voltage",
        "Voltage", "Temperature", "Memory temperature", "Load", "Power", "Fan", "Fan speed",
        "VRAM in use", "Charge", "State", "Cycle count", "Power-on hours", "Power cycles",
        "Total read", "Total written", "Unsafe shutdowns", "Signal", "Link rate", "Sessions",
        "DHCP lease expires", "Memory usage", "Peak memory usage", "Process ID",
    ];

    /// <summary>True when the row at <paramref name="path"/> is a reading or a count that moves on
    /// its own, so a change in it is no change to the machine.</summary>
    public static bool IsVolatile(string path)
    {
        // Titles may hold " / " themselves ("Buffers / cache"), so whole titles are matched at
        // the path's segment boundaries rather than splitting it.
        path = " / " + path + " / ";
        return VolatileSections.Any(s => path.Contains(" / " + s + " / ", StringComparison.Ordinal))
            || VolatileRows.Any(r => path.EndsWith(" / " + r + " / ", StringComparison.Ordinal));
    }

    private static readonly JsonSerializerOptions Read = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Reads an inventory JSON file (camelCase or PascalCase). Throws
    /// <see cref="FileNotFoundException"/> when it is missing and <see cref="InvalidDataException"/>
    /// when it holds no inventory.</summary>
    public static Inventory Load(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<Inventory>(File.ReadAllText(path), Read)
                   ?? throw new InvalidDataException("the file holds no inventory");
        }
        catch (JsonException e) { throw new InvalidDataException("the file is not an inventory (JSON): " + e.Message); }
    }
}
