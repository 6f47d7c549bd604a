using System.IO;
using System.Text.Json;

namespace NetSentinel.Map;

// Last "Carica" results persisted to disk, so the world map comes back with
// the previous session's data instead of starting empty.
// Best effort, never fatal - a corrupt or unreadable file simply leaves the
// map empty.
public static class MapHistoryStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = false };
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "NetSentinel", "map-history.json");

    public static List<MapEvent> Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return [];
            }
            // A file holding the JSON literal null deserializes to null and is treated as an empty
            // history.
            var entries = JsonSerializer.Deserialize<List<MapHistoryEntry>>(File.ReadAllText(FilePath), Options) ?? [];
            // Newest first whatever order the file holds, so the map list opens with the latest
            // event at the top.
            return [.. entries.OrderByDescending(e => e.Time)
                .Select(e => new MapEvent(e.Time, e.App, e.Ip, e.Port, e.Country, e.Iso, e.Inbound))];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or NotSupportedException)
        {
            TrayNotifier.Log($"map history not loaded: {ex.Message}");
            return [];
        }
    }

    public static void Save(IEnumerable<MapEvent> events)
    {
        try
        {
            // GetDirectoryName cannot return null here because the path always ends in a folder
            // plus file name.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var entries = events.Select(e =>
                new MapHistoryEntry(e.Time, e.App, e.Ip, e.Port, e.Country, e.Iso, e.Inbound));
            // Overwrites the whole file each time: the saved history is exactly the events passed
            // in, with nothing merged from earlier saves.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(entries, Options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TrayNotifier.Log($"map history not saved: {ex.Message}");
        }
    }
}
