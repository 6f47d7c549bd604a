using System.Management;
using System.Text.RegularExpressions;
using Tormero.Core.Sensors.Gpu;

namespace Tormero.Core.Collectors;

/// <summary>
/// Display adapters and monitors.
/// </summary>
public sealed class GraphicsCollector : ICollector
{
    public string Title => "Graphics";

    public Section Collect()
    {
        var root = new Section(Title);

        // Displays read from EDID, which carries details Win32_DesktopMonitor lacks,
        // such as a display's diagonal size in inches.
        var displays = DisplayInfo.Read();

        if (displays.Count > 0)
        {
            int monitorIndex = 0;
            foreach (var m in displays)
            {
                // Counting from 1 gives the first display the label "Monitor 1".
                monitorIndex++;
                var mon = root.Sub($"Monitor {monitorIndex}");
                mon.Add("Name", (m.FriendlyName ?? "Generic monitor") +
                    (m.AdapterName != null ? " on " + m.AdapterName : ""));
                if (m.Manufacturer != null)
                    mon.Add("EDID id", m.Manufacturer + m.ProductCode);
                if (m.DiagonalInches != null)
                    mon.Add("Size", $"{m.DiagonalInches:0.#}\"");
                if (m.YearOfManufacture != null)
                    mon.Add("Manufactured", $"{m.YearOfManufacture}");
                if (m.Width > 0)
                    mon.Add("Current resolution", $"{m.Width}x{m.Height}");
                if (m.WorkWidth is > 0)
                    mon.Add("Work resolution", $"{m.WorkWidth}x{m.WorkHeight}");
                // The position is only shown when there is more than one display, since a single
                // display always sits at the origin of its own desktop.
                mon.Add("Role", displays.Count <= 1
                    ? "Single display"
                    : (m.Primary ? "Extended, primary" : "Extended, secondary") +
                      $", at ({m.PosX}, {m.PosY})");
                if (m.BitsPerPixel > 0)
                    mon.Add("Colour depth", $"{m.BitsPerPixel} bits per pixel");
                // Values of 0 and 1 both stand for the hardware default rather than a real rate,
                // so only rates above 1 are shown.
                if (m.RefreshHz > 1)
                    mon.Add("Refresh rate", $"{m.RefreshHz} Hz");
                mon.Add("Device", m.DeviceName);
            }
        }
        else
        {
            // No displays enumerated: fall back to the WMI monitor list.
            foreach (var obj in Wmi.Query("SELECT * FROM Win32_DesktopMonitor", @"root\cimv2"))
            {
                // Entries with no name are skipped, so a bare WMI row never makes an empty
                // "Monitor" section.
                string? name = Wmi.Str(obj, "Name");
                if (name == null) continue;
                var mon = root.Sub("Monitor");
                mon.Add("Name", name);
                mon.Add("Screen", Wmi.U32(obj, "ScreenWidth") is uint w && Wmi.U32(obj, "ScreenHeight") is uint h
                    ? $"{w}x{h}" : null);
            }
        }

        foreach (var obj in Wmi.Query("SELECT * FROM Win32_VideoController", @"root\cimv2"))
        {
            var card = root.Sub(Wmi.Str(obj, "Name") ?? "Display adapter");
            string? pnp = Wmi.Str(obj, "PNPDeviceID");
            var adapter = DisplayInfo.AdapterDetailsFor(pnp);

            card.Add("Manufacturer", Wmi.Str(obj, "AdapterCompatibility"));
            card.Add("Processor", Wmi.Str(obj, "VideoProcessor") ?? adapter?.Chip);

            // The subvendor in the PCI id is the board partner that built the card.
            var (ven, dev, sub, rev) = PciIds(pnp);
            if (ven != null) card.Add("Device ID", ven + "-" + dev);
            card.Add("Revision", rev);
            if (sub != null)
            {
                string? maker = PciVendorName(sub);
                card.Add("Subvendor", maker != null ? $"{maker} ({sub})" : sub);
            }

            // Any PCI device id is labelled PCI Express; the id alone cannot tell plain PCI apart.
            card.Add("Bus", pnp != null && pnp.StartsWith("PCI", System.StringComparison.OrdinalIgnoreCase)
                ? "PCI Express"
                : null);

            // Win32_VideoController.AdapterRAM is a 32-bit field, so the adapter's own
            // memory size is preferred and AdapterRAM is only the fallback.
            ulong? memory = adapter?.MemoryBytes;
            // AdapterRAM tops out near 4 GB, so a card with 8 GB may read as about 4 GB here; that
            // is why it only stands in when the adapter gave no size.
            if (memory == null && Wmi.U32(obj, "AdapterRAM") is uint reported && reported > 0)
                memory = reported;
            // Integer division to whole megabytes, so 4294967295 bytes shows as "4,095 MB".
            card.Add("Memory", memory is > 0 ? $"{memory.Value / (1024 * 1024):N0} MB" : null);

            card.Add("BIOS version", adapter?.Bios is { } bios
                ? System.Text.RegularExpressions.Regex.Replace(bios, @"^Version\s*", "")
                : null);
            card.Add("DAC", adapter?.Dac);
            card.Add("Current mode", VideoMode(Wmi.Str(obj, "VideoModeDescription")));
            if (Wmi.U32(obj, "CurrentHorizontalResolution") is uint cw &&
                Wmi.U32(obj, "CurrentVerticalResolution") is uint ch && cw > 0 && ch > 0)
            {
                card.Add("Resolution", $"{cw}x{ch}" +
                    (Wmi.U32(obj, "CurrentRefreshRate") is uint cr && cr > 0 ? $" @ {cr} Hz" : ""));
            }
            card.Add("Driver version", Wmi.Str(obj, "DriverVersion"));
            card.Add("Driver date", Wmi.Date(obj, "DriverDate")?.ToString("yyyy-MM-dd"));
        }

        CollectLiveGpu(root);
        return root;
    }

