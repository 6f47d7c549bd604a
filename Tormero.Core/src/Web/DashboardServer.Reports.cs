/*
 * Adds the routes that Route hands on to MoreRoutes when its own switch finds no match: the page
 * itself, the inventory export, snapshots and their comparison, health certificates, client
 * reports and the fleet console. GET routes read state and shape it into JSON or a downloadable
 * file. POST routes read an "op" string from the JSON body to pick an action. A client report is
 * built in memory and kept in _clientReports under a short random id so a later GET can fetch it.
 * Licence checks gate comparison, the fleet export, branding, client reports and every fleet POST
 * operation.
 */
using System.Collections.Specialized;
using System.Text;
using System.Text.Json;
using Tormero.Core.Diff;
using Tormero.Core.Export;
using Tormero.Core.Fleet;
using Tormero.Core.Licensing;
using Tormero.Core.Reports;

namespace Tormero.Core.Web;

/// <summary>The page itself, the inventory export, snapshots and their comparison, the reports
/// and the fleet console.</summary>
public sealed partial class DashboardServer
{
    /// <summary>
    /// Named stored inventories, shared by the snapshot ops, both sides of a comparison, the
    /// reports payload and a client report's "before" state.
    /// </summary>
    readonly SnapshotStore _snaps = new();
    /// <summary>
    /// Client report HTML keyed by the 12-character id the "client" op returns; each read and write
    /// locks it because every request runs on its own task.
    /// </summary>
    readonly Dictionary<string, string> _clientReports = new();

    /// <summary>The fleet console this PC runs (Business).</summary>
    public FleetConsole Fleet { get; } = new();

    /// <summary>
    /// Called from the constructor before the listener starts, so the fleet console is running
    /// before any fleet route can be reached.
    /// </summary>
    partial void StartReports() => Fleet.Start();

    /// <summary>The inventory as a file in the chosen format.</summary>
    public string Export(ExportFormat f) => Exporters.Write(Scan(), f);

    /// <summary>
    /// Combines the machine name, local time to the minute as yyyyMMdd-HHmm, and the exporter's
    /// extension for the chosen format.
    /// </summary>
    public static string ExportFileName(ExportFormat f) =>
        $"TORMERO-{Environment.MachineName}-{DateTime.Now:yyyyMMdd-HHmm}.{Exporters.Extension(f)}";

    /// <summary>json, xml, txt or html; anything else is JSON.</summary>
    public static ExportFormat ParseFormat(string s) => s.Trim().ToLowerInvariant() switch
    {
        "xml" => ExportFormat.Xml,
        "txt" or "text" => ExportFormat.Text,
        "html" => ExportFormat.Html,
        _ => ExportFormat.Json,
    };

    /// <summary>The policy this console publishes, in FleetPolicy's own shape (as policy.json holds
    /// it and a follower reads it), or null when it publishes none.</summary>
    public string? PolicyJson() => FleetPolicy.Load(Fleet) is { } p ? JsonSerializer.Serialize(p) : null;

    /// <summary>
    /// The charset is added later by File, so these are bare types; any format not listed falls to
    /// JSON, as ParseFormat does.
    /// </summary>
    static string Mime(ExportFormat f) => f switch
    {
        ExportFormat.Html => "text/html", ExportFormat.Xml => "application/xml",
        ExportFormat.Text => "text/plain", _ => "application/json",
    };

