/*
 * Builds the Motherboard section from WMI and the kernel driver, in a fixed sequence: identity
 * from the first Win32_BaseBoard row, chipset rows from PCI system devices, BIOS details from the
 * first Win32_BIOS row, then expansion slots. After that it reads the board monitor and fan curves
 * through DriverData. When no board monitor is named, the section gets an explanatory note
 * instead. The helpers share no state; each one writes straight into the root section it is given.
 */
using System.Collections.Concurrent;
using System.Management;
using Tormero.Core.Kernel;
using Tormero.Core.Sensors;

namespace Tormero.Core.Collectors;

/// <summary>Baseboard, chipset, BIOS, expansion slots and voltages.</summary>
public sealed class MotherboardCollector : ICollector
{
    public string Title => "Motherboard";

    public Section Collect()
    {
        var root = new Section(Title);

        // Only the first baseboard row is read; the break ends the loop after it.
        foreach (var b in Wmi.Query("SELECT * FROM Win32_BaseBoard"))
        {
            root.Add("Manufacturer", Wmi.Str(b, "Manufacturer"));
            root.Add("Model", Wmi.Str(b, "Product"));
            root.Add("Version", Wmi.Str(b, "Version"));
            root.Add("Serial number", Wmi.Str(b, "SerialNumber"));
            break;
        }

        CollectChipset(root);

        foreach (var b in Wmi.Query("SELECT * FROM Win32_BIOS"))
        {
            var bios = root.Sub("BIOS");
            bios.Add("Vendor", Wmi.Str(b, "Manufacturer"));
            bios.Add("Version", Wmi.Str(b, "SMBIOSBIOSVersion") ?? Wmi.Str(b, "Version"));
            var date = Wmi.Date(b, "ReleaseDate");
            if (date is not null) bios.Add("Date", date.Value.ToString("yyyy-MM-dd"));
            // For example, major 3 and minor 4 give "3.4", and a missing minor gives just "3".
            var major = Wmi.U32(b, "SMBIOSMajorVersion"); var minor = Wmi.U32(b, "SMBIOSMinorVersion");
            if (major is not null) bios.Add("SMBIOS version", minor is null ? $"{major}" : $"{major}.{minor}");
            // A blank or absent variable is passed as null rather than as empty text.
            var fw = Environment.GetEnvironmentVariable("firmware_type");
            bios.Add("Firmware type", string.IsNullOrWhiteSpace(fw) ? null : fw);
            break;
        }

        CollectSlots(root);

        // Hardware monitor: the board's own sensor chip, reached through the
        // driver. The chip can be named without any readings, so each part
        // of the result is tested on its own.
        var (board, readings) = DriverData.Board();

        // Adds a subsection only when some reading has this kind, and formats each value with up
        // to three decimals, so 1.25 becomes "1.25 V".
        void Group(string title, SensorKind kind, string unit)
        {
            var xs = readings.Where(r => r.Kind == kind).ToList();
            if (xs.Count == 0) return;
            var s = root.Sub(title);
            foreach (var r in xs) s.Add(r.Label, $"{r.Value:0.###} {unit}");
        }

        // A named chip gates all monitor output, but readings may still be empty, which is
        // reported below.
        if (board is not null)
        {
            root.Add("Hardware monitor", board);
            Group("Voltage", SensorKind.Voltage, "V");
            Group("Temperatures", SensorKind.Temperature, "°C");
            Group("Fans", SensorKind.Fan, "RPM");

            var fanCurves = DriverData.FanCurves();
            if (fanCurves is { Count: > 0 })
            {
                var fans = root.Sub("Fan control");
                fans.Note("As the BIOS set them in the hardware monitor - TORMERO reads them and changes nothing.");
                foreach (var fc in fanCurves)
                {
                    // Parts are joined with " - ". For example, mode Auto, source CPU, points
                    // (40,30) and (70,100), and critical 90 give "Auto - follows CPU - 40 °C 30% -
                    // 70 °C 100%, full speed above 90 °C"; within the curve part the points are
                    // separated by ", ".
                    var parts = new List<string> { fc.Mode };
                    // The source is shown only when the curve has points to follow it with.
                    if (fc.Source is { } src && fc.Points.Count > 0) parts.Add($"follows {src}");
                    if (fc.Points.Count > 0)
                    {
                        var curve = string.Join(", ", fc.Points.Select(p => $"{p.TempC} °C {p.DutyPercent}%"));
                        parts.Add(curve + (fc.CriticalC is { } cc ? $", full speed above {cc} °C" : ""));
                    }
                    if (fc.FixedDuty is { } f) parts.Add($"{f}%");
                    if (fc.DutyNow is { } d) parts.Add($"running at {d}% now");
                    fans.Add(fc.Fan, string.Join(" - ", parts));
                }
            }
            if (!readings.Any())
                root.Note("The hardware monitor answered but reported no usable inputs.");
        }
        else
        {
            root.Note(DriverData.MissingNote(
                "Voltage rails, fan RPM and board temperatures",
                "No supported Super-I/O hardware monitor was found (Nuvoton NCT67xx and ITE IT87xx are decoded)."));
        }

        return root;
    }

