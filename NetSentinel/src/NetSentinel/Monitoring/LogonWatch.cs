using System.Diagnostics.Eventing.Reader;

namespace NetSentinel.Monitoring;

/// <summary>
/// Failed logons that came over the network, from the Security log (event 4625), counted per
/// source address. Reading the Security log needs administrator rights.
/// </summary>
public static class LogonWatch
{
    // In event 4625 the source network address is data item 19 (IpAddress).
    private const int IpAddressIndex = 19;

    /// <summary>Source address -> failed logons within the window; empty when the log cannot be read.</summary>
    public static IReadOnlyDictionary<string, int> FailedRemoteLogons(TimeSpan window)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (!OperatingSystem.IsWindows()) return counts;
        var query = new EventLogQuery("Security", PathType.LogName,
            $"*[System[(EventID=4625) and TimeCreated[timediff(@SystemTime) <= {(long)window.TotalMilliseconds}]]]");
        try
        {
            using var reader = new EventLogReader(query);
            for (var record = reader.ReadEvent(); record is not null; record = reader.ReadEvent())
            {
                using (record)
                {
                    // Local logons carry "-" or nothing as the address; only real addresses count.
                    if (record.Properties.Count <= IpAddressIndex) continue;
                    var address = record.Properties[IpAddressIndex].Value as string;
                    if (string.IsNullOrWhiteSpace(address) || address == "-" || address == "::1" || address == "127.0.0.1") continue;
                    counts[address] = counts.GetValueOrDefault(address) + 1;
                }
            }
        }
        catch (Exception e) when (e is EventLogException or UnauthorizedAccessException)
        {
            TrayNotifier.Log("security log not readable: " + e.Message);
        }
        return counts;
    }
}
