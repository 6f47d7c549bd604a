using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Tormero.Core.App;

namespace Tormero.Core.Diff;

/// <summary>
/// Saved system snapshots: named, timestamped copies of the inventory JSON, so two points in
/// time can be diffed later - today's box against last month's, or against an "out of the box"
/// baseline. Stored one-per-file next to the rest of the app data; a file can also be imported
/// back, and a reader can label it.
/// </summary>
public sealed class SnapshotStore
{
    /// <summary>Where snapshots live - the app's data folder, or TORMERO_SNAPSHOT_DIR (tests use it).</summary>
    public string Folder { get; }

    private readonly object _gate = new();

    public SnapshotStore(string? folder = null)
    {
        // An explicit folder wins; the variable is used only when it is set and non-empty.
        Folder = folder ?? (Environment.GetEnvironmentVariable("TORMERO_SNAPSHOT_DIR") is { Length: > 0 } d
            ? d
            : Path.Combine(AppPaths.Root, "snapshots"));
    }

    /// <summary>All snapshots, newest first - the `.json` files (never `labels.json`),
    /// skipping any that fail to read.</summary>
    public List<Info> List()
    {
        lock (_gate)
        {
            if (!Directory.Exists(Folder)) return [];
            var labels = Labels();
            var list = new List<Info>();
            foreach (var path in Directory.GetFiles(Folder, "*.json"))
            {
                var name = Path.GetFileName(path);
                if (!SafeName.IsMatch(name)) continue;
                string machine = "", taken = "";
                try
                {
                    using var stream = File.OpenRead(path);
                    using var doc = JsonDocument.Parse(stream);
                    machine = Str(doc.RootElement, "machine");
                    taken = Str(doc.RootElement, "generatedLocal");
                }
                catch { continue; }
                labels.TryGetValue(name, out var meta);
                list.Add(new Info(name, meta?.Text ?? "", machine, taken, new FileInfo(path).Length,
                    meta?.Imported ?? false));
            }
            // Ordinal descending order on the name is newest first because the stamp is
            // fixed-width digits; a same-second suffix sorts after its base name, so
            // "20240101-120000-2.json" lists above "20240101-120000.json".
            return list.OrderByDescending(i => i.Name, StringComparer.Ordinal).ToList();
        }
    }

    /// <summary>
    /// Property names match case-insensitively. A missing or non-string value gives "", so an
    /// inventory without "machine" still lists.
    /// </summary>
    private static string Str(JsonElement e, string name)
    {
        foreach (var p in e.EnumerateObject())
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                return p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : "";
        return "";
    }

