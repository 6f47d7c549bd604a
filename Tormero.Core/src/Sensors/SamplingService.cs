using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Tormero.Core.Sensors;

/// <summary>Live view of one sensor, updated by the sampling service.</summary>
public sealed class Sensor
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    public required string Unit { get; init; }
    public required SensorKind Kind { get; init; }
    public required string Group { get; init; }
    public RollingSeries Series { get; init; } = new(300);

    /// <summary>
    /// Before any sample, Current, Min, Max and Avg are all 0. Min, Max and Avg scan the whole
    /// buffer on every read.
    /// </summary>
    public double Current => Series.Last;
    public double Min => Series.Min();
    public double Max => Series.Max();
    public double Avg => Series.Avg();
}

/// <summary>Raised when a sensor's current value first rises above its threshold.</summary>
public readonly record struct SensorAlert(
    string SensorId,
    string Label,
    double Value,
    double Limit,
    string Unit);

/// <summary>
/// Polls all available sources on one shared timer and maintains per-sensor
/// rolling series.
/// Also owns CSV logging and threshold evaluation.
/// </summary>
public sealed class SamplingService : IDisposable
{
    /// <summary>
    /// Keyed by reading Id with ordinal comparison. The first reading for an Id fixes its Label,
    /// Unit, Kind and Group.
    /// </summary>
    private readonly Dictionary<string, Sensor> _sensors = new(StringComparer.Ordinal);
    private readonly List<ISensorSource> _sources;

    public IReadOnlyDictionary<string, Sensor> Sensors => _sensors;

    /// <summary>All configured sources.</summary>
    public IReadOnlyList<ISensorSource> Sources => _sources;
    public event Action<SensorAlert>? OnAlert;

    /// <summary>Build a service configured for the running OS: the Windows
    /// provider stack (user mode, GPU, storage and optionally the driver) or
    /// the Linux collectors. Sources that report themselves unavailable are
    /// skipped while sampling.</summary>
    public SamplingService(bool includeDriver = true, int historyCapacity = 300)
    {
        // On an OS other than Windows or Linux the source list is empty and sampling does nothing.
        if (OperatingSystem.IsWindows())
        {
            _sources = new()
            {
                new UserModeSensorSource(),
                new Gpu.GpuSensorSource(),
                new Storage.StorageSensorSource(),
            };
            if (includeDriver) _sources.Add(new DriverSensorSource());
        }
        else if (OperatingSystem.IsLinux())
        {
            _sources = new() { new Collectors.Linux.LinuxSensorSource() };
        }
        else
        {
            _sources = new();
        }
        HistoryCapacity = historyCapacity;
    }

    /// <summary>The GPU source, or null when none is configured.</summary>
    public Gpu.GpuSensorSource? Gpu =>
        _sources.OfType<Gpu.GpuSensorSource>().FirstOrDefault();

    public int HistoryCapacity { get; private set; }

    /// <summary>Resize all rolling series (GUI history-size dropdown).</summary>
    public void SetHistoryCapacity(int points)
    {
        // Uses the same floor of 8 as RollingSeries, so HistoryCapacity matches the size series
        // actually get.
        HistoryCapacity = Math.Max(8, points);
        foreach (var s in _sensors.Values) s.Series.Resize(HistoryCapacity);
    }

    // ---- thresholds -------------------------------------------------------
    private readonly Dictionary<string, double> _maxThresholds = new(StringComparer.Ordinal); // "warn when above"
    /// <summary>
    /// Ids whose last evaluation was above their limit. An alert fires only when an Id enters this
    /// set.
    /// </summary>
    private readonly HashSet<string> _firing = new(StringComparer.Ordinal);

    /// <summary>
    /// Firing state is kept, so a sensor already over stays silent until it drops to or below the
    /// new limit.
    /// </summary>
    public void SetThreshold(string sensorId, double max) => _maxThresholds[sensorId] = max;
    public IReadOnlyDictionary<string, double> Thresholds => _maxThresholds;

    /// <summary>
    /// Structured catalog of all known sensors, sorted naturally by group,
    /// then label, with their current and max values.
    /// </summary>
    public List<SensorCatalogEntry> Catalog() => _sensors.Values
        .OrderBy(s => s.Group, NaturalOrder.Instance)
        .ThenBy(s => s.Label, NaturalOrder.Instance)
        .Select(s => new SensorCatalogEntry(s.Id, s.Label, s.Unit, s.Group, s.Kind, s.Current, s.Max))
        .ToList();

