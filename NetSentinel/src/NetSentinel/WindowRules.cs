using System.Net;
using NetSentinel.Models;

namespace NetSentinel;

/// <summary>
/// The window's rules that need no control: which connections the filters let through, how an
/// address shows in the chosen address mode, and which page of the alert log is shown.
/// </summary>
public static class WindowRules
{
    /// <summary>
    /// The protocol filter by its caption: "TCP" or "UDP"; any other caption, or none, lets
    /// every connection through.
    /// </summary>
    public static bool ProtocolMatches(ConnectionInfo c, string? caption) => caption switch
    {
        "TCP" => c.Protocol == Protocol.Tcp,
        "UDP" => c.Protocol == Protocol.Udp,
        _ => true,
    };

    /// <summary>
    /// A TCP state caption matches only TCP connections in exactly that state, and the UDP option
    /// matches every UDP connection, since UDP has no state.
    /// </summary>
    public static bool StateMatches(ConnectionInfo c, string? caption) => caption switch
    {
        "ESTABLISHED" or "LISTEN" or "SYN_SENT" or "SYN_RCVD" or "TIME_WAIT" or "FIN_WAIT2" or "CLOSE_WAIT"
            => c.Protocol == Protocol.Tcp && c.State == caption,
        "Senza stato (UDP)" => c.Protocol == Protocol.Udp,
        _ => true,
    };

    /// <summary>The search box: the process name, state, local or remote end contains the text, in any case.</summary>
    public static bool Matches(ConnectionInfo c, string query) =>
        c.ProcessName.Contains(query, StringComparison.OrdinalIgnoreCase)
        || c.State.Contains(query, StringComparison.OrdinalIgnoreCase)
        || c.Local.ToString().Contains(query, StringComparison.OrdinalIgnoreCase)
        || c.Remote?.ToString().Contains(query, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>In names mode an endpoint with a resolved name shows as "name:port"; otherwise as the address.</summary>
    public static string Endpoint(IPEndPoint endpoint, bool showNames, string? name) =>
        showNames && name is not null ? $"{name}:{endpoint.Port}" : endpoint.ToString();

    /// <summary>
    /// Ceiling division with a floor of one page, so an empty log still shows "1 / 1"; the asked
    /// page is clamped into range. For example, 101 entries at 50 per page give 3 pages.
    /// </summary>
    public static (int Page, int Pages) LogPage(int count, int page, int pageSize)
    {
        var pages = Math.Max(1, (count + pageSize - 1) / pageSize);
        return (Math.Clamp(page, 0, pages - 1), pages);
    }
}
