/*
 * Turns what was already collected about this PC (inventory sections, drive health, battery wear
 * and recent test results) into a certificate of labelled rows, plus findings that set its overall
 * grade. Build only reads its inputs and returns the data; IssueAsync then posts that data with
 * the activated licence's credentials to the licence server and keeps the returned copy as a JSON
 * file in Folder. WithdrawAsync asks the server to withdraw an issued certificate and rewrites the
 * kept copy with Withdrawn set. Load and List read kept copies back, and Html renders one as a
 * printable page whose QR code points at the issued address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Tormero.Core.Bench;
using Tormero.Core.Collectors;
using Tormero.Core.Storage;

namespace Tormero.Core.Reports;

/// <summary>
/// Builds a certificate from what TORMERO already found out about a PC: every row is what the code
/// read, not what the technician typed.
/// </summary>
public static class HealthCertificate
{
    /// <summary>Turns an inventory, the storage health and the battery wear into a certificate.</summary>
    public static CertificateData Build(Inventory inv, IReadOnlyList<DriveHealth> drives,
                                        IReadOnlyList<BatteryInfo> batteries, BenchStore bench, string note)
    {
        // A null note becomes an empty string, so Html's later Note.Length test never meets null
        // for a freshly built certificate.
        var c = new CertificateData { Note = (note ?? "").Trim() };
        // Local time, stored as text and printed unchanged on the page.
        c.Checked = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        int level = 0;   // 0 good, 1 fair, 2 action - the worst grade any finding deserves
        // The grade can only rise: after Found(1), Found(2), Found(1) the level stays at 2, while
        // every finding text is still kept in order.
        void Found(int to, string why) { level = System.Math.Max(level, to); c.Findings.Add(why); }
        // Returns null when the section or the entry is missing; with duplicate titles the first
        // match wins.
        string Val(string section, string title)
        {
            Section s = inv.Sections.FirstOrDefault(x => x.Title == section); if (s == null) return null;
            return s.Entries.FirstOrDefault(e => e.Title == title)?.Value;
        }
        string Machine(string section)
        {
            Section s = inv.Sections.FirstOrDefault(x => x.Title == section); if (s == null) return null;
            return s.Entries.FirstOrDefault(e => e.Title == null)?.Value;   // the unnamed row is the product name
        }

        // ---------------- what the PC is ----------------
        var cs = new CertSection { Title = "Computer" };
        // Both names are null unless WMI gave a manufacturer and a model that are not placeholder
        // text.
        var sys = SystemModel();
        string mfr = sys.Manufacturer, model = sys.Model;
        // A missing manufacturer or model joins as an empty string, so when both are absent the
        // result trims to "".
        string board = (Val("Motherboard", "Manufacturer") + " " + Val("Motherboard", "Model")).Trim();
        // Maker and model both known gives "maker model"; otherwise a non-empty board gives "Built
        // on" plus the board; with neither, the name is just "PC".
        c.Computer = mfr != null && model != null ? mfr + " " + model : board.Length > 0 ? "Built on " + board : "PC";
        cs.Add("Computer", c.Computer);
        // The board row is added only beside a real system name, and only when the board model is
        // not already part of that name; "\0" stands in for a missing board model so Contains is
        // false and the row is still added.
        if (mfr != null && board.Length > 0 && !c.Computer.Contains(Val("Motherboard","Model") ?? "\0", System.StringComparison.OrdinalIgnoreCase))
            cs.Add("Motherboard", board);

        // Only the first subsection under CPU is used; its title is the processor name.
        Section cpu = inv.Sections.FirstOrDefault(s => s.Title == "CPU")?.Sections.FirstOrDefault();
        if (cpu != null)
        {
            string cores = cpu.Entries.FirstOrDefault(e => e.Title == "Cores")?.Value, threads = cpu.Entries.FirstOrDefault(e => e.Title == "Threads")?.Value;
            // With 8 cores and 16 threads this gives "name (8 cores, 16 threads)"; threads are
            // shown only when cores are known.
            cs.Add("Processor", cpu.Title + (cores != null ? $" ({cores} cores{(threads != null ? ", " + threads + " threads" : "")})" : ""));
        }
        // The slot text is appended only when both used and total slots exist, e.g. "16 GB in 2 of
        // 4 slots".
        cs.Add("Memory", Val("RAM", "Total physical") + (Val("RAM", "Used slots") is string used && Val("RAM", "Total slots") is string slots ? $" in {used} of {slots} slots" : ""));
        Section gpu = inv.Sections.FirstOrDefault(s => s.Title == "Graphics");
        // Monitors, live readings and basic or remote display adapters are skipped; each remaining
        // adapter gets its own Graphics row, with its memory when reported.
        if (gpu != null)
            foreach (Section g in gpu.Sections.Where(s => !s.Title.StartsWith("Monitor", System.StringComparison.Ordinal) && s.Title != "Live readings" && !s.Title.Contains("Remote Display", System.StringComparison.OrdinalIgnoreCase) && !s.Title.Contains("Basic Display", System.StringComparison.OrdinalIgnoreCase) && !s.Title.Contains("Basic Render", System.StringComparison.OrdinalIgnoreCase)))
                cs.Add("Graphics", g.Title + (g.Entries.FirstOrDefault(e => e.Title == "Memory")?.Value is string vram ? ", " + vram : ""));
        // The untitled OS row (the product name) followed by the version.
        cs.Add("Windows", (Machine("Operating System") + " " + Val("Operating System", "Version")).Trim());
        c.Sections.Add(cs);

        // ---------------- the drives ----------------
        var ds = new CertSection { Title = "Drives" };
        foreach (DriveHealth d in drives)
        {
            var bits = new List<string>();
            // Decimal gigabytes: 512110190592 bytes shows as "512 GB"; zero or missing capacity
            // adds nothing.
            if (d.CapacityBytes is ulong cap && cap > 0) bits.Add($"{cap / 1e9:0} GB");
            if (d.HealthPercent is double pct) bits.Add($"health {pct:0} %");
            if (d.PowerOnHours is ulong hours) bits.Add($"{hours:N0} hours powered on");
            // The outlook's life text, when present, is added in lower case.
            string life = WearLog.Outlook(d).Life;
            if (life != null) bits.Add(life.ToLowerInvariant());
            if (d.PredictFailure == true) bits.Add("PREDICTS FAILURE");
            ds.Add(d.Model.Length > 0 ? d.Model : "Drive", bits.Count > 0 ? string.Join(", ", bits) : "health not reported");
            // Only one finding per drive: predicted failure outranks the percentage; below 70 % is
            // level 2, 70 to under 90 % is level 1 (85 % gives "used, working"), and 90 % or more
            // adds nothing.
            if (d.PredictFailure == true) Found(2, d.Model + ": the drive itself predicts failure - back up and replace it.");
            else if (d.HealthPercent is double h && h < 70) Found(2, $"{d.Model}: health {d.HealthPercent:0} % - near the end of its life.");
            else if (d.HealthPercent is double h2 && h2 < 90) Found(1, $"{d.Model}: health {d.HealthPercent:0} % - used, working.");
        }
        // With no drives the section is left out of the certificate.
        if (ds.Rows.Count > 0) c.Sections.Add(ds);

        // ---------------- the battery ----------------
        foreach (BatteryInfo batt in batteries)
        {
            // The battery name appears in the title only when there is more than one battery.
            var bs = new CertSection { Title = batteries.Count > 1 ? "Battery (" + batt.Name + ")" : "Battery" };
            // Wear of 30 gives "30 % - holds 70 % of its design capacity".
            bs.Add("Wear", batt.WearPercent is double wear ? $"{wear:0} % - holds {100 - wear:0} % of its design capacity" : null);
            bs.Add("Condition", batt.Condition);
            bs.Add("Charge cycles", batt.Cycles is int cyc && cyc > 0 ? cyc.ToString("N0") : null);
            // mWh to Wh: 45000 of 50000 shows as "45.0 Wh of 50.0 Wh".
            bs.Add("Capacity", batt.FullMWh is long full && batt.DesignMWh is long design ? $"{full / 1000.0:0.0} Wh of {design / 1000.0:0.0} Wh" : null);
            if (bs.Rows.Count > 0) c.Sections.Add(bs);
            // 50 % wear or more is level 2; 25 to under 50 % is level 1; less adds nothing.
            if (batt.WearPercent is double bw && bw >= 50) Found(2, $"Battery worn {batt.WearPercent:0} % - replacement due.");
            else if (batt.WearPercent is double bw2 && bw2 >= 25) Found(1, $"Battery worn {batt.WearPercent:0} % - shorter runtime than new.");
        }

        // ---------------- tests run on this PC in the last 30 days ----------------
        List<BenchResult> recent = bench.List().Where(r => r.Machine == System.Environment.MachineName
            && System.DateTime.TryParse(r.When, out System.DateTime w) && w > System.DateTime.Now.AddDays(-30)).ToList();
        // recent keeps only results from this machine name whose When parses as a date within the
        // last 30 days; results with unparseable dates are dropped.
        var ms = new CertSection { Title = "Tests" };
        // The first stress result in the order BenchStore.List returns them.
        BenchResult stress = recent.FirstOrDefault(r => r.Kind == "stress");
        if (stress?.Stress is StressSummary st)
        {
            // The hottest CPU temperature sensor, judged by its maximum reading.
            StressSensor hot = st.Sensors.Where(x => x.Unit == "°C" && x.Id.StartsWith("cpu.", System.StringComparison.Ordinal))
                                         .OrderByDescending(x => x.Max).FirstOrDefault();
            // ElapsedSeconds of 1800 shows as "30 minutes"; CPU and memory errors are summed into
            // a single count.
            ms.Add("Stress test", $"{st.Verdict} - {System.TimeSpan.FromSeconds(st.ElapsedSeconds).TotalMinutes:0} minutes on {stress.When}"
                + (st.CpuErrors + st.MemoryErrors == 0 ? ", no errors" : $", {st.CpuErrors + st.MemoryErrors} errors")
                + (hot != null ? $", CPU up to {hot.Max:0} °C" : ""));
            // FAIL raises the grade to level 2, WARNING to level 1 with the first stress finding
            // quoted; any other verdict adds no finding.
            if (st.Verdict == "FAIL") Found(2, "The stress test failed: the PC is not stable.");
            else if (st.Verdict == "WARNING") Found(1, "The stress test passed with warnings: " + (st.Findings.FirstOrDefault() ?? "see the report"));
        }
        BenchResult bch = recent.FirstOrDefault(r => r.Kind == "bench");
        // Only single-core CPU, multi-core CPU and sequential disk read scores are listed; if none
        // of them is present, the row holds only the date in brackets.
        if (bch?.Scores is List<BenchScore> scores)
            ms.Add("Benchmark", string.Join(", ", scores.Where(s => s.Id is "cpu.single" or "cpu.multi" or "disk.seq.read")
                                  .Select(s => $"{s.Name} {s.Value:#,0} {s.Unit}")) + " (" + bch.When + ")");
        if (ms.Rows.Count > 0) c.Sections.Add(ms);

        // The highest level reached by any finding picks the grade.
        c.Overall = level == 0 ? "Good" : level == 1 ? "Fair" : "Attention";
        // Only a certificate with no findings gets this line, placed first.
        if (level == 0) c.Findings.Insert(0, "Nothing found that needs attention.");
        return c;
    }

    /// <summary>
    /// Returns nulls off Windows, when every WMI row carries placeholder names, or when the query
    /// throws; the first row with two real names wins.
    /// </summary>
    private static (string Manufacturer, string Model) SystemModel()
    {
        if (!OperatingSystem.IsWindows()) return (null, null);
        try
        {
            foreach (var cs in Wmi.Query("SELECT Manufacturer, Model FROM Win32_ComputerSystem", @"root\cimv2"))
            {
                string m = Wmi.Str(cs, "Manufacturer")?.Trim(), md = Wmi.Str(cs, "Model")?.Trim();
                if (!Generic(m) && !Generic(md)) return (m, md);
            }
        }
        catch { }
        return (null, null);
    }
    // Some machines carry no name in BIOS - then the board says who built it.
    internal static bool Generic(string s) => s == null || s.Length == 0
        || s.Contains("System manufacturer", System.StringComparison.OrdinalIgnoreCase)
        || s.Contains("System Product Name", System.StringComparison.OrdinalIgnoreCase)
        || s.Contains("To be filled", System.StringComparison.OrdinalIgnoreCase)
        || s.Equals("Default string", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sends the certificate to the licence server, which issues it with a number, an address and a date,
    /// and keeps the issued copy on this PC.
    /// null error when it worked; otherwise why it did not.
    /// </summary>
    public static async Task<(IssuedCertificate, string)> IssueAsync(CertificateData data, CancellationToken ct = default)
    {
        (string FirstName, string Email)? me = Licensing.Licensing.Credentials();
        // With no credentials, a trial licence gets its own message; any other licence gets the
        // generic one.
        if (me == null) return (null, Licensing.Licensing.Current.Source == Licensing.LicenceSource.Trial
            ? "during the trial certificates can be previewed; issuing one, with its public page, needs a TORMERO Technician or Business key activated on this PC"
            : "a TORMERO Technician licence activated on this PC is needed");
        // A new client per call; hitting the 30 second limit surfaces as TaskCanceledException,
        // which the filter below turns into an error message.
        using var http = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromSeconds(30) };
        try
        {
            // The request body carries the technician's name and email next to the certificate
            // data.
            using var r = await http.PostAsJsonAsync(Licensing.Licensing.Server + "/v1/certificates",
                new { firstName = me.Value.FirstName, email = me.Value.Email, data }, ct);
            // The body is parsed before the status check, so a failed answer can report the
            // server's own "error" text; a body that is not JSON throws JsonException, which is
            // caught below.
            System.Text.Json.JsonElement j = await r.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(ct);
            if (!r.IsSuccessStatusCode)
                return (null, j.TryGetProperty("error", out var e) ? e.GetString() : $"the server answered {(int)r.StatusCode}");
            var cert = new IssuedCertificate(j.GetProperty("id").GetString(), j.GetProperty("url").GetString(),
                j.GetProperty("issuedUtc").GetString(), j.GetProperty("issuer").GetString(), data);
            // The local copy is written only after the server has issued the certificate.
            Save(cert);
            return (cert, null);
        }
        catch (System.Exception ex) when (ex is System.Net.Http.HttpRequestException || ex is System.Threading.Tasks.TaskCanceledException || ex is System.Text.Json.JsonException)
        { return (null, "the certificate server could not be reached - " + ex.Message); }
    }

    /// <summary>Asks the server to withdraw a certificate and marks the kept copy as withdrawn.
    /// null error when it worked.</summary>
    public static async Task<string> WithdrawAsync(string id, CancellationToken ct = default)
    {
        (string FirstName, string Email)? me = Licensing.Licensing.Credentials();
        // Same licence rule as IssueAsync, without the trial wording.
        if (me == null) return "a TORMERO Technician licence activated on this PC is needed";
        using var http = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromSeconds(30) };
        try
        {
            // The id is escaped so it stays a single path segment of the URL.
            using var r = await http.PostAsJsonAsync(Licensing.Licensing.Server + "/v1/certificates/" + System.Uri.EscapeDataString(id) + "/withdraw",
                new { firstName = me.Value.FirstName, email = me.Value.Email }, ct);
            if (!r.IsSuccessStatusCode)
            {
                // The body is read only on failure, to take the server's error text.
                System.Text.Json.JsonElement j = await r.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(ct);
                return j.TryGetProperty("error", out var e) ? e.GetString() : $"the server answered {(int)r.StatusCode}";
            }
            // Load returns null for an id that fails its check or has no kept file; the withdrawal
            // still counts as done, with no local copy to mark.
            IssuedCertificate kept = Load(id);
            // The copy with Withdrawn set overwrites the same file, since the file name comes from
            // the unchanged Id.
            if (kept != null) Save(kept with { Withdrawn = true });
            return null;
        }
        catch (System.Exception ex) when (ex is System.Net.Http.HttpRequestException || ex is System.Threading.Tasks.TaskCanceledException || ex is System.Text.Json.JsonException)
        { return "the certificate server could not be reached - " + ex.Message; }
    }

    /// <summary>Where issued certificates are kept.</summary>
    public static string Folder => System.Environment.GetEnvironmentVariable("TORMERO_CERT_DIR") is string dir && dir.Length > 0
        ? dir : System.IO.Path.Combine(Tormero.Core.App.AppPaths.Root, "certificates");

    private static void Save(IssuedCertificate c)
    {
        System.IO.Directory.CreateDirectory(Folder);
        // One indented JSON file per certificate, named by its Id; saving the same Id again
        // replaces the file.
        System.IO.File.WriteAllText(System.IO.Path.Combine(Folder, c.Id + ".json"), System.Text.Json.JsonSerializer.Serialize(c, Json));
    }

    /// <summary>One kept certificate, or null. The id is checked before it becomes a file name.</summary>
    public static IssuedCertificate Load(string id)
    {
        // Only ids of exactly 9 letters, digits or hyphens become file names, which keeps
        // separators and dots out of the path; any other id returns null.
        if (id.Length != 9 || !id.All(ch => char.IsLetterOrDigit(ch) || ch == '-')) return null;
        string path = System.IO.Path.Combine(Folder, id + ".json");
        // A missing, unreadable or malformed file all yield null.
        try { return System.IO.File.Exists(path) ? System.Text.Json.JsonSerializer.Deserialize<IssuedCertificate>(System.IO.File.ReadAllText(path), Json) : null; }
        catch { return null; }
    }

    public static List<IssuedCertificate> List()
    {
        if (!System.IO.Directory.Exists(Folder)) return new List<IssuedCertificate>();
        // Files whose names fail Load's check, or whose content cannot be read, drop out through
        // OfType; the rest are sorted by IssuedUtc compared as ordinal text, newest string first.
        return System.IO.Directory.GetFiles(Folder, "*.json").Select(f => Load(System.IO.Path.GetFileNameWithoutExtension(f)))
               .OfType<IssuedCertificate>().OrderByDescending(c => c.IssuedUtc, System.StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Every value taken from the certificate goes through H before it is written into the page.
    /// </summary>
    private static string H(string s) => Export.Exporters.Esc(s);

    /// <summary>
    /// Shared by Save and Load; indentation keeps the kept files readable.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>The certificate as a printable HTML page, with a QR code pointing at its address.</summary>
    public static string Html(IssuedCertificate c)
    {
        CertificateData d = c.Data;
        // The server time is read as UTC and shown as a local date such as "5 March 2024"; text
        // that does not parse is printed unchanged.
        string issued = System.DateTime.TryParse(c.IssuedUtc, null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out System.DateTime t)
            ? t.ToLocalTime().ToString("d MMMM yyyy") : c.IssuedUtc;
        var p = new System.Text.StringBuilder();
        p.Append($"<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\r\n<title>PC health certificate {H(c.Id)}</title>\r\n<style>\r\n");
        p.Append(":root{--ink:#111a20;--muted:#5a6872;--line:#d6dee4;--accent:#0b7c8f;--good:#1c7e4e;--warn:#a0630c;--bad:#c0392b}\r\n"
            + "*{box-sizing:border-box} body{margin:0;background:#fff;color:var(--ink);font:14px/1.5 \"Segoe UI\",system-ui,sans-serif}\r\n"
            + ".page{max-width:780px;margin:0 auto;padding:30px 26px;border:2px solid var(--accent);border-radius:14px;margin-top:20px}\r\n"
            + ".top{display:flex;gap:20px;align-items:flex-start} .top .t{flex:1}\r\n"
            + "h1{font-size:24px;margin:0;letter-spacing:-.01em} h1 small{display:block;font-size:13px;color:var(--muted);font-weight:400;margin-top:2px}\r\n"
            + ".pc{font-size:18px;font-weight:600;margin:14px 0 2px}\r\n"
            + ".grade{display:inline-block;margin-top:10px;padding:5px 14px;border-radius:999px;color:#fff;font-weight:700}\r\n"
            + ".Good{background:var(--good)} .Fair{background:var(--warn)} .Attention{background:var(--bad)}\r\n"
            + "h2{font-size:12.5px;text-transform:uppercase;letter-spacing:.06em;color:var(--accent);margin:18px 0 4px;border-bottom:1px solid var(--line);padding-bottom:3px}\r\n"
            + "table{border-collapse:collapse;width:100%} td{padding:4px 6px;vertical-align:top} td.k{color:var(--muted);width:30%}\r\n"
            + "ul{margin:6px 0;padding-left:20px}\r\n"
            + ".verify{display:flex;gap:16px;align-items:center;margin-top:22px;padding:12px 14px;background:#f4f7f9;border-radius:10px}\r\n"
            + ".verify .n{font:700 22px ui-monospace,Consolas,monospace;letter-spacing:.06em;white-space:nowrap}\r\n"
            + ".muted{color:var(--muted);font-size:12.5px}\r\n"
            + "@media print{.page{margin:0;border-width:1.5px} body{-webkit-print-color-adjust:exact;print-color-adjust:exact} }\r\n");
        p.Append("</style></head><body><div class=\"page\">\r\n");
        p.Append($"<div class=\"top\"><div class=\"t\"><h1>PC health certificate<small>Issued {H(issued)} by {H(c.Issuer)}</small></h1>\r\n");
        // Overall doubles as the CSS class, matching the Good, Fair and Attention colour rules
        // above.
        p.Append($"<div class=\"pc\">{H(d.Computer)}</div><span class=\"grade {H(d.Overall)}\">{H(d.Overall)}</span></div>\r\n");
        // The QR code encodes the certificate's public address.
        p.Append($"<div>{QrCode.Svg(c.Url, 132)}</div></div>");
        // The withdrawn banner sits above the findings, so a printout shows it near the top.
        if (c.Withdrawn) p.Append("<p style=\"color:var(--bad);font-weight:700\">WITHDRAWN by its issuer - this certificate no longer describes the PC.</p>");
        p.Append("<h2>Findings</h2><ul>");
        foreach (string f in d.Findings) p.Append($"<li>{H(f)}</li>");
        p.Append("</ul>");
        foreach (CertSection s in d.Sections)
        {
            p.Append($"<h2>{H(s.Title)}</h2><table>");
            // Each row is a label in row[0] and a value in row[1].
            foreach (string[] row in s.Rows) p.Append($"<tr><td class=\"k\">{H(row[0])}</td><td>{H(row[1])}</td></tr>");
            p.Append("</table>");
        }
        // The note section appears only when the technician wrote one.
        if (d.Note.Length > 0) p.Append($"<h2>Technician's note</h2><p>{H(d.Note)}</p>");
        p.Append($"<div class=\"verify\"><div><div class=\"muted\">Certificate number</div><div class=\"n\">{H(c.Id)}</div></div>\r\n");
        p.Append($"<div class=\"muted\">Scan the code or open <b>{H(c.Url)}</b> to see this certificate as it was issued.\r\n");
        // This is the date Build checked the PC, which can differ from the issue date shown in the
        // heading.
        p.Append($"A printout that differs from that page has been changed. Checked with TORMERO on {H(d.Checked)}.</div></div>\r\n");
        p.Append("</div></body></html>");
        return p.ToString();
    }
}
