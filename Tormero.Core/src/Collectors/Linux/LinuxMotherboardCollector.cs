using Tormero.Core.Sensors;

namespace Tormero.Core.Collectors.Linux;

/// <summary>
/// Board and firmware identity from DMI (BIOS/type 2/type 3), chipset identity from the
/// host bridge and LPC bridge in pci.ids, and live fan/temperature/voltage readings from
/// every hwmon device the kernel has exposed.
/// </summary>
public sealed class LinuxMotherboardCollector : ICollector
{
    public string Title => "Motherboard";

    public Section Collect()
    {
        var root = new Section(Title);

        root.Add("Manufacturer", Fs.Text("/sys/class/dmi/id/board_vendor"));
        root.Add("Model", Fs.Text("/sys/class/dmi/id/board_name"));
        root.Add("Version", Fs.Text("/sys/class/dmi/id/board_version"));
        // Product name is appended only when the vendor is readable; Trim drops the trailing space
        // if the product is missing.
        root.Add("System", Fs.Text("/sys/class/dmi/id/sys_vendor") is { } sv
            ? (sv + " " + Fs.Text("/sys/class/dmi/id/product_name")).Trim() : null);
        root.Add("Chassis", Smbios.ChassisType(Fs.Text("/sys/class/dmi/id/chassis_type")));

        var bios = root.Sub("BIOS");
        bios.Add("Vendor", Fs.Text("/sys/class/dmi/id/bios_vendor"));
        bios.Add("Version", Fs.Text("/sys/class/dmi/id/bios_version"));
        bios.Add("Date", Fs.Text("/sys/class/dmi/id/bios_date"));
        bios.Add("Release", Fs.Text("/sys/class/dmi/id/bios_release"));
        // UEFI is inferred only from /sys/firmware/efi existing; any other boot shows as legacy
        // BIOS.
        bios.Add("Firmware type", Directory.Exists("/sys/firmware/efi") ? "UEFI" : "BIOS (legacy)");
        if (bios.IsEmpty) root.Sections.Remove(bios);

        // Chipset: the host bridge (class 0x0600) names the chipset; the LPC bridge
        // (class 0x0601) is the southbridge/PCH.
        var pci = Pci.Devices();
        // Class strings are matched by prefix, so the programming-interface byte after 0x0600 or
        // 0x0601 makes no difference; the first match wins.
        var hostBridge = pci.FirstOrDefault(d => d.Class.StartsWith("0x0600"));
        var lpc = pci.FirstOrDefault(d => d.Class.StartsWith("0x0601"));
        if (hostBridge is not null) root.Add("Chipset", hostBridge.Name);
        if (lpc is not null) root.Add("Southbridge / LPC", lpc.Name);

        var structs = Smbios.Read();
        if (structs is not null)
        {
            var slots = root.Sub("Expansion slots");
            // SMBIOS type 9 structures are system slots; offset 4 holds the designation string.
            foreach (var s in structs.Where(s => s.Type == 9))
            {
                var slot = slots.Sub(s.Str(4) ?? "Slot");
                slot.Add("Type", Smbios.SlotType(s.Byte(5)));
                slot.Add("Data width", Smbios.SlotWidth(s.Byte(6)));
                // Only usage codes 3 and 4 are named; every other code shows as "Unknown".
                slot.Add("Usage", s.Byte(7) switch { 3 => "Available", 4 => "In use", _ => "Unknown" });
            }
            if (slots.IsEmpty) root.Sections.Remove(slots);
        }

        // hwmon: the live part. Group by kind so the rows read like the Windows page.
        var hw = Hwmon.Read();
        if (hw.Count > 0)
        {
            // The device list is deduplicated because each device reports many readings.
            root.Add("Hardware monitors", string.Join(", ", hw.Select(h => h.ProviderDevice).Distinct()));
            var groups = new (string Title, SensorKind Kind, string Unit)[]
            {
                ("Voltage", SensorKind.Voltage, "V"),
                ("Temperatures", SensorKind.Temperature, "°C"),
                ("Fans", SensorKind.Fan, "RPM")
            };
            // Groups appear in this fixed order, and a kind with no readings gets no section.
            foreach (var g in groups)
            {
                var rows = hw.Where(h => h.Reading.Kind == g.Kind).ToList();
                if (rows.Count == 0) continue;
                var sec = root.Sub(g.Title);
                foreach (var row in rows)
                    sec.Add($"{row.Reading.Label} ({row.ProviderDevice})", $"{row.Reading.Value:0.###} {g.Unit}");
            }
        }
        else
        {
            root.Note("No hwmon sensors are exposed (no Super-I/O driver loaded, or a virtual machine).");
        }
        return root;
    }
}
