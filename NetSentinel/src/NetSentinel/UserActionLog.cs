/*
 * Keeps a JSON file in local app data of rule changes made by clicks, capped at the newest 5000.
 * Each change is also mirrored as an audit line in the activity log. Record reloads the whole
 * file, appends, trims and rewrites it under one lock. Load yields an empty list when the file is
 * missing or unreadable.
 */
using System.IO;
using System.Text.Json;

namespace NetSentinel;

/// A rule change made because of a click, recorded locally: kind, target, time and
/// where the alert lived.
public sealed record UserAction(DateTime Time, string Kind, string Target, string Source);

public static class UserActionLog
{
    static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "NetSentinel", "user-actions.json");
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    const int Limit = 5000;
    static readonly object Gate = new();

    public static void Record(string kind, string target, string source)
    {
        // One lock around load-append-write, so two writers don't drop an entry.
        lock (Gate)
        {
            var actions = Load();
            actions.Add(new UserAction(DateTime.Now, kind, target, source));
            // With 5001 entries this removes only index 0, the oldest.
            if (actions.Count > Limit) actions.RemoveRange(0, actions.Count - Limit);

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // A failed write is logged and swallowed; the audit line below is still written.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(actions, Options));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { TrayNotifier.Log("user action not saved: " + ex.Message); }
        }

        // Written outside the lock, so the activity log call does not hold Gate.
        ActivityLog.Write("audit", "INFO", $"{kind} {target} source={source}");
    }

    public static List<UserAction> Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<List<UserAction>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        { TrayNotifier.Log("user actions unreadable: " + ex.Message); }
        // After an unreadable file, the next Record rewrites it holding only the new entry.
        return new();
    }
}
