namespace Tormero.Core.Sensors;

/// <summary>
/// One normalized reading from a source.
/// Value is in the reading's declared Unit (degC, %, MHz, B/s, ...).
/// </summary>
public readonly record struct SensorReading(
    string Id,
    string Label,
    string Unit,
    SensorKind Kind,
    double Value,
    string Group);
