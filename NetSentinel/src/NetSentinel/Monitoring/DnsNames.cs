using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace NetSentinel.Monitoring;

/// <summary>
/// What a machine is called. An IP answers "where is it" and a human has always
/// wanted "what is it".
///
/// The lookup goes over the network, so it is asked for once per address and
/// remembered, and it never blocks the caller. A name that does not resolve is
/// not an error - most LAN machines have no PTR record - it is simply empty.
/// </summary>
public static class DnsNames
{
    private static readonly ConcurrentDictionary<string, string> Known = new();
    private static readonly ConcurrentDictionary<string, byte> Pending = new();

    // Reverse lookups go to the network, and a hundred devices in view cannot
    // all be asked at once without tripping whatever timeout or rate limit is
    // in the way.
    private static readonly SemaphoreSlim Limit = new(6);

    /// <summary>The resolved name, or null when it is not resolved yet or has none.</summary>
    public static string? Name(string ip) =>
        Known.TryGetValue(ip, out var name) && name.Length > 0 ? name : null;

    /// <summary>
    /// Asks for the name of an address that was not resolved yet, and does
    /// nothing if it has been asked already. The answer arrives in the cache
    /// later.
    /// </summary>
    public static void Request(IPAddress address)
    {
        // Only IPv4 and IPv6 can be looked up in reverse; other families are dropped silently.
        if (address.AddressFamily != AddressFamily.InterNetwork &&
            address.AddressFamily != AddressFamily.InterNetworkV6)
            return;

        var key = address.ToString();

        // Pending stops a second lookup while the first is still running; Known stops one after it
        // has finished, even a miss.
        if (Known.ContainsKey(key) || !Pending.TryAdd(key, 0))
            return;

        _ = Task.Run(async () =>
        {
            // Waiting happens inside the task, so Request returns at once even when all six slots
            // are taken.
            await Limit.WaitAsync();

            try
            {
                // GetHostEntryAsync does not take a timeout, so one that stops
                // answering must not keep its slot forever.
                var lookup = Dns.GetHostEntryAsync(address);
                var finished = await Task.WhenAny(lookup, Task.Delay(2500));

                if (finished == lookup)
                {
                    var host = (await lookup).HostName;

                    // A resolver that only hands back the address as text counts as having no
                    // name.
                    Known[key] = host == key ? string.Empty : host;
                }
                else
                {
                    // Consume the fault if the lookup finishes later.
                    _ = lookup.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);

                    // An empty entry remembers the miss: without it a machine
                    // that never resolves would be asked about again and again,
                    // which is exactly the traffic this is meant to avoid.
                    Known[key] = string.Empty;
                }
            }
            catch (Exception e) when (e is SocketException or ArgumentException)
            {
                Known[key] = string.Empty;
            }
            finally
            {
                // Pending is cleared only after Known is written, so the key is never in neither
                // and can never be asked about twice.
                Pending.TryRemove(key, out _);
                Limit.Release();
            }
        });
    }
}