    /// <summary>
    /// Returns null when nothing matches, which Route turns into a 404; a method other than GET or
    /// POST always gets null.
    /// </summary>
    private partial Reply? MoreRoutes(string method, string path, NameValueCollection q, JsonElement body)
    {
        if (method == "GET")
            switch (path)
            {
                // A null file name means no Content-Disposition header, so the browser shows the
                // page instead of saving it.
                case "/": return File(DashboardPage.Localized(), "text/html", null);
                case "/api/export":
                    // A missing format parameter becomes "json"; ParseFormat trims and lowercases,
                    // so " XML " selects XML and anything unknown also gives JSON.
                    var f = ParseFormat(q["format"] ?? "json");
                    return File(Export(f), Mime(f), ExportFileName(f));
                case "/api/snapshots": return Ok(SnapshotsPayload());
                case "/api/compare": return Compare(q);
                case "/api/reports": return Ok(ReportsPayload());
                case "/api/reports/client":
                    string? html;
                    // A missing id becomes "", which no stored report uses because every key is 12
                    // characters long.
                    lock (_clientReports) _clientReports.TryGetValue(q["id"] ?? "", out html);
                    if (html == null) return Fail(404, "no such report");
                    // view=1 shows the report inline; any other value sends it as a download named
                    // after its id.
                    return File(html, "text/html", q["view"] == "1" ? null : $"TORMERO-report-{q["id"]}.html");
                case "/api/reports/certificate":
                    try
                    {
                        // A missing id is passed as ""; IO, argument and JSON errors from loading
                        // are answered with the same 404 as an absent certificate.
                        var c = HealthCertificate.Load(q["id"] ?? "");
                        if (c == null) return Fail(404, "no such certificate");
                        return File(HealthCertificate.Html(c), "text/html", $"TORMERO-certificate-{c.Id}.html");
                    }
                    catch (Exception e) when (e is IOException or ArgumentException or JsonException) { return Fail(404, "no such certificate"); }
                case "/api/fleet": return Ok(FleetPayload());
                case "/api/fleet/machine":
                    // Matches the first machine whose Id equals the query id exactly.
                    var m = Fleet.Machines().FirstOrDefault(x => x.Id == q["id"]);
                    if (m == null) return Fail(404, "no such machine");
                    return Ok(new
                    {
                        machine = new { m.Id, m.Name, m.Url, m.Machine, m.Version, m.Licence, m.Driver, m.Facts },
                        readings = m.Readings,
                        changes = Fleet.Changes(m.Id, DateTime.UtcNow.AddDays(-90)).Select(c => new { c.Utc, kind = c.Kind, c.Path, old = c.Old, @new = c.New }),
                    });
                case "/api/fleet/export":
                    // Exporting the fleet needs the Fleet feature, even though the GET /api/fleet
                    // and /api/fleet/machine routes do not check it.
                    if (!Licensing.Licensing.Has(Feature.Fleet)) return Fail(403, Licensing.Licensing.LockedMessage(Feature.Fleet));
                    var ms = Fleet.Machines();
                    // Without a parsable days value the window is 30 days; days=7 asks for changes
                    // since seven days before now.
                    var days = int.TryParse(q["days"], out var d) ? d : 30;
                    var changes = FleetExport.ChangeRows(Fleet, DateTime.UtcNow.AddDays(-days));
                    // The spreadsheet is built as bytes, so it goes straight into a Reply instead
                    // of through File, which only takes text; it holds an Assets sheet and a
                    // Changes sheet.
                    if (q["format"] == "xlsx")
                        return new(200, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                            FleetExport.Xlsx(("Assets", FleetExport.AssetColumns, FleetExport.AssetRows(ms)), ("Changes", FleetExport.ChangeColumns, changes)),
                            $"TORMERO-fleet-{DateTime.Now:yyyyMMdd}.xlsx");
                    // Without xlsx, what=changes gives the change rows as CSV and any other value
                    // gives the asset rows.
                    return q["what"] == "changes"
                        ? File(FleetExport.Csv(FleetExport.ChangeColumns, changes), "text/csv", $"TORMERO-changes-{DateTime.Now:yyyyMMdd}.csv")
                        : File(FleetExport.Csv(FleetExport.AssetColumns, FleetExport.AssetRows(ms)), "text/csv", $"TORMERO-assets-{DateTime.Now:yyyyMMdd}.csv");
            }
        else if (method == "POST")
            switch (path)
            {
                case "/api/snapshots": return SnapshotOp(body);
                case "/api/reports": return ReportsOp(body);
                case "/api/fleet": return FleetOp(body);
            }
        return null;
    }

    // ---- snapshots and compare ------------------------------------------------------------

    object SnapshotsPayload() => new
    {
        pro = Licensing.Licensing.Has(Feature.SnapshotCompare),
        machine = Environment.MachineName,
        snapshots = _snaps.List(),
    };

