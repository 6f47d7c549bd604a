/*
 * Reads motherboard fan speeds through a WMI ACPI method. Open allows construction only on
 * Windows, for an ASUS board maker, in an elevated process. The constructor binds the first
 * instance of the WMI class, probes each fan ID once, keeps those whose status has the present
 * bit, and records the raw results in Diagnostics. Sample then re-queries only the kept fans and
 * appends RPM readings.
 */
using System.Management;

namespace Tormero.Core.Sensors;

/// <summary>
/// ASUS ROG fan sensors on the ATK package's own WMI ACPI bridge
/// (AsusAtkWmi_WMNB).
/// </summary>
public sealed class AsusAtk : IDisposable
{
    /// <summary>
    /// Stays null when the class has no instance; _present is then empty, so Sample adds nothing.
    /// </summary>
    private readonly ManagementObject _atk;

    private static readonly (uint Id, string Key, string Label)[] Fans =
    {
        (0x00110013, "cpu", "CPU fan"),
        (0x00110014, "gpu", "GPU fan"),
    };

    /// <summary>
    /// A status equal to this is treated as "no such device", both when probing and when sampling.
    /// </summary>
    private const uint Unsupported = 0xFFFFFFFE;
    private const uint Present = 0x00010000;

    private readonly List<(uint Id, string Key, string Label)> _present = new();

    public bool HasFans => _present.Count > 0;
    public string Diagnostics { get; private set; } = "asus-atk: not probed";

    public static AsusAtk? Open(string? boardMaker)
    {
        if (!OperatingSystem.IsWindows()) return null;
        if (boardMaker == null
            || !boardMaker.Contains("ASUS", StringComparison.OrdinalIgnoreCase))
            return null;
        if (!Environment.IsPrivilegedProcess) return null;
        return new AsusAtk();
    }

    private AsusAtk()
    {
        try
        {
            using var cls = new ManagementClass(
                @"root\wmi", "AsusAtkWmi_WMNB", null);
            foreach (ManagementObject o in cls.GetInstances())
            {
                _atk = o;
                break;
            }
            if (_atk == null)
            {
                Diagnostics = "asus-atk: AsusAtkWmi_WMNB has no instance";
                return;
            }

            var notes = new List<string>();
            foreach (var (id, key, label) in Fans)
            {
                var r = Dsts(id);
                // A failed call is logged as "error", for example "cpu 0x00110013=error".
                notes.Add($"{key} 0x{id:X8}={(r == null ? "error" : $"0x{r:X8}")}");
                if (r == null) continue;
                if (r != Unsupported && (r.Value & Present) != 0)
                    _present.Add((id, key, label));
            }
            Diagnostics = "asus-atk: " + string.Join(", ", notes);
        }
        catch (Exception ex)
        {
            Diagnostics = $"asus-atk: {ex.GetType().Name}";
        }
    }

    private uint? Dsts(uint id)
    {
        try
        {
            var inP = _atk.GetMethodParameters("DSTS");
            inP["Device_ID"] = id;
            var output = _atk.InvokeMethod("DSTS", inP, null);
            var value = output?["device_status"];
            // WMI may box the status as either uint or int, so an int is reinterpreted bit for
            // bit. Any other type, or any exception, yields null.
            if (value is uint u) return u;
            if (value is int i) return (uint)i;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Maps the low 16 bits (units of 100 RPM) to RPM. Zero is a valid
    /// reading (fan stopped). 0xFFFFFFFE means the device vanished and the
    /// fan is skipped for this sample.
    /// </summary>
    public void Sample(List<SensorReading> readings)
    {
        foreach (var (id, key, label) in _present)
        {
            var r = Dsts(id);
            if (r == null || r == Unsupported) continue;
            // Status 0x00010019 keeps 0x0019 = 25, giving 2500 RPM.
            var rpm = ((int)r & 0xFFFF) * 100;
            // The masked value can reach 6,553,500, so readings of 20000 RPM or more are dropped.
            if (rpm < 0 || rpm >= 20000) continue;

            readings.Add(new SensorReading(
                "board.fan." + key, label, "RPM", SensorKind.Fan,
                rpm, "Motherboard"));
        }
    }

    public void Dispose() => _atk?.Dispose();
}
