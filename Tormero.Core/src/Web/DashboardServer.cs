/*
 * Runs the dashboard's loopback HTTP server and the sensor sampling behind it. The constructor
 * checks the host, wires alerts, starts the listener and two background tasks. SampleLoop takes a
 * reading under _gate every _intervalMs and feeds the history and CSV log. AcceptLoop hands each
 * request to Handle on its own task; Handle parses an optional JSON body, picks a reply through
 * Route (which falls back to MoreRoutes) and writes it. _gate guards the sampler, its thresholds,
 * the cached inventory and the running test, while _alerts has its own lock.
 */
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using Tormero.Core.Bench;
using Tormero.Core.Licensing;
using Tormero.Core.Sensors;

namespace Tormero.Core.Web;

/// <summary>
/// The dashboard's local web server: samples every sensor on one timer, keeps the history and the
/// CSV log, and serves the page and its JSON API on loopback only. Every route hands on to the
/// classes that hold the work; this class only shapes their answers for the page.
/// </summary>
public sealed partial class DashboardServer : IDisposable
{
    /// <summary>
    /// Sends camelCase names; named floating literals let NaN or infinite readings serialize as
    /// strings instead of throwing.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    readonly HttpListener _http = new();
    readonly SamplingService _sampler = new();
    /// <summary>
    /// Lock for the sampler and its thresholds, the cached inventory and the fields of the running
    /// test.
    /// </summary>
    readonly object _gate = new();
    /// <summary>
    /// Alerts stamped with local time, appended oldest first; AlertsJson reverses them.
    /// </summary>
    readonly List<(DateTime When, SensorAlert Alert)> _alerts = new();
    readonly BenchStore _bench = new();
    readonly CancellationToken _ct;
    /// <summary>
    /// Starts at one second; SetInterval keeps it between 250 ms and 60 s, and the sample loop
    /// reads it on every pass.
    /// </summary>
    int _intervalMs = 1000;
    /// <summary>
    /// Null until the first Scan and again after InvalidateInventory.
    /// </summary>
    Inventory? _inventory;

    /// <summary>Raised when a sensor first rises above its limit.</summary>
    public event Action<SensorAlert>? Alert;
    /// <summary>Raised after the page changed the alert rules; the host saves them.</summary>
    public event Action<IReadOnlyDictionary<string, double>>? ThresholdsChanged;

    public HistoryStore History { get; } = new();
    public CsvLog Csv { get; } = new();
    /// <summary>Support replies not read yet; the page shows the count on its cog.</summary>
    public int SupportUnread { get; set; }
    /// <summary>Whether the remote API is listening, for the fleet page's policy note.</summary>
    public bool RemoteServing { get; set; }

    /// <summary>Starts serving on <paramref name="url"/> (a loopback prefix ending in "/") and
    /// sampling until <paramref name="ct"/> is cancelled.</summary>
    public DashboardServer(string url, CancellationToken ct)
    {
        // Uri.Host keeps the brackets of an IPv6 address, hence "[::1]"; any other host throws
        // before anything is started.
        var host = new Uri(url).Host;
        if (host != "127.0.0.1" && host != "localhost" && host != "[::1]")
            throw new ArgumentException("the dashboard serves loopback only", nameof(url));
        _ct = ct;
        _sampler.OnAlert += OnAlert;
        // Applies the current licence using the sampler's existing history capacity.
        LicenceChanged(_sampler.HistoryCapacity);
        StartReports();
        _http.Prefixes.Add(url);
        _http.Start();
        // On cancellation, stopping the listener makes GetContextAsync throw, which ends
        // AcceptLoop.
        ct.Register(() => { try { _http.Stop(); } catch { } });
        // Both loops are started without waiting; they end on cancellation or when the listener
        // stops.
        _ = Task.Run(SampleLoop);
        _ = Task.Run(AcceptLoop);
    }

    void OnAlert(SensorAlert a)
    {
        // Locks only _alerts, since it is called from SampleOnce while the sample loop already
        // holds _gate.
        lock (_alerts) _alerts.Add((DateTime.Now, a));
        Alert?.Invoke(a);
    }