    /// <summary>
    /// Windows reports the current mode as a colour count, so 16777216 arrives as
    /// "1920 x 1080 x 16777216 colours"; this turns the count into a bit depth.
    /// Left untouched when the text does not match that shape.
    /// </summary>
    private static string? VideoMode(string? s)
    {
        if (s == null) return null;

        var match = Regex.Match(s, @"^(\d+)\s*x\s*(\d+)\s*x\s*(\d+)\s*colou?rs?$",
                                RegexOptions.IgnoreCase);
        // Any text that does not match, or a count too large for ulong, is handed back as it came.
        if (!match.Success || !ulong.TryParse(match.Groups[3].Value, out ulong colours))
            return s;

        int bits = 0;
        // Counts the halvings down to 1, which is floor(log2). 16777216 gives 24 bits and 65536
        // gives 16; a count that is not a power of two rounds down.
        for (ulong c = colours; c > 1; c >>= 1) bits++;

        return $"{match.Groups[1].Value} x {match.Groups[2].Value}, {bits}-bit colour";
    }

    /// <summary>
    /// Splits a PCI id out of Windows' device id, which looks like
    /// PCI\VEN_10DE&amp;DEV_2684&amp;SUBSYS_414319DA&amp;REV_A1\4&amp;...
    /// </summary>
    private static (string? Vendor, string? Device, string? Subsystem, string? Rev) PciIds(string? pnpDeviceId)
    {
        if (pnpDeviceId == null) return default;

        string? Field(string key, int len)
        {
            int i = pnpDeviceId.IndexOf(key, System.StringComparison.OrdinalIgnoreCase);
            // A key that is missing, or too close to the end of the id to hold its full width,
            // gives null instead of throwing.
            return i < 0 || i + key.Length + len > pnpDeviceId.Length
                ? null
                : pnpDeviceId.Substring(i + key.Length, len).ToUpperInvariant();
        }

        // SUBSYS carries the subdevice id first and the subvendor second.
        string? subId = Field("SUBSYS_", 8);
        // In SUBSYS_414319DA, characters 4 to 7 ("19DA") are the subvendor, the value that
        // PciVendorName looks up.
        return (Field("VEN_", 4), Field("DEV_", 4), subId?.Substring(4), Field("REV_", 2));
    }

    /// <summary>
    /// The make behind the common subvendor ids. Deliberately short: anything missing simply
    /// leaves the raw id standing on its own.
    /// </summary>
    private static string? PciVendorName(string id) => id switch
    {
        "1043" => "ASUS",
        "1458" => "Gigabyte",
        "1462" => "MSI",
        "196E" => "PNY",
        "19DA" => "Zotac",
        "3842" => "EVGA",
        "1569" => "Palit",
        "10DE" => "NVIDIA",
        "1002" => "AMD",
        "8086" => "Intel",
        "148C" => "PowerColor",
        "1DA2" => "Sapphire",
        "1849" => "ASRock",
        "1B4C" => "KFA2 / Galax",
        "7377" => "Colorful",
        "1682" => "XFX",
        "174B" => "PC Partner / Sapphire",
        "1092" => "Diamond",
        // OEM system makers.
        "17AA" => "Lenovo",
        "1028" => "Dell",
        "103C" => "HP",
        "1025" => "Acer",
        "1179" => "Toshiba",
        "144D" => "Samsung",
        "1414" => "Microsoft",
        // Laptop ODMs.
        "1D05" => "Tongfang",
        "1558" => "Clevo",
        _ => null,
    };