    /// <summary>
    /// Picks the first PCI system device whose name has both "host" and "bridge" as the chipset,
    /// and the first one naming an ISA bridge or LPC as the southbridge. Because of the else, a
    /// device is checked as a southbridge only if it does not also qualify as the host bridge.
    /// </summary>
    private static void CollectChipset(Section root)
    {
        (string Name, string Pnp)? hb = null, sb = null;
        string? chipsetFamily = null;

        foreach (var d in Wmi.Query("SELECT Name, PNPDeviceID FROM Win32_PnPEntity WHERE PNPClass = 'System'"))
        {
            var pnp = Wmi.Str(d, "PNPDeviceID");
            var name = Wmi.Str(d, "Name");
            if (pnp is null || name is null) continue;
            if (!pnp.StartsWith("PCI", StringComparison.OrdinalIgnoreCase)) continue;

            // Retried on each device until one's DEV id is in the AMD table, so the first match
            // wins and later devices cannot change it.
            if (chipsetFamily is null)
                chipsetFamily = AmdChipsetFamily(PciIds(pnp).Dev);
            if (hb is null && name.Contains("host", StringComparison.OrdinalIgnoreCase) && name.Contains("bridge", StringComparison.OrdinalIgnoreCase))
                hb = (name, pnp);
            else if (sb is null && (name.Contains("ISA bridge", StringComparison.OrdinalIgnoreCase) || name.Contains("LPC", StringComparison.OrdinalIgnoreCase)))
                sb = (name, pnp);
        }

        void Emit(string label, (string Name, string Pnp)? dev)
        {
            if (dev is null) return;
            var (ven, devId, rev) = PciIds(dev.Value.Pnp);
            root.Add(label + " vendor", PciVendor(ven));
            var model = dev.Value.Name;
            // AMD names these devices only generically, so the chipset row becomes "Ryzen SoC".
            // The southbridge row uses the family found above, or keeps the generic name when none
            // was found.
            if (ven == "1022" && model.StartsWith("PCI standard", StringComparison.OrdinalIgnoreCase))
                model = label == "Chipset" ? "Ryzen SoC" : chipsetFamily ?? model;
            root.Add(label + " model", model);
            if (rev is not null) root.Add(label + " revision", rev);
            // Written as, for example, "VEN_1022&DEV_43EB".
            if (ven is not null && devId is not null) root.Add(label + " PCI id", "VEN_" + ven + "&DEV_" + devId);
        }

        Emit("Chipset", hb);
        Emit("Southbridge", sb);
    }

    // AMD reports the southbridge as a generic "PCI standard" device. The
    // PCI device id is what names the actual part.
    private static string? AmdChipsetFamily(string? dev) => dev switch
    {
        "57AD" or "57A3" or "57A4" => "X570",
        "43E9" or "43EA" or "43EB" or "43EE" => "B550 / A520",
        "43C6" or "43C7" or "43C8" or "43D5" => "X470 / B450",
        "43B4" or "43B9" or "43BB" or "43B5" or "43B0" => "X370 / B350 / A320",
        "43F4" or "43F6" or "43F7" or "43F5" => "X670 / B650 / A620",
        _ => null,
    };

    /// <summary>
    /// Pulls the hex digits after VEN_, DEV_ and REV_ and uppercases them; each is null if absent.
    /// For example, "PCI\VEN_1022&amp;DEV_43eb&amp;REV_00" gives ("1022", "43EB", "00").
    /// </summary>
    private static (string? Ven, string? Dev, string? Rev) PciIds(string pnp)
    {
        string? Id(string key)
        {
            var m = System.Text.RegularExpressions.Regex.Match(pnp, key + "_([0-9A-Fa-f]+)");
            return m.Success ? m.Groups[1].Value.ToUpperInvariant() : null;
        }

        return (Id("VEN"), Id("DEV"), Id("REV"));
    }

    /// <summary>
    /// Ids outside this table are shown raw with a 0x prefix, such as "0x1B4B".
    /// </summary>
    private static string? PciVendor(string? ven) => ven switch
    {
        null => null,
        "8086" => "Intel",
        "1022" => "AMD",
        "1002" => "AMD/ATI",
        "10DE" => "NVIDIA",
        "1106" => "VIA",
        "1039" => "SiS",
        "1B21" => "ASMedia",
        _ => "0x" + ven,
    };

