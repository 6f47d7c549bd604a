/*
 * Holds the user's telemetry preferences, install id and send history, stored as indented JSON in
 * telemetry.json under the app root or TORMERO_TELEMETRY_DIR. Load reads the file and guarantees
 * an install id, writing the file back when it has to create one. Save rewrites the whole object.
 * ChoiceMade only reports whether a choice was recorded. Enabled, Endpoint and the LastSent and
 * LastAttempt strings are what TelemetrySchedule.Evaluate reads.
 */
using System.Text.Json.Serialization;
using Tormero.Core.App;
using System.Security.Cryptography;

namespace Tormero.Core.Telemetry;

public sealed class TelemetrySettings
{
    public const string DefaultEndpoint = "https://api.example/v1/telemetry";
    public const string UpdateCheckUrl = "https://api.example/v1/update/check";
    public bool Chosen { get; set; } = false;
    public bool Enabled { get; set; } = true;
    public string InstallId { get; set; } = "";
    public string Endpoint { get; set; } = DefaultEndpoint;

    /// <summary>
    /// These hold round-trip date strings; values that cannot be parsed are treated as absent when
    /// the schedule is evaluated.
    /// </summary>
    public string? LastSentUtc { get; set; }
    public string? LastSentVersion { get; set; }
    public string? LastAttemptUtc { get; set; }
    public bool PolicyCollect { get; set; } = true;
    public int PolicyIntervalDays { get; set; } = TelemetrySchedule.DefaultIntervalDays;

    const string FileName = "telemetry.json";

    /// <summary>
    /// A non-empty TORMERO_TELEMETRY_DIR replaces the app root as the folder for the file.
    /// </summary>
    private static string Dir => Environment.GetEnvironmentVariable("TORMERO_TELEMETRY_DIR") is { Length: > 0 } e ? e : AppPaths.Root;
    private static string FilePath => Path.Combine(Dir, FileName);


    public static TelemetrySettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                if (System.Text.Json.JsonSerializer.Deserialize<TelemetrySettings>(File.ReadAllText(FilePath)) is { } s)
                {
                    // A file without an InstallId gets a new GUID that is saved immediately, so
                    // later loads return the same id.
                    if (string.IsNullOrWhiteSpace(s.InstallId)) { s.InstallId = Guid.NewGuid().ToString(); s.Save(); }
                    return s;
                }
        }
        catch { }
        // Reached when the file is missing, deserializes to null, or reading or parsing throws;
        // new defaults with a fresh id are written over whatever was there.
        var d = new TelemetrySettings { InstallId = Guid.NewGuid().ToString() };
        d.Save();
        return d;
    }

    public void Save()
    {
        // The folder is created first because it may not exist yet; any exception from either step
        // is caught and ignored.
        try { Directory.CreateDirectory(Dir); File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions { WriteIndented = true })); }
        catch { }
    }

    /// <summary>
    /// A one-property probe type means only Chosen is read. Unlike Load, this never creates an id
    /// or writes the file, and a missing file or JSON null gives false.
    /// </summary>
    public static bool ChoiceMade()
    {
        if (!File.Exists(FilePath)) return false;
        return System.Text.Json.JsonSerializer.Deserialize<ChoiceProbe>(File.ReadAllText(FilePath))?.Chosen ?? false;
    }
    private sealed class ChoiceProbe { public bool Chosen { get; set; } }
}
