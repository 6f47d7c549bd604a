using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Tormero.Core;
using Tormero.Core.App;
using Tormero.Core.Kernel;
using Tormero.Core.Licensing;
using Tormero.Core.Telemetry;

namespace Tormero.App;

/// <summary>
/// A copyable account of "something went wrong": the app's recent logs,
/// recent crash reports, the last updater log and a description of the
/// machine, each piece bounded in size.
/// </summary>
internal static class SupportBundle
{
    /// <summary>One piece of the bundle, for the viewer to lay out.</summary>
    public sealed record Piece(string Name, string Note, string Text, bool Truncated);

    /// <summary>
    /// The log pieces: the two most recent rotation files of the app's
    /// own log, the most recent crash reports and the last updater log.
    /// </summary>
    public static IReadOnlyList<Piece> Collect()
    {
        var pieces = new List<Piece>();

        // The app's own log: the two most recent rotation files,
        // newest last, concatenated from the start of the older one
        // so nothing boundary-straddling is cut short.
        try
        {
            // Names are compared ordinally, so the two greatest names are taken as the newest.
            // Reversing puts the older file first, so the joined text reads in time order.
            var all = Directory.Exists(AppLog.Directory)
                ? Directory.GetFiles(AppLog.Directory, "tormero-*.log")
                        .OrderByDescending(f => f, StringComparer.Ordinal)
                        .Take(2)
                        .Reverse()
                        .ToList()
                : new List<string>();
            var sb = new System.Text.StringBuilder();
            // A file that cannot be read adds only its trailing newline, because ReadShared
            // returns an empty string on failure.
            foreach (var f in all) sb.Append(ReadShared(f)).Append('\n');

            // This holds whenever at least one file was found, even an empty one, since each file
            // appends a newline.
            if (sb.Length > 0)
                pieces.Add(Tail("app-log", "The app's log", sb.ToString(), MaxLogChars));
        }
        catch { }

        // Recent crash reports. Keep to the three most recent so one
        // chronic crashing machine cannot turn every bundle into a
        // hundred exception traces.
        const int MaxReports = 3;
        foreach (var f in CrashReporter.All().Take(MaxReports))
        {
            var text = ReadShared(f);
            // Unreadable reports come back empty from ReadShared and are skipped here along with
            // genuinely empty ones.
            if (text == null || text.Length == 0) continue;
            pieces.Add(Tail("crash-" + Path.GetFileNameWithoutExtension(f),
                            "A crash report", text, MaxSmallChars));
        }

        try
        {
            if (Directory.Exists(Shared))
            {
                // Unlike the app log, the newest updater log is chosen by last write time, not by
                // name.
                var last = Directory.GetFiles(Shared, "update-*.log")
                    .OrderByDescending(File.GetLastWriteTimeUtc)
                    .FirstOrDefault();
                if (last != null)
                {
                    var text = ReadShared(last);
                    if (text != null && text.Length > 0)
                        pieces.Add(Tail("updater-log", "The last silent update's installer log",
                                        text, MaxSmallChars));
                }
            }
        }
        catch { }

        return pieces;
    }

    /// <summary>
    /// A one-line description of the machine and the app: Windows
    /// version, memory size and the state of the service and driver.
    /// </summary>
    public static string MachineSummary()
    {
        var parts = new List<string>();
        try
        {
            var v = Environment.OSVersion.Version;
            // Build >= 22000 is Windows 11 for the Windows 10 / 11 marketing split.
            parts.Add($"Windows {(v.Build >= 22000 ? "11" : "10")} {v.Build}"
                + (Environment.Is64BitOperatingSystem ? " x64" : " x86"));
        }
        catch { }
        try
        {
            // Rounded to whole GB: 16,911,433,728 bytes is 15.75 GB and shows as "16 GB". Anything
            // under half a GB rounds to 0 and is left out.
            var gb = Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024.0 / 1024 / 1024);
            if (gb > 0) parts.Add($"{gb:0} GB");
        }
        catch { }
        try
        {
            var snap = SensorServiceClient.SharedSnapshot();
            parts.Add(snap == null ? "service not running" : $"service {snap.ServiceVersion}");
            // Driver state comes from the snapshot, so it is only reported when the service
            // answered.
            if (snap != null)
                parts.Add(snap.DriverPresent ? $"driver {snap.DriverVersion ?? "loaded"}" : "driver NOT loaded");
        }
        catch { }
        // Every probe is optional, so this is an empty string when all of them failed.
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// A header for the transcript: what version, on what Windows, with
    /// what licence state and what the service and driver are doing,
    /// followed by the scrubbed telemetry report.
    /// </summary>
    public static async Task<Piece> DescribeAsync()
    {
        var sb = new StringBuilder(8 * 1024);
        sb.Append("TORMERO support request\n");
        sb.Append("reference:  ").Append(MachineIdentity.Id).Append('\n');
        // Local time with its UTC offset, so the header can be lined up against log timestamps.
        sb.Append("created:    ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz")).Append('\n');
        sb.Append("app:        ").Append(SystemScanner.ToolVersion).Append('\n');
        sb.Append("windows:    ").Append(Environment.OSVersion.VersionString)
            .Append(Environment.Is64BitOperatingSystem ? " (64-bit)" : " (32-bit)").Append('\n');
        sb.Append("ui culture: ").Append(CultureInfo.CurrentUICulture.Name).Append('\n');

