using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using NetSentinel.Models;

namespace NetSentinel.Monitoring;

/// <summary>
/// This machine's TCP and UDP sockets, IPv4 and IPv6, each with the process that owns it, read
/// from the system's extended tables.
/// </summary>
public static class SocketTable
{
    private const int AfInet = 2, AfInet6 = 23;
    private const int TcpTableOwnerPidAll = 5, UdpTableOwnerPid = 1;
    private const uint InsufficientBuffer = 122;

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family, int tableClass, uint reserved);

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedUdpTable(IntPtr table, ref int size, bool order, int family, int tableClass, uint reserved);

    // MIB_TCP_STATE values 1..12, in the names the filters and brushes compare against.
    private static readonly string[] States =
    [
        "", "CLOSED", "LISTEN", "SYN_SENT", "SYN_RCVD", "ESTABLISHED", "FIN_WAIT1",
        "FIN_WAIT2", "CLOSE_WAIT", "CLOSING", "LAST_ACK", "TIME_WAIT", "DELETE_TCB",
    ];

    /// <summary>
    /// Every socket in view. A listening TCP socket and every UDP socket have no remote end, so
    /// their Remote is null and UDP's state is empty.
    /// </summary>
    public static IReadOnlyList<RawSocket> Read()
    {
        var result = new List<RawSocket>();
        if (!OperatingSystem.IsWindows()) return result;
        ReadTable(true, AfInet, 24, result);
        ReadTable(true, AfInet6, 56, result);
        ReadTable(false, AfInet, 12, result);
        ReadTable(false, AfInet6, 28, result);
        return result;
    }

    private static void ReadTable(bool tcp, int family, int rowSize, List<RawSocket> into)
    {
        int size = 0;
        IntPtr buffer = IntPtr.Zero;
        try
        {
            // The table can grow between the size query and the read, so the call is repeated
            // until the buffer is big enough.
            uint error;
            do
            {
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
                buffer = Marshal.AllocHGlobal(Math.Max(size, 4));
                error = tcp
                    ? GetExtendedTcpTable(buffer, ref size, false, family, TcpTableOwnerPidAll, 0)
                    : GetExtendedUdpTable(buffer, ref size, false, family, UdpTableOwnerPid, 0);
            } while (error == InsufficientBuffer);
            if (error != 0) return;

            int count = Marshal.ReadInt32(buffer);
            for (int i = 0; i < count; i++)
            {
                IntPtr row = buffer + 4 + i * rowSize;
                into.Add(family == AfInet ? Row4(tcp, row) : Row6(tcp, row));
            }
        }
        finally
        {
            if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
        }
    }

    // MIB_TCPROW_OWNER_PID: state, local addr, local port, remote addr, remote port, pid.
    // MIB_UDPROW_OWNER_PID: local addr, local port, pid.
    private static RawSocket Row4(bool tcp, IntPtr row)
    {
        if (!tcp)
            return new RawSocket(Protocol.Udp, new IPEndPoint(Addr4(row, 0), Port(row, 4)), null!, string.Empty, Marshal.ReadInt32(row, 8));
        var state = StateOf(Marshal.ReadInt32(row, 0));
        var local = new IPEndPoint(Addr4(row, 4), Port(row, 8));
        var remote = state == "LISTEN" ? null : new IPEndPoint(Addr4(row, 12), Port(row, 16));
        return new RawSocket(Protocol.Tcp, local, remote!, state, Marshal.ReadInt32(row, 20));
    }

    // MIB_TCP6ROW_OWNER_PID: local addr[16], scope, port, remote addr[16], scope, port, state, pid.
    // MIB_UDP6ROW_OWNER_PID: local addr[16], scope, port, pid.
    private static RawSocket Row6(bool tcp, IntPtr row)
    {
        var local = new IPEndPoint(Addr6(row, 0, Marshal.ReadInt32(row, 16)), Port(row, 20));
        if (!tcp)
            return new RawSocket(Protocol.Udp, local, null!, string.Empty, Marshal.ReadInt32(row, 24));
        var state = StateOf(Marshal.ReadInt32(row, 48));
        var remote = state == "LISTEN" ? null : new IPEndPoint(Addr6(row, 24, Marshal.ReadInt32(row, 40)), Port(row, 44));
        return new RawSocket(Protocol.Tcp, local, remote!, state, Marshal.ReadInt32(row, 52));
    }

    private static string StateOf(int state) => state > 0 && state < States.Length ? States[state] : state.ToString();

    private static IPAddress Addr4(IntPtr row, int offset) => new(BitConverter.GetBytes(Marshal.ReadInt32(row, offset)));

    private static IPAddress Addr6(IntPtr row, int offset, int scope)
    {
        var bytes = new byte[16];
        Marshal.Copy(row + offset, bytes, 0, 16);
        return new IPAddress(bytes, (uint)scope);
    }

    // The port sits in the low 16 bits in network byte order.
    private static int Port(IntPtr row, int offset) => (ushort)IPAddress.NetworkToHostOrder((short)Marshal.ReadInt32(row, offset));
}
