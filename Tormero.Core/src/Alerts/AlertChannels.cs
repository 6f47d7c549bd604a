using System.Security.Cryptography;
using System.Text;

namespace Tormero.Core.Alerts;

/// <summary>
/// Where the alert worker sends a fired alert, besides the tray balloon. Every channel rides on the check the
/// user configured for a sensor, nothing is monitored that they did not ask for, and a channel can be off while
/// its settings sit unchanged.
/// </summary>
public sealed class AlertChannels
{
    public bool EmailOn { get; set; }
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 587;
    public bool SmtpTls { get; set; } = true;
    public string SmtpUser { get; set; } = "";
    /// <summary>Sealed at rest on Windows. Empty for an open relay.</summary>
    public string SmtpPassword { get; set; } = "";
    public string MailFrom { get; set; } = "";
    public string MailTo { get; set; } = "";

    public bool WebhookOn { get; set; }
    public string WebhookUrl { get; set; } = "";

    public bool DiscordOn { get; set; }
    /// <summary>A Discord channel webhook.</summary>
    public string DiscordWebhook { get; set; } = "";

    public bool TelegramOn { get; set; }
    public string TelegramToken { get; set; } = "";
    public string TelegramChatId { get; set; } = "";

    public bool SyslogOn { get; set; }
    public bool SyslogTcp { get; set; }
    public string SyslogHost { get; set; } = "";
    public int SyslogPort { get; set; } = 514;

    /// <summary>
    /// True when at least one channel is on, whatever its settings.
    /// </summary>
    public bool AnyOn => EmailOn || WebhookOn || DiscordOn || TelegramOn || SyslogOn;

    /// <summary>
    /// A shallow copy; every member is a value or a string, so the copy shares nothing mutable.
    /// </summary>
    public AlertChannels Clone() => (AlertChannels)MemberwiseClone();
}

/// <summary>
/// Seals a credential the user types so it is not left on disk in plain text. DPAPI, scoped to the current
/// user. Off Windows the stored value is the plaintext, since there is no store to seal it with.
/// </summary>
public static class Secret
{
    /// <summary>
    /// The prefix tells a sealed value from a plaintext one stored by an older run or off Windows.
    /// </summary>
    private const string Prefix = "dpapi:";

    public static string Protect(string plain)
    {
        // An empty value stays empty, and off Windows the plaintext is stored as is.
        if (plain.Length == 0 || !OperatingSystem.IsWindows()) return plain;
        try
        {
            byte[] sealed_ = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser);
            return Prefix + Convert.ToBase64String(sealed_);
        }
        catch { return plain; }
    }

    public static string Reveal(string stored)
    {
        // A value without the prefix is returned unchanged, so plaintext settings keep working.
        if (!stored.StartsWith(Prefix, StringComparison.Ordinal) || !OperatingSystem.IsWindows()) return stored;
        try
        {
            byte[] clear = ProtectedData.Unprotect(Convert.FromBase64String(stored[Prefix.Length..]), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(clear);
        }
        catch { return ""; }
    }
}
