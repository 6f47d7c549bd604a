using System.Net;
using System.Runtime.InteropServices;

namespace NetSentinel.Native;

/// <summary>
/// Per-connection byte counters from the TCP extended statistics (the data counters). Collection
/// is off by default for each connection and is switched on once with <see cref="Enable"/>.
/// </summary>
public static class TcpEstats
{
    // TCP_ESTATS_TYPE.TcpConnectionEstatsData
    private const int EstatsData = 1;

    [StructLayout(LayoutKind.Sequential)]
    private struct DataRw
    {
        public byte EnableCollection;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DataRod
    {
        public ulong DataBytesOut, DataSegsOut, DataBytesIn, DataSegsIn, SegsOut, SegsIn;
        public uint SoftErrors, SoftErrorReason, SndUna, SndNxt, SndMax;
        public ulong ThruBytesAcked;
        public uint RcvNxt;
        public ulong ThruBytesReceived;
    }

    [DllImport("iphlpapi.dll")]
    private static extern uint SetPerTcpConnectionEStats(ref MibTcpRow row, int type, ref DataRw rw,
        uint rwVersion, uint rwSize, uint offset);

    [DllImport("iphlpapi.dll")]
    private static extern uint GetPerTcpConnectionEStats(ref MibTcpRow row, int type,
        IntPtr rw, uint rwVersion, uint rwSize,
        IntPtr ros, uint rosVersion, uint rosSize,
        out DataRod rod, uint rodVersion, uint rodSize);

    /// <summary>Switches on data collection for the connection; zero on success.</summary>
    public static uint Enable(IPEndPoint local, IPEndPoint remote)
    {
        if (!OperatingSystem.IsWindows() || !MibTcpRow.Fits(local, remote)) return Win32Error.NotSupported;
        var row = MibTcpRow.Of(local, remote);
        var rw = new DataRw { EnableCollection = 1 };
        return SetPerTcpConnectionEStats(ref row, EstatsData, ref rw, 0, (uint)Marshal.SizeOf<DataRw>(), 0);
    }

    /// <summary>Total bytes received and sent on the connection so far; zero on success.</summary>
    public static uint TryRead(IPEndPoint local, IPEndPoint remote, out long received, out long sent)
    {
        received = sent = 0;
        if (!OperatingSystem.IsWindows() || !MibTcpRow.Fits(local, remote)) return Win32Error.NotSupported;
        var row = MibTcpRow.Of(local, remote);
        var error = GetPerTcpConnectionEStats(ref row, EstatsData, IntPtr.Zero, 0, 0, IntPtr.Zero, 0, 0,
            out var rod, 0, (uint)Marshal.SizeOf<DataRod>());
        if (error != 0) return error;
        received = (long)rod.DataBytesIn;
        sent = (long)rod.DataBytesOut;
        return 0;
    }
}
