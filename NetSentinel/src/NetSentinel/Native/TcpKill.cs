using System.Net;
using System.Runtime.InteropServices;

namespace NetSentinel.Native;

/// <summary>
/// Ends one TCP connection by setting its table entry to DELETE_TCB, the way the system's own
/// tools reset a connection. Needs administrator rights.
/// </summary>
public static class TcpKill
{
    private const uint DeleteTcb = 12;

    [DllImport("iphlpapi.dll")]
    private static extern uint SetTcpEntry(ref MibTcpRow row);

    /// <summary>Zero on success, otherwise the Windows error code.</summary>
    public static uint Terminate(IPEndPoint local, IPEndPoint remote)
    {
        if (!OperatingSystem.IsWindows() || !MibTcpRow.Fits(local, remote)) return Win32Error.NotSupported;
        var row = MibTcpRow.Of(local, remote, DeleteTcb);
        return SetTcpEntry(ref row);
    }
}
