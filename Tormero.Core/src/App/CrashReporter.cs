using System.Net.Http.Json;
using Tormero.Core.Licensing;
using Tormero.Core.Telemetry;

namespace Tormero.Core.App;

/// <summary>
/// Keeps crash reports in a spool folder and sends the pending ones when telemetry is enabled.
/// </summary>
public static class CrashReporter
{
    private const int Keep = 10;

    /// <summary>
    /// TORMERO_SUPPORT_DIR, when set and non-empty, moves the spool away from the data root.
    /// </summary>
    public static string Spool => Path.Combine(Environment.GetEnvironmentVariable("TORMERO_SUPPORT_DIR") is { Length: > 0 } ? Environment.GetEnvironmentVariable("TORMERO_SUPPORT_DIR")! : AppPaths.Root, "crashes");

    /// <summary>What went wrong, short enough to read on a status line.</summary>
    public static string Reason(Exception ex)
    {
        Exception root = ex;
        // Wrapper exceptions are unwrapped so the reason names the real failure, not the
        // aggregate.
        while ((root is AggregateException || root is System.Reflection.TargetInvocationException) && root.InnerException is not null)
            root = root.InnerException;
        // The first frame in this code's own namespace is taken as where it happened; frames from
        // libraries are skipped.
        string? origin = root.StackTrace?.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("at Tormero.", StringComparison.Ordinal));
        // Only the method part is kept; file and line after " in " are dropped.
        string where = (origin ?? "").Length > 3 ? " " + origin!.Split(" in ")[0] : "";
        string first = root.Message.Split('\n')[0].Trim();
        string reason = root.GetType().Name + ": " + first + where;
        // Capped at 400 characters to fit a status line.
        return reason.Length <= 400 ? reason : reason[..400];
    }

    /// <summary>Keep the crash for later. Never throws, it is called from exception paths.</summary>
    public static void Record(Exception ex, string component = "app")
    {
        try
        {
            Directory.CreateDirectory(Spool);
            DateTime utc = DateTime.UtcNow;
            // The timestamp leads the name, so ordinal name order is time order.
            string file = Path.Combine(Spool, $"{utc:yyyyMMdd-HHmmss-fff}-{component}.txt");
            int collision = 2;
            // A name already used as pending or sent gets a -2, -3 suffix so two crashes in the
            // same millisecond both survive.
            while (File.Exists(file) || File.Exists(Path.ChangeExtension(file, ".sent")))
                file = Path.Combine(Spool, $"{utc:yyyyMMdd-HHmmss-fff}-{component}-{collision++}.txt");
            File.WriteAllText(file,
                $"reason:    {Reason(ex)}\n" +
                $"component: {component}\n" +
                $"version:   {SystemScanner.ToolVersion}\n" +
                $"utc:       {utc:o}\n\n" + ex + "\n");
            // Only the 10 newest files are kept, sent and pending together.
            foreach (string old in Directory.GetFiles(Spool).OrderByDescending(Path.GetFileName, StringComparer.Ordinal).Skip(Keep))
            {
                try { File.Delete(old); } catch { }
            }
            // Reason is computed again here; the log line matches the file's reason line.
            AppLog.Error("crash recorded: " + Reason(ex));
        }
        catch { /* reporting a crash must never become one */ }
    }

    /// <summary>Every recorded crash, newest first, sent or not.</summary>
    public static IReadOnlyList<string> All()
    {
        try { return Directory.Exists(Spool) ? Directory.GetFiles(Spool).OrderByDescending(Path.GetFileName, StringComparer.Ordinal).ToList() : new List<string>(); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>The recorded crashes which have not been sent yet.</summary>
    public static IReadOnlyList<string> Pending()
    {
        // Sent reports are renamed to .sent, so only .txt files are still pending.
        try { return Directory.Exists(Spool) ? Directory.GetFiles(Spool, "*.txt").OrderByDescending(f => f, StringComparer.Ordinal).ToList() : new List<string>(); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>Sends what is pending. A report that does not go stays as it was and goes next time.</summary>
    public static async Task SendPendingAsync(CancellationToken ct = default)
    {
        try
        {
            // Nothing leaves the machine unless the user enabled telemetry.
            if (!TelemetrySettings.Load().Enabled) return;
            var files = Pending();
            if (files.Count == 0) return;
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.Add("X-Tormero-Key", "YOUR_API_KEY");
            // At most five per call, newest first; the rest wait for later calls.
            foreach (string file in files.Take(5))
            {
                string text = await File.ReadAllTextAsync(file, ct);
                using var response = await http.PostAsJsonAsync(Licensing.Licensing.Server + "/v1/crash", new
                {
                    machine = MachineIdentity.Id,
                    version = Field(text, "version"),
                    component = Field(text, "component"),
                    reason = Field(text, "reason"),
                    text,
                    utc = DateTime.TryParse(Field(text, "utc"), null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime u) ? u : (DateTime?)null,
                }, ct);
                if (!response.IsSuccessStatusCode)
                {
                    AppLog.Warn($"crash report not accepted ({(int)response.StatusCode})");
                    // Stops at the first rejection; this file and the rest stay pending for next
                    // time.
                    return;
                }
                // Renamed only after the server accepted it, so a failure mid-send never marks it
                // sent.
                File.Move(file, Path.ChangeExtension(file, ".sent"), true);
            }
            // Counts the attempted batch; an early return above skips this line.
            AppLog.Info($"sent {Math.Min(5, files.Count)} crash report(s)");
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { AppLog.Warn("crash reports not sent: " + ex.GetType().Name); }
    }

    /// <summary>
    /// Reads a "name: value" header line written by Record; a missing field yields an empty string.
    /// </summary>
    private static string Field(string text, string name)
        => text.Split('\n').FirstOrDefault(l => l.StartsWith(name + ":"))?[(name.Length + 1)..].Trim() ?? "";
}
