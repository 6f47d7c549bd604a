using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace NetSentinel;

public static class License
{
    // ── configuration ────────────────────────────────────────────────
    // Public key only. Compiled into the app so an attacker can read
    // it; that is intentional and safe, because a public key can
    // VERIFY a signature but cannot FORGE one. The private half lives
    // solely on the license server and never ships.
    //
    // Empty / wrong key ⇒ verification fails closed ⇒ free edition.
    public const string PublicKeyBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE"
      + "SBlWgKXy8MY4qH2xFsFY6JcnGfBqWGLhBdwUPaeWxR6V6f5QNE1M3BGxPhI7"
      + "RGnszn03O36upktSo/iZiaYC1w==";
    // Posted once after a successful purchase; the server signs the
    // returned grant against this machine's fingerprint.
    public const string ActivationUrl =
        "https://license.example/activate";

    // Server-anchored re-issue: the app trades the CURRENT token for
    // a fresh one before it expires, and stops doing so the moment
    // the server answers without a token. See RefreshIfDueAsync.
    public const string RefreshUrl =
        "https://license.example/refresh";

    public const string AiUrl =
        "https://license.example/ai";

    // ── grant model ──────────────────────────────────────────────────
    public sealed record Grant(
        string Plan,          // "pro"
        string LicenseId,     // "SPC-xxxxxxxxxxxx"
        string Device,        // machine fingerprint the grant is bound to
        DateTime Issued,
        DateTime? Expires);   // null = perpetual

    private static Grant? _grant;
    private static bool _loaded;
    private static readonly object Gate = new();

