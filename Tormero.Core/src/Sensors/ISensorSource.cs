namespace Tormero.Core.Sensors;

/// <summary>
/// A pluggable hardware reader.
///
/// Silence is a valid answer: a source that cannot read anything just contributes
/// nothing, and the rest of the machine is still shown.
/// </summary>
public interface ISensorSource
{
    /// <summary>Short label used in log lines.</summary>
    string Name { get; }

    /// <summary>Whether the technology this source needs is present on this machine.</summary>
    bool IsAvailable { get; }

    /// <summary>Reads whatever this source can offer right now. May yield nothing.</summary>
    IEnumerable<SensorReading> Sample();
}