    /// <summary>
    /// Handles the take, import, rename and delete ops; the exceptions caught below become a 400
    /// carrying their message, and anything else reaches Handle as a 500.
    /// </summary>
    Reply SnapshotOp(JsonElement body)
    {
        var name = Str(body, "name") ?? "";
        try
        {
            switch (Op(body))
            {
                case "take":
                    // Drops the cached inventory first so the snapshot holds a fresh scan, not one
                    // cached by an earlier request.
                    InvalidateInventory();
                    return Ok(new { name = _snaps.Save(Scan(), Str(body, "label") ?? "") });
                case "import": return Ok(new { name = _snaps.Import(Str(body, "json") ?? "", Str(body, "label") ?? "") });
                case "rename": _snaps.Rename(name, Str(body, "label") ?? ""); return Ok(new { name });
                // Delete reports false for a missing name, which is answered with 404.
                case "delete": return _snaps.Delete(name) ? Ok(new { name }) : Fail(404, "no such snapshot");
            }
        }
        catch (Exception e) when (e is IOException or ArgumentException or InvalidDataException or JsonException or FormatException)
        {
            return Fail(400, e.Message);
        }
        // Reached when op is missing or not one of the four handled above.
        return Fail(400, "unknown op");
    }

    /// <summary>"now" is this PC as it is; anything else a stored snapshot.</summary>
    Inventory Side(string? name)
    {
        // Forces a rescan so "now" reflects this moment; this also refreshes the cached inventory
        // that the other routes use.
        if (name == "now") { InvalidateInventory(); return Scan(); }
        return _snaps.Load(name ?? "");
    }

    /// <summary>
    /// Answers a comparison of side a against side b, as JSON or, with format=html, as a
    /// downloadable HTML table.
    /// </summary>
    Reply Compare(NameValueCollection q)
    {
        // Comparing needs the SnapshotCompare feature; only the listing is free.
        if (!Licensing.Licensing.Has(Feature.SnapshotCompare)) return Fail(403, Licensing.Licensing.LockedMessage(Feature.SnapshotCompare));
        Inventory a, b;
        // A side that fails to load, or a missing parameter loaded as "", is answered with 404.
        try { a = Side(q["a"]); b = Side(q["b"]); }
        catch (Exception e) when (e is IOException or ArgumentException or InvalidDataException or JsonException) { return Fail(404, "no such snapshot"); }
        var diff = InventoryDiff.Compare(a, b);
        var all = q["all"] == "1";
        // Volatile paths are left out unless all=1; the count of those left out is returned as
        // hidden.
        var shown = diff.Changes.Where(c => all || !InventoryDiff.IsVolatile(c.Path)).ToList();
        // Lowercases the enum name, so ChangeKind.Added becomes "added".
        static string Kind(ChangeKind k) => k.ToString().ToLowerInvariant();
        if (q["format"] == "html")
        {
            // Machine names, paths and values pass through Exporters.Esc before they go into the
            // HTML.
            var sb = new StringBuilder($"<!doctype html><html><head><meta charset=\"utf-8\"><title>TORMERO compare</title></head><body><h1>{Exporters.Esc(a.Machine)} &rarr; {Exporters.Esc(b.Machine)}</h1><table>");
            foreach (var c in shown)
                sb.Append($"<tr><td>{Kind(c.Kind)}</td><td>{Exporters.Esc(c.Path)}</td><td>{Exporters.Esc(c.OldValue)}</td><td>{Exporters.Esc(c.NewValue)}</td></tr>");
            return File(sb.Append("</table></body></html>").ToString(), "text/html", $"TORMERO-compare-{DateTime.Now:yyyyMMdd-HHmm}.html");
        }
        // The summary counts only the changes shown: with 12 changes, 5 of them volatile and all
        // not set, 7 are shown and hidden is 5.
        return Ok(new
        {
            summary = new { changed = shown.Count(c => c.Kind == ChangeKind.Changed), added = shown.Count(c => c.Kind == ChangeKind.Added), removed = shown.Count(c => c.Kind == ChangeKind.Removed) },
            hidden = diff.Changes.Count - shown.Count,
            changes = shown.Select(c => new { kind = Kind(c.Kind), c.Path, old = c.OldValue, @new = c.NewValue }),
        });
    }

    // ---- reports --------------------------------------------------------------------------

