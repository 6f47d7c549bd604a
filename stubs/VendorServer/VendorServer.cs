// STAND-IN: the vendor's servers, which are not part of this code and cannot be reached.
//
// One small HTTP server on 127.0.0.1 with only the endpoints TORMERO's clients call, written from
// those clients (UpdateClient, the service's install-outcome report, Licensing, SupportClient,
// CrashReporter, HealthCertificate, TelemetryClient):
//   GET  /v1/update/check?version=&channel=   answers from the releases folder (newest version above
//                                             the one asked: its installer, sha256, size, notes)
//   GET  /v1/update/files/{name}              the installer itself
//   POST /v1/install-outcome, /v1/crash, /v1/telemetry   keeps what it gets under the data folder
//   POST /v1/support, GET /v1/support/{id}, POST /v1/support/{id}/message,
//   GET  /v1/support/{id}/file/{name}         keeps tickets, messages and attachments, answers from them
//   POST /v1/licence/{activate,check,deactivate}, /v1/certificates...   always refused, with a reason
// It activates no licence and issues no certificate. The README says how to start it and point
// the clients at it.

using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Tormero.Stubs;

/// <summary>The vendor-server stand-in: an <see cref="HttpListener"/> on 127.0.0.1 storing under a data folder.</summary>
public sealed class VendorServer : IDisposable
{
    /// <summary>The reason every licence and certificate call is refused with.</summary>
    public const string Refusal = "this licence server is a stand-in: it activates, checks and releases no licence and issues no certificate";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static readonly Regex VersionInName = new(@"\d+\.\d+(\.\d+){0,2}");

    private readonly HttpListener _listener = new();
    private readonly string _data;
    private readonly string _releases;
    private readonly object _gate = new();

    /// <summary>Where the clients are pointed: http://127.0.0.1:port, no trailing slash.</summary>
    public string BaseUrl { get; }

    /// <summary>Told one line per request ("POST /v1/crash 200").</summary>
    public Action<string>? Log { get; init; }

    public VendorServer(int port, string dataDir, string releasesDir)
    {
        _data = Path.GetFullPath(dataDir);
        _releases = Path.GetFullPath(releasesDir);
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
    }

