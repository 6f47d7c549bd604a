using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tormero.Core.Update;

/// <summary>
/// TORMERO-owned updater. Checks a manifest, downloads the installer,
/// and refuses to run it unless its SHA-256 matches the manifest and it is signed
/// by the expected publisher.
///
/// The manifest (what the check endpoint returns):
/// <code>
/// {
///   "updateAvailable": true,
///   "channel": "stable",
///   "latest": "1.2.3",
///   "url": "https://.../TORMERO-Setup-1.2.3-x64.msi",
///   "sha256": "ab12...",
///   "size": 6123456,
///   "notes": "Release notes",
///   "mandatory": false,
///   "telemetry": { "collect": true, "intervalDays": 7 }
/// }
/// </code>
/// </summary>
public sealed record UpdateInfo(
    bool UpdateAvailable,
    string? Channel,
    string? Latest,
    string? Url,
    string? Sha256,
    long? Size,
    string? Notes,
    bool Mandatory,
    // Server-controlled switch for the usage report - absent when the server has nothing to say.
    bool? TelemetryCollect = null,
    int? TelemetryIntervalDays = null);

public sealed class UpdateClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _checkUrl;
    private readonly string _publisher;

    /// <summary>
    /// Who's checking, reported with the census. Values starting with "service" mark the
    /// background service's check; everything else reports "app".
    /// </summary>
    public string Source { get; init; } = "app";

    // Legal publisher pinned against the downloaded installer's Authenticode signature, in
    // addition to the SHA-256 check.
    public const string DefaultPublisher = "EXAMPLE PUBLISHER LTD";

    /// <param name="checkUrl">Full check endpoint. Defaults to TORMERO_UPDATE_URL, then the built-in endpoint.</param>
    /// <param name="publisher">Authenticode publisher the installer must be signed by (whole name or CN, case-insensitive).</param>
    /// <param name="http">Optional client (tests).</param>
    public UpdateClient(string? checkUrl = null, string? publisher = null, HttpClient? http = null)
    {
        // Precedence is the explicit argument, then the environment variable, then the built-in
        // endpoint. The chosen URL also pins the download host and is the base for the outcome
        // endpoint. It must carry no query string, because CheckAsync appends "?version=...".
        _checkUrl = checkUrl
            ?? Environment.GetEnvironmentVariable("TORMERO_UPDATE_URL")
            ?? "https://api.tormero.example/v1/update/check";
        _publisher = publisher ?? DefaultPublisher;
        // Ten minutes, not the default 100 seconds, so a slow installer download isn't cut off.
        _http = http ?? new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(10),
        };
        // Identify TORMERO and its version.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"TORMERO/{SystemScanner.ToolVersion}");
    }

    /// <summary>
    /// Asks the update endpoint whether a newer TORMERO exists.
    ///
    /// Background checks pass no version, so the running build is used; the on-demand
    /// "Check for updates" button can compare a specific version instead. The census of who
    /// is checking is appended to the same request (see <see cref="Census"/>).
    /// Best-effort and never throws: on any failure the result is <c>null</c>.
    /// </summary>
    public async Task<UpdateInfo?> CheckAsync(
        string? currentVersion = null,
        string channel = "stable",
        CancellationToken ct = default)
    {
        var version = currentVersion ?? SystemScanner.ToolVersion;
        // Census() returns either "" or a string starting with "&", so it appends cleanly.
        // Example: version "1.2.3" on "stable" gives
        // "...check?version=1.2.3&channel=stable&m=...".
        var url = $"{_checkUrl}?version={Uri.EscapeDataString(version)}&channel={Uri.EscapeDataString(channel)}{Census()}";
        try
        {
            using var resp = await _http.GetAsync(url, ct);
            // A server error gives null, the same as an unreachable server, not UpdateAvailable =
            // false.
            if (!resp.IsSuccessStatusCode) return null;

            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var r = doc.RootElement;

            // Missing or wrongly typed fields become null or false instead of failing the check.
            // If the root isn't a JSON object, TryGetProperty throws and the catch below returns
            // null.
            return new UpdateInfo(
                UpdateAvailable: Bool(r, "updateAvailable"),
                Channel: Str(r, "channel"),
                Latest: Str(r, "latest"),
                Url: Str(r, "url"),
                Sha256: Str(r, "sha256"),
                Size: r.TryGetProperty("size", out var s) && s.TryGetInt64(out var sz) ? sz : null,
                Notes: Str(r, "notes"),
                Mandatory: Bool(r, "mandatory"),
                TelemetryCollect: TelemetryFlag(r, "collect"),
                TelemetryIntervalDays: TelemetryDays(r));
        }
        catch
        {
            // This also swallows cancellation, so a cancelled check returns null rather than
            // throwing.
            return null; // updater never disrupts the app if it can't reach the server
        }
    }

    /// <summary>Who's checking, what OS, and from where - as query parameters.</summary>
    private string Census()
    {
        // Any failure drops the whole census, not just one field, so the check itself still goes
        // out.
        try
        {
            var sb = new StringBuilder();
            sb.Append("&m=").Append(Uri.EscapeDataString(Tormero.Core.Licensing.MachineIdentity.Id));
            sb.Append("&os=").Append(Uri.EscapeDataString(Environment.OSVersion.Version.ToString()));
            sb.Append("&lang=").Append(Uri.EscapeDataString(
                System.Globalization.CultureInfo.CurrentUICulture.Name));
            // The interface language, separately from cc: the two can disagree.
            sb.Append("&ui=").Append(Uri.EscapeDataString(Tormero.Core.Localization.L10n.Current));
            var cc = HomeCountry();
            // Appended unescaped, so only an exact two-character code is sent.
            if (cc is { Length: 2 }) sb.Append("&cc=").Append(cc);
            sb.Append("&src=").Append(Uri.EscapeDataString(Source));
            // Licence fields are reported by the app only, not by the background service.
            if (!Source.StartsWith("service", StringComparison.Ordinal))
            {
                var lic = Tormero.Core.Licensing.Licensing.Current;
                sb.Append("&ed=").Append(Edition(lic));
                if (lic.DaysLeft is { } dl) sb.Append("&dl=").Append(dl);
                if (Tormero.Core.Licensing.Paywall.CensusValue() is { } pw)
                    sb.Append("&pw=").Append(Uri.EscapeDataString(pw));
            }
            // Only the exact value "1" marks the machine. Any other value is ignored.
            if (Environment.GetEnvironmentVariable("TORMERO_TEST_MACHINE") == "1")
                sb.Append("&test=1"); // marks a maintainer box
            return sb.ToString();
        }
        catch { return ""; }
    }

    /// <summary>
    /// Only Licence reports its tier, lower-cased. Any source not listed falls to "free".
    /// </summary>
    private static string Edition(Tormero.Core.Licensing.LicenceState lic) => lic.Source switch
    {
        Tormero.Core.Licensing.LicenceSource.Trial => "trial",
        Tormero.Core.Licensing.LicenceSource.EarlyAdopter => "early",
        Tormero.Core.Licensing.LicenceSource.Licence => lic.Tier.ToString().ToLowerInvariant(),
        Tormero.Core.Licensing.LicenceSource.Unenforced => "unenforced",
        _ => "free",
    };

    /// <summary>
    /// The user's ISO country for the census.
    ///
    /// On Windows this is the user's *home location* (geo), not the culture. The culture's region
    /// is the fallback where there's no geo to read.
    /// </summary>
    private static string? HomeCountry()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var geo = new System.Text.StringBuilder(16);
                // Anything but a two-character geo name falls through to the culture's region
                // below.
                if (GetUserDefaultGeoName(geo, geo.Capacity) > 0 && geo.Length == 2)
                    return geo.ToString().ToUpperInvariant();
            }
        }
        catch { /* geo lookup is best-effort */ }

        try { return System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName.ToUpperInvariant(); }
        catch { return null; }
    }

    /// <summary>
    /// Only reached under OperatingSystem.IsWindows(), so other platforms never load kernel32.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetUserDefaultGeoName(System.Text.StringBuilder geoName, int geoNameCount);

    /// <summary>
    /// Reports how an update attempt ended, so a fleet that is failing to update is visible rather
    /// than just silent. Best-effort and never throws - on any failure the attempt simply isn't
    /// recorded.
    /// </summary>
    public async Task ReportOutcomeAsync(string outcome, string from, string to, string detail, CancellationToken ct = default)
    {
        try
        {
            var endpoint = new Uri(new Uri(_checkUrl), "/v1/install-outcome");
            using var req = new HttpRequestMessage(HttpMethod.Post, endpoint);
            var body = new { m = Licensing.MachineIdentity.Id, outcome, from, to, detail };
            req.Content = JsonContent.Create(body);
            // Shared request key. Not an authentication mechanism - the binary is public - only a
            // floor against drive-by requests.
            req.Headers.Add("X-Tormero-Key", "<request-key>");
            // The response status is ignored. A rejected report counts the same as a sent one.
            using var _ = await _http.SendAsync(req, ct);
        }
        catch { }
    }

    /// <summary>
    /// Downloads the installer to a temp path and verifies its SHA-256 and signature.
    ///
    /// Throws if the manifest has no checksum - an update we can't verify is an
    /// update we won't install.
    /// </summary>
    public async Task<string> DownloadVerifiedAsync(
        UpdateInfo info,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // new Uri below throws UriFormatException for a relative or malformed URL before any check
        // runs.
        if (string.IsNullOrWhiteSpace(info.Url))
            throw new InvalidOperationException("update has no download URL");

        // Where the manifest says to download from must be HTTPS on the same host the manifest came from.
        var download = new Uri(info.Url);
        if (download.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("refusing a non-HTTPS download: " + download.Scheme);
        // Only the host is compared. Port and scheme of the check URL play no part.
        var pinnedHost = new Uri(_checkUrl).Host;
        if (!string.Equals(download.Host, pinnedHost, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"refusing download from '{download.Host}' (expected '{pinnedHost}')");

        // Without a checksum nothing would be verified, so refuse outright.
        if (string.IsNullOrWhiteSpace(info.Sha256))
            throw new InvalidOperationException(
                "manifest has no sha256 - refusing to install an unverifiable file");

        // A dedicated directory, not the shared TEMP root, with the installer under its download name.
        var dir = Path.Combine(Path.GetTempPath(), "TORMERO-update");
        Directory.CreateDirectory(dir);
        // The name is the URL's last path segment, e.g. ".../TORMERO-Setup-1.2.3-x64.msi" gives
        // "TORMERO-update\TORMERO-Setup-1.2.3-x64.msi" under TEMP. File.Create overwrites an
        // earlier download of the same name.
        var path = Path.Combine(dir, Path.GetFileName(download.LocalPath));

        // Everything after the path is known sits inside this try, so a partial or rejected file
        // is deleted on any failure, cancellation included.
        try
        {
            string actualHash;
            // ResponseHeadersRead streams the body instead of buffering the whole installer in
            // memory.
            using var resp = await _http.GetAsync(
                download, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();

            // Content-Length wins, then the manifest size. With neither, total is 0 and no
            // progress is reported. Example: 81920 of 6123456 bytes reports about 0.0134.
            var total = resp.Content.Headers.ContentLength ?? info.Size ?? 0;
            await using (var src = await resp.Content.ReadAsStreamAsync(ct))
            await using (var dst = File.Create(path))
            {
                // 81920 bytes stays under the 85000-byte large-object-heap threshold.
                var buf = new byte[81920];
                long done = 0;
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    done += n;
                    if (total > 0) progress?.Report((double)done / total);
                }
            }

            // Hashed only after the using block has closed both streams, so the file is fully
            // written and unlocked.
            actualHash = Sha256File(path);
            // The manifest value is trimmed and compared ignoring case, so upper-case hex still
            // matches Sha256File's lower-case output.
            if (!string.Equals(actualHash, info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    $"checksum mismatch - expected {info.Sha256}, got {actualHash}. File discarded.");

            // Second layer, independent of the manifest round-trip: verify the installer's
            // Authenticode signature is valid AND issued to the expected publisher.
            var (valid, subject) = Authenticode.Verify(path);
            if (!valid)
                throw new InvalidOperationException(
                    $"the download is not validly signed ({subject}). File discarded.");

            // A missing subject is rejected. Otherwise the pinned publisher must equal the whole
            // subject or its CN value, ignoring case.
            if (subject is null || !PublisherMatches(subject, _publisher))
                throw new InvalidOperationException(
                    $"unexpected publisher '{subject}' (expected '{_publisher}'). File discarded.");

            return path;
        }
        catch
        {
            // Rethrows the original exception after cleanup. TryDelete never throws, so it can't
            // mask that exception.
            TryDelete(path);
            throw;
        }
    }

    /// <summary>
    /// Launches the installer through <c>msiexec</c>. <c>quiet</c> runs it without UI and without
    /// a restart; <c>elevate</c> asks Windows to run it as administrator.
    /// </summary>
    public static void LaunchInstaller(string msiPath, bool quiet = false, bool elevate = false)
    {
        if (!File.Exists(msiPath))
            throw new FileNotFoundException("installer not found", msiPath);

        // The path is quoted so spaces survive. /qn suppresses all UI and /norestart stops msiexec
        // rebooting.
        var args = quiet ? $"/i \"{msiPath}\" /qn /norestart" : $"/i \"{msiPath}\"";
        // UseShellExecute must be true for the "runas" verb to raise the elevation prompt. The
        // call returns without waiting for the install.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "msiexec.exe",
            Arguments = args,
            UseShellExecute = true,
            Verb = elevate ? "runas" : "",
        });
    }

    /// <summary>SHA-256 of a file, lower-case hex.</summary>
    public static string Sha256File(string path)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(path);
        // ToHexString yields upper-case, lowered here so hashes compare and display consistently.
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// Usage-reporting flag from the manifest's <c>telemetry</c> object, accepting only JSON
    /// true/false and ignoring anything else.
    /// </summary>
    private static bool? TelemetryFlag(JsonElement r, string name)
    {
        if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("telemetry", out var t)
            || t.ValueKind != JsonValueKind.Object || !t.TryGetProperty(name, out var v)) return null;

        // A string "true" or a number is treated as absent (null), not as a switch.
        return v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;
    }

    private static int? TelemetryDays(JsonElement r)
    {
        // Only a JSON integer within int range counts; 7.5 or "7" gives null. Zero and negative
        // values pass through unchanged.
        if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("telemetry", out var t)
            || t.ValueKind != JsonValueKind.Object
            || !t.TryGetProperty("intervalDays", out var v) || !v.TryGetInt32(out var days)) return null;
        return days;
    }

    private static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }

    public static bool PublisherMatches(string subject, string publisher)
    {
        if (string.Equals(subject.Trim(), publisher, StringComparison.OrdinalIgnoreCase)) return true;
        foreach (var part in subject.Split(','))
        {
            var kv = part.Split('=', 2);
            if (kv.Length == 2 && kv[0].Trim().Equals("CN", StringComparison.OrdinalIgnoreCase)
                && string.Equals(kv[1].Trim().Trim('"'), publisher, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static string? Str(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Only the literal JSON true counts. "true" as a string, or 1, reads as false.
    /// </summary>
    private static bool Bool(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;

    public void Dispose() => _http.Dispose();
}