    /// <summary>Bulk-load thresholds (profile/selection edits).</summary>
    public void ApplyThresholds(IReadOnlyDictionary<string, double> thresholds)
    {
        _maxThresholds.Clear();
        // Firing state is cleared, so any sensor still over a new limit alerts again on its next
        // reading.
        _firing.Clear();
        foreach (var (k, v) in thresholds) _maxThresholds[k] = v;
    }

    // ---- sampling ---------------------------------------------------------
    public void SampleOnce()
    {
        foreach (var src in _sources)
        {
            if (!src.IsAvailable) continue;
            IReadOnlyList<SensorReading> readings;
            // ToList forces the enumeration inside the try, so a failure partway through discards
            // that source's whole batch for this pass.
            try { readings = src.Sample().ToList(); }
            catch { continue; } // one flaky source must not kill the session

            foreach (var r in readings)
            {
                if (!_sensors.TryGetValue(r.Id, out var sensor))
                {
                    sensor = new Sensor
                    {
                        Id = r.Id, Label = r.Label, Unit = r.Unit,
                        Kind = r.Kind, Group = r.Group,
                        Series = new RollingSeries(HistoryCapacity),
                    };
                    _sensors[r.Id] = sensor;
                }
                sensor.Series.Add(r.Value);
                // Evaluated per reading, so an Id reported twice in one pass is checked against
                // each value.
                EvaluateThreshold(sensor);
            }
        }
    }

    private void EvaluateThreshold(Sensor s)
    {
        if (!_maxThresholds.TryGetValue(s.Id, out var max)) return;
        // The check is strictly above: a value equal to the limit does not fire and clears firing
        // state. A NaN reading never fires.
        bool over = s.Current > max;
        bool firing = _firing.Contains(s.Id);
        if (over && !firing)
        {
            _firing.Add(s.Id);
            OnAlert?.Invoke(new SensorAlert(s.Id, s.Label, s.Current, max, s.Unit));
        }
        else if (!over && firing)
        {
            _firing.Remove(s.Id);
        }
    }

    // ---- CSV logging ------------------------------------------------------
    private StreamWriter? _csv;
    private string[]? _csvColumns;

    public void EnableCsv(string path) => _csv = new StreamWriter(path, append: false) { AutoFlush = true };

    private void WriteCsvRow(DateTime ts)
    {
        if (_csv is null) return;
        if (_csvColumns is null)
        {
            // Columns are fixed at the first row. Sensors first seen later never get a column.
            _csvColumns = _sensors.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray();
            _csv.WriteLine("timestamp," + string.Join(",", _csvColumns));
        }

        // Invariant culture keeps '.' as the decimal separator, so commas only delimit. "0.###"
        // writes 12.34567 as 12.346.
        var sb = new StringBuilder(ts.ToString("O", CultureInfo.InvariantCulture));
        foreach (var col in _csvColumns)
        {
            sb.Append(',');
            if (_sensors.TryGetValue(col, out var s))
                sb.Append(s.Current.ToString("0.###", CultureInfo.InvariantCulture));
        }
        _csv.WriteLine(sb.ToString());
    }

    /// <summary>Sample on a fixed interval until cancelled or the deadline passes.</summary>
    public async Task RunAsync(TimeSpan interval, TimeSpan? duration, Action? onTick, CancellationToken ct)
    {
        // The deadline is checked after each tick, so even a zero duration writes one row.
        var deadline = duration is null ? (DateTime?)null : DateTime.UtcNow + duration;
        SampleOnce();
        while (!ct.IsCancellationRequested)
        {
            SampleOnce();
            WriteCsvRow(DateTime.Now);
            onTick?.Invoke();
            if (deadline is not null && DateTime.UtcNow >= deadline) break;
            // Cancellation during the wait ends the loop without throwing to the caller.
            try { await Task.Delay(interval, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    public void Dispose()
    {
        _csv?.Dispose();
        foreach (var src in _sources) (src as IDisposable)?.Dispose();
    }
}
