using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Tormero.Core.App;

namespace Tormero.Core.Licensing;

/// <summary>
/// What one install is now entitled to, and getting that entitlement.
///
/// The verdict is computed OFFLINE from a signed licence key, the early-adopter grace, or a 14-day
/// trial (HKCU trial-start marker / licence-file clock); otherwise the install is Free. Online
/// activation only ever mints a signed licence (<c>POST /v1/licence/activate</c>) which is then
/// verified offline.
/// </summary>
public static class Licensing
{
    /// <summary>
    /// The trial length in days; the trial is the earlier of the two stored clocks plus this many
    /// days, so a trial started at 09:00 on day 1 ends at 09:00 on day 15.
    /// </summary>
    public const int TrialDays = 14;

    /// <summary>Early adopters and existing installs keep <see cref="Tier.Pro"/> for a year.</summary>
    public const int GrandfatherMonths = 12;

    /// <summary>Where a visitor is sent to buy. Printed when a feature is opened on a tier that
    /// doesn't include it.</summary>
    public const string PurchaseUrl = "https://tormero.vendor.example/purchase.html";

    /// <summary>The licence-sales API; the TORMERO_LICENCE_SERVER environment variable repoints it.</summary>
    public static string Server
    {
        get
        {
            string? env = Environment.GetEnvironmentVariable("TORMERO_LICENCE_SERVER");
            // A set but empty variable falls back to the default server, and a trailing slash is
            // trimmed so that appending "/v1/..." never yields a double slash.
            return (env is { Length: > 0 } ? env : "https://tormeroapi.vendor.example").TrimEnd('/');
        }
    }

    public const bool LaunchEnforced = true;
    /// <summary>
    /// While LaunchEnforced is true, the unenforced branch in Compute never runs.
    /// </summary>
    public static bool Enforced => LaunchEnforced;

    private static LicenceState? _current;
    private static readonly object Gate = new();

    /// <summary>The current state (computed once, then cached until <see cref="Refresh"/>).</summary>
    public static LicenceState Current
    {
        // Every verdict read goes through Gate, so concurrent callers see one computed state;
        // Compute may write licence.json, and the lock keeps those writes from overlapping.
        get { lock (Gate) return _current ??= Compute(); }
    }

    /// <summary>Recompute and remember the verdict (after activating a key or removing one).</summary>
    public static LicenceState Refresh()
    {
        lock (Gate) return _current = Compute();
    }

    /// <summary>Does this install currently include the tier a feature needs?</summary>
    public static bool Has(Feature f) => (int)Current.Tier >= (int)Features.Required(f);

    /// <summary>The stored purchase key together with this machine's id, or <c>null</c> when the
    /// install does not run on a licence or no purchase key is stored.</summary>
    public static (string Name, string Email)? Credentials()
    {
        // A purchase key left over after a licence expired or was withdrawn yields null, because
        // the verdict no longer comes from a licence.
        if (Current.Source != LicenceSource.Licence) return null;
        string? purchaseKey = Store.Load().PurchaseKey;
        return purchaseKey is { Length: > 0 } ? (purchaseKey, MachineIdentity.Id) : null;
    }

    /// <summary>The short upgrade message shown when a feature is unavailable to this install.</summary>
    public static string LockedMessage(Feature f) =>
        $"{Features.Name(f)} is part of TORMERO {Features.TierName(Features.Required(f))}. {PurchaseUrl}";

