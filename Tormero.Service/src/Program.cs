using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;

namespace Tormero.Service;

/// <summary>
/// The TORMERO service: sensor snapshots for the app over a pipe, and unattended updates. Runs as
/// the Windows service TormeroSensorService; anywhere else (or started by hand) as a console host.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(o => o.ServiceName = "TormeroSensorService");
        // The app looks for the update worker's "install now" line under the service's name in the
        // Application log, so the event log takes that name and the worker's information lines.
        builder.Services.Configure<EventLogSettings>(o => o.SourceName = "TormeroSensorService");
        builder.Logging.AddFilter<EventLogLoggerProvider>(typeof(UpdateWorker).FullName, LogLevel.Information);
        builder.Services.AddHostedService<SensorWorker>();
        builder.Services.AddHostedService<UpdateWorker>();
        builder.Build().Run();
    }
}