    /// <summary>
    /// Live readings from the GPU sensors: temperatures, loads, clocks, power, fans,
    /// core voltage and memory in use.
    /// </summary>
    private static void CollectLiveGpu(Section root)
    {
        // Gen 4, width 16 gives "PCI Express 4.0 x16". With no generation it gives "PCI Express
        // x16".
        static string Link(int? gen, int? width) =>
            $"PCI Express {(gen is > 0 ? gen + ".0 " : "")}x{width}";

        var live = new Section("Live readings");
        // A fault anywhere in sensor access becomes a note, so the other graphics details are
        // still reported.
        try
        {
            using var source = new GpuSensorSource();
            foreach (var s in source.ReadSnapshots())
            {
                var card = live.Sub(s.Name);
                card.Add("Source", s.Source);
                if (s.Architecture != null)
                    card.Add("Architecture", s.Architecture +
                             (s.ProcessNode != null ? " (" + s.ProcessNode + ")" : ""));

                // A card that is idling has negotiated a slower link on purpose, so the gap
                // between what it runs at now and what it can reach is worth showing.
                if (s.PcieWidth is > 0)
                {
                    string now = Link(s.PcieGen, s.PcieWidth);
                    // If no maximum width is reported, the current width is used, so only the
                    // generation can differ.
                    string? design = s.PcieMaxGen is > 0
                        ? Link(s.PcieMaxGen, s.PcieMaxWidth ?? s.PcieWidth)
                        : null;
                    // now[12..] drops the leading "PCI Express " (12 characters) from the current
                    // link, so "PCI Express 1.1 x16" reads as "1.1 x16". This depends on Link's
                    // fixed prefix.
                    card.Add("Bus interface", design is not null && design != now
                        ? $"{design} (now {now[12..]}, saving power)"
                        : now);
                }
                if (s.VbiosVersion is not null) card.Add("VBIOS", s.VbiosVersion);

                // The clock state table with the name of each level.
                if (s.PerformanceLevels.Count > 0)
                {
                    var states = card.Sub($"Performance levels ({s.PerformanceLevels.Count})");
                    foreach (var (name, coreMhz, memoryMhz) in s.PerformanceLevels)
                        states.Add(name, $"GPU {coreMhz:0} MHz, memory {memoryMhz:0} MHz");
                }

                if (s.TemperatureC != null)
                    card.Add("Temperature", $"{s.TemperatureC:0.#} °C");
                if (s.HotspotC != null)
                    card.Add("Hotspot", $"{s.HotspotC:0.#} °C");
                if (s.MemoryTempC != null)
                    card.Add("Memory temperature", $"{s.MemoryTempC:0.#} °C");
                if (s.LoadPercent != null)
                    card.Add("Load", $"{s.LoadPercent:0.#}%");
                if (s.MemoryControllerPercent != null)
                    card.Add("Memory controller", $"{s.MemoryControllerPercent:0.#}%");
                if (s.CoreClockMhz != null)
                    card.Add("Core clock", $"{s.CoreClockMhz:0} MHz");
                if (s.MemoryClockMhz != null)
                    card.Add("Memory clock", $"{s.MemoryClockMhz:0} MHz");
                if (s.PowerWatts != null)
                    card.Add("Power", $"{s.PowerWatts:0.#} W");
                if (s.FanPercent != null)
                    card.Add("Fan", $"{s.FanPercent:0}%");
                if (s.FanRpm != null)
                    card.Add("Fan speed", $"{s.FanRpm:0} RPM");
                if (s.VoltageMv != null)
                    card.Add("Core voltage", $"{s.VoltageMv:0} mV");
                if (s.MemoryUsedMb != null)
                    card.Add("VRAM in use", s.MemoryTotalMb is > 0
                        ? $"{s.MemoryUsedMb:n0} MB of {s.MemoryTotalMb:n0} MB"
                        : $"{s.MemoryUsedMb:n0} MB");
            }

            if (live.IsEmpty)
                live.Note("No GPU reported live values. " + source.Diagnostics);
            else
                live.Note(source.Diagnostics);
        }
        catch (System.Exception e)
        {
            live.Note("GPU sensors unavailable: " + e.Message);
        }

        // The live section is added even on failure, so the reason always shows in the report.
        root.Sections.Add(live);
    }
}
