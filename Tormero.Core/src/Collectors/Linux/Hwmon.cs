/*
 * Gathers temperature, voltage, fan and power readings from every hwmon chip directory and pairs
 * each reading with its chip name. Input files are matched by a name pattern, scaled from the
 * kernel's milli- and micro-units, filtered to plausible ranges, and tagged with a device type
 * guessed from the chip name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Tormero.Core.Sensors;

namespace Tormero.Core.Collectors.Linux;

internal static class Hwmon
{
    public static List<(string ProviderDevice, SensorReading Reading)> Read()
    {
        var result = new List<(string, SensorReading)>();
        foreach (string dir in Fs.Dirs("/sys/class/hwmon"))
        {
            string chip = Fs.Text(Path.Combine(dir, "name")) ?? Path.GetFileName(dir);
            string[] files;
            try { files = Directory.GetFiles(dir); } catch { continue; }
            // Ordinal order keeps output stable from run to run, but it places temp10 before
            // temp2.
            foreach (string f in files.OrderBy(f => f, StringComparer.Ordinal))
            {
                var m = Regex.Match(Path.GetFileName(f), @"^(temp|in|fan|power|curr)(\d+)_input$");
                if (!m.Success) continue;
                long? raw = Fs.Long(f);
                if (raw is null) continue;
                string kind = m.Groups[1].Value;
                // Without a label file, the reading is named by its file stem, such as temp1.
                string label = Fs.Text(Path.Combine(dir, m.Groups[1].Value + m.Groups[2].Value + "_label"))
                               ?? m.Groups[1].Value + m.Groups[2].Value;
                // Ids use the hwmon directory name rather than the chip name, so two chips with
                // the same driver stay distinct.
                string id = $"hwmon.{Path.GetFileName(dir)}.{m.Groups[1].Value}{m.Groups[2].Value}";
                string devType = chip.Contains("k10temp") || chip.Contains("coretemp") || chip.Contains("zenpower") ? "CPU"
                    : chip.Contains("nvme") || chip.Contains("drivetemp") ? "Storage"
                    : chip.Contains("amdgpu") || chip.Contains("nouveau") || chip.Contains("radeon") ? "GPU" : "Motherboard";
                switch (kind)
                {
                    // Values outside each range are dropped; 45500 millidegrees becomes 45.5 °C,
                    // and 12500000 microwatts of power becomes 12.5 W.
                    case "temp" when raw is > -50000 and < 150000:
                        result.Add((chip, new SensorReading(id, label, "°C", SensorKind.Temperature, Math.Round(raw.Value / 1000.0, 1), devType))); break;
                    case "in" when raw is > 0 and < 20000:
                        result.Add((chip, new SensorReading(id, label, "V", SensorKind.Voltage, Math.Round(raw.Value / 1000.0, 3), devType))); break;
                    case "fan" when raw is > 0 and < 20000:
                        result.Add((chip, new SensorReading(id, label, "RPM", SensorKind.Fan, raw.Value, devType))); break;
                    case "power" when raw > 0:
                        result.Add((chip, new SensorReading(id, label, "W", SensorKind.Power, Math.Round(raw.Value / 1_000_000.0, 2), devType))); break;
                }
            }
        }
        return result;
    }
}
