using System.Text.Json;
using Microsoft.Win32;
using Tormero.Core.Alerts;
using Tormero.Core.Fleet;
using Tormero.Core.Web;

namespace Tormero.Core.App;

public sealed class AppSettings
{
    public int SampleIntervalMs { get; set; } = 1000;
    public int HistoryPoints { get; set; } = 300;
    public int HistoryKeepDays { get; set; } = 30;
    /// <summary>
    /// Each instance gets its own copy of the defaults, so editing one never changes the shared
    /// table.
    /// </summary>
    public Dictionary<string, double> Thresholds { get; set; } = new(DefaultThresholds);

    /// <summary>
    /// The thresholds present when these settings were created or last applied defaults. A default that appears
    /// later is new software's own judgement, so it is applied once even to an existing install. A default the
    /// user deleted stays deleted.
    /// </summary>
    public List<string>? SeededThresholds { get; set; }
    public bool ShowAlertBalloons { get; set; } = true;
    public int AlertCooldownMinutes { get; set; } = 15;
    public AlertChannels AlertDelivery { get; set; } = new();
    public RemoteOptions Remote { get; set; } = new();
    public PolicySource Policy { get; set; } = new();

    public static readonly IReadOnlyDictionary<string, double> DefaultThresholds = new Dictionary<string, double>
    {
        ["cpu.pkg.temp"] = 90,
        ["cpu.tctl.temp"] = 90,
        ["thermal.zone.c"] = 90,
        ["gpu0.temp"] = 90,
        ["gpu0.hotspot"] = 100,
        ["gpu0.vram.pct"] = 95,
        ["disk0.temp"] = 60,
        ["cpu.load.total"] = 95,
        ["mem.used.pct"] = 95,
    };

    // Old sensor keys, dropped from loaded settings.
    private static readonly string[] RetiredThresholds = { "gpu.core.temp" };

    public string Theme { get; set; } = "auto"; // auto | light | dark
    public string Language { get; set; } = "auto"; // auto | en | el

    public bool MinimizeToTray { get; set; } = true;
    public bool StartMinimized { get; set; } = false;
    public bool StartWithWindows { get; set; } = false;
    public bool TrayStartupHintShown { get; set; } = false;
    public bool TrayCloseHintShown { get; set; } = false;

    /// <summary>Include detail the TUI inventory has always carried (motherboard model, per-stick RAM and GPU VRAM).</summary>
    public bool IncludeExtendedInventory { get; set; } = true;

    // Tray icon
    public string TraySensor { get; set; } = ""; // sensor key, "" = none

    // Overlay
    public bool OverlayEnabled { get; set; } = false;
    public List<string> OverlaySensors { get; set; } = new();
    public string OverlayCorner { get; set; } = "top-right"; // top-right | top-left | bottom-right | bottom-left
    public int OverlayOpacity { get; set; } = 85; // percent
    public bool OverlayClickThrough { get; set; } = true;

    // Logging
    public string CsvLogFolder { get; set; } = "";
    public int CsvLogEverySeconds { get; set; } = 5;
    public int CsvLogKeepDays { get; set; } = 30;
    public bool CsvLogEnabled { get; set; } = false;

    /// <summary>
    /// The data folder this process reads and writes. Resolved from the environment every time, because
    /// the override is a launch-time switch rather than a setting and a cached folder would leave the
    /// settings path stale if it ever changed mid-run.
    /// </summary>
    private static string Dir =>
        Environment.GetEnvironmentVariable("TORMERO_SETTINGS_DIR") is { Length: > 0 } directory
            ? directory
            : AppPaths.Root;
    public static string FilePath => Path.Combine(Dir, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath));
                if (loaded is not null)
                {
                    // Retired keys are dropped before seeding, so a renamed sensor cannot keep a
                    // stale threshold.
                    foreach (string retired in RetiredThresholds) loaded.Thresholds.Remove(retired);
                    // A file written before seeding existed has no list, so every default counts
                    // as new and is applied once.
                    loaded.SeededThresholds ??= new List<string>();
                    foreach (var seed in DefaultThresholds)
                    {
                        if (loaded.SeededThresholds.Contains(seed.Key)) continue;
                        // Recorded as seeded even when the user already set the key, so a value
                        // the user later deletes is not brought back.
                        loaded.SeededThresholds.Add(seed.Key);
                        // An existing user value always wins over the default.
                        if (!loaded.Thresholds.ContainsKey(seed.Key)) loaded.Thresholds[seed.Key] = seed.Value;
                    }
                    return loaded;
                }
            }
        }
        catch (Exception ex) { AppLog.Warn("settings unreadable, using defaults: " + ex.Message); return new AppSettings(); }
        // A missing or null file is replaced on disk with defaults; an unreadable one is left
        // as it is.
        var fresh = new AppSettings();
        fresh.Save();
        return fresh;
    }

    public bool Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch (Exception ex) { AppLog.Error("could not save settings", ex); return false; }
    }

    public void ResetToDefaults()
    {
        var d = new AppSettings();
        SampleIntervalMs = d.SampleIntervalMs;
        HistoryPoints = d.HistoryPoints;
        // Copied into a new dictionary so later edits leave the shared default table untouched.
        Thresholds = new Dictionary<string, double>(DefaultThresholds);
        // Marking every default as seeded keeps Load from re-adding any the user removes after a
        // reset.
        SeededThresholds = new List<string>(DefaultThresholds.Keys);
        ShowAlertBalloons = d.ShowAlertBalloons;
        AlertCooldownMinutes = d.AlertCooldownMinutes;
        Theme = d.Theme;
        MinimizeToTray = d.MinimizeToTray;
        StartMinimized = d.StartMinimized;
        StartWithWindows = d.StartWithWindows;
    }

    /// <summary>
    /// The per-user Run key starts the app at logon without elevation.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "TORMERO";

    /// <summary>Per-user autostart. No service, no elevation.</summary>
    public static bool ApplyStartWithWindows(bool enable, string exePath)
    {
        // A portable run must not write outside the portable folder.
        if (AppPaths.Portable) return !enable;
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            if (key is null) return false;
            // The path is quoted so a folder with spaces still launches.
            if (enable) key.SetValue(RunValue, "\"" + exePath + "\"");
            else key.DeleteValue(RunValue, throwOnMissingValue: false);
            return true;
        }
        catch (Exception ex) { AppLog.Error("could not update the run-at-logon entry", ex); return false; }
    }

    public static bool IsStartWithWindowsEnabled()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only the presence of the value is checked, not whether it points at this exe.
            return key?.GetValue(RunValue) is not null;
        }
        catch { return false; }
    }
}
