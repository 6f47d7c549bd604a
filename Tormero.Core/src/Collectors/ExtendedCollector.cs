/*
 * Gathers a broad snapshot of the local Windows machine into one "Extended" section tree: user and
 * machine environment variables, services from WMI, root-folder scheduled tasks through the Task
 * Scheduler COM object, processes with owners and memory, and TCP connections grouped by owning
 * process from iphlpapi. Collect runs five helpers on a shared root, and each adds its own child
 * section and drops it again when nothing was added. Each helper swallows its own exceptions, so
 * one failing source does not stop the rest. Process names for the TCP listing are cached in a
 * static dictionary that outlives a single Collect call.
 */
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;

namespace Tormero.Core.Collectors;

/// <summary>
/// The everything funnel. Dumps of machine state that live outside the
/// strongly-typed collectors: environment variables, service list,
/// scheduled tasks, full process list with owners, and a per-process
/// TCP listing.
/// </summary>
public sealed class ExtendedCollector : ICollector
{
    public string Title => "Extended";

    public Section Collect()
    {
        var root = new Section(Title);
        // The child sections appear in the output in this call order.
        Environment_(root);
        Services(root);
        Scheduler(root);
        Processes(root);
        TcpConnections(root);
        return root;
    }

    // ------------------------------------------------------------ environment

    private static void Environment_(Section root)
    {
        var env = root.Sub("Environment variables");
        foreach (var (label, target) in new[]
        {
            ("User variables", EnvironmentVariableTarget.User),
            ("Machine variables", EnvironmentVariableTarget.Machine),
        })
        {
            var group = env.Sub(label);
            try
            {
                var vars = System.Environment.GetEnvironmentVariables(target);
                // Keys are sorted case-insensitively so that, for example, "path" and "TEMP" are
                // ordered as if both were upper case.
                foreach (var key in vars.Keys.Cast<string>().OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
                {
                    var value = vars[key]?.ToString() ?? "";
                    // Path-style values are split into one row per entry, and only the first row
                    // carries the key. For example, "C:\A;;C:\B" gives "Path: C:\A" and ": C:\B",
                    // with the empty entry dropped.
                    if (key.Equals("Path", StringComparison.OrdinalIgnoreCase)
                        || key.Equals("PSModulePath", StringComparison.OrdinalIgnoreCase))
                    {
                        var entries = value.Split(';', StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < entries.Length; i++)
                            group.Add(i == 0 ? key : "", entries[i]);
                    }
                    else group.Add(key, value);
                }
            }
            catch { }
            // A failed read or an empty target is removed, so only groups with rows survive.
            if (group.IsEmpty) env.Sections.Remove(group);
        }
        if (env.IsEmpty) root.Sections.Remove(env);
    }

    // --------------------------------------------------------------- services

    private static void Services(Section root)
    {
        var svc = root.Sub("Services");
        try
        {
            var rows = new List<(string State, string Display, string Start)>();
            foreach (var obj in Wmi.Query("SELECT DisplayName, Name, State, StartMode FROM Win32_Service"))
            {
                // DisplayName falls back to the internal Name and then to "?", so the sort key is
                // never null.
                rows.Add((Wmi.Str(obj, "State") ?? "?",
                          Wmi.Str(obj, "DisplayName") ?? Wmi.Str(obj, "Name") ?? "?",
                          Wmi.Str(obj, "StartMode") ?? ""));
            }
            // Running before stopped, each group alphabetical.
            foreach (var r in rows.OrderBy(r => r.State != "Running").ThenBy(r => r.Display, StringComparer.OrdinalIgnoreCase))
                svc.Add(r.State, r.Display + (r.Start.Length > 0 ? " (" + r.Start.ToLowerInvariant() + ")" : ""));
        }
        catch { }
        if (svc.IsEmpty) root.Sections.Remove(svc);
    }

    // -------------------------------------------------------------- scheduler

    private static void Scheduler(Section root)
    {
        var tasks = root.Sub("Scheduler");
        try
        {
            // The Task Scheduler is reached late-bound through its ProgID, so every member access
            // below is dynamic and a missing member throws at run time into the catch.
            var type = Type.GetTypeFromProgID("Schedule.Service");
            // With no Task Scheduler COM class registered, this early return skips the removal
            // below, so the empty section stays.
            if (type == null) return;
            dynamic service = Activator.CreateInstance(type)!;
            service.Connect();
            dynamic folder = service.GetFolder("\\");
            dynamic all = folder.GetTasks(0);              // 0 = no hidden tasks
            var rows = new List<(DateTime? Next, string Name, string State)>();
            foreach (dynamic t in (System.Collections.IEnumerable)all)
            {
                string name = (string)t.Name;
                bool enabled = (bool)t.Enabled;
                DateTime next = (DateTime)t.NextRunTime;
                int state = (int)t.State;
                // Only the three state codes listed are mapped. Any other code falls back to the
                // Enabled flag.
                string s = state switch { 1 => "disabled", 2 => "queued", 4 => "running",
                                          _ => enabled ? "ready" : "disabled" };
                // A NextRunTime outside the years 1901 to 8999 is stored as null, meaning the task
                // has no scheduled run.
                rows.Add((next.Year > 1900 && next.Year < 9000 ? next : null, name, s));
            }
            // Next runs first, then by name — the interesting ones at the top.
            foreach (var r in rows.OrderBy(r => r.Next ?? DateTime.MaxValue).ThenBy(r => r.Name))
                tasks.Add(r.Next?.ToString("yyyy-MM-dd HH:mm") ?? r.State,
                          r.Name + (r.Next.HasValue && r.State != "ready" ? " (" + r.State + ")" : ""));
        }
        catch { }
        if (tasks.IsEmpty) root.Sections.Remove(tasks);
    }

    // -------------------------------------------------------------- processes

    private static void Processes(Section root)
    {
        var procs = root.Sub("Process list");
        try
        {
            // Owner via WMI's GetOwner.
            var rows = new List<(string Name, uint Pid, string User, ulong Mem, ulong Peak, string? Path)>();
            foreach (var o in Wmi.Query("SELECT Name, ProcessId, WorkingSetSize, PeakWorkingSetSize, ExecutablePath FROM Win32_Process"))
            {
                string user = "";
                try
                {
                    // GetOwner fills its two out parameters in this array: user at index 0, domain
                    // at index 1.
                    var args = new object[2];
                    var res = o.InvokeMethod("GetOwner", args);
                    if (res is uint code && code == 0) user = args[1] as string is { Length: > 0 } d ? $"{d}\\{args[0]}" : (args[0]?.ToString() ?? "");
                }
                catch { }
                rows.Add((Wmi.Str(o, "Name") ?? "?",
                          Wmi.U32(o, "ProcessId") ?? 0,
                          user,
                          Wmi.U64(o, "WorkingSetSize") ?? 0,
                          (ulong)(Wmi.U32(o, "PeakWorkingSetSize") ?? 0) * 1024UL,
                          Wmi.Str(o, "ExecutablePath")));
            }
            foreach (var r in rows.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Pid))
            {
                var ps = procs.Sub($"{r.Name}");
                ps.Add("Process ID", r.Pid.ToString());
                ps.Add("User", r.User);
                // Zero sizes are passed as null instead of being formatted.
                ps.Add("Memory usage", r.Mem > 0 ? Wmi.Bytes(r.Mem) : null);
                ps.Add("Peak memory usage", r.Peak > 0 ? Wmi.Bytes(r.Peak) : null);
                ps.Add("Path", r.Path);
            }
        }
        catch { }
        if (procs.IsEmpty) root.Sections.Remove(procs);
    }

