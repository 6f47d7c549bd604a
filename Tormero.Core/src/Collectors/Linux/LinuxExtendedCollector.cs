/*
 * Builds one "Extended" section from five blocks run in order: environment variables, systemd
 * services, timers with crontab lines, one subsection per process read from /proc, and the
 * kernel's IPv4 and IPv6 TCP tables. Each block creates its subsection through root.Sub first and
 * removes it again if nothing was added, so a command with no output or an unreadable file leaves
 * no empty heading. Endpoint turns the kernel's hex socket addresses into text, and UserName maps
 * numeric uids to account names for the process list.
 */
namespace Tormero.Core.Collectors.Linux;

using System.IO;

/// <summary>Extended collector: all environment variables, services, timers, full process list, and current TCP connections.</summary>
public sealed class LinuxExtendedCollector : ICollector
{
    public string Title => "Extended";

    public Section Collect()
    {
        var root = new Section(Title);

            {
                var s = root.Sub("Environment variables");
                foreach (System.Collections.DictionaryEntry e in Environment.GetEnvironmentVariables())
                {
                    var key = e.Key.ToString() ?? "";
                    var value = e.Value?.ToString() ?? "";
                    if (key == "PATH")
                    {
                        var parts = value.Split(':', StringSplitOptions.RemoveEmptyEntries);
                        // Only the first PATH entry carries the key, and later ones get an empty
                        // key so they read as continuation rows: "/usr/bin:/bin" gives
                        // PATH=/usr/bin, then ""=/bin.
                        for (var i = 0; i < parts.Length; i++) s.Add(i == 0 ? key : "", parts[i]);
                        // Skips the plain Add below, so PATH is not listed a second time as one
                        // long string.
                        continue;
                    }
                    s.Add(key, value);
                }
                if (s.IsEmpty) root.Sections.Remove(s);
            }

            {
                var s = root.Sub("Services");
                var output = Fs.Run("systemctl", "list-units --type=service --all --no-legend --no-pager --plain", 5000);
                if (output != null)
                {
                    foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        // With --plain the columns are unit, load, active, sub and description;
                        // parts[3] is the sub state, anything other than running or exited is
                        // shown as Stopped, and parts[1], the load state, goes in brackets.
                        if (parts.Length >= 4)
                            s.Add(parts[3] == "running" ? "Running" : parts[3] == "exited" ? "Exited" : "Stopped",
                                  parts[0].Replace(".service", "") + " (" + parts[1] + ")");
                    }
                }
                if (s.IsEmpty) root.Sections.Remove(s);
            }

            {
                var s = root.Sub("Scheduler");
                var output = Fs.Run("systemctl", "list-timers --all --no-legend --no-pager --plain", 5000);
                if (output != null)
                {
                    foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        // A row with at least five fields and a real next-run time is keyed by its
                        // first three fields; a "-" in the first field falls back to the key
                        // "timer". parts[^2] is the timer unit, the second-to-last column.
                        if (parts.Length >= 2)
                            s.Add(parts.Length >= 5 && parts[0] != "-" ? string.Join(' ', parts.Take(3)) : "timer",
                                  parts[^2]);
                    }
                }
                var cronFiles = Directory.Exists("/etc/cron.d") ? Directory.EnumerateFiles("/etc/cron.d") : Enumerable.Empty<string>();
                foreach (var line in Fs.Lines("/etc/crontab").Concat(cronFiles.SelectMany(d => Fs.Lines(d))))
                    if (line.Length > 0 && !line.StartsWith('#') && (char.IsDigit(line[0]) || line.StartsWith('*') || line.StartsWith('@')))
                        s.Add("cron", line);
                if (s.IsEmpty) root.Sections.Remove(s);
            }

            {
                var s = root.Sub("Process list");
                // Only directories with numeric names under /proc are processes.
                foreach (var dir in Fs.Dirs("/proc").Where(d => int.TryParse(Path.GetFileName(d), out _)))
                {
                    var status = Fs.KeyValues(Path.Combine(dir, "status"), ':');
                    // A process whose status file can't be read or has no Name line is skipped
                    // entirely.
                    if (!status.TryGetValue("Name", out var name)) continue;
                    var p = s.Sub(name);
                    p.Add("Process ID", Path.GetFileName(dir));
                    // The Uid line holds several ids separated by tabs; only the first, the real
                    // uid, is looked up.
                    p.Add("User", status.GetValueOrDefault("Uid")?.Split('\t', ' ')[0] is { } uid ? UserName(uid) : null);
                    p.Add("Memory usage", status.GetValueOrDefault("VmRSS"));
                    p.Add("Peak memory usage", status.GetValueOrDefault("VmHWM"));
                    // The exe link is often unreadable for another user's process, so the
                    // exception is swallowed and the process is kept without a Path.
                    try { p.Add("Path", File.ResolveLinkTarget(Path.Combine(dir, "exe"), false)?.FullName); } catch { }
                }
                if (s.IsEmpty) root.Sections.Remove(s);
            }

            {
                var s = root.Sub("Current TCP connections");
                // Skip(1) drops each table's header row.
                foreach (var (table, v6) in new[] { ("/proc/net/tcp", false), ("/proc/net/tcp6", true) })
                    foreach (var line in Fs.Lines(table).Skip(1))
                    {
                        var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (p.Length < 4) continue;
                        // The state column is hex; values outside the known codes are shown raw.
                        var state = Convert.ToInt32(p[3], 16) switch
                        {
                            1 => "ESTABLISHED", 2 => "SYN-SENT", 3 => "SYN-RECV", 4 => "FIN-WAIT-1", 5 => "FIN-WAIT-2",
                            6 => "TIME-WAIT", 7 => "CLOSE", 8 => "CLOSE-WAIT", 9 => "LAST-ACK", 10 => "LISTEN", 11 => "CLOSING", _ => p[3],
                        };
                        // A listening socket has no peer, so its remote part is left off.
                        s.Note("Local " + Endpoint(p[1], v6) + ": " + state + (state == "LISTEN" ? "" : " Remote " + Endpoint(p[2], v6)));
                    }
                if (s.IsEmpty) root.Sections.Remove(s);
            }

        return root;
    }

    private static string Endpoint(string hexAddrPort, bool v6)
    {
        var parts = hexAddrPort.Split(':');
        var port = Convert.ToInt32(parts[1], 16);
        if (!v6)
        {
            var a = Convert.ToUInt32(parts[0], 16);              // little-endian on x86
            return $"{a & 255}.{(a >> 8) & 255}.{(a >> 16) & 255}.{(a >> 24) & 255}:{port}";
        }
        var bytes = Convert.FromHexString(parts[0]);             // four little-endian 32-bit words
        // Reversing each 4-byte word restores network byte order before IPAddress reads the 16
        // bytes.
        for (var i = 0; i < 16; i += 4) Array.Reverse(bytes, i, 4);
        return $"[{new System.Net.IPAddress(bytes)}]:{port}";
    }

    /// <summary>
    /// Returns the first /etc/passwd entry whose third field equals the uid, or the uid itself if
    /// none matches.
    /// </summary>
    private static string UserName(string uid)
    {
        foreach (var line in Fs.Lines("/etc/passwd"))
        {
            var p = line.Split(':');
            if (p.Length > 2 && p[2] == uid) return p[0];
        }
        return uid;
    }
}
