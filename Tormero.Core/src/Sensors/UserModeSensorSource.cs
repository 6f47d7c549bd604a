using Tormero.Core.Storage;

namespace Tormero.Core.Sensors;

/// <summary>
/// Sensors available without admin rights or the driver. Everything here comes from WMI
/// performance counters - CPU load, memory, network and disk throughput, thermal zones -
/// none of which require elevation. This is the floor; the driver adds CPU temperatures and power.
/// </summary>
public sealed class UserModeSensorSource : ISensorSource
{
    readonly DiskActivity _disks = new();

    public string Name => "user-mode (WMI perf)";
    public bool IsAvailable => true;

    public IEnumerable<SensorReading> Sample()
    {
        var r = new List<SensorReading>();

        // ---- CPU load, total + per core ---------------------------------
        foreach (var p in Wmi.Query("SELECT Name, PercentProcessorTime FROM Win32_PerfFormattedData_PerfOS_Processor"))
        {
            // Each instance is either "_Total" or a processor index, and that index goes straight
            // into the reading id.
            var name = Wmi.Str(p, "Name");
            var val = Wmi.U64(p, "PercentProcessorTime");
            if (name is null || val is null) continue;

            if (name == "_Total")
                r.Add(new SensorReading("cpu.load.total", "CPU load", "%", SensorKind.Load, val.Value, "CPU"));
            else
                r.Add(new SensorReading($"cpu.load.core{name}", $"CPU core {name}", "%", SensorKind.Load, val.Value, "CPU"));
        }

        // ---- Memory ------------------------------------------------------
        // Win32_OperatingSystem reports memory in KB, not MB.
        foreach (var p in Wmi.Query("SELECT FreePhysicalMemory, TotalVisibleMemorySize FROM Win32_OperatingSystem"))
        {
            var free = Wmi.U64(p, "FreePhysicalMemory");             // KB
            var total = Wmi.U64(p, "TotalVisibleMemorySize");         // KB
            // Zero or missing total would make the percentage divide by zero, so memory readings
            // are left out for that sample.
            if (total is not > 0 || free is null) break;

            // Both values are in KB. With 16,777,216 total and 4,194,304 free, used is 75% and
            // available is 4.0 GB.
            var used = total.Value - free.Value;
            r.Add(new SensorReading("mem.used.pct", "RAM used", "%", SensorKind.Usage,
                100.0 * used / total.Value, "Memory"));
            r.Add(new SensorReading("mem.avail.gb", "RAM available", "GB", SensorKind.Usage,
                free.Value / 1024.0 / 1024.0, "Memory"));
            // Only the first instance is used; the loop is just the way to reach it.
            break;
        }

        // ---- Network throughput (sum over all real interfaces) -----------
        double rx = 0, tx = 0;
        // Without this flag, a machine with no non-loopback interface would report 0 KB/s instead
        // of no reading at all.
        bool any = false;
        foreach (var p in Wmi.Query(
            "SELECT Name, BytesReceivedPersec, BytesSentPersec FROM Win32_PerfFormattedData_Tcpip_NetworkInterface"))
        {
            var name = Wmi.Str(p, "Name");
            // Loopback traffic never leaves the machine, so it is kept out of the sum.
            if (name is null || name.Contains("Loopback", StringComparison.OrdinalIgnoreCase)) continue;
            rx += Wmi.U64(p, "BytesReceivedPersec") ?? 0;
            tx += Wmi.U64(p, "BytesSentPersec") ?? 0;
            any = true;
        }
        if (any)
        {
            r.Add(new SensorReading("net.rx.kbs", "Network down", "KB/s", SensorKind.Throughput, rx / 1024, "Network"));
            r.Add(new SensorReading("net.tx.kbs", "Network up", "KB/s", SensorKind.Throughput, tx / 1024, "Network"));
        }

        // ---- Disk activity -------------------------------------------------
        // One wrapping step; never throws.
        try { _disks.Sample(r); } catch { }

        // ---- Thermal ------------------------------------------------------
        // Thermal zones from the performance counters. Temperatures are in
        // Kelvin, HighPrecisionTemperature in tenths of a Kelvin. The lowest
        // passive limit across the zones gives the throttling figure.
        int zones = 0, passiveLimit = 100;

        foreach (var p in Wmi.Query(
                     "SELECT Name, HighPrecisionTemperature, Temperature, PercentPassiveLimit "
                     + "FROM Win32_PerfFormattedData_Counters_ThermalZoneInformation"))
        {
            // A reading of 3031 tenths becomes 303.1 K, or 30.0 °C. A zero high-precision value
            // means the coarse Temperature field is used instead.
            double kelvin = Wmi.U32(p, "HighPrecisionTemperature") is { } hp and > 0
                ? hp / 10.0
                : Wmi.U32(p, "Temperature") ?? 0;

            // Readings outside 200-420 K are not real temperatures.
            if (kelvin is < 200 or > 420)
                continue;

            // An instance name such as "\_TZ.CPUZ" gives "CPUZ". With no name, the running zone
            // count is used instead.
            var instance = Wmi.Str(p, "Name") is { Length: > 0 } n
                ? n.Split('.').Last().Trim('_')
                : zones.ToString();

            // The first valid zone always gets the fixed id "thermal.zone.c", the same id as the
            // ACPI fallback, so consumers keep the same id whichever path delivered it. Later
            // zones get ids built from their names.
            r.Add(new SensorReading(
                zones == 0 ? "thermal.zone.c" : $"thermal.zone.{SafeId(instance)}",
                $"Thermal zone {instance}", "°C", SensorKind.Temperature,
                Math.Round(kelvin - 273.15, 1), "Thermal"));

            // Limits above 100 are ignored. The lowest limit across zones is the tightest cap, and
            // throttling is reported as 100 minus it, so a 75% limit reads as 25%.
            if (Wmi.U32(p, "PercentPassiveLimit") is { } limit && limit <= 100)
                passiveLimit = Math.Min(passiveLimit, (int)limit);
            zones++;
        }

        // The throttle reading depends on the counter zones, so the ACPI fallback never reports
        // one.
        if (zones > 0)
        {
            r.Add(new SensorReading("thermal.throttle", "Thermal throttling", "%", SensorKind.Load,
                100 - passiveLimit, "Thermal"));
        }
        else
        {
            // No performance-counter zones: fall back to the ACPI class,
            // which reports tenths of a Kelvin.
            foreach (var p in Wmi.Query(
                         "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature", "root\\wmi"))
            {
                // Only the first nonzero ACPI zone is reported. A raw 3231 gives 323.1 K, about 50
                // °C. Unlike the counter path, this value is not range-checked.
                if (Wmi.U32(p, "CurrentTemperature") is { } raw and > 0)
                {
                    r.Add(new SensorReading("thermal.zone.c", "ACPI thermal zone",
                        "°C", SensorKind.Temperature, raw / 10.0 - 273.15, "Thermal"));
                    break;
                }
            }
        }

        return r;
    }

    // Stable id from a zone instance name: lower-case letters and digits only.
    static string SafeId(string s)
    {
        var safe = new string(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        // A name made only of punctuation still gets a usable id.
        return safe.Length == 0 ? "zone" : safe;
    }
}