    // Pinned to the resolved AppData path once; used also by the
    // best-effort refresh path.
    private static readonly string TokenPath = Path.Combine(
        Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData),
        "NetSentinel", "license.dat");

    // Stable per device: a short hash of the machine GUID, so the
    // support team can recognise a device without ever seeing the
    // raw identifier. SHA-256, 20 hex chars in 5-5-5-5 groups.
    public static string DeviceId()
    {
        using var root = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Cryptography");
        // Falls back to the machine name when the registry key or value is missing or is not a
        // string. That gives a different ID, so tokens bound to the GUID-based ID stop matching.
        string raw = root?.GetValue("MachineGuid") as string
                     ?? Environment.MachineName;
        // The "NetSentinel|" prefix means the ID is not a plain hash of the machine GUID. Only the
        // first 20 hex characters (10 of the 32 digest bytes) are kept. Changing the prefix or the
        // length changes every device ID, and every saved token then fails the device check in
        // Verify.
        string hex = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes("NetSentinel|" + raw))).Substring(0, 20);
        // The 20 characters are split into four groups of five, e.g. "ABCDE12345FGHIJ67890"
        // becomes "ABCDE-12345-FGHIJ-67890".
        return $"{hex.Substring(0, 5)}-{hex.Substring(5, 5)}-"
             + $"{hex.Substring(10, 5)}-{hex.Substring(15, 5)}";
    }

    /// <summary>Current grant, or null = free tier. Cached; call
    /// ReloadGrant() after activation to pick up a new one.</summary>
    public static Grant? Current()
    {
        lock (Gate)
        {
            // Disk read and verification run once per process, under the lock. Later calls return
            // the cached value, and a cached null stays null until Store runs.
            if (!_loaded) { _grant = LoadSaved(); _loaded = true; }
            return _grant;
        }
    }

    /// <summary>
    /// Exact, case-sensitive match on the signed plan string. Any other plan counts as free here.
    /// </summary>
    public static bool IsPro => Current()?.Plan == "pro";

    /// <summary>Store a server-issued token after activation.
    /// Verifies first — we never persist something we can't trust.</summary>
    public static bool Store(string token)
    {
        // Verification runs before anything is written. A rejected token returns false and leaves
        // both the file and the cached grant as they were.
        Grant? g = Verify(token, PublicKeyBase64, DeviceId());
        if (g is null) return false;
        Directory.CreateDirectory(Path.GetDirectoryName(TokenPath)!);
        // The file is written before the cache is updated. If the write throws, the exception
        // reaches the caller and the old grant stays cached.
        File.WriteAllText(TokenPath, token);
        // Setting _loaded keeps Current() from re-reading the file it just replaced.
        lock (Gate) { _grant = g; _loaded = true; }
        return true;
    }

    private static Grant? LoadSaved()
    {
        try
        {
            if (!File.Exists(TokenPath)) return null;
            // Trim drops trailing newlines or spaces the file may pick up, which would otherwise
            // break the base64 decode.
            Grant? g = Verify(File.ReadAllText(TokenPath).Trim(),
                PublicKeyBase64, DeviceId());
            // Past the signed `exp`, a grant still opens offline for
            // GraceDays before falling back to the free edition.
            if (g?.Expires is DateTime exp
                && DateTime.UtcNow > exp.AddDays(GraceDays))
                return null;
            return g;
        }
        catch (Exception ex) when (ex is IOException
            or UnauthorizedAccessException) { return null; }
    }

    // Once `exp` passes, a saved grant still opens offline for this
    // many days. A subscriber whose token is refreshed before `exp`
    // (RefreshIfDueAsync) never reaches this window.
    private const int GraceDays = 30;

    public const string BuyUrl = "https://buy.stripe.com/PAYMENT_LINK_ID";

    public static string? SavedToken()
    {
        try
        {
            return File.Exists(TokenPath)
                ? File.ReadAllText(TokenPath).Trim() : null;
        }
        catch (Exception ex) when (ex is IOException
            or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Swap the CURRENT token's near-expiry for a freshly
    /// signed grant, but ONLY when the server says the entitlement
    /// still holds. No-op for a free user, a perpetual grant, one
    /// that is more than a week away from expiring, a missing or
    /// unverifiable response, or any network error or non-2xx answer
    /// — in all those cases the existing token stays untouched and
    /// expires on its own.</summary>
    public static async Task RefreshIfDueAsync(HttpClient http,
        CancellationToken ct = default)
    {
        string? saved = SavedToken();
        // Returns for free users and perpetual grants, since only a grant with an expiry date is
        // rotated.
        if (saved is null || Current()?.Expires is not DateTime exp) return;
        // Rotate well before `exp` so a brief outage or a clock-skew
        // hiccup doesn't leave someone uncovered.
        if (exp - DateTime.UtcNow > TimeSpan.FromDays(7)) return;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, RefreshUrl);
            req.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Bearer", saved);
            using var resp = await http.SendAsync(req, ct);
            // A non-2xx answer keeps the existing token as is.
            if (!resp.IsSuccessStatusCode) return;
            using JsonDocument doc = JsonDocument.Parse(
                await resp.Content.ReadAsStringAsync(ct));
            // A missing or null "token" changes nothing. A token that fails verification is
            // discarded by Store, and its false result is ignored here.
            if (doc.RootElement.TryGetProperty("token", out var tok)
                && tok.GetString() is { } newToken)
                Store(newToken);   // verified + persisted, same as activation
        }
        catch (Exception ex) when (ex is HttpRequestException
            or TaskCanceledException or JsonException
            or KeyNotFoundException or InvalidOperationException) { /* offline-tolerant */ }
    }

    /// <summary>Verify a token's signature and device binding.
    /// Returns the grant only if genuine AND bound to
    /// <paramref name="device"/>. Offline: no network, no
    /// phone-home — a grant stays valid until its own expiry.
    /// Takes the key/device as parameters so tests don't need the
    /// compiled-in values or a sandboxed registry read.</summary>
    public static Grant? Verify(string token, string publicKeyBase64, string device)
    {
        if (string.IsNullOrEmpty(publicKeyBase64)) return null;
        // The format is base64 payload, '.', base64 signature. Base64 never contains '.', so
        // exactly two parts are expected, and any other count is rejected.
        string[] parts = token.Split('.');
        if (parts.Length != 2) return null;
        try
        {
            byte[] payload = Convert.FromBase64String(parts[0]);
            byte[] sig = Convert.FromBase64String(parts[1]);

            using var ecdsa = ECDsa.Create();
            // ImportSubjectPublicKeyInfo over a SPKI (P-256).
            ecdsa.ImportSubjectPublicKeyInfo(
                Convert.FromBase64String(publicKeyBase64), out _);
            // Server signs raw r||s (IEEE P1363 format).
            if (!ecdsa.VerifyData(payload, sig,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return null;

            using JsonDocument doc = JsonDocument.Parse(payload);
            JsonElement r = doc.RootElement;
            // A missing plan, id, device or issued property throws KeyNotFoundException, and a
            // wrong type throws InvalidOperationException. Both are caught below and give null.
            var g = new Grant(
                Plan: r.GetProperty("plan").GetString() ?? "",
                LicenseId: r.GetProperty("id").GetString() ?? "",
                Device: r.GetProperty("device").GetString() ?? "",
                Issued: r.GetProperty("issued").GetDateTime(),
                Expires: r.TryGetProperty("exp", out var ex)
                    ? DateTimeOffset.FromUnixTimeSeconds(
                        ex.GetInt64()).UtcDateTime
                    : null);

            // Binding: a copied token is useless on another machine,
            // which is what makes a perpetual license redeemable and
            // re-sharing one pointless.
            return g.Device == device ? g : null;
        }
        catch (Exception ex) when (ex is FormatException
            or JsonException or KeyNotFoundException
            or InvalidOperationException
            or System.Security.Cryptography.CryptographicException
            or ArgumentException) { return null; }
    }
}

// ── localization ──────────────────────────────────────────────────────
// Language is chosen on first launch and switched from the settings
// drawer. Every user-visible string in the UI resolves through
// Resources/Strings.xx.xaml by key, so switching language is a matter
// of swapping the merged dictionary and rebuilding the dynamically
// rendered views.
public static class Localization
{
    public const string Italian = "it";
    public const string English = "en";
    public static string Current { get; private set; } = English;

    private static ResourceDictionary? _current;

    public static void Apply(string code)
    {
        // Any code other than "it", including null or empty, selects English.
        string lang = code == Italian ? Italian : English;
        var dict = new ResourceDictionary
        {
            Source = new Uri($"/Tormero;component/Resources/Strings.{lang}.xaml",
                UriKind.Relative)
        };
        var merged = Application.Current.Resources.MergedDictionaries;
        // Removing the previously applied dictionary keeps exactly one string set merged, so
        // repeated switches do not pile up dictionaries.
        if (_current is not null) merged.Remove(_current);
        merged.Add(dict);
        _current = dict;
        Current = lang;
    }

    /// <summary>Resolve a localized string by key. Falls back to the key
    /// itself so a missing translation is visible rather than blank.</summary>
    public static string T(string key)
    {
        // A resource found under this key that is not a string also falls back to the key.
        return Application.Current.TryFindResource(key) as string ?? key;
    }
}
