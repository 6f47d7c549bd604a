using System.IO;
using Tormero.Core.App;
using Tormero.Core.Update;

namespace Tormero.App;

/// <summary>
/// Installing an update at the user's request: through the service when one answers,
/// otherwise by downloading, verifying and starting the installer here.
/// </summary>
/// <remarks>
/// When the install goes ahead, a note is left in the local application data folder so
/// that the next start knows TORMERO closed on purpose and shows itself again.
/// </remarks>
internal static class UpdateInstall
{
    /// <summary>
    /// The note a close for an install leaves saying which version is waiting to be
    /// installed. It is written by TORMERO itself and taken by it again on the way back.
    /// </summary>
    internal static string ShowAfterUpdateFlag =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TORMERO", "show-after-update.flag");

    /// <summary>
    /// True - and uses the note - when TORMERO closed for an install less than half an
    /// hour ago, or when the service logged an install request in the last ten minutes.
    /// Any such note is used up here, so nothing persists to trigger another opening later.
    /// </summary>
    internal static bool TakeShowAfterUpdate()
    {
        // Every failure reading or deleting the note is swallowed, so a locked or missing folder
        // still falls through to the event log check.
        try
        {
            var flag = new FileInfo(ShowAfterUpdateFlag);
            if (flag.Exists)
            {
                // The age is taken from the last write time, not from the version written inside;
                // a note older than 30 minutes counts as stale.
                bool fresh = DateTime.UtcNow - flag.LastWriteTimeUtc < TimeSpan.FromMinutes(30);
                // The note is deleted whether fresh or stale, so a stale one cannot trigger a
                // later opening either.
                flag.Delete();
                if (fresh) return true;
            }
        }
        catch { }
        return ServiceLoggedInstallNow();
    }

    /// <summary>
    /// The service logs <c>install now: requested by the application</c> into the
    /// Application log when TORMERO asks it to install. Only its events of the last ten
    /// minutes are looked at.
    /// </summary>
    private static bool ServiceLoggedInstallNow()
    {
        try
        {
            // The XPath window of 600000 milliseconds is the ten minutes; newest events come
            // first, so a recent request is found early.
            var query = new System.Diagnostics.Eventing.Reader.EventLogQuery("Application",
                System.Diagnostics.Eventing.Reader.PathType.LogName,
                "*[System[Provider[@Name='TormeroSensorService'] " +
                "and TimeCreated[timediff(@SystemTime) <= 600000]]]")
            { ReverseDirection = true };
            using var reader = new System.Diagnostics.Eventing.Reader.EventLogReader(query);
            for (var e = reader.ReadEvent(); e is not null; e = reader.ReadEvent())
            {
                // Each event record is disposed as soon as its description is checked, including
                // the one that returns true.
                using (e)
                    if (e.FormatDescription()?.Contains("install now: requested by the application",
                            StringComparison.Ordinal) == true)
                        return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// TORMERO is about to close for an install: a note is left so the next opening knows
    /// the close was on purpose - <see cref="TakeShowAfterUpdate"/>.
    /// </summary>
    private static void LeaveShowAfterUpdate(string version)
    {
        try
        {
            // The TORMERO folder may not exist on a first install, so it is created before the
            // write.
            Directory.CreateDirectory(Path.GetDirectoryName(ShowAfterUpdateFlag)!);
            // A null version is written as an empty note; only the file's presence and age are
            // read back.
            File.WriteAllText(ShowAfterUpdateFlag, version ?? "");
        }
        catch { }
    }

    /// <summary>
    /// Asks the service to install the update, and only falls back to downloading,
    /// verifying and starting the installer here when nothing answers. Whenever no error
    /// comes back, the note for the next opening is left.
    /// </summary>
    public static async Task<Result> InstallAsync(UpdateInfo info)
    {
        var result = await InstallCoreAsync(info);
        // The note is left only when no error comes back, for both the service path and the local
        // installer path.
        if (result.Error is null)
            LeaveShowAfterUpdate(result.Version);
        return result;
    }

    private static async Task<Result> InstallCoreAsync(UpdateInfo info)
    {
        // The service downloads and verifies the update itself and answers with what it did.
        string? answer = await UpdateNowPipe.RequestAsync(TimeSpan.FromMinutes(15));
        // A null answer means no service pipe could be connected to, and only then is the local
        // download tried; a service that connects but does not answer within 15 minutes fails.
        if (answer is not null)
        {
            AppLog.Info("update " + info.Latest + ": install now through the service: " + answer);
            // The prefix "installing " is 11 characters long, so the rest is the version the
            // service reports.
            if (answer.StartsWith("installing ", StringComparison.Ordinal))
                return new(null, false, answer[11..]);
            if (answer.StartsWith("up-to-date", StringComparison.Ordinal))
                return new("TORMERO is already up to date.", false, null);
            if (answer == "busy")
                return new("An update is already being installed. TORMERO restarts by itself when it is done.", false, null);
            // "failed " is 7 characters long; any other unknown answer is shown to the user as it
            // stands.
            string? why = answer.StartsWith("failed ", StringComparison.Ordinal) ? answer[7..] : answer;
            return new("The update could not be downloaded and verified, so nothing was installed:\n\n" + why, false, null);
        }

        // No service answered: download, verify and start the installer here.
        string file;
        try
        {
            using var client = new UpdateClient();
            file = await client.DownloadVerifiedAsync(info);
        }
        catch (Exception e)
        {
            AppLog.Warn("update " + info.Latest + ": download or verification failed: " + e.Message);
            return new("The update could not be downloaded and verified, so nothing was installed:\n\n" + e.Message, false, null);
        }

        try
        {
            // The installer is launched only after DownloadVerifiedAsync returns a file; a failed
            // download or verification returns first.
            UpdateClient.LaunchInstaller(file, true, true);
            AppLog.Info("update " + info.Latest + ": quiet installer started at the user's request (no service answered)");
            // Only this path asks the caller to close the app, because the installer runs outside
            // the service.
            return new(null, CloseApp: true, info.Latest);
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            // Native error 1223 is the Win32 code for an operation cancelled by the user, here a
            // declined elevation prompt.
            return new("The installation was cancelled. " +
                "TORMERO still installs the update by itself the next time you are away from the PC.", false, null);
        }
        catch (Exception e)
        {
            return new("Could not start the installer:\n\n" + e.Message, false, null);
        }
    }

    /// <summary>What <see cref="InstallAsync"/> reports back.</summary>
    public readonly record struct Result(string? Error, bool CloseApp, string? Version);
}
