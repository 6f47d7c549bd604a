namespace NetSentinel.Models;

/// <summary>
/// Transport a flow belongs to.
/// </summary>
public enum Protocol
{
    /// <summary>
    /// Order matters if values are stored or compared as numbers: Tcp is 0, Udp 1.
    /// </summary>
    Tcp,
    Udp,
}
