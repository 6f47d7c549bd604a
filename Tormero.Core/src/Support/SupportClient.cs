using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Tormero.Core.App;
using Tormero.Core.Licensing;

namespace Tormero.Core.Support;

/// <summary>
/// In-app support: the user describes a problem and we send it — category, message, optional
/// attachments and files — then keep a local record of each request so its replies can be shown.</summary>
public static class SupportClient
{
    // The shared client key the server expects on support routes, sent as a header.
    public const string Key = "YOUR_CLIENT_KEY";
    public const string KeyHeader = "X-Tormero-Key";

    private static readonly HttpClient Http = Build();
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    // The only kinds of file a request may carry.
    public static readonly string[] Images = [".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp"];
    public static readonly string[] Documents = [".pdf", ".txt", ".log", ".csv", ".docx", ".xlsx"];

    public const int MaxFileBytes = 8 * 1024 * 1024;
    public const int MaxFiles = 6;

    private static bool _begun;

    /// <summary>
    /// The trailing slash makes relative paths like "v1/support" resolve under the server's path
    /// instead of replacing its last segment.
    /// </summary>
    private static Uri Base => new(Licensing.Licensing.Server + "/");

    private static HttpClient Build()
    {
        var client = new HttpClient
        {
            // Uploads can be large; 90 s is generous for a send.
            Timeout = TimeSpan.FromSeconds(90),
        };

        // The shared client key and nothing of the machine's: the machine id travels in the body,
        // explicitly, so the UI can show exactly what is sent.
        client.DefaultRequestHeaders.Add(KeyHeader, Key);
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"TORMERO/{SystemScanner.ToolVersion}");
        // Their language, so support can reply in it. A culture with no name falls back to English.
        try { client.DefaultRequestHeaders.AcceptLanguage.ParseAdd(System.Globalization.CultureInfo.CurrentUICulture.Name is { Length: > 0 } n ? n : "en"); }
        catch { /* nicety */ }
        return client;
    }

    // ----------------------------------------------------------------------
    // The client's own record of what it sent.
    //
    // Every request id this machine has been handed is kept here, and the settings screen reads
    // this file - not the server.
    //
    // What this is NOT: it is not the conversation. A reply arrives only when someone asks
    // (`GET /v1/support/{id}`); what is stored here is the LAST SEEN STATE, so the list renders
    // instantly, and the count of replies not yet opened.
    // ----------------------------------------------------------------------

    /// <summary>Under the app's data folder, so Settings reads it without a network round trip.
    /// TORMERO_SUPPORT_DIR points this at another folder instead.</summary>
    public static string ListPath => Path.Combine(Environment.GetEnvironmentVariable("TORMERO_SUPPORT_DIR") is { Length: > 0 } v ? v : AppPaths.Root, "requests.json");

    private static readonly object Gate = new();

    /// <summary>A closed request is still re-read for this long after its last update.</summary>
    private static readonly TimeSpan ClosedGrace = TimeSpan.FromDays(30);

    /// <summary>Two periods: eager while a request we recently wrote to is waiting on us, and
    /// settled once it has calmed down.</summary>
    private static readonly TimeSpan Eager = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan EagerFor = TimeSpan.FromHours(1);
    private static readonly TimeSpan Settled = TimeSpan.FromMinutes(15);

    /// <summary>How long after the requester's last write a request is still watched by the
    /// poller.</summary>
    private static readonly TimeSpan OnClockFor = TimeSpan.FromDays(7);

    private static CancellationTokenSource _nudge = new();

    public sealed class Tracked
    {
        public string Id { get; set; } = "";
        public string Subject { get; set; } = "";
        public SupportCategory Category { get; set; }
        public DateTime CreatedUtc { get; set; }
        public SupportState State { get; set; }
        public DateTime UpdatedUtc { get; set; }

        /// <summary>The requester's last write: set when the request is sent and whenever we add a
        /// message to it. The server never moves it, so a request being answered under us does not
        /// keep its watching alive.</summary>
        public DateTime WroteUtc { get; set; }

        /// <summary>How many messages we have opened, and how many the server said existed when we
        /// did. The difference is the unread badge - stored, so it survives a restart, and clears
        /// when the thread is opened (see <see cref="OpenAsync"/>).</summary>
        public int SeenMessages { get; set; }
        public int TotalMessages { get; set; }

        [JsonIgnore]
        public int Unread => Math.Max(0, TotalMessages - SeenMessages);
    }

    public static IReadOnlyList<Tracked> All()
    {
        // Load runs under Gate so a read never overlaps a save from another thread in this
        // process.
        lock (Gate) return Load().OrderByDescending(r => r.CreatedUtc).ToList();
    }

    /// <summary>The number the navigation item shows, read from state already on disk, so it is
    /// right even when the user is not in the support surface at all.</summary>
    public static int Unread
    {
        get { lock (Gate) return Load().Sum(r => r.Unread); }
    }

    /// <summary>Raised once per check that found something new, with how many arrived. A re-check
    /// that found nothing raises nothing, so a badge that listens here never redraws for a no-op.</summary>
    public static event Action<int>? Arrived;
    /// <summary>Raised when the list or a request in it may have changed: one sent, opened,
    /// re-checked or forgotten.</summary>
    public static event Action? Changed;

    private static List<Tracked> Load()
    {
        // A missing, unreadable or corrupt list reads as empty; the next Save then replaces the
        // file with only what is in memory.
        try { return File.Exists(ListPath)
            ? System.Text.Json.JsonSerializer.Deserialize<List<Tracked>>(File.ReadAllText(ListPath), Json) ?? new()
            : new(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            AppLog.Warn("support: could not read the request list: " + e.Message);
            return new();
        }
    }

    private static void Save(List<Tracked> all)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ListPath)!);
            // Writing to a temporary file and moving it over the list keeps a crash mid-write from
            // leaving a half-written requests.json.
            var tmp = ListPath + ".tmp";
            File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(all, Json));
            File.Move(tmp, ListPath, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("support: could not save the request list: " + e.Message);
        }
    }

    /// <summary>Send one request. Returns the request id, or null with a reason we can show.
    /// The id is recorded in the request list the moment it is known.</summary>
    public static async Task<(string? error, string? id)> CreateAsync(
        SupportCategory category, string subject, string body,
        string? email, string? machine,
        IReadOnlyList<Attachment> attachments, IReadOnlyList<Upload> files)
    {
        var os = Environment.OSVersion.Version;
        var request = new Submission(
            category, subject, body, email,
            MachineIdentity.Id, SystemScanner.ToolVersion,
            os.Major, os.Minor, os.Build,
            Environment.Is64BitOperatingSystem ? "x64" : "x86",
            machine, attachments, files);

        AppLog.Info($"support: sending a {category} request with {attachments.Count} attachment(s) and {files.Count} file(s)");

        HttpResponseMessage response;
        // Only a failure to reach the server is reported as offline; an answer, even a refusal,
        // is not.
        try { response = await Http.PostAsJsonAsync(new Uri(Base, "v1/support"), request, Json); }
        catch (Exception e) { AppLog.Warn("support: could not reach the server (" + e.GetType().Name + ")"); return ("offline", null); }

        using (response)
        {
            // Checked before the general failure so the UI can say "try later" rather than
            // "refused".
            if (response.StatusCode == HttpStatusCode.TooManyRequests) return ("toomany", null);
            if (!response.IsSuccessStatusCode)
            {
                // The server answered, and answered no.
                AppLog.Warn($"support: the request was not accepted ({(int)response.StatusCode})");
                return ("refused", null);
            }

            Ack? ack;
            try { ack = await response.Content.ReadFromJsonAsync<Ack>(Json); }
            catch { ack = null; }   // an unreadable body is treated as a refusal below

            // An acceptance with no id we can read is not an answer: it is shown as refused.
            if (ack is not { Accepted: true } || string.IsNullOrEmpty(ack.Id))
            {
                return ("refused", null);
            }

            lock (Gate)
            {
                var all = Load();
                // Removing any row with the same id first means a repeated id from the server
                // replaces its row rather than duplicating it.
                all.RemoveAll(r => r.Id == ack.Id);
                var now = DateTime.UtcNow;
                // A request we just sent is one the user is actively waiting on, so it starts in
                // the window immediately.
                all.Add(new Tracked
                {
                    Id = ack.Id, Subject = subject, Category = category,
                    CreatedUtc = now, UpdatedUtc = now, WroteUtc = now,
                    State = SupportState.AwaitingUs, TotalMessages = 1, SeenMessages = 1,
                });
                Save(all);
            }
            // Wake the poller so it picks the eager cadence for this request.
            Nudge();
            // Ack.Id is known non-empty here, but an id shorter than 8 characters would throw on
            // this slice.
            AppLog.Info("support: request " + ack.Id[..8] + "… accepted");
            Changed?.Invoke();
            return (null, ack.Id);
        }
    }

    /// <summary>Add a message to a request we already hold. Returns null, or a reason we can show.</summary>
    public static async Task<string?> ReplyAsync(string id, string body, IReadOnlyList<Attachment>? attachments, IReadOnlyList<Upload>? files)
    {
        HttpResponseMessage response;
        try { response = await Http.PostAsJsonAsync(new Uri(Base, $"v1/support/{id}/message"), new FollowUp(body, attachments, files, SystemScanner.ToolVersion), Json); }
        catch (Exception e) { AppLog.Warn("support: could not reach the server (" + e.GetType().Name + ")"); return "offline"; }

        using (response)
        {
            // 404 means the server no longer holds this request; reported apart so the UI can
            // offer to forget it.
            if (response.StatusCode == HttpStatusCode.NotFound) return "gone";
            if (response.StatusCode == HttpStatusCode.TooManyRequests) return "toomany";
            if (!response.IsSuccessStatusCode) return "refused";
        }

        lock (Gate)
        {
            var all = Load();
            var mine = all.FirstOrDefault(r => r.Id == id);
            if (mine is not null)
            {
                // Our own message counts as seen, and moves the request back to us: the state the
                // server just wrote is "they are waiting on you", and we would rather say that now
                // than on the next re-check.
                mine.TotalMessages++;
                // The requester's own message never shows as unread.
                mine.SeenMessages = mine.TotalMessages;
                mine.State = SupportState.AwaitingUs;
                // Only this and CreateAsync move WroteUtc; Fold never does, so server activity
                // alone cannot keep a request on the clock.
                mine.UpdatedUtc = mine.WroteUtc = DateTime.UtcNow;
                Save(all);
            }
        }
        // A reply we just sent is waiting on someone, so the eager cadence applies at once.
        Nudge();
        return null;
    }

    /// <summary>The full conversation for one request, or null when it cannot be had right now.</summary>
    public static async Task<ThreadView?> OpenAsync(string id)
    {
        var thread = await GetAsync(id, CancellationToken.None);
        lock (Gate)
        {
            var all = Load();
            var mine = all.FirstOrDefault(r => r.Id == id);
            if (mine is not null)
            {
                // Fetching the thread IS how a user reads it, so it clears the unread count and
                // keeps the state current without waiting for the next poll.
                if (thread is not null) Fold(mine, thread);
                // Cleared even when the fetch failed, so opening a thread offline still clears its
                // badge against the last known total.
                mine.SeenMessages = mine.TotalMessages;
                Save(all);
            }
        }
        Changed?.Invoke();
        return thread;
    }

    /// <summary>
    /// Re-check every request still being watched. Returns how many new replies arrived. One request
    /// that cannot be read is skipped and the rest are asked anyway.
    ///
    /// <paramref name="onTheClock"/> asks only the requests written to recently; otherwise every
    /// request is asked except those closed for longer than the closed grace period.
    /// </summary>
    public static async Task<int> RefreshAsync(CancellationToken ct = default, bool onTheClock = false)
    {
        var changed = 0;
        var asked = 0;
        // Snapshot first, then ask: each record is found again under the lock before it is folded.
        foreach (var target in All().Where(t => onTheClock ? OnTheClock(t)
            : t.State != SupportState.Closed || DateTime.UtcNow - t.UpdatedUtc < ClosedGrace))
        {
            ct.ThrowIfCancellationRequested();
            asked++;
            // The network call runs outside the lock so a slow server never blocks All(), Unread
            // or a save from the UI.
            var thread = await GetAsync(target.Id, ct);
            if (thread is null) continue;   // offline, or a failure already logged

            lock (Gate)
            {
                var all = Load();
                var mine = all.FirstOrDefault(r => r.Id == target.Id);
                // continue inside a lock is allowed because the lock is released on leaving the
                // block; the request was forgotten between the snapshot and now, so nothing is
                // saved for it.
                if (mine is null) continue; // forgotten while we were asking
                // Taken from the fresh record under the lock, not the snapshot, so a thread opened
                // during the network call is not counted as new again.
                var before = mine.Unread;
                Fold(mine, thread);
                Save(all);
                // Counts only growth in unread, so a fold that lowers the count (a clamp, or a
                // thread opened meanwhile) adds nothing. Example: 1 unread before, 3 after, adds
                // 2.
                changed += Math.Max(0, mine.Unread - before);
            }
        }

        if (asked > 0) AppLog.Info($"support: checked {asked} request(s), {changed} new repl{(changed == 1 ? "y" : "ies")}");

        if (changed > 0) Arrived?.Invoke(changed);
        if (asked > 0) Changed?.Invoke();
        return changed;
    }

    private static void Fold(Tracked t, ThreadView thread)
    {
        t.State = thread.State;
        t.UpdatedUtc = thread.UpdatedUtc;
        // The server's message list is the source of the total; the local increment in ReplyAsync
        // is overwritten here on the next fold.
        t.TotalMessages = thread.Messages.Count;
        // Clamped every fold: the server's count can fall below what we had seen.
        if (t.SeenMessages > t.TotalMessages) t.SeenMessages = t.TotalMessages;
        if (thread.Subject.Length > 0) t.Subject = thread.Subject;
    }

    private static async Task<ThreadView?> GetAsync(string id, CancellationToken ct)
    {
        try
        {
            using var response = await Http.GetAsync(new Uri(Base, $"v1/support/{id}"), ct);
            // Any non-success answer is treated like offline: the caller skips this request and
            // keeps its last seen state.
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadFromJsonAsync<ThreadView>(Json, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e)
        {
            // The id is cut to at most 8 characters for the log; Math.Min keeps a short id from
            // throwing.
            AppLog.Warn($"support: could not read {id[..Math.Min(8, id.Length)]}… ({e.GetType().Name})");
            return null;
        }
    }

    /// <summary>Stop keeping a request. Forget, never delete - the server keeps its copy.</summary>
    public static void Forget(string id)
    {
        lock (Gate)
        {
            var all = Load();
            all.RemoveAll(r => r.Id == id);
            Save(all);
        }
        Changed?.Invoke();
    }

    /// <summary>Bring one attachment down to open it. Returns the local path, or null with a
    /// reason. Keyed by the request id, so two requests with the same file name do not collide.</summary>
    public static async Task<(string? path, string? error)> DownloadAttachmentAsync(string id, string name)
    {
        // The file name comes from a server response, so anything that is not a single file name
        // of an allowed kind is refused before it is used.
        if (!IsAllowed(name) || Path.GetFileName(name) != name)
        {
            AppLog.Warn($"support: refused to open the attachment {name}: not an allowed kind");
            return (null, "kind");
        }

        byte[] bytes;
        try { using var response = await Http.GetAsync(new Uri(Base, $"v1/support/{id}/file/{Uri.EscapeDataString(name)}")); if (!response.IsSuccessStatusCode) return (null, "offline"); bytes = await response.Content.ReadAsByteArrayAsync(); }
        catch (Exception e) { AppLog.Warn($"support: could not download {name} ({e.GetType().Name})"); return (null, "offline"); }

        try
        {
            // The folder is per request id, so the same file name in two requests lands in
            // different places; a second download of one name in one request overwrites the first.
            var folder = Path.Combine(Path.GetTempPath(), "TORMERO.Support", id);
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, Path.GetFileName(name));   // GetFileName strips any separator slipping through
            await File.WriteAllBytesAsync(path, bytes);
            return (path, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn($"support: could not save the attachment {name}: {e.Message}");
            return (null, "failed");
        }
    }

    public static bool IsAllowed(string path) =>
        Images.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase) ||
        Documents.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>The content type a support file is sent as; an unknown extension is an
    /// octet-stream.</summary>
    public static string ContentTypeFor(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".bmp" => "image/bmp",
        ".pdf" => "application/pdf",
        ".csv" => "text/csv",
        ".txt" or ".log" => "text/plain",
        _ => "application/octet-stream",
    };

    public sealed record Attachment(string Name, string Text);

    /// <summary>Base64 rather than a multipart part: the same text travels whether the caller is
    /// the C# client or the web page, and there is one place to size-check before sending.</summary>
    public sealed record Upload(string Name, string ContentType, string Base64);

    public sealed record Submission(
        SupportCategory Category, string Subject, string Body, string? Email,
        string ComputerId, string ClientVersion,
        int OsMajor, int OsMinor, int OsBuild, string Architecture,
        string? Machine, IReadOnlyList<Attachment>? Attachments, IReadOnlyList<Upload>? Files);

    public sealed record FollowUp(string Body, IReadOnlyList<Attachment>? Attachments, IReadOnlyList<Upload>? Files, string ClientVersion);
    public sealed record Ack(bool Accepted, string? Id, string? Reason);

    public sealed record Message(bool FromSupport, DateTime Utc, string Body, List<string> Attachments);

    public sealed record ThreadView(string Id, SupportState State, string Subject, DateTime UpdatedUtc, List<Message> Messages);

    /// <summary>
    /// A stored name that starts with an 8-digit part and a 6-digit part, each followed by
    /// <c>-</c>, is shown without that prefix. Anything not in that shape is returned untouched.
    /// </summary>
    public static string DisplayName(string stored)
    {
        // DDDDDDDD-DDDDDD-name
        if (stored.Length <= 16 || stored[8] != '-' || stored[15] != '-') return stored;
        for (var i = 0; i < 8; i++) if (!char.IsAsciiDigit(stored[i])) return stored;
        for (var i = 9; i < 15; i++) if (!char.IsAsciiDigit(stored[i])) return stored;

        return stored[16..];
    }

    /// <summary>True while the requester wrote to the request recently enough to keep watching it.</summary>
    private static bool OnTheClock(Tracked t) => DateTime.UtcNow - Wrote(t) < OnClockFor;

    /// <summary>The requester's last write; falls back to <c>CreatedUtc</c> for a row that
    /// predates the field.</summary>
    private static DateTime Wrote(Tracked t) => t.WroteUtc == default ? t.CreatedUtc : t.WroteUtc;

    /// <summary>How long the poller waits before the next check: none at all (null) while nothing
    /// is being watched, eager while a request we just wrote to is waiting on us, settled
    /// otherwise.</summary>
    private static TimeSpan? Cadence()
    {
        var watched = All().Where(OnTheClock).ToList();
        if (watched.Count == 0) return null;
        // Eager (2 min) needs a request on the clock that is AwaitingUs and was written to within
        // EagerFor (1 h); any other watched request gives Settled (15 min). Example: a reply sent
        // 50 min ago gives 2 min, at 70 min it gives 15.
        return watched.Any(t => t.State == SupportState.AwaitingUs && DateTime.UtcNow - Wrote(t) < EagerFor) ? Eager : Settled;
    }

    /// <summary>Wake the poller so it re-reads the cadence.</summary>
    private static void Nudge()
    {
        // Swapping in a fresh source before cancelling the old one means the poller's next read of
        // _nudge gets a token that is not already cancelled; cancelling first could let it pick up
        // the dead token and spin.
        var old = Interlocked.Exchange(ref _nudge, new CancellationTokenSource());
        old.Cancel();
        old.Dispose();
    }

    /// <summary>Bring the watcher up with the app. Idempotent: however often it is called, there
    /// is exactly one loop behind it.</summary>
    public static void Begin()
    {
        // This check and set are not atomic, so the one-loop guarantee holds only when Begin is
        // called from one thread.
        if (_begun) return;
        _begun = true;
        _ = Task.Run(async () =>
        {
            // The first pass asks every watched request, not just those on the clock, so replies
            // that arrived while the app was closed are picked up at start.
            try { await RefreshAsync(default); }
            catch (Exception e) { AppLog.Warn("support poll: " + e.GetType().Name); }

            while (true)
            {
                // The token is read before Cadence() so a nudge that lands while the cadence is
                // being computed still cancels this wait instead of being lost.
                var token = Volatile.Read(ref _nudge).Token;
                // With nothing on the clock the wait is infinite, so only a Nudge from a send or
                // reply restarts polling.
                try { await Task.Delay(Cadence() ?? Timeout.InfiniteTimeSpan, token); }
                catch (OperationCanceledException) { continue; }   // nudged; wait again with the new cadence

                // Later passes ask only requests on the clock; older ones are refreshed only when
                // opened.
                try { await RefreshAsync(default, onTheClock: true); }
                catch (Exception e) { AppLog.Warn("support poll: " + e.GetType().Name); }
            }
        });
    }
}
