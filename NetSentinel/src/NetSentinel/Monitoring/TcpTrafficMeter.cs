/*
 * Measures per-connection TCP traffic between calls by enabling extended statistics on each
 * established IPv4 connection and reporting the growth in its received and sent byte totals since
 * the previous Sample. Connections are keyed by process id plus local and remote endpoints. State
 * for keys missing from the latest connection list is discarded.
 */
using System.Net.Sockets;
using NetSentinel.Models;
using NetSentinel.Native;

namespace NetSentinel.Monitoring;

public sealed class TcpTrafficMeter
{
    private readonly Dictionary<string, (long Received, long Sent)> _last = new();
    private readonly HashSet<string> _enabled = [];

    /// <summary>
    /// Holds the most recent nonzero status from enabling or reading statistics; it is not cleared
    /// between samples.
    /// </summary>
    public uint LastError { get; private set; }

    /// <summary>
    /// Number of connections whose statistics were read in the latest Sample, reset at its start.
    /// </summary>
    public int ReadableCount { get; private set; }

    public IReadOnlyList<TrafficSample> Sample(IReadOnlyList<ConnectionInfo> connections)
    {
        var result = new List<TrafficSample>();
        var seen = new HashSet<string>();
        ReadableCount = 0;
        foreach (var connection in connections)
        {
            if (connection.Protocol != Protocol.Tcp
                || connection.Remote is null
                || connection.State != "ESTABLISHED"
                || connection.Local.AddressFamily != AddressFamily.InterNetwork
                || connection.Remote.AddressFamily != AddressFamily.InterNetwork)
                continue;

            var key = $"{connection.Pid}|{connection.Local}|{connection.Remote}";
            seen.Add(key);
            if (!_enabled.Contains(key))
            {
                var status = TcpEstats.Enable(connection.Local, connection.Remote);
                if (status != 0)
                {
                    LastError = status;
                    continue;
                }
                _enabled.Add(key);
            }

            var error = TcpEstats.TryRead(connection.Local, connection.Remote, out var received, out var sent);
            if (error != 0)
            {
                LastError = error;
                continue;
            }

            ReadableCount++;
            // A new key only stores its baseline, so it yields a sample from its second read
            // onward; for example, 1000 then 1500 received bytes give 500, and drops in the totals
            // are clamped to 0.
            if (_last.TryGetValue(key, out var previous))
                result.Add(new TrafficSample(connection, Math.Max(0, received - previous.Received), Math.Max(0, sent - previous.Sent)));
            _last[key] = (received, sent);
        }

        // Forgetting vanished keys means a reappearing connection is enabled again and starts from
        // a fresh baseline.
        foreach (var key in _last.Keys.Where(k => !seen.Contains(k)).ToList())
            _last.Remove(key);
        _enabled.IntersectWith(seen);

        return result;
    }
}
