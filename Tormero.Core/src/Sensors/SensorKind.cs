namespace Tormero.Core.Sensors;

/// <summary>What a sensor reading measures. The unit is fixed per kind.</summary>
public enum SensorKind
{
    /// <summary>Utilisation. Percent.</summary>
    Load,

    /// <summary>Temperature. Degrees Celsius.</summary>
    Temperature,

    /// <summary>Clock frequency. Megahertz.</summary>
    Frequency,

    /// <summary>Data rate. Megabytes per second.</summary>
    Throughput,

    /// <summary>Storage used. Percent of the volume.</summary>
    Usage,

    /// <summary>Electrical pressure. Volts.</summary>
    Voltage,

    /// <summary>Rotation speed. Revolutions per minute.</summary>
    Fan,

    /// <summary>Power draw. Watts.</summary>
    Power,
}