    async Task SampleLoop()
    {
        while (!_ct.IsCancellationRequested)
        {
            lock (_gate)
            {
                // History and CSV failures are swallowed so that one bad write does not stop
                // sampling; both run under _gate so readers never see half a sample.
                _sampler.SampleOnce();
                try { History.OnSample(_sampler.Sensors, DateTime.UtcNow); } catch { }
                try { Csv.OnSample(_sampler.Sensors, DateTime.Now); } catch { }
            }
            // Because the delay is read on each pass, a new interval takes effect at the next
            // wait; cancellation ends the loop.
            try { await Task.Delay(_intervalMs, _ct); } catch (OperationCanceledException) { break; }
        }
    }

    async Task AcceptLoop()
    {
        while (_http.IsListening)
        {
            HttpListenerContext ctx;
            // Throws once the listener is stopped or closed, which ends the loop.
            try { ctx = await _http.GetContextAsync(); } catch { break; }
            // Each request runs on its own task, so a slow route does not hold up accepting the
            // next one.
            _ = Task.Run(() => Handle(ctx));
        }
    }

    /// <summary>One reply: status, content type, body and, for a download, its file name.</summary>
    sealed record Reply(int Status, string Type, byte[] Body, string? FileName = null);

    /// <summary>
    /// Ok serializes any object with the camelCase options; Fail wraps its message as {"error":
    /// ...}; File encodes text as UTF-8 and adds the charset to its type.
    /// </summary>
    static Reply Ok(object o) => new(200, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(o, Json));
    static Reply Fail(int status, string error) => new(status, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(new { error }, Json));
    static Reply File(string text, string type, string? name) => new(200, type + "; charset=utf-8", Encoding.UTF8.GetBytes(text), name);

    void Handle(HttpListenerContext ctx)
    {
        Reply r;
        try
        {
            var req = ctx.Request;
            JsonElement body = default;
            // A GET or an empty POST leaves body as an undefined element, for which Str and Num
            // return null and Flag returns false.
            if (req.HttpMethod == "POST" && req.HasEntityBody)
            {
                using var sr = new StreamReader(req.InputStream, Encoding.UTF8);
                var text = sr.ReadToEnd();
                // Invalid JSON throws JsonException, answered as 400; any JsonException raised
                // inside a route lands in that same catch.
                if (text.Length > 0) body = JsonDocument.Parse(text).RootElement;
            }
            r = Route(req.HttpMethod, req.Url!.AbsolutePath, req.QueryString, body);
        }
        catch (JsonException) { r = Fail(400, "the request is not valid JSON"); }
        catch (Exception e) { r = Fail(500, e.Message); }
        try
        {
            var res = ctx.Response;
            res.StatusCode = r.Status;
            res.ContentType = r.Type;
            // Stops the browser from caching any reply, since readings change every sample.
            res.Headers["Cache-Control"] = "no-store";
            // Only downloads carry a file name, and they are sent as attachments.
            if (r.FileName != null) res.Headers["Content-Disposition"] = $"attachment; filename=\"{r.FileName}\"";
            res.ContentLength64 = r.Body.Length;
            res.OutputStream.Write(r.Body);
            res.Close();
        }
        catch { /* the page went away */ }
    }

    /// <summary>
    /// Tries the sensor, history, bench and paywall routes here first, then MoreRoutes, and answers
    /// 404 when neither matches.
    /// </summary>
    Reply Route(string method, string path, NameValueCollection q, JsonElement body)
    {
        if (method == "GET")
        {
            switch (path)
            {
                case "/api/sensors": return Ok(SensorsPayload());
                // The inventory is already serialized, so its string is sent as bytes instead of
                // being serialized again through Ok.
                case "/api/inventory": return new(200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(InventoryJson()));
                case "/api/thresholds": return Ok(ThresholdsPayload());
                case "/api/alerts": return new(200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(AlertsJson()));
                case "/api/history": return new(200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(HistoryJson(q)));
                case "/api/history/at": return Ok(HistoryAt(q));
                case "/api/cpu": return Ok(CpuPayload());
                // Without a GPU reader the route returns an empty adapter list.
                case "/api/gpu": return Ok(new { adapters = _sampler.Gpu?.ReadSnapshots() ?? new() });
                case "/api/storage": return new(200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(StorageJson()));
                case "/api/fans": return Ok(Fans());
                case "/api/bench": return Ok(BenchPayload());
                case "/api/bench/report":
                    // A missing id is looked up as ""; the report compares the run with the one
                    // before it.
                    var res = _bench.Load(q["id"] ?? "");
                    return res == null ? Fail(404, "no such run") : File(BenchReport.Html(res, _bench.Previous(res)), "text/html", $"TORMERO-{res.Id}.html");
            }
        }
        else if (method == "POST")
        {
            switch (path)
            {
                case "/api/thresholds": return ThresholdOp(body);
                case "/api/bench": return BenchOp(body);
                case "/api/paywall":
                    // Only a valid feature name and an action of "view" or "click" are recorded;
                    // anything else gives 400.
                    var f = q["f"];
                    if (!Paywall.ValidFeature(f)) return Fail(400, "unknown feature");
                    if (q["a"] == "view") Paywall.Viewed(f!);
                    else if (q["a"] == "click") Paywall.Clicked(f!);
                    else return Fail(400, "unknown action");
                    return Ok(new { ok = true });
            }
        }
        return MoreRoutes(method, path, q, body) ?? Fail(404, "not found");
    }