    /// <summary>
    /// The counter n does two jobs: it names slots that lack a designation ("Slot 0", "Slot 1"…)
    /// and it detects an empty result. The slots section is attached even when empty, carrying only
    /// the note.
    /// </summary>
    private static void CollectSlots(Section root)
    {
        var slots = new Section("Expansion slots");
        int n = 0;
        foreach (var b in Wmi.Query("SELECT * FROM Win32_SystemSlot"))
        {
            var des = Wmi.Str(b, "SlotDesignation");
            var s = slots.Sub(string.IsNullOrEmpty(des) ? $"Slot {n}" : des!);
            s.Add("Designation", des);
            // Unmapped connector codes return null, so the WMI Description is used instead.
            s.Add("Type", SlotType(Wmi.U32(b, "ConnectorType")) ?? Wmi.Str(b, "Description"));
            s.Add("Usage", Usage(Wmi.U32(b, "CurrentUsage")));
            // Codes 0 to 4 are bus widths in bits, 5 to 11 are lane counts, and anything else
            // yields null.
            s.Add("Data width", Wmi.U32(b, "MaxDataWidth") switch
            {
                0 => "8-bit", 1 => "16-bit", 2 => "32-bit", 3 => "64-bit", 4 => "128-bit",
                5 => "x1", 6 => "x2", 7 => "x4", 8 => "x8", 9 => "x12", 10 => "x16", 11 => "x32",
                _ => null,
            });
            // The textual SlotNumber is preferred, with the numeric Number as the fallback.
            s.Add("Number", Wmi.Str(b, "SlotNumber") ?? Wmi.U32(b, "Number")?.ToString());
            var flags = new List<string>();
            if (Wmi.Bool(b, "VccMixedVoltageSupport") == true) flags.Add("mixed voltage");
            foreach (var v in Wmi.StrArray(b, "VoltageSupport") ?? Array.Empty<string>()) flags.Add(v);
            if (Wmi.Bool(b, "SupportsHotPlug") == true) flags.Add("hot-plug");
            if (Wmi.Bool(b, "PMESignal") == true) flags.Add("PME");
            if (Wmi.Bool(b, "SMBusSupport") == true) flags.Add("SMBus");
            if (flags.Count > 0) s.Add("Characteristics", string.Join(", ", flags));
            // A present value becomes "True" or "False"; an absent one stays null.
            s.Add("Shared", Wmi.Bool(b, "Shared")?.ToString());
            n++;
        }
        if (n == 0) slots.Note("The firmware reports no expansion slots (SMBIOS type 9). Common on virtual machines and laptops.");
        root.Sections.Add(slots);
    }

    private static string? Usage(uint? code) => code switch
    {
        3 => "Available", 4 => "In use", 2 => "Unknown", 1 => "Other", _ => null,
    };

    /// <summary>
    /// Only the codes listed here are named; every other code returns null.
    /// </summary>
    private static string? SlotType(uint? code) => code switch
    {
        22 => "PCI", 23 => "PCI-X", 25 => "AGP", 26 => "AGP 2x", 27 => "AGP 4x",
        44 => "PCI Express", 45 => "PCI Express x1", 46 => "PCI Express x2",
        47 => "PCI Express x4", 48 => "PCI Express x8", 49 => "PCI Express x16",
        50 => "PCI Express Gen 2", 51 => "PCI Express Gen 2 x1",
        52 => "PCI Express Gen 2 x2", 53 => "PCI Express Gen 2 x4",
        54 => "PCI Express Gen 2 x8", 55 => "PCI Express Gen 2 x16",
        56 => "PCI Express Gen 3", 57 => "PCI Express Gen 3 x1",
        58 => "PCI Express Gen 3 x2", 59 => "PCI Express Gen 3 x4",
        60 => "PCI Express Gen 3 x8", 61 => "PCI Express Gen 3 x16",
        62 => "PCI Express Gen 4", 63 => "PCI Express Gen 4 x1",
        64 => "PCI Express Gen 4 x2", 65 => "PCI Express Gen 4 x4",
        66 => "PCI Express Gen 4 x8", 67 => "PCI Express Gen 4 x16",
        68 => "PCI Express Gen 5", 69 => "PCI Express Gen 5 x1",
        70 => "PCI Express Gen 5 x2", 71 => "PCI Express Gen 5 x4",
        72 => "PCI Express Gen 5 x8", 73 => "PCI Express Gen 5 x16",
        _ => null,
    };
}
