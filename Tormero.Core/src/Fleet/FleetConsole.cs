/*
 * Keeps a list of watched machines in machines.json, polls them on one background thread, and per
 * machine stores the latest inventory plus a log of differences between successive inventories.
 * `_gate` guards the list and each tracked machine's mutable fields. Public readers get deep
 * copies, so callers never hold the live objects. The loop takes a snapshot of the machines that
 * are due, polls them one after another outside the lock, then runs the fleet audit if one is due,
 * and sleeps five seconds. `Start` must be called for scheduled polling, and `Dispose` cancels the
 * token that ends the loop and any poll in flight.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Tormero.Core.Alerts;

namespace Tormero.Core.Fleet;

/// <summary>
/// The manager's side: machines it watches, and one folder per machine holding its latest inventory and an append-only change record.
///
/// Watching is outbound and pull-based. The manager decides when to ask, the agent never connects back. Each machine is pinned by the SHA-256 of its
/// certificate, recorded on first sight: that's trust on first use, which is honest about what a self-signed agent can offer. It stops a machine that
/// later reports a different identity from being quietly read as the one you approved.
///
/// A polling loop, one request at a time, and every hardware change dated.
/// </summary>
public sealed partial class FleetConsole : IDisposable
{
    public string Folder { get; }
    public TimeSpan PollEvery { get; set; } = TimeSpan.FromMinutes(1);
    public TimeSpan InventoryEvery { get; set; } = TimeSpan.FromHours(6);

    /// <summary>
    /// Raised with a copy of the machine, a kind string ("hardware" from `TakeInventory`) and the
    /// new changes. It fires outside the lock, on whichever thread ran the poll.
    /// </summary>
    public event Action<FleetMachine, string, IReadOnlyList<FleetChange>>? Changed;

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    static readonly JsonSerializerOptions Lenient = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Guards `_machines` and the fields of the machines in it, such as `Busy`, `Name`, `CertPin`
    /// and `Facts`.
    /// </summary>
    readonly object _gate = new();
    readonly List<FleetMachine> _machines;
    readonly CancellationTokenSource _cts = new();
    Thread? _loop;

    public FleetConsole(string? folder = null)
    {
        // The explicit argument wins. Otherwise a non-empty TORMERO_FLEET_DIR is used, otherwise a
        // "fleet" folder under the app root.
        Folder = folder ?? (Environment.GetEnvironmentVariable("TORMERO_FLEET_DIR") is { Length: > 0 } v
            ? v : Path.Combine(Tormero.Core.App.AppPaths.Root, "fleet"));
        try
        {
            // A missing, unreadable or malformed file leaves an empty list, and the next `Save`
            // overwrites that file.
            _machines = JsonSerializer.Deserialize<List<FleetMachine>>(File.ReadAllText(Path.Combine(Folder, "machines.json"))) ?? new();
        }
        catch { _machines = new(); }
    }

    public List<FleetMachine> Machines() { lock (_gate) return _machines.Select(Copy).ToList(); }

    /// <summary>
    /// The JSON round trip gives a detached object, so changes made by callers never reach the
    /// tracked machine. Only members the serializer writes are carried over.
    /// </summary>
    static FleetMachine Copy(FleetMachine m) => JsonSerializer.Deserialize<FleetMachine>(JsonSerializer.Serialize(m))!;

    public FleetMachine Add(string url, string token, string? name)
    {
        url = Normalize(url);
        // The trimmed token must be at least 16 characters. It is stored trimmed and passed
        // through `Secret.Protect`, and `Client` reverses that with `Secret.Reveal`.
        if (token.Trim().Length < 16) throw new ArgumentException("the machine's access token is needed (Settings > Remote access on that PC)");
        lock (_gate)
        {
            if (_machines.Any(m => string.Equals(m.Url, url, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("that machine is already in the fleet");
            // The `Id` is 5 random bytes as 10 lowercase hex characters, and it also names the
            // machine's data folder.
            var m = new FleetMachine
            {
                Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(5)).ToLowerInvariant(),
                Url = url, Token = Secret.Protect(token.Trim()), Name = (name ?? "").Trim(), AddedUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture),
            };
            _machines.Add(m);
            Save();
            return Copy(m);
        }
    }

    public bool Remove(string id)
    {
        lock (_gate)
        {
            // An unknown id returns false without rewriting machines.json.
            if (_machines.RemoveAll(m => m.Id == id) == 0) return false;
            Save();
            // Failing to delete the folder is ignored, since the machine is already gone from the
            // saved list.
            try { Directory.Delete(Path.Combine(Folder, id), true); } catch { }
            return true;
        }
    }

    public void Rename(string id, string name)
    {
        lock (_gate)
        {
            var m = _machines.FirstOrDefault(m => m.Id == id);
            if (m is null) return;
            m.Name = name.Trim();
            Save();
        }
    }

    public void Repin(string id)
    {
        lock (_gate)
        {
            var m = _machines.FirstOrDefault(m => m.Id == id);
            if (m is null) return;
            // With the pin cleared, `Client` accepts whatever certificate the machine offers next.
            // The default `NextPoll` makes the machine due on the loop's next pass.
            m.CertPin = null;
            m.NextPoll = default;
            Save();
        }
    }

    static string Normalize(string url)
    {
        url = url.Trim().TrimEnd('/');
        if (!url.Contains("://", StringComparison.Ordinal)) url = "https://" + url;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || (u.Scheme != "https" && u.Scheme != "http"))
            throw new ArgumentException("give the machine's address, e.g. 192.168.1.20:9182");
        if (u.IsDefaultPort)
        {
            // `IsDefaultPort` alone cannot tell an omitted port from an explicitly typed default
            // one, so the text after the scheme is checked for a colon.
            var i = url.IndexOf("://", StringComparison.Ordinal) + 3;
            if (!url[i..].Contains(':')) return u.Scheme + "://" + u.Host + ":9182";
        }
        return u.Scheme + "://" + u.Authority;
    }

    /// <summary>
    /// Callers hold `_gate`. The whole file is rewritten each time, with tokens in their protected
    /// form.
    /// </summary>
    void Save()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, "machines.json"), JsonSerializer.Serialize(_machines, Json));
    }

    public void Start()
    {
        // A second call is a no-op. After `Dispose` a new thread would exit at once, because the
        // token stays cancelled.
        if (_loop is not null) return;
        _loop = new Thread(() =>
        {
            while (!_cts.IsCancellationRequested)
            {
                List<FleetMachine> due;
                // The due list is a snapshot, so network waits happen without the lock. A machine
                // removed during the pass can still be polled once.
                lock (_gate) due = _machines.Where(m => m.NextPoll <= DateTime.UtcNow).ToList();
                foreach (var m in due)
                {
                    if (_cts.IsCancellationRequested) break;
                    // Blocking on each poll keeps requests strictly one at a time. Exceptions are
                    // swallowed so one failing machine doesn't stop the rest.
                    try { PollAsync(m, _cts.Token).GetAwaiter().GetResult(); } catch { }
                }
                try
                {
                    // The audit schedule is reloaded on every pass and runs only when at least one
                    // machine is watched. Its errors are logged and never end the loop.
                    var audit = AuditSchedule.Load(this);
                    bool any; lock (_gate) any = _machines.Count > 0;
                    if (any && audit.Due(DateTime.UtcNow))
                    {
                        var written = audit.Run(this, DateTime.UtcNow);
                        App.AppLog.Info("fleet audit written: " + string.Join(", ", written.Select(Path.GetFileName)));
                    }
                }
                catch (Exception ex) { App.AppLog.Warn("fleet audit: " + ex.Message); }
                // Sleeps five seconds, but wakes immediately when `Dispose` cancels.
                _cts.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(5));
            }
        })
        { IsBackground = true, Name = "tormero-fleet" };
        _loop.Start();
    }

    /// <summary>On demand, from a button: bypass the schedule, so an engineer doesn't have to wait for the next poll.</summary>
    public async Task PollNowAsync(string id)
    {
        FleetMachine? m;
        lock (_gate) m = _machines.FirstOrDefault(x => x.Id == id);
        // This can overlap the background loop. If that machine is already polling, the `Busy`
        // flag makes this call return without doing anything, and an unknown id also does nothing.
        if (m is not null) await PollAsync(m, _cts.Token, forceInventory: true);
    }

    HttpClient Client(FleetMachine m, Action<string> seenCert)
    {
        // A new handler and client are built per call, so the callback always compares against the
        // machine's current `CertPin`.
        var handler = new HttpClientHandler
        {
            // Pin on the certificate the machine actually offered, checked at the TLS layer.
            ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
            {
                if (cert is null) return false;
                var fp = cert.GetCertHashString(HashAlgorithmName.SHA256);
                // The fingerprint is reported before the pin check, so the caller learns what was
                // offered even when the connection is refused.
                seenCert(fp);
                // The callback ignores the usual chain and name errors entirely. With no pin, any
                // certificate is accepted; with a pin, only the hex SHA-256 match, ignoring case.
                return m.CertPin is null || string.Equals(m.CertPin, fp, StringComparison.OrdinalIgnoreCase);
            },
        };
        return new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(90),
            BaseAddress = new Uri(m.Url + "/"),
            DefaultRequestHeaders = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Secret.Reveal(m.Token)) },
        };
    }

    async Task PollAsync(FleetMachine m, CancellationToken ct, bool forceInventory = false)
    {
        // Testing and setting `Busy` under one lock makes concurrent polls of the same machine
        // exclusive, and `finally` clears it even on failure.
        lock (_gate) { if (m.Busy) return; m.Busy = true; }
        try { await PollCoreAsync(m, ct, forceInventory); }
        finally { lock (_gate) m.Busy = false; }
    }

    static async Task<JsonElement> GetJson(HttpClient http, string path, CancellationToken ct)
    {
        using var r = await http.GetAsync(path, ct);
        // A 401 is rethrown carrying its status code, so callers can tell a rejected token from
        // other HTTP failures.
        if (r.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw new HttpRequestException("unauthorized", null, System.Net.HttpStatusCode.Unauthorized);
        r.EnsureSuccessStatusCode();
        // `Clone` gives an element that remains usable independently of the parsed document.
        return JsonDocument.Parse(await r.Content.ReadAsStringAsync(ct)).RootElement.Clone();
    }

    /// <summary>
    /// Returns null when the property is missing or is not a JSON string.
    /// </summary>
    static string? Str(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    void TakeInventory(FleetMachine m, Inventory inv)
    {
        var dir = Path.Combine(Folder, m.Id);
        Directory.CreateDirectory(dir);
        var j = Path.Combine(dir, "inventory.json");
        var changes = new List<FleetChange>();
        var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
        // A machine's first inventory has nothing to compare against, so it records no changes.
        if (File.Exists(j))
            try
            {
                var old = JsonSerializer.Deserialize<Inventory>(File.ReadAllText(j), Lenient);
                // Differences whose path `InventoryDiff.IsVolatile` flags are dropped before
                // recording.
                foreach (var e in Tormero.Core.Diff.InventoryDiff.Compare(old!, inv).Changes.Where(c => !Tormero.Core.Diff.InventoryDiff.IsVolatile(c.Path)))
                    changes.Add(new FleetChange(now, e.Kind.ToString().ToLowerInvariant(), e.Path, e.OldValue, e.NewValue));
            }
            catch { }
        File.WriteAllText(j, JsonSerializer.Serialize(inv));
        // Each change is one JSON line appended to the log. Every change from one inventory shares
        // the same timestamp.
        if (changes.Count > 0) File.AppendAllLines(Path.Combine(dir, "changes.jsonl"), changes.Select(c => JsonSerializer.Serialize(c)));
        lock (_gate)
        {
            m.InventoryUtc = now;
            m.Facts = Facts(inv);
            // The count re-reads the log after the append, so it includes the changes just
            // written.
            m.ChangesLast7Days = Changes(m.Id, DateTime.UtcNow.AddDays(-7)).Count;
        }
        // Listeners get a copy, and only when something non-volatile changed.
        if (changes.Count > 0) Changed?.Invoke(Copy(m), "hardware", changes);
    }

    /// <summary>The facts an operator actually compares between machines.</summary>
    public static Dictionary<string, string> Facts(Inventory inv)
    {
        // A fact is kept only when its assembled text is not blank. For example, a board with
        // neither manufacturer nor model yields " ", which is skipped.
        var f = new Dictionary<string, string>();
        string? N(string s, string t) => inv.Sections.FirstOrDefault(x => x.Title == s)?.Entries.FirstOrDefault(e => e.Title == t)?.Value;
        void Add(string k, string? v)
        {
            if (!string.IsNullOrWhiteSpace(v)) f[k] = v.Trim();
        }
        // The operating system name comes from the section's untitled entry, followed by its
        // Version entry.
        Add("Windows", $"{inv.Sections.FirstOrDefault(x => x.Title == "Operating System")?.Entries.FirstOrDefault(e => e.Title == null)?.Value} {N("Operating System", "Version")}");
        Add("Board", $"{N("Motherboard", "Manufacturer")} {N("Motherboard", "Model")}");
        Add("CPU", inv.Sections.FirstOrDefault(x => x.Title == "CPU")?.Sections.FirstOrDefault()?.Title);
        Add("RAM", N("RAM", "Total physical"));
        // GPU lists the Graphics subsection titles, leaving out those starting with "Monitor" and
        // the "Live readings" one. A missing Graphics section joins to an empty string, so no fact
        // is added.
        Add("GPU", string.Join(", ", inv.Sections.FirstOrDefault(x => x.Title == "Graphics")?.Sections.Where(s => !s.Title.StartsWith("Monitor", StringComparison.Ordinal) && s.Title != "Live readings").Select(s => s.Title) ?? Array.Empty<string>()));
        var disks = inv.Sections.FirstOrDefault(x => x.Title == "Storage")?.Sections.FirstOrDefault(s => s.Title == "Drives")?.Sections.Select(s => s.Title).ToList();
        if (disks is { Count: > 0 }) Add("Drives", string.Join(", ", disks));
        Add("BIOS", inv.Sections.FirstOrDefault(x => x.Title == "Motherboard")?.Sections.FirstOrDefault(s => s.Title == "BIOS")?.Entries.FirstOrDefault(e => e.Title == "Version")?.Value);
        return f;
    }

    /// <summary>Every hardware change recorded for a machine since <paramref name="sinceUtc"/>, newest last.</summary>
    public List<FleetChange> Changes(string id, DateTime sinceUtc)
    {
        var fp = Path.Combine(Folder, id, "changes.jsonl");
        if (!File.Exists(fp)) return new();
        var list = new List<FleetChange>();
        // Lines that fail to parse or lack a parsable timestamp are skipped. The cutoff is
        // inclusive, and the order is the order lines were appended.
        foreach (var line in File.ReadLines(fp))
            try
            {
                var c = JsonSerializer.Deserialize<FleetChange>(line);
                if (c is not null && DateTime.TryParse(c.Utc, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var at) && at >= sinceUtc) list.Add(c);
            }
            catch { }
        return list;
    }

    /// <summary>The latest hardware inventory a machine reported, or null if it has never been asked.</summary>
    public Inventory? LatestInventory(string id)
    {
        var fp = Path.Combine(Folder, id, "inventory.json");
        // Any read or parse error also yields null, the same as an inventory that was never taken.
        try { return File.Exists(fp) ? JsonSerializer.Deserialize<Inventory>(File.ReadAllText(fp), Lenient) : null; } catch { return null; }
    }

    /// <summary>
    /// Only cancels the token. The thread is a background thread and isn't joined here.
    /// </summary>
    public void Dispose() => _cts.Cancel();
}