    // --------------------------------------------------------- tcp connections

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(
        nint pTcpTable, ref int pdwSize, bool bOrder, int ulAf, int TableClass, uint Reserved);

    private const int AF_INET = 2, AF_INET6 = 23;
    private const int TCP_TABLE_OWNER_PID_ALL = 5;
    private static readonly Dictionary<uint, string> s_names = new();

    private static void TcpConnections(Section root)
    {
        var tcp = root.Sub("Current TCP connections");
        // Connection lines are gathered per PID first, so each process gets one node no matter how
        // many rows it owns.
        var byPid = new Dictionary<uint, List<string>>();

        void Add(uint pid, string line)
        {
            if (!byPid.TryGetValue(pid, out var l)) byPid[pid] = l = new List<string>();
            l.Add(line);
        }

        try
        {
            // IPv4
            int size = 0;
            // This first call passes no buffer, only to learn the required size in bytes. The
            // second call fills the buffer, and if it returns non-zero no IPv4 rows are read.
            GetExtendedTcpTable(0, ref size, true, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
            nint buf = Marshal.AllocHGlobal(size);
            try
            {
                if (GetExtendedTcpTable(buf, ref size, true, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0) == 0)
                {
                    // The table begins with a 4-byte entry count followed by the rows, so row i
                    // starts at offset 4 + i*24. Row 2, for example, starts at 52.
                    int count = Marshal.ReadInt32(buf);
                    // MIB_TCPROW_OWNER_PID: state, local(addr,port), remote(addr,port), pid — 24 bytes.
                    for (int i = 0; i < count; i++)
                    {
                        nint row = buf + 4 + i * 24;
                        uint state = (uint)Marshal.ReadInt32(row);
                        // The address is read and cast to uint before widening, so values with the
                        // high bit set do not turn into negative longs. IPAddress(long) takes the
                        // value as the bytes lie in memory.
                        var la = new IPAddress((uint)Marshal.ReadInt32(row + 4));
                        // Port swaps the two low bytes. A raw value of 0x5000 becomes 0x0050,
                        // which is port 80.
                        int lp = Port(Marshal.ReadInt32(row + 8));
                        var ra = new IPAddress((uint)Marshal.ReadInt32(row + 12));
                        int rp = Port(Marshal.ReadInt32(row + 16));
                        uint pid = (uint)Marshal.ReadInt32(row + 20);
                        // Listening sockets have no meaningful remote end, so only the local
                        // endpoint is shown. Other rows name the remote port's service when it is
                        // known.
                        string line = state == 2   // LISTEN
                            ? $"Local {la}:{lp}: LISTEN"
                            : $"Local {la}:{lp}: {TcpState(state)} Remote {ra}:{rp}{Service(rp)}";
                        Add(pid, line);
                    }
                }
            }
            finally { Marshal.FreeHGlobal(buf); }

            // IPv6
            size = 0;
            GetExtendedTcpTable(0, ref size, true, AF_INET6, TCP_TABLE_OWNER_PID_ALL, 0);
            buf = Marshal.AllocHGlobal(size);
            try
            {
                if (GetExtendedTcpTable(buf, ref size, true, AF_INET6, TCP_TABLE_OWNER_PID_ALL, 0) == 0)
                {
                    int count = Marshal.ReadInt32(buf);
                    // MIB_TCP6ROW_OWNER_PID: 16-byte adds, 56-byte rows.
                    for (int i = 0; i < count; i++)
                    {
                        nint row = buf + 4 + i * 56;
                        // In each 56-byte IPv6 row the local address is at 0 and its port at 20,
                        // the remote address at 24 and its port at 44, then the state at 48 and
                        // the PID at 52.
                        byte[] la = new byte[16]; Marshal.Copy(row, la, 0, 16);
                        int lp = Port(Marshal.ReadInt32(row + 20));
                        byte[] ra = new byte[16]; Marshal.Copy(row + 24, ra, 0, 16);
                        int rp = Port(Marshal.ReadInt32(row + 44));
                        uint state = (uint)Marshal.ReadInt32(row + 48);
                        uint pid = (uint)Marshal.ReadInt32(row + 52);
                        string line = state == 2
                            ? $"Local [{new IPAddress(la)}]:{lp}: LISTEN"
                            : $"Local [{new IPAddress(la)}]:{lp}: {TcpState(state)} Remote [{new IPAddress(ra)}]:{rp}{Service(rp)}";
                        Add(pid, line);
                    }
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch { }

        // Groups are sorted by resolved process name and then by PID. ProcessName runs again for
        // each label, but by then the name comes from the cache.
        foreach (var pid in byPid.OrderBy(k => ProcessName(k.Key), StringComparer.OrdinalIgnoreCase).ThenBy(k => k.Key))
        {
            var node = tcp.Sub($"{ProcessName(pid.Key)} ({pid.Key})");
            // Lines stay in table order within each process.
            foreach (var line in pid.Value) node.Note(line);
        }
        if (tcp.IsEmpty) root.Sections.Remove(tcp);
    }

    // The tables carry the port in network byte order.
    private static int Port(int raw) => ((raw & 0xFF) << 8) | ((raw >> 8) & 0xFF);

    private static string ProcessName(uint pid)
    {
        // Names are cached by PID for the life of the process, so a later lookup returns the first
        // name resolved for that PID.
        if (s_names.TryGetValue(pid, out var n)) return n;
        // PIDs 0 and 4 get fixed names without querying the OS.
        if (pid == 0) n = "System Idle Process";
        else if (pid == 4) n = "System";
        else
        {
            try
            {
                using var p = Process.GetProcessById((int)pid);
                string? file = null;
                // MainModule can throw for processes this one may not inspect. The short process
                // name plus ".exe" is used then, and a process that cannot be opened at all
                // becomes "pid N".
                try { file = p.MainModule?.FileName; } catch { }
                n = file ?? (p.ProcessName + ".exe");
            }
            catch { n = $"pid {pid}"; }
        }
        return s_names[pid] = n;
    }

    /// <summary>
    /// Codes outside 1 to 12 are shown as their raw number.
    /// </summary>
    private static string TcpState(uint s) => s switch
    {
        1 => "CLOSED", 2 => "LISTEN", 3 => "SYN-SENT", 4 => "SYN-RECEIVED",
        5 => "ESTABLISHED", 6 => "FIN-WAIT-1", 7 => "FIN-WAIT-2", 8 => "CLOSE-WAIT",
        9 => "CLOSING", 10 => "LAST-ACK", 11 => "TIME-WAIT", 12 => "DELETE-TCB",
        _ => s.ToString()
    };

    /// <summary>
    /// Only the remote port is tagged, and unknown ports add nothing to the line.
    /// </summary>
    private static string Service(int port) => port switch
    {
        80 => " (HTTP)", 443 => " (HTTPS)", 21 => " (FTP)", 22 => " (SSH)", 25 => " (SMTP)",
        53 => " (DNS)", 110 => " (POP3)", 143 => " (IMAP)", 3389 => " (RDP)",
        445 => " (SMB)", 139 => " (NetBIOS)", 587 => " (SMTP submission)",
        993 => " (IMAPS)", 995 => " (POP3S)", 1433 => " (SQL Server)",
        5432 => " (PostgreSQL)", 3306 => " (MySQL)", _ => ""
    };
}