    /// <summary>Save a snapshot: the inventory becomes `{timestamp}.json` (yyyyMMdd-HHmmss,
    /// suffixed if one already exists that second), the label its sidecar entry. Returns the
    /// saved file name.</summary>
    public string Save(Inventory inv, string label, bool imported = false)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(Folder);
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            var file = stamp + ".json";
            // Saves within the same second get "-2", "-3" and so on, rather than overwriting an
            // earlier snapshot.
            for (int i = 2; File.Exists(Path.Combine(Folder, file)); i++) file = $"{stamp}-{i}.json";
            // The snapshot file is written before its label entry, so a failure in between leaves
            // an unlabelled snapshot that List still shows.
            File.WriteAllText(Path.Combine(Folder, file), JsonSerializer.Serialize(inv, Write));
            var labels = Labels();
            labels[file] = new Label(Clean(label), imported);
            SaveLabels(labels);
            return file;
        }
    }

    /// <summary>Import a TORMERO inventory JSON as a labelled snapshot. Throws
    /// <see cref="InvalidDataException"/> when the text isn't one; a missing label falls back to
    /// the inventory's machine name.</summary>
    public string Import(string json, string label)
    {
        Inventory? inv;
        try
        {
            inv = JsonSerializer.Deserialize<Inventory>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException) { inv = null; }
        // Valid JSON is rejected unless it names TORMERO as the tool and has at least one section.
        if (inv == null || inv.Sections.Count == 0
            || !string.Equals(inv.Tool, "TORMERO", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("that file is not a TORMERO inventory export (JSON)");
        // A blank label falls back to the inventory's machine name; Save cleans whichever label is
        // used.
        return Save(inv, string.IsNullOrWhiteSpace(label) ? inv.Machine : label, imported: true);
    }

    /// <summary>Load a snapshot for diffing. Throws <see cref="FileNotFoundException"/> if it
    /// doesn't exist (or the name is malformed).</summary>
    public Inventory Load(string name)
    {
        // Load does not take the lock; a malformed name surfaces as FileNotFoundException, just
        // like a missing file.
        if (!SafeName.IsMatch(name)) throw new FileNotFoundException("no such snapshot");
        return InventoryDiff.Load(Path.Combine(Folder, name));
    }

    public bool Delete(string name)
    {
        lock (_gate)
        {
            if (!SafeName.IsMatch(name)) return false;
            var path = Path.Combine(Folder, name);
            if (!File.Exists(path)) return false;
            File.Delete(path);
            var labels = Labels();
            // The sidecar is only rewritten when it actually held an entry for this name.
            if (labels.Remove(name)) SaveLabels(labels);
            return true;
        }
    }

    /// <summary>Set (or clear) a snapshot's label. Throws if it doesn't exist.</summary>
    public void Rename(string name, string label)
    {
        lock (_gate)
        {
            if (!SafeName.IsMatch(name) || !File.Exists(Path.Combine(Folder, name)))
                throw new FileNotFoundException("no such snapshot");
            var labels = Labels();
            // Relabelling keeps the imported flag; a name with no sidecar entry counts as not
            // imported.
            labels[name] = new Label(Clean(label), labels.TryGetValue(name, out var m) && m.Imported);
            SaveLabels(labels);
        }
    }

    /// <summary>
    /// A null label becomes empty. Otherwise it is trimmed, stripped of control characters, then
    /// cut to 80 characters, so a label may end with whitespace left by the cut.
    /// </summary>
    private static string Clean(string s)
        => s is null ? "" : new string(s.Trim().Where(c => !char.IsControl(c)).Take(80).ToArray());

    /// <summary>File name → label / imported, from `labels.json` in the folder. Accepts the older
    /// flat name→label form so nothing breaks if one slipped in.</summary>
    private Dictionary<string, Label> Labels()
    {
        try
        {
            var raw = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
                File.ReadAllText(Path.Combine(Folder, "labels.json")));
            var d = new Dictionary<string, Label>(StringComparer.Ordinal);
            // A plain string value is the flat name-to-label form and always reads as not
            // imported.
            foreach (var (k, e) in raw ?? [])
                d[k] = e.ValueKind == JsonValueKind.String
                    ? new Label(e.GetString() ?? "", false)
                    : new Label(e.TryGetProperty("label", out var t) ? (t.GetString() ?? "") : "",
                        e.TryGetProperty("imported", out var i) && i.ValueKind == JsonValueKind.True);
            return d;
        }
        catch { return new Dictionary<string, Label>(StringComparer.Ordinal); }
    }

    private void SaveLabels(Dictionary<string, Label> labels)
        => File.WriteAllText(Path.Combine(Folder, "labels.json"),
            JsonSerializer.Serialize(
                labels.ToDictionary(kv => kv.Key, kv => new { label = kv.Value.Text, imported = kv.Value.Imported }),
                new JsonSerializerOptions { WriteIndented = true }));

    private static readonly JsonSerializerOptions Write = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Every public entry point checks names against this pattern, so only stamp-shaped names ever
    /// reach Path.Combine; "labels.json", paths with separators and ".." are all rejected, and List
    /// never shows the sidecar.
    /// </summary>
    private static readonly Regex SafeName = new(@"^[0-9]{8}-[0-9]{6}(-[0-9]+)?\.json$", RegexOptions.Compiled);

    /// <param name="Taken">The local time the snapshot was taken (from the inventory).</param>
    /// <param name="Imported">Came from a JSON file rather than being captured on this machine.</param>
    public sealed record Info(string Name, string Label, string Machine, string Taken, long Size,
        bool Imported);

    private sealed record Label(string Text, bool Imported);
}
