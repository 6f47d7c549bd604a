// STAND-IN: the command line of the vendor-server stand-in (see VendorServer.cs).
//
//   VendorServer [--port 5080] [--data vendor-data] [--releases <data>/releases]
//
// Listens on http://127.0.0.1:<port>/ until Ctrl+C, printing one line per request.

namespace Tormero.Stubs;

public static class Program
{
    public static async Task Main(string[] args)
    {
        string? Arg(string name) =>
            Array.IndexOf(args, name) is var i && i >= 0 && i + 1 < args.Length ? args[i + 1] : null;

        int port = int.TryParse(Arg("--port"), out int p) ? p : 5080;
        string data = Arg("--data") ?? "vendor-data";
        string releases = Arg("--releases") ?? Path.Combine(data, "releases");

        using var server = new VendorServer(port, data, releases) { Log = Console.WriteLine };
        server.Start();
        Console.WriteLine($"vendor-server stand-in on {server.BaseUrl} (data: {Path.GetFullPath(data)}, releases: {Path.GetFullPath(releases)}); Ctrl+C stops it");

        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
        await stop.Task;
    }
}
