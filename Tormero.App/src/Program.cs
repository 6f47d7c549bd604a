using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Tormero.App.Ui;
using Tormero.Core;
using Tormero.Core.App;
using Tormero.Core.Licensing;
using Tormero.Core.Web;

namespace Tormero.App;

/// <summary>
/// The start of the TORMERO window: one per user, the dashboard served on loopback, and the
/// window over it - shown, or kept in the tray when it starts with Windows or after a restart.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // A second start hands over to the window already running and ends.
        if (!SingleInstance.Claim())
        {
            SingleInstance.AskToShow();
            return;
        }

        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => CrashReporter.Record(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) CrashReporter.Record(ex);
        };
        ApplicationConfiguration.Initialize();

        var settings = LoadSettings();
        // The window applies a theme only when it differs from the current one, and "auto" is the
        // current one before any is applied; so the saved theme is resolved here, before it opens.
        Theme.Apply(settings.Theme);
        UiText.Register();
        AppLog.Info("TORMERO " + SystemScanner.ToolVersion + " starting");

        using var cts = new CancellationTokenSource();
        // "localhost" is the loopback name a user without administrator rights may listen on.
        var url = $"http://localhost:{FreeLoopbackPort()}/";
        using var server = new DashboardServer(url, cts.Token);
        using var form = new MainForm(url, server, cts);

        var hidden = (settings.StartMinimized || args.Contains("--restarted", StringComparer.OrdinalIgnoreCase))
                     && !UpdateInstall.TakeShowAfterUpdate();
        if (hidden)
        {
            // The handle is made now, so alerts, balloons and a second start's request to show
            // reach the window while it stays in the tray.
            _ = form.Handle;
            // Shown never comes while the window stays in the tray, so its work is started on the loop.
            form.BeginInvoke(new Action(form.StartInTray));
            var context = new ApplicationContext();
            form.FormClosed += (_, _) => context.ExitThread();
            Application.Run(context);
        }
        else
            Application.Run(form);
        cts.Cancel();
    }

    /// <summary>
    /// The saved settings, read once the licence is settled: Licensing takes settings.json as the
    /// sign of an earlier install, and Load writes that file on a fresh profile.
    /// </summary>
    internal static AppSettings LoadSettings()
    {
        Licensing.Refresh();
        return AppSettings.Load();
    }

    /// <summary>A port no one listens on at this moment, chosen by the system.</summary>
    private static int FreeLoopbackPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
