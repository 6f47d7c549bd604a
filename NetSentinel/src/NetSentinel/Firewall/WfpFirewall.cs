using System.IO;
using System.Runtime.InteropServices;

namespace NetSentinel.Firewall;

/// <summary>
/// Per-program blocking with Windows Filtering Platform filters, one set per program and
/// direction (outbound: ALE connect; inbound: ALE receive/accept; IPv4 and IPv6 each). The
/// engine session is dynamic: every filter it added disappears when it closes or the app ends,
/// so the saved rules are applied again on each open. Needs administrator rights.
/// </summary>
public sealed class WfpFirewall
{
    const uint RpcCAuthnWinnt = 10;
    const uint SessionFlagDynamic = 0x1;
    const uint MatchEqual = 0;
    const uint ByteBlobType = 12;
    const uint ActionBlock = 0x1001;   // FWP_ACTION_BLOCK | FWP_ACTION_FLAG_TERMINATING

    static readonly Guid ConnectV4 = new("c38d57d1-05a7-4c33-904f-7fbceee60e82");
    static readonly Guid ConnectV6 = new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");
    static readonly Guid AcceptV4 = new("e1cd9fe7-f4b5-4273-96c0-592e487b8650");
    static readonly Guid AcceptV6 = new("a3b42c97-9f04-4672-b87e-cee9c483257f");
    static readonly Guid ConditionAppId = new("d78e1e87-8644-4ea5-9437-d809ecefc971");

