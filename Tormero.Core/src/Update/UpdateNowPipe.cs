using System.IO.Pipes;

namespace Tormero.Core.Update;

/// <summary>
/// "Update now" handed to the background service over a named pipe, so the service does the
/// update instead of the unelevated app.
///
/// <para>
/// The pipe <i>name</i> is the wire. Don't rename it: changing it strands clients that only
/// know the name here.
/// </para>
/// </summary>
public static class UpdateNowPipe
{
    /// <summary>The on-demand pipe. <c>UpdateNowPipe.Name</c> is the exact identifier on the wire.</summary>
    public const string Name = "TormeroUpdateNow";

    /// <summary>
    /// Asks the service to run an update and waits (up to <paramref name="answerTimeout"/>) for
    /// its verdict. Returns <c>null</c> if the pipe is absent or the connect times out - nobody's
    /// there to ask - and a diagnostic string otherwise (<c>"ok"</c> = nothing newer; anything
    /// else means the update itself didn't happen).
    /// </summary>
    public static async Task<string?> RequestAsync(
        TimeSpan answerTimeout, CancellationToken ct = default)
    {
        // Read-only end: the service writes one answer line and this side only reads it.
        using var pipe = new NamedPipeClientStream(
            ".", Name, PipeDirection.In, PipeOptions.Asynchronous);

        // Three seconds to connect. Caller cancellation here is not caught and propagates as
        // OperationCanceledException.
        try { await pipe.ConnectAsync(3000, ct); }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return null;
        }

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The answer clock starts after connecting, so the total wait can reach 3 s plus
        // answerTimeout. Caller cancellation also lands in the "did not answer in time" branch.
        deadline.CancelAfter(answerTimeout);

        try
        {
            using var reader = new StreamReader(pipe);
            var answer = (await reader.ReadLineAsync(deadline.Token))?.Trim();
            // A blank or whitespace-only line counts the same as a closed connection.
            return answer is { Length: > 0 } ? answer : "failed the service closed the connection without an answer";
        }
        catch (OperationCanceledException)
        {
            return "failed the service did not answer in time";
        }
        catch (IOException e)
        {
            return "failed " + e.Message;
        }
    }
}