    private static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Activate a purchase key online: the server answers with a freshly minted signed licence for
    /// THIS machine; it is then stored and verified OFFLINE from every later launch. Returns null, or
    /// a human reason.
    /// </summary>
    public static async Task<string?> ActivateAsync(string input, CancellationToken ct = default)
    {
        // A malformed key is refused before any network call, with the reason Normalize gives.
        string? key = PurchaseKey.Normalize(input, out string reason);
        if (key is null) return reason;

        HttpResponseMessage resp;
        try
        {
            resp = await Http.PostAsJsonAsync(Server + "/v1/licence/activate",
                new { key, machine = MachineIdentity.Id }, ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            AppLog.Warn("licence activation: server not reachable: " + e.Message);
            return "the licence server could not be reached - check the internet connection and try again";
        }

        ServerReply? reply = null;
        // A non-JSON body, such as a proxy error page, leaves reply null so the status code alone
        // decides the message.
        try { reply = await resp.Content.ReadFromJsonAsync<ServerReply>(ct); } catch { /* non-JSON body */ }

        // A success status without a certificate is still treated as a refusal.
        if (!resp.IsSuccessStatusCode || reply?.certificate is null)
        {
            // The server's own error text takes precedence over the generic status-code sentence.
            string why = reply?.error ?? Unavailable(resp.StatusCode);
            AppLog.Warn($"licence activation refused ({(int)resp.StatusCode}): {why}");
            return why;
        }

        LicencePayload? got = LicenceKey.Parse(reply.certificate, out string err);
        if (got is null) return "the licence server's answer did not verify: " + err;
        // A certificate minted for another machine id is refused here, because Compute would
        // reject it on every later launch.
        if (got.Machine != MachineIdentity.Id)
            return "the licence server's answer was issued for another machine";

        StoreData store = Store.Load();
        store.Certificate = reply.certificate;
        store.PurchaseKey = key;                 // kept so RemoveAsync can release this exact seat
        store.Withdrawn = null;                  // a fresh key clears any "withdrawn" message
        Store.Save(store);
        AppLog.Info($"licence {got.Id} activated: {Features.TierName(got.Tier)}, {got.Seats} seat(s)");
        // The verdict is recomputed only after the store is saved, because Compute reads
        // licence.json.
        Refresh();
        return null;
    }

    private sealed record ServerReply(string? certificate, string? error);

    /// <summary>
    /// Online RE-CHECK of an activated licence against the /v1/licence/check endpoint.
    ///
    /// It touches the server at most once EVERY 7 DAYS (the last answered check's date is
    /// remembered) unless forced, and any network trouble is silently IGNORED = the licence stays as
    /// it is. A revoked key is removed - the install falls back to Free and the refusal reason is
    /// remembered. When the server reports a different expiry, the licence is activated again to
    /// fetch a fresh certificate.
    /// </summary>
    /// <returns>A sentence about what happened, or null when nothing changed (no key / checked recently
    /// / server refused nothing).</returns>
    public static async Task<string?> RecheckAsync(bool force = false, CancellationToken ct = default)
    {
        StoreData store = Store.Load();
        if (store.Certificate is null || store.PurchaseKey is null)
            return null;                                // trial / free users never phone home
        var now = DateTime.UtcNow;
        // The throttle counts only answered checks, since LastCheckUtc is written only after a
        // reply arrives; a failed attempt therefore allows a retry on the next call.
        if (!force && store.LastCheckUtc is { } last && now - last < TimeSpan.FromDays(7))
            return null;

        CheckReply? reply;
        try
        {
            using HttpResponseMessage resp = await Http.PostAsJsonAsync(Server + "/v1/licence/check",
                new { key = store.PurchaseKey, machine = MachineIdentity.Id }, ct);
            // An error status is ignored like a network failure, so LastCheckUtc stays unchanged
            // and the next call tries again.
            if (!resp.IsSuccessStatusCode) return null;
            reply = await resp.Content.ReadFromJsonAsync<CheckReply>(ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;                                // no internet / bad answer: ignored silently
        }

        // The store is loaded again so the timestamp and verdict apply to the current file
        // contents.
        store = Store.Load();                           // re-read: Activate below rewrites the file
        store.LastCheckUtc = now;
        string? note = null;
        LicencePayload? local = store.Certificate is null
            ? null : LicenceKey.Parse(store.Certificate, out _);

        // Any status other than "revoked", or a changed expiry, only records the check time.
        switch (reply?.status)
        {
            case "revoked":
                // The server has withdrawn this key (refund / cancelled payment): release the local
                // licence so this PC is Free, and say why.
                store.Certificate = null;
                store.Withdrawn = "The licence was withdrawn (a refund or a cancelled payment), "
                                + "so TORMERO is Free on this PC. If that is a mistake, write to us "
                                + "from Settings, Support.";
                note = "the licence was withdrawn by the licence server";
                AppLog.Warn("licence re-check: the key was withdrawn - back to Free");
                break;

            // A local certificate that no longer parses skips the expiry comparison, so it is
            // never re-activated from here.
            case "active" when local is not null && reply!.expires != local.Expires:
                // The licensing period changed on the server: swap in a fresh certificate for the
                // new expiry.
                Store.Save(store);
                note = "the licence now runs until " + (reply!.expires ?? "it never ends");
                // ActivateAsync recomputes the verdict only on success; on failure the old
                // certificate is kept.
                string? why = await ActivateAsync(store.PurchaseKey, ct);
                if (why is not null) note = "the licence changed on the server but could not be refreshed: " + why;
                AppLog.Info("licence re-check: " + note);
                return note;               // ActivateAsync already refreshed the verdict
        }

        Store.Save(store);
        Refresh();
        return note;
    }

    /// <summary>The server's verdict, as /v1/licence/check answers it ("active" also carries the
    /// server's current expiry).</summary>
    private sealed record CheckReply(string? status, string? tier, string? expires);

    /// <summary>Translate a failed HTTP answer into one human sentence instead of dumping the code.</summary>
    private static string Unavailable(System.Net.HttpStatusCode code) => (int)code switch
    {
        429 => "too many attempts - wait a few minutes and try again",
        >= 500 => "the licence server is having trouble right now - try again later",
        _ => $"the licence service is not available right now (HTTP {(int)code}) - try again later",
    };

    /// <summary>
    /// Remove THIS install's licence (or activated key) and release its seat on the licence server, so
    /// the key can be activated on another PC. The server is told first when possible; if it cannot
    /// be reached the licence is kept (no silent seat leaks). Returns null on success, or a human
    /// reason.
    /// </summary>
    public static async Task<string?> RemoveAsync(CancellationToken ct = default)
    {
        StoreData store = Store.Load();
        if (store.Certificate is null && store.PurchaseKey is null)
            return null;

        string? key = store.PurchaseKey;
        if (key is not null)
        {
            try
            {
                HttpResponseMessage resp = await Http.PostAsJsonAsync(Server + "/v1/licence/deactivate",
                    new { key, machine = MachineIdentity.Id }, ct);
                // A 404 counts as released, so a key the server no longer knows can still be
                // removed locally.
                if (!resp.IsSuccessStatusCode && resp.StatusCode != System.Net.HttpStatusCode.NotFound)
                    return Unavailable(resp.StatusCode) + " - the licence was kept";
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                // Local data is cleared only after the server confirms, so an unreachable server
                // never leaves a seat occupied with no licence on this PC.
                return "the licence server could not be reached, so the seat could not be freed "
                       + "- the licence was kept; try again when online";
            }
        }

        store.Certificate = null;
        // Withdrawn is left in place, so an install whose key was revoked stays Free after
        // removal.
        store.PurchaseKey = null;
        Store.Save(store);
        AppLog.Info("licence removed from this machine and its seat released");
        Refresh();
        return null;
    }

    private static LicenceState Compute()
    {
        var store = Store.Load();
        var now = DateTime.UtcNow;

        // The whole wall is bypassed - say so truthfully. (Unreachable while LaunchEnforced; kept so
        // flipping the constant for the release model doesn't take the "everything is Pro" floor with it.)
        if (!Enforced)
        {
            // SawUnenforced is written only once; it later qualifies the install for the
            // early-adopter year.
            if (!store.SawUnenforced)
            {
                store.SawUnenforced = true;
                Store.Save(store);
            }
            // LaunchEnforced is currently true, so this state is never returned.
            return new LicenceState(Tier.Business, LicenceSource.Unenforced, null, null, null, 0, null);
        }

        // 1) A signed licence key wins; an expired licence falls through to the gentler states.
        string? warning = null;
        string? stored = store.Certificate;
        // A certificate that fails any check only sets a warning, and the verdict falls through to
        // the weaker states below.
        if (stored is { Length: > 0 })
        {
            LicencePayload? p = LicenceKey.Parse(store.Certificate, out string err);
            if (p is null)
                warning = "The stored licence is not valid: " + err + ".";
            else if (p.Machine is not null && p.Machine != MachineIdentity.Id)
                warning = "The stored licence was activated on another PC - activate your key on this one.";
            else if (p.ExpiresUtc is { } until && until <= now)
                warning = $"The {Features.TierName(p.Tier)} licence ended on {p.Expires}.";
            else if (AppPaths.Portable && p.Tier < Tier.Technician)
                warning = "Portable TORMERO needs a Technician or Business licence - this one is "
                          + Features.TierName(p.Tier) + ".";
            else
                return new LicenceState(p.Tier, LicenceSource.Licence, p.ExpiresUtc,
                    p.Name ?? p.Email, p.Id, p.Seats, null);
        }

        // 1.5) Portable TORMERO is a Technician perk: no licence for that tier = Free - WITHOUT
        // stamping the trial marker either (a stick moved between PCs must not burn a PC's trial).
        if (AppPaths.Portable)
            return new LicenceState(Tier.Free, LicenceSource.Free, null, null, null,
                0, warning ?? "Portable TORMERO is part of TORMERO Technician; without that licence it runs as TORMERO Free.");

        // A key the server refused while re-checking survives the dead licence it left behind, so the
        // honest "withdrawn" reason shows on the install's true tier.
        warning ??= store.Withdrawn;

        // 2) Early adopters / existing installs: Pro for a year from their first launch of this build.
        if (store.EarlyAdopterUntilUtc is null && (store.SawUnenforced || store.PriorInstall))
        {
            // The early-adopter year is stamped once and never extended: it runs GrandfatherMonths
            // from the first enforced launch, e.g. a first run on 10 March lasts until the next 10
            // March.
            store.EarlyAdopterUntilUtc = now.AddMonths(GrandfatherMonths);
            Store.Save(store);
            AppLog.Info($"early-adopter Pro until {store.EarlyAdopterUntilUtc:yyyy-MM-dd}");
        }
        if (store.EarlyAdopterUntilUtc is { } eaUntil && eaUntil > now)
            return new LicenceState(Tier.Pro, LicenceSource.EarlyAdopter, eaUntil, null, null, 0, warning);

        // 2.5) A key that was withdrawn on the server leaves the install Free: its own 14-day trial
        // must not rescue it.
        if (store.Withdrawn is not null)
            return new LicenceState(Tier.Free, LicenceSource.Free, null, null, null, 0, warning);

        // 3) Trial: the 14-day clock starts at first run on this machine and runs out for good; the
        // earlier of the licence-file and HKCU-marker clocks counts.
        var trialStart = Store.TrialStarted(store);
        // The first computation with no clock stamps both the licence file and the HKCU marker, so
        // deleting licence.json alone does not restart the trial.
        if (trialStart is null)
        {
            trialStart = now;
            store.TrialStartedUtc = now;
            Store.Save(store);
            // The marker is written only when absent, which keeps the earliest start.
            Store.RecordTrialStart(now);
        }
        DateTime trialUntil = trialStart.Value.AddDays(TrialDays);
        if (trialUntil > now)
            return new LicenceState(Tier.Business, LicenceSource.Trial, trialUntil, null, null, 0, warning);

        return new LicenceState(Tier.Free, LicenceSource.Free, null, null, null, 0, warning);
    }

    /// <summary>What's stored in licence.json.</summary>
    internal sealed class StoreData
    {
        public string? Certificate { get; set; }
        public string? PurchaseKey { get; set; }
        public DateTime? TrialStartedUtc { get; set; }
        public DateTime? EarlyAdopterUntilUtc { get; set; }
        public bool SawUnenforced { get; set; }   // ran an unenforced build at least once
        public bool PriorInstall { get; set; }    // an earlier install's settings were found
        public DateTime? LastCheckUtc { get; set; }   // last answered ONLINE re-check (the 7-day throttle)
        public string? Withdrawn { get; set; }        // re-check refusal: key removed, back to Free
    }

    /// <summary>JSON read/write of licence.json in the TORMERO root, plus the HKCU trial-start marker.</summary>
    internal static class Store
    {
        /// <summary>
        /// The HKCU path is kept as it is; changing it would orphan every existing trial marker.
        /// </summary>
        const string RegKey = @"Software\velvavia\TORMERO";

        /// <summary>Test hook: the TORMERO_LICENCE_DIR environment variable redirects the store to a
        /// scratch directory and detaches the HKCU marker.</summary>
        static string? TestDir =>
            Environment.GetEnvironmentVariable("TORMERO_LICENCE_DIR") is { Length: > 0 } d ? d : null;

        internal static string Dir => TestDir ?? AppPaths.Root;
        /// <summary>licence.json in this machine's TORMERO root.</summary>
        public static string FilePath => Path.Combine(Dir, "licence.json");

        public static StoreData Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<StoreData>(File.ReadAllText(FilePath)) ?? new StoreData();
            }
            catch (Exception e) { AppLog.Warn("licence file unreadable: " + e.Message); }
            // A missing or unreadable file starts fresh, with settings.json as the sign of an
            // earlier install. That flag is not recomputed after the first save.
            return new StoreData { PriorInstall = File.Exists(Path.Combine(Dir, "settings.json")) };
        }

        public static void Save(StoreData s)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // Save failures are only logged, so the in-memory verdict can stand even though
                // nothing was persisted.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception e) { AppLog.Warn("could not save the licence file: " + e.Message); }
        }

