using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Tormero.Core.App;

namespace Tormero.Core.Fleet;

/// <summary>
/// Fleet-level settings pushed to every machine or a group of them: thresholds, sampling, retention.
/// Every field is optional, and a machine applies only what the policy names.
/// </summary>
public sealed class FleetPolicy
{
    public int Version { get; set; }
    public string UpdatedUtc { get; set; } = "";
    public string Publisher { get; set; } = "";

    /// <summary>Overwrites the machine's alert thresholds when present.</summary>
    public Dictionary<string, double>? Thresholds { get; set; }

    public int? SampleIntervalMs { get; set; }
    public int? AlertCooldownMinutes { get; set; }

    public int? HistoryKeepDays { get; set; }
    public bool? CsvLogEnabled { get; set; }
    public int? CsvLogEverySeconds { get; set; }

    public static string FilePath(FleetConsole c) => Path.Combine(c.Folder, "policy.json");

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static FleetPolicy? Load(FleetConsole c)
    {
        // A missing or unreadable policy file means no policy, not an empty one.
        try { return JsonSerializer.Deserialize<FleetPolicy>(File.ReadAllText(FilePath(c))); }
        catch { return null; }
    }

    public void Save(FleetConsole c)
    {
        Directory.CreateDirectory(c.Folder);
        File.WriteAllText(FilePath(c), JsonSerializer.Serialize(this, Json));
    }

    /// <summary>
    /// Applies the fields that are present; returns what changed, for the audit log. A push names only
    /// what it means, and everything else is left as the machine's own.
    /// </summary>
    public List<string> ApplyTo(AppSettings s)
    {
        var changed = new List<string>();
        // Thresholds are replaced only when the key sets or any value differ, so an identical push
        // reports no change.
        if (Thresholds != null && (s.Thresholds.Count != Thresholds.Count || !s.Thresholds.All(kv => Thresholds.TryGetValue(kv.Key, out var v) && v == kv.Value)))
        {
            s.Thresholds = new Dictionary<string, double>(Thresholds);
            // After a replacement every default threshold key counts as seeded.
            s.SeededThresholds = AppSettings.DefaultThresholds.Keys.ToList();
            changed.Add($"{Thresholds.Count} alert rules");
        }
        // The comparison uses the raw pushed value but the stored value is clamped; an
        // out-of-range push such as 50 stores 200 and is reported as changed on every apply.
        if (SampleIntervalMs is { } si && s.SampleIntervalMs != si) { s.SampleIntervalMs = Math.Clamp(si, 200, 10000); changed.Add("sampling interval"); }
        if (AlertCooldownMinutes is { } ac && s.AlertCooldownMinutes != ac) { s.AlertCooldownMinutes = Math.Clamp(ac, 0, 1440); changed.Add("alert quiet period"); }
        if (HistoryKeepDays is { } hk && s.HistoryKeepDays != hk) { s.HistoryKeepDays = Math.Clamp(hk, 0, 3650); changed.Add("history kept"); }
        if (CsvLogEnabled is { } ce && s.CsvLogEnabled != ce) { s.CsvLogEnabled = ce; changed.Add("CSV logging"); }
        if (CsvLogEverySeconds is { } ces && s.CsvLogEverySeconds != ces) { s.CsvLogEverySeconds = Math.Clamp(ces, 1, 3600); changed.Add("CSV interval"); }
        return changed;
    }
}

/// <summary>
/// Where this machine pulls a fleet policy from - a console's policy endpoint.
/// The certificate pin is trust-on-first-use.
/// </summary>
public sealed class PolicySource
{
    public string Url { get; set; } = "";
    /// <summary>The console's access token, stored protected.</summary>
    public string Token { get; set; } = "";
    /// <summary>
    /// SHA-256 certificate hash; null until the first successful connection records it.
    /// </summary>
    public string? Pin { get; set; }
    public int Version { get; set; }
    public string? LastUtc { get; set; }
    public string? Publisher { get; set; }
    public string? LastError { get; set; }

    public bool On => Url.Trim().Length > 0;

    /// <summary>The policy document, and a message when it cannot be had. 404 is not an error: no policy set is the normal case.</summary>
    public async System.Threading.Tasks.Task<(FleetPolicy? Policy, string? Error)> FetchAsync(System.Threading.CancellationToken ct = default)
    {
        string? seen = null;
        var handler = new System.Net.Http.HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
            {
                if (cert == null) return false;
                seen = cert.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256);
                return Pin == null || string.Equals(Pin, seen, StringComparison.OrdinalIgnoreCase);
            }
        };
        using var http = new System.Net.Http.HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Tormero.Core.Alerts.Secret.Reveal(Token));
        try
        {
            using var r = await http.GetAsync(Url.Trim().TrimEnd('/') + "/v1/policy", ct);
            // The pin is set only after a response arrives, so a failed first connection does not
            // fix a certificate.
            if (Pin == null) Pin = seen;
            // No policy published on the console is the normal case and is not an error.
            if (r.StatusCode == System.Net.HttpStatusCode.NotFound) return (null, null);
            if (r.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return (null, "the console refused the access token");
            // Other non-success codes throw here and reach the catch below as a generic request
            // error.
            r.EnsureSuccessStatusCode();
            var json = await r.Content.ReadAsStringAsync(ct);
            return (JsonSerializer.Deserialize<FleetPolicy>(json), null);
        }
        // The handler refused the certificate because it no longer matches the pin; say so plainly.
        catch (System.Net.Http.HttpRequestException) when (Pin != null && seen != null && !string.Equals(Pin, seen, StringComparison.OrdinalIgnoreCase))
        {
            return (null, "the console's certificate changed - clear the address and enter it again to trust the new one");
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or TaskCanceledException or JsonException)
        {
            // A timeout from the 30-second limit also surfaces as TaskCanceledException.
            return (null, ex is TaskCanceledException ? "the console did not answer" : ex.InnerException?.Message ?? ex.Message);
        }
    }
}
