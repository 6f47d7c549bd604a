/*
 * Serves a token-protected, read-only HTTP or HTTPS API over data supplied by a DashboardServer.
 * The constructor parses the allow-list. Start checks the licence and token length, loads or
 * creates the install certificate when HTTPS is on, then opens a dual-mode TCP listener served by
 * a background accept thread. Each connection runs on the thread pool through the same steps:
 * allow-list check, failure lockout, optional TLS, request-line and header parsing, constant-time
 * token check, then a path switch writing a single HTTP/1.1 response with Connection: close.
 * Handlers share the _failures dictionary and the Requests counter. Stop ends accepting, and
 * Dispose also releases the certificate.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Tormero.Core.Licensing;

namespace Tormero.Core.Web;

/// <summary>
/// A small, read-only JSON API over the same data the dashboard shows, for
/// looking at a machine from another device without ever gaining control.
/// GET only, token required, optional IP allow-list, gated by the Fleet
/// licence, and nothing on it alters a scan, a setting or a file.
///
/// It serves plain HTTP or HTTPS (a per-install self-signed certificate is
/// generated on first use, so an Authorization header never crosses the
/// network in the clear).
/// </summary>
public sealed class RemoteOptions
{
    public bool Enabled { get; set; }
    public int Port { get; set; } = 9182;
    /// <summary>
    /// When true, Start loads or creates the certificate, and every connection is wrapped in TLS
    /// before any header is read.
    /// </summary>
    public bool Https { get; set; } = true;
    /// <summary>Bearer secret.</summary>
    public string Token { get; set; } = "";
    /// <summary>
    /// Comma-separated addresses or CIDR networks allowed to connect,
    /// e.g. 192.168.1.0/24, fd12::/64. Empty means any address that presents
    /// the token — set proper firewall rules if you leave this empty.
    /// </summary>
    public string AllowFrom { get; set; } = "";

    /// <summary>
    /// A shallow copy is enough because every property is a bool, an int or a string.
    /// </summary>
    public RemoteOptions Clone() => (RemoteOptions)MemberwiseClone();

    /// <summary>
    /// 32 random bytes give 44 Base64 characters, one of them '=' padding; trimming leaves 43
    /// URL-safe characters, 47 with the prefix, well above the 16-character minimum Start enforces.
    /// </summary>
    public static string NewToken()
        => "spr_" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

/// <summary>
/// Requests are compared against the plainToken passed to the constructor, not against opt.Token.
/// </summary>
public sealed class RemoteApi : IDisposable
{
    readonly DashboardServer _dash;
    readonly RemoteOptions _opt;
    readonly string _token;
    TcpListener? _listener;
    X509Certificate2? _cert;
    CancellationTokenSource? _cts;
    /// <summary>
    /// Filled only in the constructor and never changed afterwards, so handler threads only read
    /// it.
    /// </summary>
    readonly List<(System.Net.IPAddress Network, int Prefix)> _allow = new();

    /// <summary>A client that keeps failing the token is allowed a few tries per minute, no more.</summary>
    readonly System.Collections.Concurrent.ConcurrentDictionary<System.Net.IPAddress, (DateTime First, int N)> _failures = new();
    /// <summary>
    /// Counts authenticated requests only and is incremented with Interlocked because handlers run
    /// concurrently.
    /// </summary>
    public long Requests;

    /// <summary>
    /// Served for "/", "/v1" and "/v1/"; the endpoint list is written by hand, so a route added to
    /// the switch in Handle must be added here as well.
    /// </summary>
    const string Index = """
        {"service":"TORMERO remote API","endpoints":["/metrics","/v1/health","/v1/sensors","/v1/history?id=ID&from=MS&to=MS&points=N","/v1/inventory","/v1/storage","/v1/alerts","/v1/policy"]}
        """;

    public string? Error { get; private set; }
    /// <summary>
    /// Hex SHA-256 hash of the certificate, for clients that pin it; null when HTTPS is off or
    /// before Start has run.
    /// </summary>
    public string? Fingerprint => _cert?.GetCertHashString(HashAlgorithmName.SHA256);
    /// <summary>
    /// True between a successful Start and the next Stop.
    /// </summary>
    public bool Listening => _listener != null;

    public RemoteApi(DashboardServer dash, RemoteOptions opt, string plainToken)
    {
        _dash = dash; _opt = opt; _token = plainToken;
        // Entries may be separated by commas, semicolons or spaces, and empty entries are dropped;
        // a single bad entry makes the constructor throw, so a partly parsed list is never used.
        foreach (var item in opt.AllowFrom.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var parsed = ParseNet(item) ?? throw new FormatException($"\"{item}\" is not an address or a network like 192.168.1.0/24");
            _allow.Add(parsed);
        }
    }

    static (System.Net.IPAddress, int)? ParseNet(string s)
    {
        int prefix = -1;
        int slash = s.IndexOf('/');
        if (slash >= 0)
        {
            if (!int.TryParse(s[(slash + 1)..], out prefix)) return null;
            s = s[..slash];
        }
        if (!System.Net.IPAddress.TryParse(s, out var ip)) return null;
        // Any family other than IPv4 is treated as 128-bit.
        int max = ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        if (prefix < 0) prefix = max;
        if (prefix > max) return null;
        return (ip, prefix);
    }

    bool Allowed(System.Net.IPAddress ip)
    {
        if (_allow.Count == 0) return true;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        byte[] b = ip.GetAddressBytes();
        foreach (var (net, prefix) in _allow)
        {
            byte[] nb = net.GetAddressBytes();
            // An entry from the other address family never matches.
            if (nb.Length != b.Length) continue;
            int full = prefix / 8, rem = prefix % 8;
            bool ok = true;
            for (int i = 0; i < full && ok; i++) ok = b[i] == nb[i];
            if (ok && rem > 0)
            {
                int mask = (0xFF << (8 - rem)) & 0xFF;
                ok = (b[full] & mask) == (nb[full] & mask);
            }
            if (ok) return true;
        }
        return false;
    }

    /// <summary>Start listening. A background thread accepts; each request runs on the thread pool.</summary>
    public bool Start()
    {
        try
        {
            // The licence and token checks run before any socket opens; their messages end up in
            // Error through the catch below.
            if (!Licensing.Licensing.Has(Feature.Fleet))
                throw new InvalidOperationException(Licensing.Licensing.LockedMessage(Feature.Fleet));
            if (_token.Length < 16) throw new InvalidOperationException("the access token is missing or too short");

            // The certificate is loaded or generated before binding, so a failure here leaves no
            // port open.
            if (_opt.Https)
                _cert = Certificate(null);

            // IPv6Any with DualMode accepts IPv4 and IPv6 on one port; IPv4 peers arrive as mapped
            // IPv6 addresses.
            var listener = new TcpListener(IPAddress.IPv6Any, _opt.Port);
            listener.Server.DualMode = true;
            listener.Start();
            _listener = listener;
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            // The thread is handed the local listener and token rather than the fields, so a later
            // Stop or Start that replaces those fields does not change what this loop reads.
            new Thread(() => Accept(listener, ct)) { IsBackground = true, Name = "tormero-remote" }.Start();
            Error = null;
            return true;
        }
        catch (Exception e)
        {
            // Stop clears any partly started state, so Listening reports false after a failed
            // Start.
            Error = e is SocketException se && se.SocketErrorCode == SocketError.AddressAlreadyInUse
                ? $"port {_opt.Port} is already in use" : e.Message;
            Stop();
            return false;
        }
    }

    /// <summary>
    /// Cancelling alone would not wake a thread blocked in AcceptTcpClient; stopping the listener
    /// makes that call throw, which ends the accept loop.
    /// </summary>
    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        _listener = null;
    }

    public void Dispose()
    {
        Stop();
        _cert?.Dispose();
    }

    /// <summary>
    /// Any accept exception, including the one raised by Stop, ends the loop.
    /// </summary>
    void Accept(TcpListener l, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient c;
            try { c = l.AcceptTcpClient(); }
            catch { break; }
            // The handler owns the client and disposes it.
            ThreadPool.QueueUserWorkItem(_ => Handle(c));
        }
    }

    void Handle(TcpClient client)
    {
        using (client)
        {
            try
            {
                // Failure records are keyed by the address exactly as the socket reports it,
                // mapped form included.
                var remote = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
                if (!Allowed(remote)) { return; }     // silently drop
                // Ten failures within a minute of the first one lock the address out, and its
                // connections are closed without a response. Example: failures from t=0 to t=50s
                // reach N=10, so connections are dropped until t=60s; a further failure after that
                // restarts the count at 1.
                if (_failures.TryGetValue(remote, out var strikes) && strikes.N >= 10
                    && DateTime.UtcNow - strikes.First < TimeSpan.FromMinutes(1)) { return; }
                // Ten-second timeouts limit how long a silent client can hold a pool thread.
                client.ReceiveTimeout = 10_000; client.SendTimeout = 10_000;

                Stream stream = client.GetStream();
                // The handshake requests no client certificate, allows only TLS 1.2 or 1.3, and
                // skips revocation checking.
                if (_cert != null)
                {
                    var ssl = new SslStream(stream, false);
                    ssl.AuthenticateAsServer(_cert, false, System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13, false);
                    stream = ssl;
                }

                // Disposing the SslStream also closes the network stream under it, because
                // leaveInnerStreamOpen is false.
                using (stream)
                {
                    var reader = new StreamReader(stream, Encoding.ASCII, false, 4096, leaveOpen: true);
                    string? line = reader.ReadLine();
                    // A connection that sends no request line is closed without a reply.
                    if (string.IsNullOrEmpty(line)) return;

                    string? token = null;
                    string? h;
                    int lines = 0;
                    // Headers are read up to the blank line; at most 99 header lines are examined,
                    // and nothing after the headers is read.
                    while (!string.IsNullOrEmpty(h = reader.ReadLine()) && ++lines < 100)
                    {
                        if (h.StartsWith("Authorization:", StringComparison.OrdinalIgnoreCase))
                        {
                            // The offsets skip "Authorization:" (14 characters), "Bearer " (7) and
                            // "X-Tormero-Token:" (16); if both headers are present, the later one
                            // wins.
                            var v = h[14..].Trim();
                            if (v.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                                token = v[7..].Trim();
                        }
                        else if (h.StartsWith("X-Tormero-Token:", StringComparison.OrdinalIgnoreCase))
                            token = h[16..].Trim();
                    }

                    // Example: "GET /v1/history?id=3 HTTP/1.1" gives method GET, path /v1/history
                    // and query "id=3"; the query is passed on undecoded.
                    var parts = line.Split(' ');
                    string method = parts[0];
                    string target = parts.Length > 1 ? parts[1] : "/";
                    string path = target, query = "";
                    int q = target.IndexOf('?');
                    if (q >= 0) { path = target[..q]; query = target[(q + 1)..]; }

                    // Constant-time comparison: a slow guess must not tell how close it was.
                    bool authed = token != null
                        && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(_token));
                    // Authentication is checked before the method, so an unauthenticated POST gets
                    // 401 rather than 405. Each failure also holds the pool thread for half a
                    // second before replying.
                    if (!authed)
                    {
                        _failures.AddOrUpdate(remote,
                            _ => (DateTime.UtcNow, 1),
                            (_, o) => DateTime.UtcNow - o.First > TimeSpan.FromMinutes(1) ? (DateTime.UtcNow, 1) : (o.First, o.N + 1));
                        Thread.Sleep(500);
                        Send(stream, 401, "application/json", "{\"error\":\"a valid access token is required\"}",
                            "WWW-Authenticate: Bearer realm=\"TORMERO\"\r\n");
                        return;
                    }
                    // A success wipes that address's failure record.
                    _failures.TryRemove(remote, out _);
                    Interlocked.Increment(ref Requests);

                    if (method != "GET" && method != "HEAD")
                    {
                        Send(stream, 405, "application/json", "{\"error\":\"read-only: GET only\"}", "Allow: GET\r\n");
                        return;
                    }

                    // Paths match exactly and are case-sensitive; /v1/policy returns 404 when
                    // PolicyJson returns null.
                    var (status, type, body) = path switch
                    {
                        "/metrics"    => (200, "text/plain; version=0.0.4; charset=utf-8", _dash.PrometheusText()),
                        "/v1/health"  => (200, "application/json", _dash.HealthJson()),
                        "/v1/sensors" => (200, "application/json", _dash.SensorsJson()),
                        "/v1/history" => (200, "application/json", _dash.HistoryJson(query)),
                        "/v1/inventory" => (200, "application/json", _dash.InventoryJson()),
                        "/v1/storage" => (200, "application/json", _dash.StorageJson()),
                        "/v1/alerts"  => (200, "application/json", _dash.AlertsJson()),
                        "/v1/policy"  => _dash.PolicyJson() is { } p ? (200, "application/json", p)
                                                 : (404, "application/json", "{\"error\":\"this console publishes no fleet policy\"}"),
                        "/v1" or "/v1/" or "/" => (200, "application/json", Index),
                        _ => (404, "application/json", "{\"error\":\"not found\"}"),
                    };
                    // For HEAD the body is replaced with an empty string, so the headers report a
                    // Content-Length of 0.
                    Send(stream, status, type, method == "HEAD" ? "" : body);
                }
            }
            catch { /* one bad client must not take the listener down */ }
        }
    }

    /// <summary>
    /// Content-Length is the UTF-8 byte count, so "é" counts as 2. Any extra header must end in
    /// CRLF because the blank line follows it directly, and a status without a listed phrase is
    /// sent as "Error".
    /// </summary>
    static void Send(Stream s, int status, string type, string body, string extra = "")
    {
        var b = Encoding.UTF8.GetBytes(body);
        var reason = status switch { 200 => "OK", 401 => "Unauthorized", 404 => "Not Found", 405 => "Method Not Allowed", _ => "Error" };
        var head = $"HTTP/1.1 {status} {reason}\r\nContent-Type: {type}\r\nContent-Length: {b.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n{extra}\r\n";
        s.Write(Encoding.ASCII.GetBytes(head));
        s.Write(b);
        s.Flush();
    }

    // ---------------------------------------------------- self-signed server cert

    /// <summary>
    /// One certificate per install, reused afterwards so its fingerprint stays
    /// stable: a pinned Prometheus/monitoring client then survives an upgrade.
    /// </summary>
    public static X509Certificate2 Certificate(string? folder = null)
    {
        // Defaults to TORMERO_SETTINGS_DIR when set and not empty, else the app root.
        folder ??= Environment.GetEnvironmentVariable("TORMERO_SETTINGS_DIR") is { Length: > 0 } o ? o : App.AppPaths.Root;
        // An existing file that decrypts and loads is reused; any failure, such as corrupt bytes
        // or DPAPI data from another user, falls through and the file is regenerated and
        // overwritten.
        var file = Path.Combine(folder, "remote.pfx");
        if (File.Exists(file))
        {
            try
            {
                return new X509Certificate2(Unprotect(File.ReadAllBytes(file)), (string?)null, X509KeyStorageFlags.Exportable);
            }
            catch { /* unreadable -> make a new one */ }
        }

        // A 2048-bit RSA key signed with SHA-256 and PKCS#1, with the machine name and "localhost"
        // as DNS names.
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest(new X500DistinguishedName($"CN={Environment.MachineName}, O=TORMERO remote API"),
            rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(Environment.MachineName);
        san.AddDnsName("localhost");
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        // Backdating the start by a day keeps the certificate valid for peers whose clocks run a
        // little behind; it expires after ten years.
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        // Exported without a password. The returned object is built from these bytes because the
        // local cert is disposed when the method returns.
        var pfx = cert.Export(X509ContentType.Pfx);
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(file, Protect(pfx));
        return new X509Certificate2(pfx, (string?)null, X509KeyStorageFlags.Exportable);
    }

    /// <summary>
    /// On Windows the PFX is encrypted with DPAPI for the current user, so only that account can
    /// read it back; on other systems the bytes are stored as they are.
    /// </summary>
    static byte[] Protect(byte[] b) => OperatingSystem.IsWindows()
        ? ProtectedData.Protect(b, null, DataProtectionScope.CurrentUser) : b;
    static byte[] Unprotect(byte[] b) => OperatingSystem.IsWindows()
        ? ProtectedData.Unprotect(b, null, DataProtectionScope.CurrentUser) : b;

    /// <summary>A scrape config snippet for the TORMERO server itself, ready to paste.</summary>
    public static string PrometheusJob(string host, RemoteOptions o, string token)
        => $$"""
          - job_name: tormero
            scheme: {{(o.Https ? "https" : "http")}}
            authorization:
              credentials: {{token}}
        {{(o.Https ? "    tls_config:\n      insecure_skip_verify: true   # TORMERO's own certificate; or pin it with ca_file\n" : "")}}    static_configs:
              - targets: ['{{host}}:{{o.Port.ToString(System.Globalization.CultureInfo.InvariantCulture)}}']
        """;
}
