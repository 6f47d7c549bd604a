using System.IO;
using System.IO.Pipes;
using System.Windows.Forms;
using Tormero.Core.App;

namespace Tormero.App;

/// <summary>
/// One TORMERO window per user. The first start claims a named mutex and listens on a pipe; a
/// second start finds the claim taken, asks the first one through the pipe to show itself, and
/// ends.
/// </summary>
internal static class SingleInstance
{
    /// <summary>Per user, so two people signed in to one PC each get their own window.</summary>
    internal static readonly string Name = "TormeroApp." + Environment.UserName;

    // Held for the life of the process: the claim ends when the process does.
    private static Mutex? _claim;

    /// <summary>True when no other TORMERO window of this user runs; this process then holds the claim.</summary>
    public static bool Claim()
    {
        _claim = new Mutex(true, @"Local\" + Name, out var first);
        if (first) return true;
        _claim.Dispose();
        _claim = null;
        return false;
    }

    /// <summary>Runs <paramref name="show"/> on the window's thread whenever a second start asks.</summary>
    public static void ListenForShow(Form form, Action show) => Listen(Name, () =>
    {
        if (!form.IsDisposed && form.IsHandleCreated) form.BeginInvoke(show);
    });

    /// <summary>Serves the pipe <paramref name="pipe"/> on a background thread, calling
    /// <paramref name="onShow"/> for every request to show.</summary>
    internal static void Listen(string pipe, Action onShow)
    {
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    using var server = new NamedPipeServerStream(pipe, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly);
                    server.WaitForConnection();
                    if (server.ReadByte() == 1) onShow();
                }
                // A caller that hangs up early only ends its own connection.
                catch (IOException) { }
                catch (Exception e)
                {
                    AppLog.Warn("single instance: no longer listening for a second start: " + e.Message);
                    return;
                }
            }
        }) { IsBackground = true, Name = "TORMERO single instance" }.Start();
    }

    /// <summary>Asks the running window to show itself; false when none answers within two seconds.</summary>
    public static bool AskToShow() => AskToShow(Name);

    internal static bool AskToShow(string pipe)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipe, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            client.Connect(2000);
            client.WriteByte(1);
            client.Flush();
            return true;
        }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