        // Wrapped because a licence read that fails must not cost the
        // bundle its machine section.
        try { sb.Append("licence:    ").Append(Licensing.Current.Summary).Append('\n'); }
        catch { }

        try
        {
            var snap = SensorServiceClient.SharedSnapshot();
            if (snap == null)
            {
                sb.Append("service:    not reachable (not installed, stopped, or still starting)\n");
            }
            else
            {
                sb.Append("service:    ").Append(snap.ServiceVersion)
                    .Append(", sampled ").Append(snap.SampledUtc.ToString("u")).Append('\n');
                sb.Append("driver:     ")
                    .Append(snap.DriverPresent ? "loaded " + snap.DriverVersion : "NOT loaded")
                    .Append(string.IsNullOrEmpty(snap.DriverStatus) ? "" : " (" + snap.DriverStatus + ")")
                    .Append('\n');
                sb.Append("updates:    ").Append(snap.UpdateStatus ?? "?").Append('\n');
                sb.Append("readings:   ").Append(snap.Readings.Count).Append(" from the service\n");
            }
        }
        catch (Exception ex) { sb.Append("service:    <").Append(ex.GetType().Name).Append(">\n"); }

        sb.Append('\n');

        // The same report telemetry sends. It is built synchronously,
        // so keep it off the UI thread.
        try
        {
            // An exception thrown inside Build or ToJson surfaces at the await and is caught
            // below.
            var report = await Task.Run(() =>
                TelemetryReport.Build(TelemetrySettings.Load().InstallId).ToJson());
            sb.Append("=== hardware, as TORMERO reads it (the scrubbed telemetry report) ===\n")
                .Append(report).Append('\n');
        }
        catch (Exception ex)
        {
            sb.Append("(the hardware description could not be built: ").Append(ex.Message).Append(")\n");
        }

        var text = sb.ToString();
        // Unlike Tail, this keeps the start, which is where the header lines are.
        return new Piece("machine", "This PC, as TORMERO sees it",
            text.Length > MaxMachine ? text[..MaxMachine] : text, false);
    }

    /// <summary>
    /// The most recent part of <paramref name="text"/>, starting at a
    /// line boundary, with a note saying the earlier part was left out.
    /// </summary>
    private static Piece Tail(string name, string note, string text, int max)
    {
        if (text.Length <= max) return new Piece(name, note, text, false);

        // The last max characters. Their first line usually starts mid-way.
        var kept = text[^max..];
        var cut = kept.IndexOf('\n');
        // The partial first line is dropped only if something follows it. With no newline, or only
        // a final one, the whole slice is kept so the piece is never empty.
        if (cut >= 0 && cut < kept.Length - 1) kept = kept[(cut + 1)..];

        return new Piece(name, note,
            $"[earlier part left out; the recent {max / 1024} KB follows]\n" + kept, true);
    }

    /// <summary>
    /// Read a file another process is writing, sharing read/write/delete
    /// so the writer is not locked out mid-append.
    /// </summary>
    private static string ReadShared(string path)
    {
        try
        {
            // FileShare.Delete as well as ReadWrite, so a writer can still rotate or delete the
            // file while it is open here.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var sr = new StreamReader(fs, System.Text.Encoding.UTF8);
            return sr.ReadToEnd();
        }
        catch { return ""; }
    }

    /// <summary>
    /// Limits are in characters, not bytes.
    /// </summary>
    private const int MaxLogChars = 160 * 1024;
    private const int MaxSmallChars = 32 * 1024;
    private const int MaxMachine = 64 * 1024;

    /// <summary>
    /// A machine-wide folder, the same for every user, where the updater logs are looked for.
    /// </summary>
    private static readonly string Shared = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.CommonApplicationData), "TORMERO");
}
