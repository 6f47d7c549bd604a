using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Tormero.Core;
using Tormero.Core.Kernel;
using Tormero.Core.Sensors;

namespace Tormero.Service;

/// <summary>
/// Owns the kernel driver for the machine and hands its readings to the app: every connection
/// to the pipe "TormeroSensor" gets one freshly sampled <see cref="SensorSnapshot"/> as JSON, and
/// the pipe is closed (end of stream is the framing). The snapshot also carries the update
/// worker's status, so the app can show it.
/// </summary>
public sealed class SensorWorker : BackgroundService
{
    private readonly ILogger<SensorWorker> _log;

    public SensorWorker(ILogger<SensorWorker> log) { _log = log; }

    /// <summary>
    /// Who may open the service's pipes: SYSTEM and administrators fully, any signed-in user to
    /// read (the app runs unelevated in the user's session).
    /// </summary>
    public static PipeSecurity BuildPipeSecurity()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return security;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // The service is the driver's owner, so it never asks its own pipe.
        using var source = new DriverSensorSource(allowService: false);
        _log.LogInformation("sensor pipe {Pipe}: driver {Driver}", SensorPipe.Name, source.Diagnostics);
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream server;
            try { server = CreatePipe(SensorPipe.Name, 64 * 1024); }
            catch (Exception e)
            {
                _log.LogWarning("could not create the sensor pipe: {Error}", e.Message);
                try { await Task.Delay(TimeSpan.FromSeconds(30), ct); } catch (OperationCanceledException) { break; }
                continue;
            }
            using (server)
            {
                try { await server.WaitForConnectionAsync(ct); }
                catch (OperationCanceledException) { break; }
                catch (IOException) { continue; }
                try
                {
                    await JsonSerializer.SerializeAsync(server, Snapshot(source), SensorPipe.Json, ct);
                    await server.FlushAsync(ct);
                    if (OperatingSystem.IsWindows()) server.WaitForPipeDrain();
                }
                catch (OperationCanceledException) { break; }
                catch (Exception e) { _log.LogDebug("sensor pipe client left: {Error}", e.Message); }
            }
        }
    }

    /// <summary>An outbound pipe of the service: with its ACL on Windows, a plain pipe elsewhere.</summary>
    internal static NamedPipeServerStream CreatePipe(string name, int outBufferSize) => OperatingSystem.IsWindows()
        ? NamedPipeServerStreamAcl.Create(name, PipeDirection.Out, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous, 0, outBufferSize, BuildPipeSecurity())
        : new NamedPipeServerStream(name, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    /// <summary>One sample of everything the driver gives, with the service's own state.</summary>
    internal static SensorSnapshot Snapshot(DriverSensorSource source)
    {
        var readings = source.Sample().Select(PipeReading.From).ToList();
        return new SensorSnapshot
        {
            SampledUtc = DateTime.UtcNow,
            ServiceVersion = SystemScanner.ToolVersion,
            UpdateStatus = UpdateWorker.Status,
            DriverPresent = source.DriverPresent,
            DriverVersion = source.DriverVersion,
            DriverStatus = source.DriverPresent ? null : WhyNoDriver(),
            BoardMonitor = source.BoardMonitor?.Diagnostics,
            Diagnostics = source.ProbeReport,
            Readings = readings,
            Dimms = source.Dimms?.ToList(),
            MemoryTimings = source.Timings?.ToList(),
            FanCurves = source.FanCurves?.ToList(),
        };
    }

    /// <summary>The driver's own reason for not opening.</summary>
    private static string WhyNoDriver()
    {
        using var d = new SensorDriver();
        return SensorDriver.ErrorText(d.LastError);
    }
}
