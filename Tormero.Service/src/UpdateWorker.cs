using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Tormero.Core;
using Tormero.Core.Update;
using static Tormero.Service.SessionLauncher;

namespace Tormero.Service;

/// <summary>
/// Keeps TORMERO up to date, unattended. It asks the update server for the latest
/// version, downloads and verifies the installer, and installs it with msiexec
/// silently once nobody is using the machine. The outcome of an install is
/// reported to the server on the next start of the service.
/// </summary>
public sealed class UpdateWorker : BackgroundService
{
    // First check a few minutes after start, then every six hours.
    private static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(6);
    private static string RestartFlag =>
        Path.Combine(LogDir, "restart-app.flag");
    // Written before an install, read on the next start to report the outcome.
    private static string PendingFlag =>
        Path.Combine(LogDir, "pending-install.txt");
    // One install at a time from this process.
    private int _installing;
    // A new version is installed at a time nobody is working at the machine.
    private static readonly TimeSpan QuietPoll = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan IdleBeforeInstall = TimeSpan.FromMinutes(10);

    public static readonly string LogDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TORMERO");

    /// <summary>
    /// A call into the app asked for the update NOW instead of at the next quiet
    /// moment. Path: check, download and verify exactly as the background check would,
    /// then install. The caller is told the result in words: busy, up to date,
    /// installing, or why it failed.
    /// </summary>
    private async Task ListenInstallNowAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream server;
            try
            {
                // The ACL on Windows, a plain pipe elsewhere, as the sensor pipe is opened.
                server = SensorWorker.CreatePipe("TormeroUpdateNow", 4096);
            }
            catch (Exception e)
            {
                _log.LogWarning("could not create the install-now pipe: {Error}", e.Message);
                // A failed pipe creation is retried every 30 seconds. Cancellation during the wait
                // ends the listener instead of throwing.
                try { await Task.Delay(TimeSpan.FromSeconds(30), ct); } catch (OperationCanceledException) { break; }
                continue;
            }
            using (server)
            {
                try { await server.WaitForConnectionAsync(ct); }
                catch (OperationCanceledException) { break; }
                catch (Exception) { continue; }
                var (status, latest, msi) = await PrepareInstallNowAsync(ct);
                try
                {
                    using var w = new StreamWriter(server) { AutoFlush = true };
                    await w.WriteLineAsync(status);
                    // Waits until the caller has read the status before Install runs. Otherwise
                    // the service could stop and close the pipe before the line is delivered.
                    server.WaitForPipeDrain();
                }
                catch { /* caller already gone */ }
                if (latest != null && msi != null)
                {
                    Install(latest, msi);
                    // Once msiexec is started the loop ends and no new pipe is created. Later
                    // callers cannot connect until the new service is running.
                    break; // the service is about to stop and be replaced
                }
            }
            server = null!;
        }
    }

    private async Task<(string, string?, string?)> PrepareInstallNowAsync(CancellationToken ct)
    {
        // CompareExchange with 1 for both the value and the comparand only reads _installing and
        // never changes it. The flag is claimed in Install, so a request that arrives while an
        // install is being set up is answered "busy" here.
        if (Interlocked.CompareExchange(ref _installing, 1, 1) == 1)
            return ("busy", null, null);
        _log.LogInformation("install now: requested by the application");
        try
        {
            using var client = new UpdateClient { Source = "service-now" };
            var info = await client.CheckAsync(SystemScanner.ToolVersion, "stable", ct);
            if (info == null) return ("failed the update server could not be reached", null, null);
            if (!info.UpdateAvailable)
                return ("up-to-date " + SystemScanner.ToolVersion, null, null);
            Status = info.Latest + " downloading (install now)";
            var msi = await client.DownloadVerifiedAsync(info, ct: ct);
            _log.LogInformation("install now: {Latest} verified (sha256 and signature)", info.Latest);
            return ("installing " + info.Latest, info.Latest, msi);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e)
        {
            _log.LogWarning("install now failed: {Error}", e.Message);
            // The caller reads a single line, so line breaks in the error text are replaced to
            // keep the whole status on that one line.
            return ("failed " + e.Message.ReplaceLineEndings(" "), null, null);
        }
    }

    public static volatile string Status = "not checked yet";

    public UpdateWorker(ILogger<UpdateWorker> log) { _log = log; }
    private readonly ILogger<UpdateWorker> _log;

    [System.Runtime.InteropServices.DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(nint server, uint sessionId, int infoClass, out nint buffer, out uint returned);
    [System.Runtime.InteropServices.DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();
    private const int WTSSessionInfoEx = 25;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // The relaunch and restart run before anything else, so a user's app comes back quickly
        // after an install.
        RelaunchAppIfFlagged();
        RestartStaleApps();
        await ReportLastInstallAsync(ct);
        // When a waiting install starts here, no timers or pipe are started, because msiexec is
        // about to replace the service.
        if (InstallReadyAtStart())
            return; // the service is about to stop; the install continues
        // The listener runs alongside the check loop and stops on the same token.
        _ = Task.Run(() => ListenInstallNowAsync(ct), ct);
        try { await Task.Delay(FirstCheck, ct); } catch (OperationCanceledException) { return; }
        while (!ct.IsCancellationRequested)
        {
            try { await CycleAsync(ct); }
            catch (OperationCanceledException) { break; }
            catch (Exception e) { _log.LogWarning("update cycle failed: {Error}", e.Message); Status = "check failed: " + e.Message; }
            try { await Task.Delay(CheckEvery, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task CycleAsync(CancellationToken ct)
    {
        using var client = new UpdateClient { Source = "service" };
        var info = await client.CheckAsync(SystemScanner.ToolVersion, "stable", ct);
        if (info == null)
        {
            Status = "update server not reachable";
            _log.LogWarning("update check: server not reachable");
            return;
        }
        if (!info.UpdateAvailable)
        {
            Status = "up to date (" + SystemScanner.ToolVersion + ")";
            _log.LogInformation("update check: {Version} is current", SystemScanner.ToolVersion);
            return;
        }
        _log.LogInformation("update check: {Latest} available, downloading", info.Latest);
        Status = info.Latest + " downloading";
        string msi;
        try { msi = await client.DownloadVerifiedAsync(info, ct: ct); }
        catch (Exception e)
        {
            _log.LogWarning("update {Latest}: download or verification failed: {Error}", info.Latest, e.Message);
            Status = info.Latest + " download failed: " + e.Message;
            // A failure is classed as verify-failed only when the exception text mentions
            // checksum, sign or publisher. Every other failure counts as download-failed.
            var outcome = e.Message.Contains("checksum", StringComparison.OrdinalIgnoreCase)
                  || e.Message.Contains("sign", StringComparison.OrdinalIgnoreCase)
                  || e.Message.Contains("publisher", StringComparison.OrdinalIgnoreCase)
                        ? "verify-failed" : "download-failed";
            await client.ReportOutcomeAsync(outcome, SystemScanner.ToolVersion, info.Latest, e.Message, ct);
            return;
        }
        _log.LogInformation("update {Latest}: verified (sha256 and signature), waiting for an idle moment", info.Latest);
        // The verified installer is recorded where the next start can find it
        // and verify it again.
        try
        {
            Directory.CreateDirectory(LogDir);
            // The three lines are version, installer path and expected SHA-256, in the order
            // InstallReadyAtStart reads them.
            File.WriteAllLines(ReadyFile, [info.Latest, msi, info.Sha256.Trim()]);
        }
        catch { /* without it the install still happens, just not across a restart */ }
        // Wait until nobody is working at the machine.
        while (!ct.IsCancellationRequested)
        {
            var (idle, why) = IsQuiet();
            Status = info.Latest + " downloaded, installs when idle (" + why + ")";
            if (idle) break;
            // Cancellation during this delay throws, which ExecuteAsync treats as the end of the
            // loop.
            await Task.Delay(QuietPoll, ct);
        }
        // When the service is stopping, the download is kept in ReadyFile and no install starts.
        if (ct.IsCancellationRequested) return;
        Install(info.Latest, msi);
    }

    private static string ReadyFile => Path.Combine(LogDir, "ready-update.txt");

    /// <summary>
    /// Starts the silent install of the verified installer, once per process.
    /// The install is not waited on: it replaces this service.
    /// </summary>
    private void Install(string latest, string msi)
    {
        // Exchange claims the flag atomically, so only the first caller starts msiexec. The flag
        // is never reset, so later installs in this process become no-ops.
        if (Interlocked.Exchange(ref _installing, 1) == 1) return;
        Directory.CreateDirectory(LogDir);
        var appRunning = false;
        try { appRunning = Process.GetProcessesByName("TormeroApp").Length > 0; } catch { }
        if (appRunning)
        {
            // The flag holds the target version. It is only written when the app was running,
            // because RelaunchAppIfFlagged starts the app again only when it finds this file.
            try { File.WriteAllText(RestartFlag, latest); }
            catch { /* without it the app stays closed */ }
        }
        // msiexec's own log is kept next to the service's files.
        var logName = string.Concat((latest ?? "").Split(Path.GetInvalidFileNameChars()));
        var logFile = Path.Combine(LogDir, "update-" + logName + ".log");
        // Read on the next start to report the outcome.
        try
        {
            // The lines are from-version, to-version and log path, in the order
            // ReportLastInstallAsync reads them. This is written before msiexec starts because
            // this process may be gone when msiexec finishes.
            File.WriteAllText(PendingFlag,
                SystemScanner.ToolVersion + "\n" + latest + "\n" + logFile);
        }
        catch { }
        _log.LogInformation("update {Latest}: installing now (quiet); msiexec log at {Log}", latest, logFile);
        Status = latest + " installing";
        var psi = new ProcessStartInfo("msiexec.exe",
            $"/i \"{msi}\" /qn /norestart /l*v \"{logFile}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        Process.Start(psi);
        // ReadyFile is removed only after Process.Start returns. If starting msiexec throws, the
        // waiting update is still on disk for the next start.
        try { File.Delete(ReadyFile); } catch { }
    }

    /// <summary>
    /// A downloaded, verified install waiting for a quiet moment is recorded on disk.
    /// If it is still newer, still verifies and the machine is quiet, it is installed
    /// at start instead of being downloaded again.
    /// </summary>
    private bool InstallReadyAtStart()
    {
        try
        {
            if (!File.Exists(ReadyFile)) return false;
            var parts = File.ReadAllLines(ReadyFile);
            if (parts.Length < 3
                || !Version.TryParse(parts[0].Trim(), out var v)
                || !Version.TryParse(SystemScanner.ToolVersion.Split('+')[0], out var cur)
                || v <= cur || !File.Exists(parts[1].Trim()))
            {
                File.Delete(ReadyFile);
                return false;
            }
            var msi = parts[1].Trim();
            var (verified, signer) = UpdateVerification.Verify(msi);
            // The file hash is checked again against the recorded SHA-256, along with the
            // signature and the signer name. The installer may have changed on disk since it was
            // recorded.
            if (!string.Equals(UpdateClient.Sha256File(msi), parts[2].Trim(), StringComparison.OrdinalIgnoreCase)
                || !verified || signer is null || !UpdateClient.PublisherMatches(signer, UpdateClient.DefaultPublisher))
            {
                _log.LogWarning("the waiting update {Version} no longer verifies; it will be downloaded again", parts[0]);
                File.Delete(ReadyFile);
                return false;
            }
            var (idle, why) = IsQuiet();
            // When the machine is not quiet, ReadyFile is kept and the normal cycle later
            // downloads and waits again.
            if (!idle)
            {
                _log.LogInformation("update {Version} waiting since before this start; not now ({Why})", parts[0], why);
                return false;
            }
            _log.LogInformation("update {Version} verified before this start; installing now ({Why})", parts[0], why);
            Install(parts[0].Trim(), msi);
            return true;
        }
        catch (Exception e)
        {
            _log.LogWarning("could not check the waiting update: {Error}", e.Message);
            return false;
        }
    }

    private async Task ReportLastInstallAsync(CancellationToken ct)
    {
        try
        {
            if (!File.Exists(PendingFlag)) return;
            var lines = File.ReadAllLines(PendingFlag);
            // The file is deleted before reporting, so each outcome is reported at most once, even
            // if the report fails.
            File.Delete(PendingFlag);
            if (lines.Length < 2) return;
            var from = lines[0].Trim();
            var to = lines[1].Trim();
            var log = lines.Length > 2 ? lines[2].Trim() : "";
            string outcome, detail = "";
            // The running version, with any build metadata removed, is compared with the target.
            // Any other difference counts as not installed.
            if (SystemScanner.ToolVersion.Split('+')[0] == to)
            {
                outcome = "installed";
            }
            else
            {
                // The MSI's own exit status and error text, from its log.
                outcome = "not-installed";
                if (File.Exists(log))
                {
                    var text = File.ReadAllText(log);
                    // For example, a log containing "exit code: 1603" gives the outcome
                    // "msiexec-1603". Of the detail, only the first "Error NNNN." line is kept,
                    // capped at 300 characters after the prefix.
                    var status = System.Text.RegularExpressions.Regex.Match(text, @"(?:error status|exit code)[:\s]+(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (status.Success) outcome = "msiexec-" + status.Groups[1].Value;
                    var errorLine = System.Text.RegularExpressions.Regex.Match(text, @"Error \d{4}\.[^\r\n]{0,300}");
                    detail = errorLine.Success ? errorLine.Value : "";
                }
            }
            _log.LogInformation("last silent update {From} -> {To}: {Outcome}", from, to, outcome);
            using var client = new UpdateClient { Source = "service" };
            await client.ReportOutcomeAsync(outcome, from, to, detail, ct);
        }
        catch (Exception e)
        {
            _log.LogWarning("could not report the last install: {Error}", e.Message);
        }
    }

    /// <summary>
    /// When an install stopped a running application, it left a flag behind; once
    /// the service runs on the new version, the application is started again in
    /// the interactive session.
    /// </summary>
    private void RelaunchAppIfFlagged()
    {
        try
        {
            if (!File.Exists(RestartFlag)) return;
            var expected = File.ReadAllText(RestartFlag).Trim();
            File.Delete(RestartFlag);
            // When the app is already running again, the flag is simply consumed.
            if (Process.GetProcessesByName("TormeroApp").Length > 0) return;
            var exe = Path.Combine(AppContext.BaseDirectory, "TormeroApp.exe");
            if (!File.Exists(exe)) return;
            var err = Launch(exe, "--restarted");
            if (err == null)
                _log.LogInformation("update to {Version} installed; application restarted in the user's session", SystemScanner.ToolVersion);
            else
                _log.LogWarning("update installed but the application could not be restarted: {Error}", err);
        }
        catch (Exception e) { _log.LogWarning("restart-after-update failed: {Error}", e.Message); }
    }

    /// <summary>
    /// While an MSI install is in progress, application processes from this folder
    /// that started before this service are ended, and the current version is started
    /// in the user's session.
    /// </summary>
    private void RestartStaleApps()
    {
        try
        {
            var exe = Path.Combine(AppContext.BaseDirectory, "TormeroApp.exe");
            if (!File.Exists(exe) || !InstallInProgress()) return;
            var started = Process.GetCurrentProcess().StartTime;
            var restarted = false;
            foreach (var p in Process.GetProcessesByName("TormeroApp"))
            {
                try
                {
                    if (!string.Equals(p.MainModule?.FileName, exe, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // A process that started after this service is assumed to come from the new
                    // files.
                    if (p.StartTime >= started)
                        continue; // started after this install — already current
                    _log.LogInformation("TormeroApp (pid {Pid}, started {When}) predates this install; restarting it", p.Id, p.StartTime);
                    p.Kill();
                    // Waits up to 10 seconds for each process to exit. A process that is still
                    // running does not stop the relaunch.
                    p.WaitForExit(10000);
                    restarted = true;
                }
                catch (Exception e)
                {
                    _log.LogWarning("could not end an outdated TormeroApp: {Error}", e.Message);
                }
                finally { p.Dispose(); }
            }
            if (!restarted) return;
            var err = Launch(exe, "--restarted");
            if (err == null)
                _log.LogInformation("TormeroApp {Version} started in the user's session", SystemScanner.ToolVersion);
            else
                _log.LogWarning("the updated application could not be started: {Error}", err);
        }
        catch (Exception e) { _log.LogWarning("checking for an outdated TormeroApp failed: {Error}", e.Message); }
    }

    /// <summary>True while an MSI transaction is in effect on this machine.</summary>
    private static bool InstallInProgress()
    {
        // msiexec's global installation mutex; its existence means an install is
        // running right now.
        try
        {
            // The installer holds this global mutex while it runs, so its mere existence is the
            // signal.
            if (Mutex.TryOpenExisting(@"Global\_MSIExecute", out var m))
            {
                m.Dispose();
                return true;
            }
        }
        catch (UnauthorizedAccessException) { return true; } // exists, held by another account
        return false;
    }

    /// <summary>
    /// May a version be installed right now without taking a machine away from
    /// somebody? Yes when the application is not running, when there is no
    /// interactive session, when the session is locked, or when its user has not
    /// touched keyboard or mouse for a while.
    /// </summary>
    private static (bool quiet, string reason) IsQuiet()
    {
        bool running;
        // If the process list cannot be read, the app is treated as not running, and the machine
        // counts as quiet.
        try { running = Process.GetProcessesByName("TormeroApp").Length > 0; } catch { running = false; }
        if (!running) return (true, "application not running");
        var session = ActiveSession();
        // uint.MaxValue is treated as no interactive session.
        if (session == uint.MaxValue) return (true, "no interactive session");
        try
        {
            if (WTSQuerySessionInformation(0, session, WTSSessionInfoEx, out var buffer, out _) && buffer != 0)
            {
                try
                {
                    // WTSINFOEX_LEVEL1: SessionFlags at 16 (0 = locked), LogonTime at 168,
                    // LastInputTime three FILETIMEs after it.
                    if (Marshal.ReadInt32(buffer, 16) == 0) return (true, "session locked");
                    const int levelOffset = 168;
                    var logonTime = Marshal.ReadInt64(buffer, levelOffset);
                    var lastInput = Marshal.ReadInt64(buffer, levelOffset + 3 * 8);
                    // When the session reports no input time, the logon time stands in for it.
                    if (lastInput <= 0) lastInput = logonTime;
                    if (lastInput > 0)
                    {
                        var idle = DateTime.UtcNow - DateTime.FromFileTimeUtc(lastInput);
                        // For example, last input 12 minutes ago meets the 10-minute threshold and
                        // allows the install. Input 4 minutes ago does not.
                        return idle >= IdleBeforeInstall
                            ? (true, $"user idle {idle.TotalMinutes:0} min")
                            : (false, $"user active {idle.TotalMinutes:0} min ago");
                    }
                }
                finally { WTSFreeMemory(buffer); }
            }
        }
        catch { /* answer unknown: stay safe, do not install now */ }
        // Any failure to read the session falls through to "not quiet".
        return (false, "idle time unknown");
    }
}
