/*
 * Gathers Windows network exposure facts into a tree of Section objects. Each public Collect
 * method takes a parent section and reads the registry, WMI, the COM firewall policy or native
 * Win32 APIs, then adds labelled values or a child section. Every probe has its own try with an
 * empty catch, so a failing source drops only its own entries. The three proxy collectors look up
 * an existing "Proxy" child before creating one, so their entries merge into one section whatever
 * order they run in. Native buffers from the WinHTTP, WTS and WLAN calls are freed in finally
 * blocks, or by ReadAndFreeGlobalString right after their strings are copied.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Tormero.Core.Collectors;

/// <summary>
/// Network exposure details: host identity, Remote Desktop posture and sessions, WinInet and
/// WinHTTP proxy state, sharing and discovery settings, and the current Wi-Fi connection.
/// </summary>
internal static class NetworkDetails
{
    /// <summary>
    /// Opcode passed to WlanQueryInterface for a connected interface. CollectWifi parses the buffer
    /// it returns by fixed byte offsets.
    /// </summary>
    private const int wlan_intf_opcode_current_connection = 7;

    // ── host identity / remote desktop ───────────────────────────────────────

    public static void CollectIdentity(Section root)
    {
        // Host values go straight onto root, not into a child section. An exception anywhere in
        // the query drops every identity entry.
        try
        {
            var p = IPGlobalProperties.GetIPGlobalProperties();
            root.Add("Host name", p.HostName);
            if (!string.IsNullOrEmpty(p.DomainName)) root.Add("DNS suffix", p.DomainName);
            // Node types outside the four listed map to null.
            root.Add("NetBIOS node type", p.NodeType switch
            {
                NetBiosNodeType.Broadcast => "B-node (broadcast)",
                NetBiosNodeType.Peer2Peer => "P-node (WINS only)",
                NetBiosNodeType.Mixed => "M-node (broadcast, then WINS)",
                NetBiosNodeType.Hybrid => "H-node (WINS, then broadcast)",
                _ => null,
            });
            root.Add("IP routing", p.IsWinsProxy ? "enabled (WINS proxy)" : null);
        }
        catch { }
    }

    /// <summary>
    /// Builds a fresh "Remote Desktop" section and attaches it only if something was added. The
    /// registry and session probes have separate try blocks, so a failure in one keeps the other's
    /// entries.
    /// </summary>
    public static void CollectRemoteDesktop(Section root)
    {
        var section = new Section("Remote Desktop");
        try
        {
            using var ts = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server");
            // The `as int?` cast gives null when the value is missing or not a DWORD. Null and any
            // number other than 0 or 1 both fall to the null arm.
            var deny = ts?.GetValue("fDenyTSConnections") as int?;
            section.Add("Remote connections", deny switch { 0 => "Allowed", 1 => "Not allowed", _ => null });

            using var rdp = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp");
            // Any value other than 1, for example 0 or 2, reads as "Not required". A missing value
            // adds nothing.
            if (rdp?.GetValue("UserAuthentication") is int nla)
                section.Add("Network Level Authentication", nla == 1 ? "Required" : "Not required");
            // The port is listed only when it differs from the default 3389, so a standard setup
            // shows no Port entry.
            if (rdp?.GetValue("PortNumber") is int port && port != 3389)
                section.Add("Port", port.ToString());
        }
        catch { }
        try
        {
            // WTSEnumerateSessions → current sessions, including the "Listen" entries.
            if (WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var pSessions, out var count))
            {
                // The try/finally releases the session buffer through WTSFreeMemory even if
                // marshalling an entry throws.
                try
                {
                    // The buffer is a packed array of WTS_SESSION_INFO, so each entry is found by
                    // striding Marshal.SizeOf bytes. In a 64-bit process, padding makes that 24,
                    // so entry 2 starts 48 bytes in.
                    int size = Marshal.SizeOf<WTS_SESSION_INFO>();
                    var names = new List<string>();
                    for (uint i = 0; i < count; i++)
                    {
                        // The offset is computed as uint and then cast to int before it is added
                        // to the pointer.
                        var s = Marshal.PtrToStructure<WTS_SESSION_INFO>(pSessions + (int)(i * size));
                        var name = Marshal.PtrToStringUni(s.pWinStationName) ?? "";
                        // The "Services" session is skipped whatever its state.
                        if (name.Equals("Services", StringComparison.OrdinalIgnoreCase)) continue;
                        // State codes 0–9 map to labels, and any other code shows as "?".
                        string state = s.State switch
                        {
                            0 => "active", 1 => "connected", 2 => "connect query", 3 => "shadow",
                            4 => "disconnected", 5 => "idle", 6 => "listening", 7 => "reset",
                            8 => "down", 9 => "initialising", _ => "?",
                        };
                        if (state is "listening" && !name.StartsWith("RDP", StringComparison.OrdinalIgnoreCase))
                            continue; // of the listeners, only the RDP ones are reported
                        // Entry format: session 1 named "Console" in state 0 gives "Console #1:
                        // active".
                        names.Add($"{name} #{s.SessionId}: {state}");
                    }
                    // Entries are joined with "; " into one value. Nothing is added when every
                    // session was filtered out.
                    if (names.Count > 0) section.Add("Sessions", string.Join("; ", names));
                }
                finally { WTSFreeMemory(pSessions); }
            }
        }
        catch { }
        if (!section.IsEmpty) root.Sections.Add(section);
    }

    // ── browser proxy / connectivity ─────────────────────────────────────────

    /// <summary>
    /// The current user's Internet Options proxy, what browsers and most apps follow:
    /// auto-detect, the PAC script address, the manual proxy and its bypass list.
    /// </summary>
    public static void CollectProxy(Section root)
    {
        try
        {
            var cfg = new WINHTTP_CURRENT_USER_IE_PROXY_CONFIG();
            // On failure the method returns before any buffer exists and without creating the
            // Proxy section.
            if (!WinHttpGetIEProxyConfigForCurrentUser(ref cfg)) return;
            // Each string is copied and its GlobalAlloc'd buffer freed.
            string? pac = ReadAndFreeGlobalString(cfg.lpszAutoConfigUrl);
            string? proxy = ReadAndFreeGlobalString(cfg.lpszProxy);
            string? bypass = ReadAndFreeGlobalString(cfg.lpszProxyBypass);
            // Reuses a "Proxy" child made by another collector, or else creates one, so all proxy
            // entries share a section.
            var section = root.Sections.FirstOrDefault(s => s.Title == "Proxy") ?? root.Sub("Proxy");
            section.Add("Automatically detect settings", cfg.fAutoDetect ? "On" : "Off");
            section.Add("Setup script (PAC)", pac);
            // A missing or whitespace-only proxy shows as "None (direct)". PAC and bypass are
            // passed as null when absent.
            section.Add("Proxy (current user)", proxy ?? "None (direct)");
            section.Add("Bypass list", bypass);
        }
        catch { }
    }

    /// <summary>
    /// Two independent probes: the WinInet connection state goes directly on root, and the WinHTTP
    /// default proxy goes into the shared "Proxy" section.
    /// </summary>
    public static void CollectInternetState(Section root)
    {
        // WinInet per-user state (LAN/dial-up/proxy/RAS/offline), what browsers read.
        try
        {
            // Flags are decoded even when the call reports not connected. For example, a true
            // result with flags 18 (2 + 16) gives "connected via LAN, RAS installed".
            bool connected = InternetGetConnectedState(out uint flags, 0);
            var via = new List<string>();
            if ((flags & 1) != 0) via.Add("modem");
            if ((flags & 2) != 0) via.Add("LAN");
            if ((flags & 4) != 0) via.Add("proxy");
            if ((flags & 16) != 0) via.Add("RAS installed");
            if ((flags & 32) != 0) via.Add("offline mode");
            if ((flags & 64) != 0) via.Add("configured");
            root.Add("WinInet", (connected ? "connected" : "not connected") +
                (via.Count > 0 ? " via " + string.Join(", ", via) : ""));
        }
        catch { }

        // WinHTTP machine-wide default proxy — what non-browser services go through.
        try
        {
            var info = new WINHTTP_PROXY_INFO();
            // A false return adds nothing and leaves the Proxy section untouched.
            if (WinHttpGetDefaultProxyConfiguration(ref info))
            {
                // Both strings are copied before the GlobalFree calls below, since reading them
                // after the free would touch released memory.
                var proxy = info.lpszProxy != 0 ? Marshal.PtrToStringUni(info.lpszProxy) : null;
                var bypass = info.lpszProxyBypass != 0 ? Marshal.PtrToStringUni(info.lpszProxyBypass) : null;
                if (info.lpszProxy != 0) GlobalFree(info.lpszProxy);
                if (info.lpszProxyBypass != 0) GlobalFree(info.lpszProxyBypass);

                var section = root.Sections.FirstOrDefault(s => s.Title == "Proxy") ?? root.Sub("Proxy");
                // Access type 1 forces "None (direct)" even when a proxy string is present.
                // Otherwise, proxy "host:8080" with bypass "<local>" gives "host:8080 (bypass
                // <local>)".
                section.Add("WinHTTP (machine-wide)", info.dwAccessType == 1
                    ? "None (direct)"
                    : string.IsNullOrWhiteSpace(proxy) ? "None (direct)"
                    : proxy + (bypass != null ? $" (bypass {bypass})" : ""));
            }
        }
        catch { }
    }

    /// <summary>
    /// The WinHTTP session defaults a new session gets: timeouts, retries, HTTP version,
    /// connection limits, redirects and the access type.
    /// </summary>
    public static void CollectWinHttpDefaults(Section root)
    {
        // Declared outside the try so that finally can close it and the local Opt function can
        // capture it.
        IntPtr h = IntPtr.Zero;
        try
        {
            // A zero handle returns before the Proxy section is looked up or created.
            h = WinHttpOpen("TORMERO", 0, null, null, 0);
            if (h == IntPtr.Zero) return;
            var section = root.Sections.FirstOrDefault(s => s.Title == "Proxy") ?? root.Sub("Proxy");
            // The child is created before any query runs, and it is removed again at the end if
            // every query failed.
            var s = section.Sub("WinHTTP session defaults");
            s.Add("Connect retries", Opt(4, v => v.ToString()));
            s.Add("Connect timeout", Opt(3, v => $"{v:N0} ms"));
            s.Add("Send timeout", Opt(5, v => $"{v:N0} ms"));
            s.Add("Receive timeout", Opt(6, v => $"{v:N0} ms"));
            var verBuf = new byte[8];
            uint verLen = 8;
            // The buffer holds two 32-bit values, major then minor. For example, 1 and 1 give
            // "HTTP 1.1". verLen matches the 8-byte buffer.
            if (WinHttpQueryOption(h, 59, verBuf, ref verLen))
                s.Add("HTTP version", $"HTTP {BitConverter.ToUInt32(verBuf, 0)}.{BitConverter.ToUInt32(verBuf, 4)}");
            // Inf prints uint.MaxValue as "INFINITE" and any other value as its number.
            s.Add("Max connections per server", Opt(73, Inf));
            s.Add("Max connections per HTTP/1.0 server", Opt(74, Inf));
            s.Add("Max automatic redirects", Opt(89, Inf));
            s.Add("Max HTTP status continue", Opt(90, Inf));
            // Unrecognised access types print as their raw number.
            s.Add("Access type", Opt(24, v => v switch
            {
                0 => "Default proxy",
                1 => "No proxy",
                3 => "Named proxy",
                4 => "Automatic proxy",
                _ => v.ToString(),
            }));
            // Keeps an empty "WinHTTP session defaults" child out of the report.
            if (s.IsEmpty) section.Sections.Remove(s);
        }
        catch { }
        finally { if (h != IntPtr.Zero) WinHttpCloseHandle(h); }

        // Reads a numeric session option and maps it through fmt.
        string? Opt(uint opt, Func<uint, string> fmt)
        {
            // len 4 matches the uint buffer. A failed query returns null rather than calling fmt.
            uint v = 0;
            uint len = 4;
            if (!WinHttpQueryOption(h, opt, out v, ref len))
                return null;
            return fmt(v);
        }

        string Inf(uint v) => v == uint.MaxValue ? "INFINITE" : v.ToString();
    }

    // ── sharing / exposure indicators ────────────────────────────────────────

    public static void CollectSharing(Section root)
    {
        // Five independent probes fill this section: registry firewall policy, LSA and server
        // settings, COM rule groups, WMI shares and WMI service states. It is attached only if
        // something was added.
        var section = new Section("Sharing and discovery");
        // Per-profile firewall state from the SharedAccess parameters.
        try
        {
            // Pairs a display label with its registry subkey. A profile whose key is missing is
            // skipped.
            foreach (var (label, profile) in new[] { ("Private profile", "StandardProfile"),
                                                     ("Public profile", "PublicProfile"),
                                                     ("Domain profile", "DomainProfile") })
            {
                using var k = Registry.LocalMachine.OpenSubKey(
                    $@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\{profile}");
                if (k == null) continue;
                // A missing value or any value other than 1 reads as "off". For example, fw 1 with
                // blocked 1 gives "firewall on, all inbound blocked".
                var fw = k.GetValue("EnableFirewall") as int?;
                var blocked = k.GetValue("DoNotAllowExceptions") as int?;
                section.Add(label, $"firewall {(fw == 1 ? "on" : "off")}" +
                    (blocked == 1 ? ", all inbound blocked" : ""));
            }
        }
        catch { }
        try
        {
            // Sharing and security model for local accounts.
            using var lsa = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Lsa");
            // Only forceguest 1 means guest-only. A missing value adds nothing.
            if (lsa?.GetValue("forceguest") is int guestOnly)
                section.Add("Local account model", guestOnly == 1
                    ? "Guest only - local users authenticate as Guest" : "Classic - local users authenticate as themselves");
            // Server administrative shares and SMB1 server.
            using var srv = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters");
            // If the key exists but AutoShareWks is absent, the entry is reported as enabled by
            // default. If the key is missing, nothing is added.
            if (srv?.GetValue("AutoShareWks") is int autoShare)
                section.Add("Administrative shares", autoShare == 0 ? "Disabled" : "Enabled");
            else if (srv != null) section.Add("Administrative shares", "Enabled (default)");
            using var smbKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters");
            // SMB1 value 1 is reported as enabled and any other number as disabled. A missing
            // value adds nothing.
            if (smbKey?.GetValue("SMB1") is int smb1)
                section.Add("SMB1 server", smb1 == 1 ? "Enabled" : "Disabled");
        }
        catch { }
        try
        {
            // Rule-group state from the firewall engine: network discovery + file/printer sharing.
            var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            // An unregistered ProgID gives null, and the rule-group rows are skipped.
            if (type != null)
            {
                // Late-bound COM through dynamic. Any failing member call throws into the catch
                // and drops the remaining profile rows.
                dynamic fw = Activator.CreateInstance(type)!;
                // The bits 1, 2 and 4 are passed as the profile argument of IsRuleGroupEnabled,
                // one call per profile.
                foreach (var (label, netBit) in new[] { ("Domain", 1), ("Private", 2), ("Public", 4) })
                {
                    bool disco = fw.IsRuleGroupEnabled(netBit, "@FirewallAPI.dll,-32752"); // Network Discovery
                    bool share = fw.IsRuleGroupEnabled(netBit, "@FirewallAPI.dll,-28502"); // File and Printer Sharing
                    section.Add($"{label} profile discovery",
                        $"network discovery {(disco ? "on" : "off")}, file and printer sharing {(share ? "on" : "off")}");
                }
            }
        }
        catch { }
        try
        {
            var shares = new List<string>();
            foreach (var mo in Wmi.Query("SELECT Name, Path, Type, Description FROM Win32_Share", @"root\cimv2"))
            {
                // A missing Type reads as 0, so the share is kept.
                uint type = Wmi.U32(mo, "Type") ?? 0;
                // The high bit marks administrative shares. Type 0 is kept and 0x80000000 is
                // skipped.
                if ((type & 0x80000000) != 0) continue; // administrative
                shares.Add(Wmi.Str(mo, "Name") + " -> " + Wmi.Str(mo, "Path"));
            }
            section.Add("Network shares", shares.Count > 0 ? string.Join("; ", shares) : "None (besides administrative)");
        }
        catch { }
        try
        {
            // The break keeps only the first row. If no row comes back, no entry is added.
            foreach (var mo in Wmi.Query("SELECT State, StartMode FROM Win32_Service WHERE Name = 'LanmanServer'", @"root\cimv2"))
            { section.Add("File and printer sharing service", $"{Wmi.Str(mo, "State")} ({Wmi.Str(mo, "StartMode")})"); break; }
            foreach (var mo in Wmi.Query("SELECT State FROM Win32_Service WHERE Name = 'FDResPub'", @"root\cimv2"))
            { section.Add("Network discovery (FDResPub)", Wmi.Str(mo, "State")); break; }
        }
        catch { }
        if (!section.IsEmpty) root.Sections.Add(section);
    }

    // ── wireless ─────────────────────────────────────────────────────────────

    public static void CollectWifi(Section root)
    {
        var section = new Section("Wi-Fi");
        // Both handles live outside the try so that finally releases them on every exit, including
        // the early returns.
        IntPtr hClient = IntPtr.Zero, pList = IntPtr.Zero;
        try
        {
            // Early returns skip the end-of-method attach, so the section is added here with its
            // note.
            if (WlanOpenHandle(2, IntPtr.Zero, out _, out hClient) != 0) { section.Note("Wi-Fi service not available"); root.Sections.Add(section); return; }
            // A failed enumeration returns silently and leaves the section unattached.
            if (WlanEnumInterfaces(hClient, IntPtr.Zero, out pList) != 0) return;
            // The list header is a count followed by an index, 8 bytes in all, and the rows follow
            // it.
            int count = Marshal.ReadInt32(pList);
            if (count == 0) { section.Note("No wireless adapter"); root.Sections.Add(section); return; }
            for (int i = 0; i < count; i++)
            {
                // WLAN_INTERFACE_INFO: GUID (16) + WCHAR[256] + state — 532 bytes apiece, after
                // the 8-byte list header.
                IntPtr row = pList + 8 + i * 532;
                // Row 2 starts at 8 + 2 × 532 = 1072 bytes. Its GUID is at the start, the name at
                // +16, and the state at +528, after 256 UTF-16 characters.
                var guid = Marshal.PtrToStructure<Guid>(row);
                var name = Marshal.PtrToStringUni(row + 16) ?? "Wireless adapter";
                int state = Marshal.ReadInt32(row + 16 + 512);
                // Each adapter gets its own child section titled with its name.
                var n = section.Sub(name);
                n.Add("State", state switch { 0 => "Not ready", 1 => "Connected", 2 => "Ad hoc", 3 => "Disconnecting",
                    4 => "Disconnected", 5 => "Associating", 6 => "Discovering", 7 => "Authenticating", _ => "?" });
                // Only connected interfaces are queried. A nonzero return skips the details but
                // keeps the State entry.
                if (state == 1 && WlanQueryInterface(hClient, ref guid, wlan_intf_opcode_current_connection, 0, out _, out var pData, 0)
                    == 0)
                {
                    // finally returns pData to WLAN whatever happens while it is parsed.
                    try
                    {
                        // WLAN_CONNECTION_ATTRIBUTES = isState(4) + wlanConnectionMode(4) + profileName[256] (0x200),
                        // then WLAN_ASSOCIATION_ATTRIBUTES: SSID {uLen + 32 bytes}, BSS type, BSSID, PHY type,
                        // PHY index, signal quality, receive and transmit rates.
                        IntPtr a = pData + 8 + 512;
                        // The length is clamped to 0–32, the SSID field's size, so the copy stays
                        // inside that field. The bytes are decoded as UTF-8.
                        int ssidLen = Marshal.ReadInt32(a);
                        var ssidBytes = new byte[Math.Clamp(ssidLen, 0, 32)];
                        Marshal.Copy(a + 4, ssidBytes, 0, ssidBytes.Length);
                        var ssid = Encoding.UTF8.GetString(ssidBytes);
                        // The offsets follow the 36-byte SSID block: BSS type at +36, the 6-byte
                        // BSSID at +40, 2 padding bytes, PHY type at +48, then +52 is skipped and
                        // signal quality is at +56.
                        int bssType = Marshal.ReadInt32(a + 36);
                        var bssid = new byte[6];
                        Marshal.Copy(a + 40, bssid, 0, 6);
                        int phyType = Marshal.ReadInt32(a + 48);
                        int signal = Marshal.ReadInt32(a + 56);
                        int rxRate = Marshal.ReadInt32(a + 60), txRate = Marshal.ReadInt32(a + 64);
                        n.Add("SSID", ssid);
                        // The profile name sits right after the two 4-byte fields at the start of
                        // pData.
                        n.Add("Profile", Marshal.PtrToStringUni(pData + 8));
                        // Six bytes are printed as upper-case hex pairs joined by colons.
                        n.Add("Access point", string.Join(":", bssid.Select(x => x.ToString("X2"))));
                        // Unlisted PHY types print as "phy N".
                        n.Add("Standard", phyType switch { 4 => "802.11a", 5 => "802.11b", 6 => "802.11g", 7 => "802.11n (Wi-Fi 4)",
                            8 => "802.11ac (Wi-Fi 5)", 9 => "802.11ad", 10 => "802.11ax (Wi-Fi 6)", 11 => "802.11be (Wi-Fi 7)", 3 => "Infrared", _ => $"phy {phyType}" });
                        // A linear estimate with integer division: 80% gives -100 + 40 = -60 dBm,
                        // and 75% gives -100 + 37 = -63 dBm.
                        n.Add("Signal", $"{signal}% (~{-100 + signal / 2} dBm)");
                        // Rates are divided by 1000 and shown with at most one decimal. For
                        // example, 866700 gives "866.7 Mbps".
                        n.Add("Link rate", $"{rxRate / 1000.0:0.#} Mbps receive, {txRate / 1000.0:0.#} Mbps transmit");
                        // BSS types other than 1 or 2 map to null.
                        n.Add("Network type", bssType switch { 1 => "Infrastructure", 2 => "Ad hoc", _ => null });
                    }
                    finally { WlanFreeMemory(pData); }
                }
            }
        }
        catch (DllNotFoundException) { section.Note("Wi-Fi service not available"); }
        catch { }
        finally
        {
            // The interface list is freed before the client handle is closed.
            if (pList != IntPtr.Zero) WlanFreeMemory(pList);
            if (hClient != IntPtr.Zero) WlanCloseHandle(hClient, IntPtr.Zero);
        }
        // Reached only when the loop finishes or an exception was caught. The early returns
        // attached the section themselves or not at all.
        if (!section.IsEmpty) root.Sections.Add(section);
    }

    // ── native plumbing ──────────────────────────────────────────────────────

    private struct WINHTTP_PROXY_INFO
    {
        public uint dwAccessType;      // WINHTTP_ACCESS_TYPE_*
        public IntPtr lpszProxy;       // LPWSTR, GlobalAlloc'd — must be GlobalFree'd
        public IntPtr lpszProxyBypass; // LPWSTR, GlobalAlloc'd — must be GlobalFree'd
    }

    /// <summary>
    /// Filled by WinHttpGetIEProxyConfigForCurrentUser. CollectProxy hands its three strings to
    /// ReadAndFreeGlobalString, which frees each one.
    /// </summary>
    private struct WINHTTP_CURRENT_USER_IE_PROXY_CONFIG
    {
        /// <summary>
        /// The 4-byte Win32 BOOL is marshalled to a .NET bool.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)] public bool fAutoDetect;
        public IntPtr lpszAutoConfigUrl;
        public IntPtr lpszProxy;
        public IntPtr lpszProxyBypass;
    }

    /// <summary>
    /// Field order and sizes must match the native entry, because CollectRemoteDesktop strides the
    /// array by Marshal.SizeOf of this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WTS_SESSION_INFO
    {
        public uint SessionId;
        public IntPtr pWinStationName;
        public int State;
    }

    /// <summary>
    /// Every WLAN function returns 0 on success, and CollectWifi treats any nonzero value as
    /// failure.
    /// </summary>
    [DllImport("wlanapi.dll")] private static extern uint WlanOpenHandle(uint version, IntPtr reserved, out uint negotiated, out IntPtr handle);
    [DllImport("wlanapi.dll")] private static extern uint WlanCloseHandle(IntPtr handle, IntPtr reserved);
    [DllImport("wlanapi.dll")] private static extern uint WlanEnumInterfaces(IntPtr handle, IntPtr reserved, out IntPtr list);
    [DllImport("wlanapi.dll")] private static extern uint WlanQueryInterface(IntPtr handle, ref Guid iface, int opcode, IntPtr reserved, out uint size, out IntPtr data, IntPtr valueType);
    [DllImport("wlanapi.dll")] private static extern void WlanFreeMemory(IntPtr memory);
    /// <summary>
    /// Called with a zero server handle for the local machine, reserved 0 and version 1.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSEnumerateSessions(IntPtr server, uint reserved, uint version,
        out IntPtr sessions, out uint count);
    [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(IntPtr memory);
    [DllImport("winhttp.dll", SetLastError = true)]
    private static extern bool WinHttpGetIEProxyConfigForCurrentUser(ref WINHTTP_CURRENT_USER_IE_PROXY_CONFIG config);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalFree(IntPtr h);
    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetGetConnectedState(out uint flags, uint reserved);
    [DllImport("winhttp.dll", SetLastError = true)]
    private static extern bool WinHttpGetDefaultProxyConfiguration(ref WINHTTP_PROXY_INFO info);
    [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr WinHttpOpen(string agent, uint accessType, string proxy, string bypass, uint flags);
    /// <summary>
    /// Overload for 4-byte numeric options, used by Opt.
    /// </summary>
    [DllImport("winhttp.dll", SetLastError = true)]
    private static extern bool WinHttpQueryOption(IntPtr handle, uint option, out uint buffer, ref uint length);
    /// <summary>
    /// Overload for the 8-byte HTTP version pair, filled into a caller-owned byte array.
    /// </summary>
    [DllImport("winhttp.dll", SetLastError = true)]
    private static extern bool WinHttpQueryOption(IntPtr handle, uint option, byte[] buffer, ref uint length);
    [DllImport("winhttp.dll", SetLastError = true)]
    private static extern bool WinHttpCloseHandle(IntPtr handle);

    /// <summary>
    /// Copies a GlobalAlloc'd UTF-16 string and frees it. A zero pointer returns null without
    /// freeing anything.
    /// </summary>
    internal static string? ReadAndFreeGlobalString(IntPtr p)
    {
        if (p == IntPtr.Zero) return null;
        var s = Marshal.PtrToStringUni(p);
        GlobalFree(p);
        // The buffer is already freed here, so empty and whitespace-only strings still release
        // their memory before null is returned.
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }
}