        /// <summary>
        /// The trial's start: the earlier of the licence file's date and the HKCU marker, or null when
        /// neither exists.
        /// </summary>
        public static DateTime? TrialStarted(StoreData s)
        {
            DateTime? cand = null;                              // the HKCU marker's date
            try
            {
                // On non-Windows (or under the test hook) there is no HKCU marker.
                if (OperatingSystem.IsWindows() && TestDir is null)
                {
                    using RegistryKey? k = Registry.CurrentUser.OpenSubKey(RegKey);
                    if (k?.GetValue("TrialStarted") is string mark &&
                        DateTime.TryParse(mark, null, DateTimeStyles.RoundtripKind, out DateTime m))
                        cand = m.ToUniversalTime();
                }
            }
            catch { /* marker unreadable: the licence file still rules */ }
            if (s.TrialStartedUtc is not { } t)
                return cand;
            if (cand is not { } marker)
                return t;
            // The earlier date wins, so resetting either clock alone cannot push the trial start
            // later.
            return t < marker ? t : marker;
        }

        /// <summary>Stamp the HKCU marker at the trial's very first start (written only when absent).</summary>
        public static void RecordTrialStart(DateTime utc)
        {
            try
            {
                if (!OperatingSystem.IsWindows() || TestDir is not null)
                    return;   // non-Windows / test hook: no HKCU marker
                using RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey);
                if (k.GetValue("TrialStarted") is null)
                    k.SetValue("TrialStarted", utc.ToString("o"));
            }
            catch { /* locked-down HKCU: the licence file's clock still works */ }
        }
    }
}
