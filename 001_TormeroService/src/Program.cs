using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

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
        builder.Services.AddHostedService<SensorWorker>();
        builder.Services.AddHostedService<UpdateWorker>();
        builder.Build().Run();
    }
}