    /// <summary>
    /// A missing or non-string op becomes "", which every op switch treats as unknown.
    /// </summary>
    static string Op(JsonElement body) => Str(body, "op") ?? "";
    /// <summary>
    /// Null unless the body is an object with that property as a JSON string, so {"limit":"5"}
    /// gives 5 to Str but null to Num.
    /// </summary>
    static string? Str(JsonElement b, string name) =>
        b.ValueKind == JsonValueKind.Object && b.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    static double? Num(JsonElement b, string name) =>
        b.ValueKind == JsonValueKind.Object && b.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
    /// <summary>
    /// True only for the JSON literal true; the string "true" or the number 1 both count as false.
    /// </summary>
    static bool Flag(JsonElement b, string name) =>
        b.ValueKind == JsonValueKind.Object && b.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    // ---- the members the app calls ---------------------------------------------------------

    /// <summary>Applies what the licence allows: history kept on disk with Pro, and the live
    /// series length.</summary>
    public void LicenceChanged(int historyPoints)
    {
        // History is kept on disk only with the LongHistory feature.
        History.Persist = Licensing.Licensing.Has(Feature.LongHistory);
        SetHistory(historyPoints);
    }

    /// <summary>Drops the cached inventory so the next request scans again.</summary>
    public void InvalidateInventory() { lock (_gate) _inventory = null; }

    /// <summary>
    /// The sampler's thresholds are replaced under _gate so the sample loop never checks them
    /// mid-change.
    /// </summary>
    public void ApplyThresholds(IReadOnlyDictionary<string, double> thresholds) { lock (_gate) _sampler.ApplyThresholds(thresholds); }
    /// <summary>
    /// Clamps the interval, so 100 becomes 250 and 120000 becomes 60000.
    /// </summary>
    public void SetInterval(int ms) => _intervalMs = Math.Clamp(ms, 250, 60_000);
    public void SetHistory(int points) { lock (_gate) _sampler.SetHistoryCapacity(points); }

    /// <summary>Every sensor seen, with whether it is over its limit now.</summary>
    public IEnumerable<(SensorCatalogEntry Entry, bool Alert)> Readings()
    {
        // Builds the list under the lock so callers can walk it afterwards; a sensor counts as
        // alerting only when its value is strictly above its limit.
        lock (_gate)
            return _sampler.Catalog()
                .Select(e => (e, _sampler.Thresholds.TryGetValue(e.Id, out var lim) && e.Current > lim))
                .ToList();
    }

    /// <summary>
    /// The scan runs outside the lock so a long scan does not hold up sampling; if two requests
    /// scan at once, the one that finishes later is the one cached.
    /// </summary>
    Inventory Scan()
    {
        lock (_gate) if (_inventory != null) return _inventory;
        var inv = SystemScanner.Scan();
        lock (_gate) _inventory = inv;
        return inv;
    }

    /// <summary>The CPU's name: CpuTopology's (WMI only), or where it has none, the one the
    /// inventory read.</summary>
    string CpuName(CpuState c) => c.Name != "Processor" ? c.Name
        : Scan().Sections.FirstOrDefault(s => s.Title == "CPU")?.Sections.FirstOrDefault()?.Title ?? c.Name;

