using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Tormero.Core.Collectors.MacOS;

internal static class Mac
{
    /// <summary>Run a command and return stdout, or null on any failure. The file name is used verbatim.</summary>
    public static string? Run(string file, string args, int timeoutMs = 20000)
    {
        try
        {
            var psi = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            using var p = Process.Start(psi);
            if (p is null) return null;
            // Stderr is drained in the background so it cannot fill up and stall the child.
            _ = p.StandardError.ReadToEndAsync();
            // Stdout is read to the end before waiting; otherwise a full pipe can stall the child
            // until the timeout runs out.
            var outp = p.StandardOutput.ReadToEnd();
            // A timed-out process is killed and treated as failed; any error from the kill itself
            // is ignored.
            if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } return null; }
            // A non-zero exit discards any output.
            return p.ExitCode == 0 ? outp : null;
        }
        catch { return null; }
    }

    /// <summary>system_profiler results per data type, failed ones included.</summary>
    private static readonly Dictionary<string, JsonElement?> s_cache = new();

    public static JsonElement? Profile(string dataType)
    {
        // Failed lookups are cached as null too, so a data type that fails is not run again.
        if (s_cache.TryGetValue(dataType, out var cached)) return cached;
        JsonElement? result = null;
        var text = Run("/usr/sbin/system_profiler", "-json " + dataType);
        if (text is not null)
        {
            try
            {
                using var doc = JsonDocument.Parse(text);
                if (doc.RootElement.TryGetProperty(dataType, out var arr))
                    result = arr.Clone();
            }
            catch { }
        }
        s_cache[dataType] = result;
        return result;
    }

    /// <summary>The whole sysctl tree; every value is a string here.</summary>
    public static Dictionary<string, string> Sysctl()
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in (Run("/usr/sbin/sysctl", "-a") ?? "").Split('\n'))
        {
            // The first ": " splits a line; lines without it, or with nothing before it, are
            // skipped, and a repeated key keeps the last value.
            var i = line.IndexOf(": ");
            if (i > 0) d[line[..i]] = line[(i + 2)..].Trim();
        }
        return d;
    }

    /// <summary>
    /// Renders a JSON object recursively into a section tree. Keys starting
    /// with an underscore are internal and skipped; snake_case keys lose
    /// their data-type prefix and become readable.
    /// </summary>
    public static void Render(Section into, JsonElement obj, HashSet<string>? skip = null)
    {
        if (obj.ValueKind != JsonValueKind.Object) return;
        foreach (var prop in obj.EnumerateObject())
        {
            if (prop.Name.StartsWith('_')) continue;
            if (skip is not null && skip.Contains(prop.Name)) continue;
            var key = Pretty(prop.Name);
            switch (prop.Value.ValueKind)
            {
                case JsonValueKind.String: into.Add(key, prop.Value.GetString()); break;
                case JsonValueKind.Number: into.Add(key, prop.Value.GetRawText()); break;
                case JsonValueKind.True: into.Add(key, "Yes"); break;
                case JsonValueKind.False: into.Add(key, "No"); break;
                case JsonValueKind.Array:
                    foreach (var item in prop.Value.EnumerateArray())
                    {
                        if (item.ValueKind == JsonValueKind.Object)
                        {
                            // Each array object becomes a subsection named by its "_name", or by
                            // the parent key when it has none.
                            var name = item.TryGetProperty("_name", out var n) ? n.GetString() ?? key : key;
                            Render(into.Sub(name), item, skip);
                        }
                        else if (item.ValueKind == JsonValueKind.String)
                            into.Add(key, item.GetString());
                    }
                    break;
                case JsonValueKind.Object: Render(into.Sub(key), prop.Value, skip); break;
            }
        }
    }

    public static string Pretty(string key)
    {
        // Only one leading prefix is stripped, e.g. "spdisplays_vram" becomes "Vram".
        var s = Regex.Replace(key, @"^(sp[a-z]*_|spdisplays_|sppci_|spmemory_|spnvme_|spusb_|spaudio_|spnetwork_|spstorage_|spserialata_|sphardware_|spsoftware_|spbluetooth_|spethernet_|spdiskusage_|spcamera_|spprinters_|spthunderbolt_|sppower_)", "");
        s = s.Replace('_', ' ').Trim();
        // A key that is all prefix or underscores is returned unchanged.
        return s.Length == 0 ? key : char.ToUpperInvariant(s[0]) + s[1..];
    }
}