    // Programs whose loss takes Windows itself down (or this app with it).
    static readonly HashSet<string> Critical = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "smss.exe", "csrss.exe", "wininit.exe", "winlogon.exe", "services.exe", "lsass.exe",
        "LsaIso.exe", "svchost.exe", "dwm.exe", "fontdrvhost.exe", "MsMpEng.exe", "NisSrv.exe",
    };

    [StructLayout(LayoutKind.Sequential)]
    struct Session
    {
        public Guid SessionKey;
        public IntPtr Name, Description;
        public uint Flags, TxnWaitTimeoutInMSec, ProcessId;
        public IntPtr Sid, Username;
        public int KernelMode;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct Value
    {
        public uint Type;
        public IntPtr Data;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct Condition
    {
        public Guid FieldKey;
        public uint MatchType;
        public Value ConditionValue;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct Filter
    {
        public Guid FilterKey;
        public IntPtr Name, Description;
        public uint Flags;
        public IntPtr ProviderKey;
        public uint ProviderDataSize;
        public IntPtr ProviderData;
        public Guid LayerKey, SubLayerKey;
        public Value Weight;
        public uint NumFilterConditions;
        public IntPtr FilterCondition;
        public uint ActionType;
        public Guid ActionFilterType;
        // The rawContext / providerContextKey union: 16 bytes on an 8-byte boundary.
        public ulong ContextLow, ContextHigh;
        public IntPtr Reserved;
        public ulong FilterId;
        public Value EffectiveWeight;
    }

    [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
    static extern uint FwpmEngineOpen0(string? server, uint authn, IntPtr identity, ref Session session, out IntPtr engine);

    [DllImport("fwpuclnt.dll")]
    static extern uint FwpmEngineClose0(IntPtr engine);

    [DllImport("fwpuclnt.dll")]
    static extern uint FwpmFilterAdd0(IntPtr engine, ref Filter filter, IntPtr sd, out ulong id);

    [DllImport("fwpuclnt.dll")]
    static extern uint FwpmFilterDeleteById0(IntPtr engine, ulong id);

    [DllImport("fwpuclnt.dll", CharSet = CharSet.Unicode)]
    static extern uint FwpmGetAppIdFromFileName0(string fileName, out IntPtr appId);

    [DllImport("fwpuclnt.dll")]
    static extern void FwpmFreeMemory0(ref IntPtr p);

    IntPtr _engine;
    // Filter ids per program path and direction.
    readonly Dictionary<string, List<ulong>> _in = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, List<ulong>> _out = new(StringComparer.OrdinalIgnoreCase);

    public bool IsOpen => _engine != IntPtr.Zero;

    /// <summary>Opens a dynamic session on the filtering engine.</summary>
    public void Open()
    {
        if (IsOpen) return;
        if (!OperatingSystem.IsWindows()) throw new InvalidOperationException("Windows Filtering Platform is only on Windows.");
        var session = new Session { Flags = SessionFlagDynamic };
        Check(FwpmEngineOpen0(null, RpcCAuthnWinnt, IntPtr.Zero, ref session, out _engine), "open the filtering engine");
    }

    /// <summary>Closes the session; the engine drops every filter this session added.</summary>
    public void Close()
    {
        if (!IsOpen) return;
        FwpmEngineClose0(_engine);
        _engine = IntPtr.Zero;
        _in.Clear();
        _out.Clear();
    }

    public void SetAppBlocked(string path, bool block) => SetAppDirection(path, true, true, block);

    /// <summary>Blocks or allows the program in the chosen directions; the other direction stays as it is.</summary>
    public void SetAppDirection(string path, bool inbound, bool outbound, bool block)
    {
        if (!IsOpen) throw new InvalidOperationException("The firewall engine is off.");
        if (inbound) Set(_in, path, block, AcceptV4, AcceptV6);
        if (outbound) Set(_out, path, block, ConnectV4, ConnectV6);
    }

    public bool BlockedIn(string path) => _in.ContainsKey(path);

    public bool BlockedOut(string path) => _out.ContainsKey(path);

    public bool IsBlocked(string path) => BlockedIn(path) || BlockedOut(path);

    /// <summary>
    /// Programs never blocked: those with no known path, this app itself, and the core Windows
    /// processes in the Windows folder.
    /// </summary>
    public static bool IsProtected(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) return true;
        if (string.Equals(path, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase)) return true;
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return Critical.Contains(Path.GetFileName(path))
               && windows.Length > 0 && path.StartsWith(windows, StringComparison.OrdinalIgnoreCase);
    }

    void Set(Dictionary<string, List<ulong>> direction, string path, bool block, Guid layerV4, Guid layerV6)
    {
        if (!block)
        {
            if (direction.Remove(path, out var ids))
                foreach (var id in ids) FwpmFilterDeleteById0(_engine, id);
            return;
        }
        if (direction.ContainsKey(path)) return;

        Check(FwpmGetAppIdFromFileName0(path, out var appId), "identify " + path);
        IntPtr condition = Marshal.AllocHGlobal(Marshal.SizeOf<Condition>());
        IntPtr name = Marshal.StringToHGlobalUni("Tormero block " + Path.GetFileName(path));
        var added = new List<ulong>();
        try
        {
            Marshal.StructureToPtr(new Condition
            {
                FieldKey = ConditionAppId,
                MatchType = MatchEqual,
                ConditionValue = new Value { Type = ByteBlobType, Data = appId },
            }, condition, false);
            foreach (var layer in new[] { layerV4, layerV6 })
            {
                var filter = new Filter
                {
                    FilterKey = Guid.NewGuid(),
                    Name = name,
                    LayerKey = layer,
                    NumFilterConditions = 1,
                    FilterCondition = condition,
                    ActionType = ActionBlock,
                };
                var error = FwpmFilterAdd0(_engine, ref filter, IntPtr.Zero, out var id);
                if (error != 0)
                {
                    foreach (var done in added) FwpmFilterDeleteById0(_engine, done);
                    Check(error, "block " + path);
                }
                added.Add(id);
            }
            direction[path] = added;
        }
        finally
        {
            Marshal.FreeHGlobal(condition);
            Marshal.FreeHGlobal(name);
            FwpmFreeMemory0(ref appId);
        }
    }

    static void Check(uint error, string what)
    {
        if (error != 0) throw new InvalidOperationException($"Could not {what} (error 0x{error:X8}).");
    }
}