    object ReportsPayload() => new
    {
        technician = Licensing.Licensing.Has(Feature.HealthCertificate),
        activated = Licensing.Licensing.Current.Source == LicenceSource.Licence,
        branded = Licensing.Licensing.Has(Feature.BrandedReports),
        branding = Branding.Load(),
        snapshots = _snaps.List(),
        certificates = HealthCertificate.List().Select(c => new { c.Id, computer = c.Data.Computer, issued = c.IssuedUtc, overall = c.Data.Overall, c.Withdrawn }),
    };

    /// <summary>
    /// Builds certificate data from the cached scan, the drive list (reread at most every 30
    /// seconds), the battery, the benchmark store and the note, where a null note becomes "".
    /// </summary>
    CertificateData Certificate(string? note) =>
        HealthCertificate.Build(Scan(), Drives(), Collectors.BatteryCollector.Read(), _bench, note ?? "");

    /// <summary>
    /// Has no catch of its own, so any exception from the certificate, branding or report classes
    /// reaches Handle as a 500.
    /// </summary>
    Reply ReportsOp(JsonElement body)
    {
        switch (Op(body))
        {
            // Returns the certificate data without issuing it, so the page can show what would be
            // issued.
            case "preview": return Ok(Certificate(Str(body, "note")));
            case "issue":
                // Blocks the request's task until the asynchronous issue finishes, which the
                // server's token can cancel; a returned error string becomes a 400.
                var (issued, error) = HealthCertificate.IssueAsync(Certificate(Str(body, "note")), _ct).GetAwaiter().GetResult();
                return error != null ? Fail(400, error) : Ok(new { issued.Id, issued.Url });
            case "withdraw":
                // A missing id is sent as ""; an error string from the withdrawal becomes a 400.
                var werr = HealthCertificate.WithdrawAsync(Str(body, "id") ?? "", _ct).GetAwaiter().GetResult();
                return werr != null ? Fail(400, werr) : Ok(new { ok = true });
            case "branding":
                // Saving branding needs the BrandedReports feature.
                if (!Licensing.Licensing.Has(Feature.BrandedReports)) return Fail(403, Licensing.Licensing.LockedMessage(Feature.BrandedReports));
                // "" clears the logo; null is a logo CleanLogo rejects, and the saved one stays.
                if (Branding.CleanLogo(Str(body, "logo")) is not { } logo) return Fail(400, "the logo must be a PNG, JPEG or SVG image of at most 512 KB");
                // The shop name, contact and logo are saved together, so a field missing from the
                // body is stored as "".
                new Branding { ShopName = Str(body, "shopName") ?? "", Contact = Str(body, "contact") ?? "", Logo = logo }.Save();
                return Ok(new { ok = true });
            case "client":
                if (!Licensing.Licensing.Has(Feature.BrandedReports)) return Fail(403, Licensing.Licensing.LockedMessage(Feature.BrandedReports));
                // The job carries the customer, job text, notes, an optional "before" snapshot
                // name and whether to include the inventory.
                var job = new ClientJob(Str(body, "customer") ?? "", Str(body, "job") ?? "", Str(body, "notes") ?? "", Str(body, "before") ?? "", Flag(body, "inventory"));
                (Inventory, string)? before = null;
                // The before state is looked up in the list to get its label as well as its
                // inventory; an unknown name gives 404.
                if (job.BeforeSnapshot.Length > 0)
                {
                    var info = _snaps.List().FirstOrDefault(s => s.Name == job.BeforeSnapshot);
                    if (info == null) return Fail(404, "no such snapshot");
                    before = (_snaps.Load(info.Name), info.Label);
                }
                // The report uses a certificate with no note and the current cached scan.
                var html = ClientReport.Html(Branding.Load(), job, Certificate(""), Scan(), before);
                // Takes the first 12 of the 32 hex characters of a new GUID.
                var id = Guid.NewGuid().ToString("N")[..12];
                lock (_clientReports) _clientReports[id] = html;
                // The page then fetches the report through GET /api/reports/client with this id.
                return Ok(new { id });
        }
        return Fail(400, "unknown op");
    }

    // ---- fleet ----------------------------------------------------------------------------

