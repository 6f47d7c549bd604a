/*
 * Keeps a fleet audit schedule as JSON in the console's folder and, when one is due, writes an
 * audit as one workbook and two CSV files. A caller loads the schedule, asks Due with the current
 * UTC time, then calls Run. Run reports the changes made since LastUtc, then stamps LastUtc with
 * the run time and saves, so the next period starts where this one ended. A missing or unreadable
 * file yields defaults, with scheduling off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using Tormero.Core.Alerts;
using Tormero.Core.App;

namespace Tormero.Core.Fleet;

/// <summary>A scheduled fleet audit, kept in the console's data folder.</summary>
public sealed class AuditSchedule
{
    /// <summary>off, daily, weekly.</summary>
    public string Every { get; set; } = "off";
    /// <summary>Where the reports go - a folder on the console machine.</summary>
    public string Folder { get; set; } = "";
    /// <summary>UTC: when the last report was produced, and where the next one's period starts.</summary>
    public string? LastUtc { get; set; }

    public static string FilePath(FleetConsole c) => Path.Combine(c.Folder, "audit.json");
    public static AuditSchedule Load(FleetConsole c)
    {
        try { return JsonSerializer.Deserialize<AuditSchedule>(File.ReadAllText(FilePath(c))) ?? new AuditSchedule(); }
        catch { return new AuditSchedule(); }
    }
    public void Save(FleetConsole c)
    {
        Directory.CreateDirectory(c.Folder);
        File.WriteAllText(FilePath(c), JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Where the reports land: the configured folder, or Documents\TORMERO audits.</summary>
    public string FolderNow => string.IsNullOrWhiteSpace(Folder)
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TORMERO audits")
        : Folder.Trim();

    public bool Due(DateTime utcNow)
    {
        if (Every is not ("daily" or "weekly")) return false;
        // A missing or unparsable LastUtc counts as never run, so an audit is due at once; a stamp
        // with no zone is read as UTC.
        if (LastUtc == null || !DateTime.TryParse(LastUtc, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var last)) return true;
        // Five minutes of slack lets a check that fires slightly early still count: daily, last
        // run at 08:00, now 07:56 the next day gives 23h56m, which is at least 23h55m, so it is
        // due.
        return utcNow - last >= (Every is "daily" ? TimeSpan.FromDays(1) : TimeSpan.FromDays(7)) - TimeSpan.FromMinutes(5);
    }

    /// <summary>Produce the report and persist that we did. Returns the files written.</summary>
    public List<string> Run(FleetConsole console, DateTime utcNow)
    {
        // Without a usable LastUtc, the change window reaches back one period: a day for daily,
        // otherwise a week.
        var from = LastUtc != null && DateTime.TryParse(LastUtc, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var prev)
            ? prev : utcNow.AddDays(Every is "daily" ? -1 : -7);
        var dir = FolderNow;
        Directory.CreateDirectory(dir);
        // File names use local time, while LastUtc stays in UTC.
        var stamp = utcNow.ToLocalTime().ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture);
        var assets = FleetExport.AssetRows(console.Machines());
        var changes = FleetExport.ChangeRows(console, from);
        var files = new List<string>
        {
            Path.Combine(dir, $"fleet-audit-{stamp}.xlsx"),
            Path.Combine(dir, $"fleet-assets-{stamp}.csv"),
            Path.Combine(dir, $"fleet-changes-{stamp}.csv"),
        };
        File.WriteAllBytes(files[0], FleetExport.Xlsx(("Assets", FleetExport.AssetColumns, assets), ("Changes", FleetExport.ChangeColumns, changes)));
        File.WriteAllText(files[1], FleetExport.Csv(FleetExport.AssetColumns, assets), new UTF8Encoding(true));
        File.WriteAllText(files[2], FleetExport.Csv(FleetExport.ChangeColumns, changes), new UTF8Encoding(true));
        // LastUtc moves only after all three files are written, so a write that throws leaves the
        // same period to be reported next time.
        LastUtc = utcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        Save(console);
        return files;
    }
}
