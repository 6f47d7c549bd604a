using System.Text.Json;
using Tormero.Core.App;

namespace Tormero.Core.Reports;

/// <summary>
/// Who generated a report — the shop's own name/contact and logo, stamped onto the
/// customer's report in place of Tormero. The logo is kept as a data URI.
///
/// Stored once in a small JSON file; an empty/absent file means
/// "leave the report unbranded".
/// </summary>
public sealed class Branding
{
    /// <summary>Shop/business name shown on the report in place of Tormero. Empty = keep Tormero.</summary>
    public string ShopName { get; set; } = "";

    /// <summary>Shop contact line (phone / email / address). Empty = contact omitted.</summary>
    public string Contact { get; set; } = "";

    /// <summary>Logo as a <c>data:image/png|jpeg|svg+xml;base64,…</c> URI. Empty = no logo.</summary>
    public string Logo { get; set; } = "";

    /// <summary>The file branding is persisted to — <c>branding.json</c> in the settings folder
    /// (<c>TORMERO_SETTINGS_DIR</c> when set, otherwise the app root).</summary>
    public static string FilePath
    {
        get
        {
            // Read on every access, so a change to the variable moves later loads and saves.
            string? dir = Environment.GetEnvironmentVariable("TORMERO_SETTINGS_DIR");
            return Path.Combine(!string.IsNullOrEmpty(dir) ? dir : AppPaths.Root, "branding.json");
        }
    }

    public static Branding Load()
    {
        try
        {
            // A missing file, unreadable file or bad JSON all come back as an empty Branding,
            // which leaves the report unbranded.
            return JsonSerializer.Deserialize<Branding>(File.ReadAllText(FilePath))
                   ?? new Branding();
        }
        catch
        {
            return new Branding();
        }
    }

    public void Save()
    {
        // Creates the settings folder on first save; unlike Load, write errors reach the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(
            FilePath,
            JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Validates a logo data URI before it's embedded in the report. Returns the cleaned
    /// URI, or <c>null</c> if it's malformed, an unsupported type, or implausibly large.
    /// </summary>
    public static string? CleanLogo(string? dataUri)
    {
        // Empty input returns "", not null, so callers can tell "clear the logo" from "reject".
        if (string.IsNullOrEmpty(dataUri)) return "";            // empty = removed, not an error
        if (dataUri.Length > 700_000)      return null;          // keep the report small
        int comma = dataUri.IndexOf(',');
        // Only these three exact prefixes pass; any other MIME type, or one without ";base64", is
        // rejected.
        if (comma < 0 ||
            dataUri[..(comma + 1)] is not ("data:image/png;base64," or "data:image/jpeg;base64," or "data:image/svg+xml;base64,"))
            return null;
        string payload = dataUri[(comma + 1)..];
        // Only base64 characters are allowed, so whitespace, URL-safe '-'/'_' and line breaks are
        // rejected; the input is returned unchanged, not re-encoded.
        return payload.Length > 0 && payload.All(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '/' or '=')
            ? dataUri : null;
    }
}
