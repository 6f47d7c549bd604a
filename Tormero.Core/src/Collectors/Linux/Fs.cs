using System.Diagnostics;
using System.Globalization;

namespace Tormero.Core.Collectors.Linux;

/// <summary>
/// Reads of /proc, /sys and small helper programs for the Linux collectors. Nothing here throws:
/// a file that is missing or unreadable (many need root) gives null or an empty result, and the
/// collector's row is left out.
/// </summary>
public static class Fs
{
    /// <summary>A file's text, trimmed; null when it can't be read or is blank.</summary>
    public static string? Text(string path)
    {
        try
        {
            string s = File.ReadAllText(path).Trim().TrimEnd('\0');
            return s.Length == 0 ? null : s;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return null; }
    }

    /// <summary>A file's lines; empty when it can't be read.</summary>
    public static string[] Lines(string path)
    {
        try { return File.ReadAllLines(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return []; }
    }

    /// <summary>The subdirectories of a folder (full paths, symbolic links to folders included),
    /// sorted; empty when it can't be listed.</summary>
    public static string[] Dirs(string path)
    {
        try
        {
            var dirs = Directory.GetDirectories(path);
            Array.Sort(dirs, StringComparer.Ordinal);
            return dirs;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return []; }
    }

    /// <summary>"key sep value" lines as a dictionary, keys and values trimmed; the first of a
    /// repeated key wins. Surrounding double quotes of a value are dropped (os-release).</summary>
    public static Dictionary<string, string> KeyValues(string path, char sep)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string line in Lines(path))
        {
            int i = line.IndexOf(sep);
            if (i <= 0) continue;
            string key = line[..i].Trim(), value = line[(i + 1)..].Trim();
            if (value.Length >= 2 && value[0] == '"' && value[^1] == '"') value = value[1..^1];
            if (key.Length > 0) map.TryAdd(key, value);
        }
        return map;
    }

    /// <summary>A file holding one integer; null when missing or not a number.</summary>
    public static long? Long(string path) =>
        long.TryParse(Text(path), NumberStyles.Integer, CultureInfo.InvariantCulture, out long n) ? n : null;

    /// <summary>A byte count as text ("15.6 GB").</summary>
    public static string Bytes(long bytes) => Wmi.Bytes((ulong)Math.Max(0, bytes))!;

    /// <summary>Runs a program and returns what it printed (its standard error when its standard
    /// output is blank, as <c>java -version</c> prints); null when it can't start, fails or
    /// outlasts <paramref name="timeoutMs"/>.</summary>
    public static string? Run(string exe, string args, int timeoutMs)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (p is null) return null;
            var output = p.StandardOutput.ReadToEndAsync();
            var error = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(timeoutMs))
            {
                try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                return null;
            }
            return p.ExitCode != 0 ? null : string.IsNullOrWhiteSpace(output.Result) ? error.Result : output.Result;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException) { return null; }
    }
}