    /// <summary>The processor's identity and each core's load and clock, in the page's names.</summary>
    object CpuPayload()
    {
        // The name falls back to the inventory's CPU entry when CpuTopology returns exactly
        // "Processor".
        var c = CpuTopology.Read();
        return new
        {
            name = CpuName(c), c.Vendor, c.Signature, c.Socket, c.Cores, c.Threads, c.MaxClockMhz, c.L3CacheMb,
            coreStates = c.CoreStates.Select(s => new { s.Index, load = s.LoadPercent, mhz = s.ClockMhz }),
        };
    }

    /// <summary>The alert limit set for a sensor, or null.</summary>
    double? Limit(string id) { lock (_gate) return _sampler.Thresholds.TryGetValue(id, out var l) ? l : null; }

    // ---- sensors --------------------------------------------------------------------------

    /// <summary>Sensors behind a licence feature: the board chip's readings need Pro.</summary>
    static Feature? LockedBy(string id)
    {
        // board.* sensors need LiveBoardSensors and mem.dimm* ones need DimmTemperatures; a
        // feature is returned only when the licence lacks it, so "board.fan.1" without Pro gives
        // LiveBoardSensors.
        Feature? f = id.StartsWith("board.", StringComparison.Ordinal) ? Feature.LiveBoardSensors
            : id.StartsWith("mem.dimm", StringComparison.Ordinal) ? Feature.DimmTemperatures : null;
        return f is { } need && !Licensing.Licensing.Has(need) ? need : null;
    }