    public void Start()
    {
        Directory.CreateDirectory(_data);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
                _ = Task.Run(() => ServeAsync(ctx));
            }
        });
    }

    private async Task ServeAsync(HttpListenerContext ctx)
    {
        HttpListenerRequest req = ctx.Request;
        int status;
        try
        {
            string[] seg = req.Url!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            string body = req.HasEntityBody ? await new StreamReader(req.InputStream, Encoding.UTF8).ReadToEndAsync() : "";
            (status, object? answer) = (req.HttpMethod, seg) switch
            {
                ("GET", ["v1", "update", "check"]) => UpdateCheck(req.QueryString["version"], req.QueryString["channel"]),
                ("GET", ["v1", "update", "files", var name]) => FileAnswer(_releases, name),
                ("POST", ["v1", "install-outcome"]) => Keep("install-outcome", body),
                ("POST", ["v1", "crash"]) => Keep("crash", body),
                ("POST", ["v1", "telemetry"]) => Keep("telemetry", body),
                ("POST", ["v1", "licence", "activate" or "check" or "deactivate"]) => Refuse(),
                ("POST", ["v1", "certificates", ..]) => Refuse(),
                ("POST", ["v1", "support"]) => CreateTicket(body),
                ("GET", ["v1", "support", var id]) => Thread(id),
                ("POST", ["v1", "support", var id, "message"]) => AddMessage(id, body),
                ("GET", ["v1", "support", var id, "file", var name]) =>
                    TicketFolder(id) is { } dir ? FileAnswer(Path.Combine(dir, "files"), name) : NotFound(),
                _ => NotFound(),
            };
            await WriteAsync(ctx.Response, status, answer);
        }
        catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException)
        {
            status = 400;
            await WriteAsync(ctx.Response, status, new { error = "unreadable request: " + e.Message });
        }
        catch (Exception e)
        {
            status = 500;
            try { await WriteAsync(ctx.Response, status, new { error = e.Message }); } catch { }
        }
        Log?.Invoke($"{req.HttpMethod} {req.Url!.AbsolutePath} {status}");
    }

    private static async Task WriteAsync(HttpListenerResponse res, int status, object? answer)
    {
        res.StatusCode = status;
        byte[] bytes;
        if (answer is byte[] raw)
        {
            res.ContentType = "application/octet-stream";
            bytes = raw;
        }
        else
        {
            res.ContentType = "application/json; charset=utf-8";
            bytes = Encoding.UTF8.GetBytes(answer is JsonNode node ? node.ToJsonString(Json) : JsonSerializer.Serialize(answer, Json));
        }
        res.ContentLength64 = bytes.Length;
        await res.OutputStream.WriteAsync(bytes);
        res.Close();
    }

    private static (int, object?) NotFound() => (404, new { error = "not found" });

    /// <summary>Licence and certificate calls: 403 with the reason in "error", the field the clients show.</summary>
    private static (int, object?) Refuse() => (403, new { error = Refusal });

    /// <summary>A file from a folder by its plain name, or 404.</summary>
    private static (int, object?) FileAnswer(string folder, string name)
    {
        string path = Path.Combine(folder, name);
        return Path.GetFileName(name) == name && File.Exists(path) ? (200, File.ReadAllBytes(path)) : NotFound();
    }

    // ---------------------------------------------------------------- update check

    /// <summary>
    /// Every installer in the releases folder whose name holds a version (TORMERO-Setup-1.2.3-x64.msi);
    /// the newest one above <paramref name="version"/> is offered, with a .txt of the same name as its
    /// notes. Nothing newer: updateAvailable false, latest the newest known.
    /// </summary>
    private (int, object?) UpdateCheck(string? version, string? channel)
    {
        if (ParseVersion(version) is not { } current)
            return (400, new { error = "version is missing or not a version" });

        var newest = (Directory.Exists(_releases) ? Directory.GetFiles(_releases) : [])
            .Where(f => !f.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            .Select(f => (Path: f, Version: ParseVersion(VersionInName.Match(Path.GetFileName(f)).Value)))
            .Where(r => r.Version is not null)
            .OrderByDescending(r => r.Version)
            .FirstOrDefault();

        if (newest.Path is null || newest.Version <= current)
            return (200, new { updateAvailable = false, channel, latest = newest.Path is null ? version : VersionInName.Match(Path.GetFileName(newest.Path)).Value });

        string name = Path.GetFileName(newest.Path);
        using var fs = File.OpenRead(newest.Path);
        string notes = Path.ChangeExtension(newest.Path, ".txt");
        return (200, new
        {
            updateAvailable = true,
            channel,
            latest = VersionInName.Match(name).Value,
            url = $"{BaseUrl}/v1/update/files/{Uri.EscapeDataString(name)}",
            sha256 = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant(),
            size = fs.Length,
            notes = File.Exists(notes) ? File.ReadAllText(notes) : null,
            mandatory = false,
        });
    }

    /// <summary>A version with missing parts read as 0, so 1.2 and 1.2.0 are the same.</summary>
    private static Version? ParseVersion(string? s) =>
        Version.TryParse(s, out var v) ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0)) : null;

    // ---------------------------------------------------------------- kept reports

    /// <summary>Keeps one JSON report under data/{kind}/, one file each.</summary>
    private (int, object?) Keep(string kind, string body)
    {
        JsonNode node = JsonNode.Parse(body) ?? throw new JsonException("empty body");
        string dir = Path.Combine(_data, kind);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.json"), node.ToJsonString(Json));
        return (200, new { accepted = true });
    }

    // ---------------------------------------------------------------- support

    /// <summary>data/support/{id}/ for an id this server handed out, or null.</summary>
    private string? TicketFolder(string id)
    {
        string dir = Path.Combine(_data, "support", id);
        return Guid.TryParseExact(id, "N", out _) && Directory.Exists(dir) ? dir : null;
    }

    /// <summary>A new ticket: the submission as received, its thread with the first message, its files.</summary>
    private (int, object?) CreateTicket(string body)
    {
        JsonNode sub = JsonNode.Parse(body) ?? throw new JsonException("empty body");
        string id = Guid.NewGuid().ToString("N");
        string dir = Path.Combine(_data, "support", id);
        lock (_gate)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "submission.json"), body);
            var thread = new JsonObject
            {
                ["id"] = id,
                ["state"] = "AwaitingUs",
                ["subject"] = (string?)sub["subject"] ?? "",
                ["updatedUtc"] = DateTime.UtcNow,
                ["messages"] = new JsonArray(Message(dir, sub)),
            };
            File.WriteAllText(Path.Combine(dir, "thread.json"), thread.ToJsonString(Json));
        }
        return (200, new { accepted = true, id, reason = (string?)null });
    }

    private (int, object?) Thread(string id)
    {
        if (TicketFolder(id) is not { } dir) return NotFound();
        lock (_gate) return (200, JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "thread.json"))));
    }

    /// <summary>The requester's follow-up: appended to the thread, which is then waiting on support.</summary>
    private (int, object?) AddMessage(string id, string body)
    {
        if (TicketFolder(id) is not { } dir) return NotFound();
        JsonNode follow = JsonNode.Parse(body) ?? throw new JsonException("empty body");
        lock (_gate)
        {
            string path = Path.Combine(dir, "thread.json");
            JsonNode thread = JsonNode.Parse(File.ReadAllText(path))!;
            thread["messages"]!.AsArray().Add(Message(dir, follow));
            thread["state"] = "AwaitingUs";
            thread["updatedUtc"] = DateTime.UtcNow;
            File.WriteAllText(path, thread.ToJsonString(Json));
        }
        return (200, new { accepted = true });
    }

    /// <summary>
    /// One message from the requester. Its text attachments and base64 files are kept under files/
    /// as yyyyMMdd-HHmmss-name, the names the message lists.
    /// </summary>
    private static JsonObject Message(string dir, JsonNode m)
    {
        string files = Path.Combine(dir, "files");
        Directory.CreateDirectory(files);
        var names = new JsonArray();
        DateTime now = DateTime.UtcNow;
        void Store(string? name, byte[] bytes)
        {
            string stored = $"{now:yyyyMMdd-HHmmss}-{Path.GetFileName(name ?? "file")}";
            File.WriteAllBytes(Path.Combine(files, stored), bytes);
            names.Add(stored);
        }
        foreach (JsonNode? a in m["attachments"]?.AsArray() ?? [])
            Store((string?)a?["name"], Encoding.UTF8.GetBytes((string?)a?["text"] ?? ""));
        foreach (JsonNode? f in m["files"]?.AsArray() ?? [])
            Store((string?)f?["name"], Convert.FromBase64String((string?)f?["base64"] ?? ""));
        return new JsonObject
        {
            ["fromSupport"] = false,
            ["utc"] = now,
            ["body"] = (string?)m["body"] ?? "",
            ["attachments"] = names,
        };
    }

    public void Dispose()
    {
        if (_listener.IsListening) _listener.Stop();
        _listener.Close();
    }
}
