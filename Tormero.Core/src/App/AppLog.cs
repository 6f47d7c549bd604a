/*
 * Appends timestamped, level-tagged lines to one file per local day, and lets callers read back or
 * empty today's file. Write, Tail and Clear share one lock. Every failure is swallowed: a failed
 * write is reported to the console once per process, and Prune deletes day files last written more
 * than KeepDays ago.
 */
namespace Tormero.Core.App;

/// <summary>Rotating daily log under the data folder.</summary>
public static class AppLog
{
    private const int KeepDays = 14;
    private static readonly object Gate = new();
    /// <summary>
    /// Set by the first failed write and never cleared, so later failures stay silent.
    /// </summary>
    private static bool s_writeFailureReported;

    public static string Directory
    {
        get
        {
            // The fallback order is the portable root, then the profile's local data folder, then
            // the LOCALAPPDATA variable, then a shared folder under the machine-wide data folder.
            if (AppPaths.Portable) return Path.Combine(AppPaths.Root, "logs");
            string baseFolder = "";
            try { baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
            catch { /* no profile folder */ }
            if (string.IsNullOrEmpty(baseFolder)) baseFolder = Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? "";
            if (string.IsNullOrEmpty(baseFolder))
                baseFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TORMERO-users");
            return Path.Combine(baseFolder, "TORMERO", "logs");
        }
    }

    /// <summary>
    /// The name carries the local date, so each day starts a new file, for example
    /// tormero-20240105.log.
    /// </summary>
    public static string CurrentFile
        => Path.Combine(Directory, $"tormero-{DateTime.Now:yyyyMMdd}.log");

    public static void Info(string message) => Write(LogLevel.Info, message);
    public static void Warn(string message) => Write(LogLevel.Warn, message);
    public static void Error(string message) => Write(LogLevel.Error, message);
    public static void Error(string message, Exception ex) => Write(LogLevel.Error, message + ": " + ex.Message);

    public static void Write(LogLevel level, string message)
    {
        try
        {
            lock (Gate)
            {
                System.IO.Directory.CreateDirectory(Directory);
                // The level name is padded to five characters, so Info becomes [INFO ] and lines
                // stay aligned with [ERROR].
                string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level.ToString().ToUpperInvariant(),-5}] {message}";
                File.AppendAllText(CurrentFile, line + Environment.NewLine, System.Text.Encoding.UTF8);
            }
        }
        catch (Exception ex)
        {
            // Never let logging break the app, but say why once so a silently dead log is findable.
            if (!s_writeFailureReported)
            {
                s_writeFailureReported = true;
                try { Console.Error.WriteLine($"tormero: cannot write the log at {CurrentFile}: {ex.GetType().Name}: {ex.Message}"); }
                catch { /* console gone too */ }
            }
        }
    }

    public static List<string> Tail(int lines = 500)
    {
        try
        {
            lock (Gate)
            {
                if (!File.Exists(CurrentFile)) return new List<string>();
                // ReadWrite sharing lets the file be read while another handle still has it open
                // for appending.
                using var fs = new FileStream(CurrentFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var sr = new StreamReader(fs, System.Text.Encoding.UTF8);
                var all = new List<string>();
                string? line;
                while ((line = sr.ReadLine()) is not null) all.Add(line);
                // The whole file is read, then only the last lines are kept. For example, 800
                // lines with the default of 500 gives GetRange(300, 500).
                return all.Count <= lines ? all : all.GetRange(all.Count - lines, lines);
            }
        }
        catch { return new List<string>(); }
    }

    public static void Clear()
    {
        try
        {
            lock (Gate)
            {
                // Truncates only today's file; older day files stay until Prune removes them.
                if (File.Exists(CurrentFile)) File.WriteAllText(CurrentFile, "");
            }
        }
        catch { /* best effort */ }
    }

    public static void Prune()
    {
        try
        {
            if (!System.IO.Directory.Exists(Directory)) return;
            var cutoff = DateTime.Now.AddDays(-KeepDays);
            foreach (var f in System.IO.Directory.GetFiles(Directory, "tormero-*.log"))
            {
                // Age is judged by last write time, not by the date in the name, so a file last
                // written fourteen days and one minute ago is deleted.
                if (File.GetLastWriteTime(f) < cutoff)
                {
                    try { File.Delete(f); } catch { /* may be locked */ }
                }
            }
        }
        catch { /* best effort */ }
    }
}
