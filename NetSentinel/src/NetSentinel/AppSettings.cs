using System.IO;
using System.Text.Json;

namespace NetSentinel;

/// <summary>
/// The user's choices, kept as JSON in the app's folder under LocalAppData. A missing or
/// unreadable file gives the defaults.
/// </summary>
public sealed class AppSettings
{
    static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NetSentinel", "settings.json");
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    // Interface
    public string Language { get; set; } = Localization.English;
    public bool ShowHostNames { get; set; } = true;

    // Alerts and notifications
    public bool NotifyNewActivity { get; set; } = true;
    public bool InAppToasts { get; set; } = true;
    public bool SystemNotifications { get; set; }
    public bool WarnUnsigned { get; set; }
    public bool BlockUnsigned { get; set; }
    /// <summary>Programs whose alert was already decided (blocked automatically or from a notification).</summary>
    public List<string> HandledUnsigned { get; set; } = new();

    // Lists
    public List<string> WhitelistPrograms { get; set; } = new();
    public List<string> WhitelistAddresses { get; set; } = new();
    public List<string> WhitelistApps { get; set; } = new();

    // Hardening (Pro)
    public bool HardenStack { get; set; }
    public bool BlockSpoofedSources { get; set; }
    public bool BlockIcmpExtra { get; set; }
    public bool BlockManagementFromInternet { get; set; }
    public bool BlockRiskyEgress { get; set; }
    public bool FirewallLogging { get; set; }
    public bool BlockDoT { get; set; }
    public bool LockDns { get; set; }
    /// <summary>Comma- or space-separated resolver addresses allowed when DNS is locked or DoT blocked.</summary>
    public string DnsResolvers { get; set; } = string.Empty;
    public bool DetectPortScans { get; set; } = true;
    public bool AutoBanScanners { get; set; }
    public bool BruteForceProtection { get; set; }
    /// <summary>Banned address -> UTC expiry.</summary>
    public Dictionary<string, DateTime> ScanBans { get; set; } = new();

    // Activity log on disk (Pro)
    public bool LogEnabled { get; set; }
    public int LogRetentionDays { get; set; } = 30;

    // AI (Pro)
    public bool AiEnabled { get; set; }
    public string AiProvider { get; set; } = "deepseek";
    /// <summary>Empty means the provider's default model.</summary>
    public string AiModel { get; set; } = string.Empty;
    /// <summary>The provider key, encrypted by ApiKeyStore.</summary>
    public string AiKeyProtected { get; set; } = string.Empty;

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        { TrayNotifier.Log("settings unreadable: " + ex.Message); }
        return new();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { TrayNotifier.Log("settings not saved: " + ex.Message); }
    }
}