    object SensorsPayload()
    {
        List<object> sensors = new();
        Dictionary<Feature, int> locked = new();
        lock (_gate)
        {
            foreach (var e in _sampler.Catalog())
            {
                // Locked sensors are left out of the list and counted per feature, so the page can
                // say how many a tier would unlock.
                if (LockedBy(e.Id) is { } f) { locked[f] = locked.GetValueOrDefault(f) + 1; continue; }
                // Indexed by the catalog id, so every catalog entry is expected to have a sensor
                // of the same id.
                var s = _sampler.Sensors[e.Id];
                sensors.Add(new
                {
                    id = s.Id, label = s.Label, unit = s.Unit, kind = s.Kind.ToString(), group = s.Group,
                    current = s.Current, min = s.Min, max = s.Max, avg = s.Avg, spark = s.Series.ToArray(),
                    threshold = _sampler.Thresholds.TryGetValue(s.Id, out var lim) ? lim : (double?)null,
                });
            }
        }
        // Drive models and warning limits are keyed by physical drive number as an invariant
        // string.
        var drives = Drives();
        var lic = Licensing.Licensing.Current;
        return new
        {
            sensors,
            disks = drives.ToDictionary(d => d.PhysicalDrive.ToString(CultureInfo.InvariantCulture), d => d.Model),
            driveLimits = drives.Where(d => d.WarningTempC != null)
                .ToDictionary(d => d.PhysicalDrive.ToString(CultureInfo.InvariantCulture), d => d.WarningTempC),
            system = new
            {
                machine = Environment.MachineName,
                os = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                cpu = CpuName(CpuTopology.Read()),
                ramGb = Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1073741824.0),
                uptime = Uptime(TimeSpan.FromMilliseconds(Environment.TickCount64)),
            },
            intervalMs = _intervalMs,
            historyPro = Licensing.Licensing.Has(Feature.LongHistory),
            historyDays = History.KeepDays,
            locked = locked.Select(kv => new
            {
                feature = kv.Key.ToString(), name = Features.Name(kv.Key), count = kv.Value,
                tier = Features.TierName(Features.Required(kv.Key)),
            }),
            licence = new
            {
                enforced = Licensing.Licensing.Enforced, source = lic.Source.ToString(), tier = Features.TierName(lic.Tier),
                summary = lic.Summary, daysLeft = lic.DaysLeft, purchaseUrl = Licensing.Licensing.PurchaseUrl,
            },
            support = new { unread = SupportUnread },
            driver = Collectors.DriverData.Available,
            driverStatus = Kernel.SensorServiceClient.SharedSnapshot()?.DriverStatus,
            chassis = Telemetry.TelemetryReport.Chassis(),
        };
    }

    /// <summary>
    /// Shows days and hours from one day up, so 27 hours gives "1 d 3 h", and 5 h 7 min otherwise.
    /// </summary>
    static string Uptime(TimeSpan t) => t.TotalDays >= 1 ? $"{(int)t.TotalDays} d {t.Hours} h" : $"{t.Hours} h {t.Minutes} min";

    /// <summary>
    /// Last drive list and when it was read, kept by Drives.
    /// </summary>
    List<Storage.DriveHealth>? _drives;
    DateTime _drivesAt;

    /// <summary>S.M.A.R.T. is read at most every 30 seconds (the page says so); each read records the
    /// drives' wear for their outlook.</summary>
    List<Storage.DriveHealth> Drives()
    {
        // Rereads when nothing is cached or the list is over 30 seconds old; a failed read keeps
        // the previous list, or an empty one, and still resets the timer, so it is tried again
        // after 30 seconds.
        if (_drives == null || DateTime.UtcNow - _drivesAt > TimeSpan.FromSeconds(30))
        {
            try { _drives = Storage.SmartReader.ReadAll(true); Storage.WearLog.Record(_drives); } catch { _drives ??= new(); }
            _drivesAt = DateTime.UtcNow;
        }
        return _drives;
    }

    object Fans()
    {
        // Curves are always listed, but fan speeds and source temperatures need LiveBoardSensors.
        var live = Licensing.Licensing.Has(Feature.LiveBoardSensors);
        Dictionary<string, (double Current, string Label)> now;
        // Copies current values and labels under _gate so the projection below works without the
        // lock.
        lock (_gate) now = _sampler.Sensors.ToDictionary(kv => kv.Key, kv => (kv.Value.Current, kv.Value.Label));
        var fans = (Collectors.DriverData.FanCurves() ?? new()).Select(f => new
        {
            f.Index, name = f.Fan, f.Mode, f.Source, f.DutyNow, f.FixedDuty, f.CriticalC, f.TargetC,
            kind = f.Mode switch { "Smart Fan IV (curve)" => "curve", "Manual (fixed duty)" => "fixed", "Thermal Cruise" => "cruise", var m => m.ToLowerInvariant() },
            points = f.Points.Select(p => new { t = p.TempC, d = p.DutyPercent }),
            sourceLabel = f.SourceTemp != null && now.TryGetValue($"board.temp.{f.SourceTemp}", out var src) ? src.Label : null,
            sourceTemp = f.SourceTemp != null && now.TryGetValue($"board.temp.{f.SourceTemp}", out var tc) && live ? tc.Current : (double?)null,
            rpm = live && now.TryGetValue($"board.fan.{f.Index}", out var rpm) ? rpm.Current : (double?)null,
        });
        return new { fans, live };
    }

    // ---- thresholds and alerts ------------------------------------------------------------

    object ThresholdsPayload()
    {
        var custom = Licensing.Licensing.Has(Feature.CustomAlerts);
        lock (_gate)
        {
            // Leaves licence-locked sensors out of the catalog the page can set limits for.
            var catalog = _sampler.Catalog().Where(e => LockedBy(e.Id) == null).ToList();
            var byId = catalog.ToDictionary(e => e.Id);
            return new
            {
                customAlerts = custom,
                thresholds = _sampler.Thresholds.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv =>
                {
                    // A rule whose sensor is not in the catalog is listed with its id as label and
                    // live false.
                    var live = byId.TryGetValue(kv.Key, out var e);
                    return new
                    {
                        id = kv.Key, label = live ? e.Label : kv.Key, unit = live ? e.Unit : "", group = live ? e.Group : null,
                        limit = kv.Value, live, current = live ? e.Current : (double?)null,
                        locked = !custom && !App.AppSettings.DefaultThresholds.ContainsKey(kv.Key),
                    };
                }),
                catalog = catalog.Select(e => new
                {
                    id = e.Id, label = e.Label, unit = e.Unit, group = e.Group, current = e.Current, max = e.Max,
                    suggested = e.SuggestedThreshold(), isDefault = App.AppSettings.DefaultThresholds.ContainsKey(e.Id),
                    limit = _sampler.Thresholds.TryGetValue(e.Id, out var l) ? l : (double?)null,
                }),
            };
        }
    }

    /// <summary>
    /// Edits a copy of the rules, then applies the whole set, raises ThresholdsChanged for the host
    /// to save it and returns the fresh payload.
    /// </summary>
    Reply ThresholdOp(JsonElement body)
    {
        Dictionary<string, double> rules;
        lock (_gate) rules = new(_sampler.Thresholds);
        var id = Str(body, "id");
        switch (Op(body))
        {
            case "set":
                if (string.IsNullOrEmpty(id)) return Fail(400, "no sensor");
                // The limit must be a JSON number above zero; 0, a negative value or a string all
                // give 400.
                if (Num(body, "limit") is not { } limit || limit <= 0) return Fail(400, "the limit must be above zero");
                // Sensors outside the defaults need CustomAlerts before a limit can be set.
                if (!App.AppSettings.DefaultThresholds.ContainsKey(id) && !Licensing.Licensing.Has(Feature.CustomAlerts))
                    return Fail(403, Licensing.Licensing.LockedMessage(Feature.CustomAlerts));
                rules[id] = limit;
                break;
            case "remove":
                // Removing a rule that is not there, or giving no id, gives 404.
                if (id == null || !rules.Remove(id)) return Fail(404, "no such alert");
                break;
            case "defaults":
                // Restores every default limit and keeps any custom rules already set.
                foreach (var (k, v) in App.AppSettings.DefaultThresholds) rules[k] = v;
                break;
            default:
                return Fail(400, "unknown op");
        }
        ApplyThresholds(rules);
        ThresholdsChanged?.Invoke(rules);
        return Ok(ThresholdsPayload());
    }

    // ---- history --------------------------------------------------------------------------

    object HistoryAt(NameValueCollection q)
    {
        // Without LongHistory or a parsable t, the answer is an empty sensor list with allowed set
        // as it is.
        var allowed = Licensing.Licensing.Has(Feature.LongHistory);
        if (!allowed || !long.TryParse(q["t"], out var t)) return new { allowed, sensors = Array.Empty<object>() };
        return new
        {
            allowed,
            sensors = History.At(t).Where(x => LockedBy(x.Meta.Id) == null).Select(x => new
            {
                id = x.Meta.Id, label = x.Meta.Label, unit = x.Meta.Unit, group = x.Meta.Group,
                at = x.Point.T, avg = x.Point.Avg, min = x.Point.Min, max = x.Point.Max,
            }),
        };
    }

    // ---- benchmark and stress test --------------------------------------------------------

    Benchmark? _runBench;
    /// <summary>
    /// The test in progress, if any; Start sets one of these and the test's thread clears both when
    /// it ends.
    /// </summary>
    StressTest? _runStress;
    /// <summary>
    /// Linked to the server's token, so shutting down also cancels a running test.
    /// </summary>
    CancellationTokenSource? _runCts;

    object BenchPayload()
    {
        object? running = null;
        // A benchmark is reported before a stress test; Start and the 409 check keep just one
        // running.
        if (_runBench is { } b)
            running = new { kind = "bench", progress = b.Progress, phase = b.Phase, scores = b.Scores.ToList() };
        else if (_runStress is { } s)
        {
            // The hottest temperature sensor that has at least one sample, by its maximum.
            var hot = s.Sensors.Values.Where(x => x.Unit == "°C" && x.N > 0).MaxBy(x => x.Max);
            running = new
            {
                kind = "stress", progress = s.Progress, elapsed = (int)s.Elapsed.TotalSeconds, minutes = s.Minutes, units = s.Units,
                cpuErrors = s.CpuErrors, memoryErrors = s.MemoryErrors, memoryPasses = s.MemoryPasses, firstError = s.FirstError,
                hottest = hot == null ? null : new { label = hot.Label, max = hot.Max },
            };
        }
        return new
        {
            pro = Licensing.Licensing.Has(Feature.Benchmarks),
            running,
            memoryFreeMb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1048576,
            results = _bench.List().Select(r => new
            {
                r.Id, r.Kind, r.When, r.Scores, verdict = r.Stress?.Verdict, findings = r.Stress?.Findings, elapsed = r.Stress?.ElapsedSeconds,
            }),
        };
    }

    Reply BenchOp(JsonElement body)
    {
        // Only starting a test needs the licence and a free slot; stop and delete do not.
        var op = Op(body);
        if (op is "bench" or "stress")
        {
            if (!Licensing.Licensing.Has(Feature.Benchmarks)) return Fail(403, Licensing.Licensing.LockedMessage(Feature.Benchmarks));
            lock (_gate) if (_runBench != null || _runStress != null) return Fail(409, "a test is already running");
        }
        switch (op)
        {
            case "bench":
                // The benchmark is saved only when it ends with no error and its phase is "done".
                var bench = new Benchmark { Quick = Flag(body, "quick") };
                Start(() => bench.Run(_runCts!.Token), () =>
                {
                    if (bench.Error == null && bench.Phase == "done")
                        _bench.Save(new BenchResult(BenchStore.NewId("bench"), "bench", Environment.MachineName, CpuName(CpuTopology.Read()),
                            DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), bench.Scores, null!));
                }, () => _runBench = bench);
                return Ok(new { ok = true });
            case "stress":
                var st = new StressTest
                {
                    Minutes = (int)Math.Clamp(Num(body, "minutes") ?? 15, 1, 120),
                    Cpu = Flag(body, "cpu"),
                    MemoryMb = (int)Math.Clamp(Num(body, "memoryMb") ?? 0, 0, 8192),
                    Read = () => Readings().Select(r => (r.Entry.Id, r.Entry.Label, r.Entry.Unit, r.Entry.Group, r.Entry.Current,
                        _sampler.Thresholds.TryGetValue(r.Entry.Id, out var l) ? l : (double?)null)).ToList(),
                };
                // The stress result is saved whenever Run returns, whatever its verdict.
                Start(() => st.Run(_runCts!.Token), () => _bench.Save(new BenchResult(BenchStore.NewId("stress"), "stress",
                    Environment.MachineName, CpuName(CpuTopology.Read()), DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), new(),
                    new StressSummary(st.Verdict, st.Minutes, st.Elapsed.TotalSeconds, st.Cpu, st.MemoryMb, st.Units, st.CpuErrors,
                        st.MemoryErrors, st.MemoryPasses, st.FirstError ?? "", st.Findings, st.Sensors.Values.ToList()))),
                    () => _runStress = st);
                return Ok(new { ok = true });
            case "stop":
                // Cancels whichever test runs; it is harmless when none does.
                _runCts?.Cancel();
                return Ok(new { ok = true });
            case "delete":
                var id = Str(body, "id");
                // A missing id or an unknown run gives 404.
                return id != null && _bench.Delete(id) ? Ok(new { ok = true }) : Fail(404, "no such run");
        }
        return Fail(400, "unknown op");
    }

    /// <summary>Runs one test on its own thread and saves its result when it ends.</summary>
    void Start(Action run, Action save, Action set)
    {
        // Sets the running field and a fresh linked token source together under _gate before the
        // thread starts, so the thread can read the token at once.
        lock (_gate) { set(); _runCts = CancellationTokenSource.CreateLinkedTokenSource(_ct); }
        new Thread(() =>
        {
            // If Run or the save throws, the message is logged and the save is skipped; finally
            // clears both running fields so a new test can start.
            try { run(); save(); }
            catch (Exception e) { AppLogWarn("test run: " + e.Message); }
            finally { lock (_gate) { _runBench = null; _runStress = null; } }
        }) { IsBackground = true, Name = "tormero-bench" }.Start();
    }

    /// <summary>
    /// A logging failure is ignored so that it cannot end the test thread.
    /// </summary>
    static void AppLogWarn(string m) { try { App.AppLog.Warn(m); } catch { } }

    // ---- RemoteApi: the same data, read-only ----------------------------------------------

    public string SensorsJson() => JsonSerializer.Serialize(new
    {
        machine = Environment.MachineName,
        sensors = Readings().Where(r => LockedBy(r.Entry.Id) == null).Select(r => new
        {
            id = r.Entry.Id, label = r.Entry.Label, unit = r.Entry.Unit, group = r.Entry.Group,
            value = r.Entry.Current, max = r.Entry.Max, alert = r.Alert, current = r.Entry.Current, threshold = Limit(r.Entry.Id),
        }),
    }, Json);

    /// <summary>
    /// Counts the sensors shown and those over their limit, and gives the uptime in seconds.
    /// </summary>
    public string HealthJson() => JsonSerializer.Serialize(new
    {
        machine = Environment.MachineName, version = SystemScanner.ToolVersion,
        licence = Features.TierName(Licensing.Licensing.Current.Tier), driver = Collectors.DriverData.Available,
        sensors = Readings().Count(), overLimit = Readings().Count(r => r.Alert),
        uptimeSeconds = Environment.TickCount64 / 1000,
    }, Json);

    /// <summary>
    /// Parses a raw query string for callers that have no NameValueCollection.
    /// </summary>
    public string HistoryJson(string query) => HistoryJson(System.Web.HttpUtility.ParseQueryString(query));

    string HistoryJson(NameValueCollection q)
    {
        var pro = Licensing.Licensing.Has(Feature.LongHistory);
        var id = q["id"] ?? "";
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Without parameters the range ends now and starts an hour earlier.
        long to = long.TryParse(q["to"], out var t) ? t : now, from = long.TryParse(q["from"], out var f) ? f : to - 3600_000;
        // Free keeps the last five minutes.
        if (!pro) from = Math.Max(from, now - 300_000);
        // Without a parsable value 900 points are asked for; other values are kept between 10 and
        // 4000.
        int points = int.TryParse(q["points"], out var p) ? Math.Clamp(p, 10, 4000) : 900;
        double? threshold;
        lock (_gate) threshold = _sampler.Thresholds.TryGetValue(id, out var l) ? l : null;
        // A locked sensor gets no points but still its description and limit.
        var pts = LockedBy(id) != null ? new() : History.Query(id, from, to, points);
        return JsonSerializer.Serialize(new
        {
            id, pro, threshold, meta = History.Describe(id),
            points = pts.Select(x => new[] { x.T, x.Avg, x.Min, x.Max }),
        }, Json);
    }

    public string InventoryJson() => JsonSerializer.Serialize(Scan(), Json);

    /// <summary>Each drive's health in the page's names, with the outlook its recorded wear gives.</summary>
    public string StorageJson() => JsonSerializer.Serialize(new
    {
        drives = Drives().Select(d =>
        {
            // Adds the life outlook that the wear recorded for the drive gives.
            var w = Storage.WearLog.Outlook(d);
            return new
            {
                index = d.PhysicalDrive, d.Model, d.Firmware, bus = d.BusType, d.Protocol, d.Via, d.Note, d.CapacityBytes, d.PredictFailure,
                d.HealthPercent, d.TemperatureC, d.WarningTempC, d.PercentUsed, d.SpareAvailablePct, d.PowerOnHours, d.PowerCycles,
                d.UnsafeShutdowns, d.MediaErrors, d.ReallocatedSectors, d.PendingSectors, d.CrcErrors, d.DataReadGb, d.DataWrittenGb,
                d.CriticalWarning, d.Attributes, life = w.Life, lifeDetail = w.Detail, wearWarning = w.Warning,
            };
        }),
    }, Json);

    public string AlertsJson()
    {
        // Serializes under the lock and lists the newest alert first.
        lock (_alerts)
            return JsonSerializer.Serialize(new
            {
                alerts = _alerts.AsEnumerable().Reverse().Select(x => new
                {
                    date = x.When.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), time = x.When.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                    id = x.Alert.SensorId, label = x.Alert.Label, value = x.Alert.Value, limit = x.Alert.Limit, unit = x.Alert.Unit,
                }),
            }, Json);
    }

    /// <summary>Prometheus text exposition of every live reading.</summary>
    public string PrometheusText()
    {
        // Escapes backslashes and quotes in labels; values use the round-trip format in invariant
        // culture.
        var sb = new StringBuilder("# TYPE tormero_sensor gauge\n");
        foreach (var (e, _) in Readings())
        {
            // Licence-locked sensors are left out here as on the page.
            if (LockedBy(e.Id) != null) continue;
            sb.Append("tormero_sensor{id=\"").Append(e.Id).Append("\",label=\"").Append(e.Label.Replace("\\", "\\\\").Replace("\"", "\\\""))
              .Append("\",unit=\"").Append(e.Unit).Append("\"} ").Append(e.Current.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
        }
        return sb.ToString();
    }

    public void Dispose()
    {
        // Cancels any running test, closes the listener (ending AcceptLoop) and disposes the
        // sampler.
        _runCts?.Cancel();
        try { _http.Close(); } catch { }
        _sampler.Dispose();
    }

    // The routes and members that rest on the reports, snapshots and fleet classes.
    partial void StartReports();
    /// <summary>
    /// Returns null when no route in the other half matches, so Route can answer 404.
    /// </summary>
    private partial Reply? MoreRoutes(string method, string path, NameValueCollection q, JsonElement body);
}
