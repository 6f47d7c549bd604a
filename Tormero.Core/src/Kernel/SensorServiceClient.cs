using System.IO.Pipes;
using System.Text.Json;

namespace Tormero.Core.Kernel;

/**
 * The reading half of the sensor pipe. One call owns the whole conversation:
 * connect, read to EOF, deserialize. The protocol is a single snapshot per
 * connection, which keeps this client simple and its failure modes legible.
 *
 * Everything about this client is defensive:
 *
 *   - every exception is swallowed and the caller gets null;
 *   - a miss is remembered, and the next probe is held off for ten seconds, so a whole
 *     sweep with the service absent pays one pipe attempt instead of one per reading;
 *   - a snapshot whose protocol differs from ours is rejected outright, because a
 *     field this build misreads is worse than silence.
 */
public sealed class SensorServiceClient
{
  /** How long a connect may take before the service counts as absent. */
  private static readonly TimeSpan ConnectTimeout = TimeSpan.FromMilliseconds(400);

  /** How long a miss keeps us from trying again. */
  private static readonly TimeSpan RetryAfterFailure = TimeSpan.FromSeconds(10);

  /** One client per process, shared, so the miss cache holds between callers. */
  private static readonly SensorServiceClient s_shared = new();
  private static readonly object s_sharedLock = new();

  /// <summary>
  /// MinValue lets the very first call probe at once; afterwards this only matters while the last
  /// attempt missed.
  /// </summary>
  private DateTime _nextProbeUtc = DateTime.MinValue;

  /** The process-wide poll, serialized through the shared client. */
  public static SensorSnapshot? SharedSnapshot()
  {
    // One caller probes at a time, so when the service is gone the rest see the fresh miss instead
    // of each paying the connect timeout.
    lock (s_sharedLock)
      return s_shared.TryGetSnapshot();
  }

  /** Whether the last attempt got a usable snapshot. */
  private bool _lastKnownAvailable;

  /** Latest successful snapshot and the reason if the last attempt missed. */
  public SensorSnapshot? Last { get; private set; }
  /// <summary>
  /// A miss does not clear Last, so it can hold an older snapshot while UnavailableReason is set.
  /// </summary>
  public string? UnavailableReason { get; private set; }

  /**
   * Null means "nobody is there" for any reason: service not installed, not running,
   * wedged, or a build of it this client refuses to trust. The caller's correct response
   * to null is identical in all four cases: fall back to its own way of reading.
   */
  public SensorSnapshot? TryGetSnapshot()
  {
    var now = DateTime.UtcNow;
    // After a success every call probes again; the ten-second hold-off applies only after a miss.
    if (!_lastKnownAvailable && now < _nextProbeUtc) return null;

    try {
      using var pipe = new NamedPipeClientStream(".", "TormeroSensor", PipeDirection.In, PipeOptions.None);
      pipe.Connect((int)ConnectTimeout.TotalMilliseconds);

      /** Read to EOF rather than trusting a length prefix — the server closes after one
       *  message, so EOF *is* the framing, and there is nothing to get out of sync. */
      using var buf = new MemoryStream();
      pipe.CopyTo(buf);
      // CopyTo leaves the position at the end, so without this rewind the deserializer would see
      // no data.
      buf.Position = 0;

      // A JSON null literal deserializes to null; throwing sends it through Miss like any other
      // bad reply.
      var snap = JsonSerializer.Deserialize<SensorSnapshot>(buf, SensorPipe.Json)
        ?? throw new InvalidDataException("empty snapshot");

      if (snap.Protocol != 1)
        /** IO-flavoured on purpose: every exception this client raises ends up in
         *  UnavailableReason, and a build of the service that speaks another protocol
         *  belongs in exactly that bucket: fall back, as for a missing service. */
        throw new InvalidDataException($"protocol {snap.Protocol}, this client speaks {1}");

      Last = snap;
      _lastKnownAvailable = true;
      UnavailableReason = null;
      return snap;
    }
    catch (TimeoutException) { Miss("service pipe not answering"); }
    catch (IOException e) when (e.HResult == unchecked((int)0x80070002) || e.Message.Contains("not exist"))
      { Miss("service not running"); }
    catch (Exception e) { Miss($"{e.GetType().Name}: {e.Message}"); }
    return null;
  }

  private void Miss(string why)
  {
    _lastKnownAvailable = false;
    UnavailableReason = why;
    // Counted from the miss, so a probe that timed out still waits the full ten seconds after its
    // 400 ms.
    _nextProbeUtc = DateTime.UtcNow + RetryAfterFailure;
    /** Deliberately not logged. */
  }
}