    object FleetPayload()
    {
        // Null when this console publishes no policy, which the payload passes on as a null
        // policy.
        var p = FleetPolicy.Load(Fleet);
        var audit = AuditSchedule.Load(Fleet);
        return new
        {
            business = Licensing.Licensing.Has(Feature.Fleet),
            remoteOn = RemoteServing,
            machines = Fleet.Machines().Select(m => new
            {
                m.Id, m.Name, m.Url, m.Online, lastSeen = m.LastSeenUtc, error = m.LastError, m.OverLimit,
                changes7 = m.ChangesLast7Days, m.Facts,
                hottest = m.Readings.Where(r => r.Unit == "°C").MaxBy(r => r.Value) is { } h ? new { h.Label, h.Value } : null,
            }),
            policy = p == null ? null : new
            {
                p.Version, updated = p.UpdatedUtc, rules = p.Thresholds?.Count, interval = p.SampleIntervalMs,
                keepDays = p.HistoryKeepDays, csv = p.CsvLogEnabled, cooldown = p.AlertCooldownMinutes,
            },
            audit = new { audit.Every, audit.Folder, audit.FolderNow, last = audit.LastUtc },
        };
    }

    /// <summary>
    /// Every fleet op needs the Fleet feature; argument, invalid-operation, IO and key-not-found
    /// exceptions become a 400 carrying their message.
    /// </summary>
    Reply FleetOp(JsonElement body)
    {
        if (!Licensing.Licensing.Has(Feature.Fleet)) return Fail(403, Licensing.Licensing.LockedMessage(Feature.Fleet));
        var id = Str(body, "id") ?? "";
        try
        {
            switch (Op(body))
            {
                // The name may be null here, unlike the URL and token, which become "" when
                // missing.
                case "add": return Ok(new { Fleet.Add(Str(body, "url") ?? "", Str(body, "token") ?? "", Str(body, "name")).Id });
                case "remove": return Fleet.Remove(id) ? Ok(new { ok = true }) : Fail(404, "no such machine");
                case "rename": Fleet.Rename(id, Str(body, "name") ?? ""); return Ok(new { ok = true });
                case "repin": Fleet.Repin(id); return Ok(new { ok = true });
                // Blocks the request until the poll of that machine finishes.
                case "poll": Fleet.PollNowAsync(id).GetAwaiter().GetResult(); return Ok(new { ok = true });
                case "audit":
                    var a = AuditSchedule.Load(Fleet);
                    // Only "daily" or "weekly" are kept; any other value, or none, turns the audit
                    // off.
                    a.Every = Str(body, "every") is "daily" or "weekly" ? Str(body, "every")! : "off";
                    a.Folder = Str(body, "folder") ?? "";
                    a.Save(Fleet);
                    return Ok(new { ok = true });
                case "audit-now":
                    var sched = AuditSchedule.Load(Fleet);
                    // Runs the audit at once and returns the files it names.
                    return Ok(new { files = sched.Run(Fleet, DateTime.UtcNow) });
                case "publish":
                    var old = FleetPolicy.Load(Fleet);
                    // The version is one above the published one, or 1 when none exists; the time
                    // is written as UTC in invariant culture.
                    var p = new FleetPolicy
                    {
                        Version = (old?.Version ?? 0) + 1,
                        UpdatedUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture),
                        Publisher = Environment.MachineName,
                    };
                    // The lock covers the whole if statement, so the thresholds are copied while
                    // the sample loop and threshold ops cannot change them.
                    lock (_gate) if (Flag(body, "rules")) p.Thresholds = new(_sampler.Thresholds);
                    // Each section is added only when its flag is the JSON literal true; sections
                    // not chosen keep FleetPolicy's defaults.
                    if (Flag(body, "sampling")) p.SampleIntervalMs = _intervalMs;
                    if (Flag(body, "history")) p.HistoryKeepDays = History.KeepDays;
                    if (Flag(body, "csv")) { p.CsvLogEnabled = Csv.Enabled; p.CsvLogEverySeconds = Csv.EverySeconds; }
                    p.Save(Fleet);
                    return Ok(new { p.Version });
                case "unpublish":
                    // File.Delete does not throw when the file is already gone, so unpublishing
                    // twice still succeeds.
                    System.IO.File.Delete(FleetPolicy.FilePath(Fleet));
                    return Ok(new { ok = true });
            }
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or IOException or KeyNotFoundException)
        {
            // The exception message is passed back to the page as the error text.
            return Fail(400, e.Message);
        }
        return Fail(400, "unknown op");
    }
}
