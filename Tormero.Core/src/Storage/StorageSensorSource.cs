using Tormero.Core.Sensors;

namespace Tormero.Core.Storage;

/// <summary>
/// Drive temperatures (disk{N}.temp) from <see cref="SmartReader"/>. A drive's temperature moves
/// slowly and the query is not cheap, so the drives are read at most every 30 seconds and the
/// last values are repeated in between.
/// </summary>
public sealed class StorageSensorSource : ISensorSource
{
    static readonly TimeSpan Every = TimeSpan.FromSeconds(30);
    DateTime _readAt = DateTime.MinValue;
    List<SensorReading> _last = new();

    public string Name => "storage (S.M.A.R.T.)";
    public bool IsAvailable => OperatingSystem.IsWindows();

    public IEnumerable<SensorReading> Sample()
    {
        if (DateTime.UtcNow - _readAt < Every) return _last;
        _readAt = DateTime.UtcNow;
        try
        {
            _last = SmartReader.ReadAll(false)
                .Where(d => d.TemperatureC is not null)
                .Select(d => new SensorReading($"disk{d.PhysicalDrive}.temp", d.Model, "°C", SensorKind.Temperature, d.TemperatureC!.Value, "Storage"))
                .ToList();
        }
        catch (Exception e) { App.AppLog.Warn("storage sensors: " + e.Message); }
        return _last;
    }
}
