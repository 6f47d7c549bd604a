using System.Net.Sockets;

namespace NetSentinel.Monitoring;

/// <summary>
/// A receive that lost its race against a timeout is left running; when it later fails (the
/// socket is disposed under it), its exception is observed here so it never surfaces as an
/// unobserved task exception.
/// </summary>
public static class AbandonedReceive
{
    public static void Observe(Task<UdpReceiveResult> receive) =>
        _ = receive.ContinueWith(t => _ = t.Exception,
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
}
