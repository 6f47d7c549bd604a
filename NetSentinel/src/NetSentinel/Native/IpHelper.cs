using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace NetSentinel.Native;

/// <summary>
/// The iphlpapi row that names one IPv4 TCP connection, shared by ending a connection and
/// reading its statistics.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MibTcpRow
{
    public uint State;
    public uint LocalAddr;
    public uint LocalPort;
    public uint RemoteAddr;
    public uint RemotePort;

    /// <summary>
    /// Addresses are kept in network byte order as read from the address bytes; ports sit in the
    /// low 16 bits, also in network byte order.
    /// </summary>
    public static MibTcpRow Of(IPEndPoint local, IPEndPoint remote, uint state = 0) => new()
    {
        State = state,
        LocalAddr = BitConverter.ToUInt32(local.Address.GetAddressBytes()),
        LocalPort = (uint)(ushort)IPAddress.HostToNetworkOrder((short)local.Port),
        RemoteAddr = BitConverter.ToUInt32(remote.Address.GetAddressBytes()),
        RemotePort = (uint)(ushort)IPAddress.HostToNetworkOrder((short)remote.Port),
    };

    /// <summary>Only IPv4 pairs fit this row.</summary>
    public static bool Fits(IPEndPoint local, IPEndPoint remote) =>
        local.AddressFamily == AddressFamily.InterNetwork && remote.AddressFamily == AddressFamily.InterNetwork;
}

internal static class Win32Error
{
    /// <summary>ERROR_NOT_SUPPORTED: the call has no meaning here (not Windows, or not IPv4).</summary>
    public const uint NotSupported = 50;
}
