using System.Text.Json;
using System.Text.Json.Serialization;
using Tormero.Core.Sensors;

namespace Tormero.Core.Kernel;

/// <summary>
/// What the service sends over the pipe "TormeroSensor": one snapshot per connection, as JSON
/// written and read with <see cref="SensorPipe.Json"/>. A client rejects any other
/// <see cref="Protocol"/> than its own.
/// </summary>
public sealed class SensorSnapshot
{
    /// <summary>The pipe protocol this build speaks.</summary>
    public int Protocol { get; set; } = 1;
    public DateTime SampledUtc { get; set; }
    /// <summary>The service's own version (SystemScanner.ToolVersion of its build).</summary>
    public string? ServiceVersion { get; set; }
    /// <summary>What the service's update worker is doing, for the app's settings and support pages.</summary>
    public string? UpdateStatus { get; set; }

    public bool DriverPresent { get; set; }
    /// <summary>The driver's version as "major.minor.patch"; null without a driver.</summary>
    public string? DriverVersion { get; set; }
    /// <summary>Why there is no driver, when there is none.</summary>
    public string? DriverStatus { get; set; }
    /// <summary>The board's Super-I/O monitor and its read counts; null when none was found.</summary>
    public string? BoardMonitor { get; set; }
    /// <summary>The driver source's probe lines ("super-io ...", "spd ...", "asus-atk ...").</summary>
    public List<string>? Diagnostics { get; set; }

    public List<PipeReading> Readings { get; set; } = new();
    public List<DimmSpd>? Dimms { get; set; }
    public List<MemoryTimings>? MemoryTimings { get; set; }
    public List<FanCurve>? FanCurves { get; set; }
}

/// <summary>One reading as it crosses the pipe.</summary>
public sealed class PipeReading
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string Unit { get; set; } = "";
    public SensorKind Kind { get; set; }
    public double Value { get; set; }
    public string Group { get; set; } = "";

    public static PipeReading From(SensorReading r) =>
        new() { Id = r.Id, Label = r.Label, Unit = r.Unit, Kind = r.Kind, Value = r.Value, Group = r.Group };

    public SensorReading ToReading() => new(Id, Label, Unit, Kind, Value, Group);
}

/// <summary>The pipe's shared settings: both ends serialize with these options.</summary>
public static class SensorPipe
{
    public const string Name = "TormeroSensor";

    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };
}
