/*
 * Builds the "Peripherals" section. It first loads signed-driver details keyed by PnP device id,
 * then adds keyboards, pointing devices, camera or imaging entities, USB entities not already
 * covered, and printer queues with their configuration. AddDevice is the shared tail for device
 * rows: it derives the connection type from the PnP id prefix and a VID:PID pair via UsbIds, and
 * attaches the matching driver details. LayoutName turns a keyboard layout id into readable text
 * through the registry.
 */
using System.Management;
using System.Text.RegularExpressions;

namespace Tormero.Core.Collectors;

/// <summary>
/// Keyboard, pointing devices, cameras and USB-attached things, each with its manufacturer,
/// connection and driver where the system will tell us.
/// </summary>
public sealed class PeripheralsCollector : ICollector
{
    public string Title => "Peripherals";

    public Section Collect()
    {
        var sec = new Section(Title);
        // Keys ignore case, so a device's PNPDeviceID finds its driver row even when the casing
        // differs.
        var drivers = new Dictionary<string, (string? Version, string? Date, string? Provider, string? Inf, string? Manufacturer)>(
            StringComparer.OrdinalIgnoreCase);
        // If the driver query fails, the map stays empty and devices simply get no Driver
        // sub-section.
        try
        {
            foreach (ManagementObject d in Wmi.Query(
                "SELECT DeviceID, DriverVersion, DriverDate, DriverProviderName, InfName, Manufacturer FROM Win32_PnPSignedDriver"))
            {
                string? id = Wmi.Str(d, "DeviceID");
                // Rows without a DeviceID are skipped. A repeated id keeps the last row.
                if (id != null) drivers[id] = (Wmi.Str(d, "DriverVersion"),
                    Wmi.Date(d, "DriverDate")?.ToString("yyyy-MM-dd"),
                    Wmi.Str(d, "DriverProviderName"), Wmi.Str(d, "InfName"), Wmi.Str(d, "Manufacturer"));
            }
        }
        catch { }

        foreach (ManagementObject kb in Wmi.Query("SELECT * FROM Win32_Keyboard"))
        {
            Section s = sec.Sub("Keyboard");
            s.Add("Name", Wmi.Str(kb, "Name") ?? Wmi.Str(kb, "Description"));
            s.Add("Layout", LayoutName(Wmi.Str(kb, "Layout")));
            AddDevice(s, Wmi.Str(kb, "PNPDeviceID"), drivers);
        }

        foreach (ManagementObject p in Wmi.Query("SELECT * FROM Win32_PointingDevice"))
        {
            Section s = sec.Sub("Pointing device");
            s.Add("Name", Wmi.Str(p, "Name") ?? Wmi.Str(p, "Description"));
            s.Add("Manufacturer", Wmi.Str(p, "Manufacturer"));
            // Only a positive button count is shown. Zero or a missing value gives null.
            s.Add("Buttons", Wmi.U32(p, "NumberOfButtons") is > 0 and var b ? b.ToString() : null);
            AddDevice(s, Wmi.Str(p, "PNPDeviceID"), drivers);
        }

        // Cameras - no WMI class says "camera"; classic Windows gear identifies as Camera or Image.
        foreach (ManagementObject d in Wmi.Query(
            "SELECT Name, PNPDeviceID, PNPClass, Manufacturer FROM Win32_PnPEntity WHERE PNPClass = 'Camera' OR PNPClass = 'Image'"))
        {
            Section s = sec.Sub("Camera / imaging");
            s.Add("Name", Wmi.Str(d, "Name"));
            s.Add("Manufacturer", Wmi.Str(d, "Manufacturer"));
            AddDevice(s, Wmi.Str(d, "PNPDeviceID"), drivers);
        }

        // USB: PnP entities whose id carries a vendor id.
        var usb = new Section("USB devices");
        // WQL treats backslash as an escape, so the verbatim doubled backslash matches ids
        // starting with a literal "USB\VID".
        foreach (ManagementObject d in Wmi.Query(
            @"SELECT Name, PNPDeviceID, PNPClass, Manufacturer, Status FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB\\VID%'"))
        {
            string cls = Wmi.Str(d, "PNPClass") ?? "";
            string name = Wmi.Str(d, "Name") ?? "";
            // Hubs are infrastructure, not peripherals: people don't read those out.
            if (cls == "USB" && (name.Contains("Hub", StringComparison.OrdinalIgnoreCase) || name.Contains("Composite", StringComparison.OrdinalIgnoreCase))) continue;
            // Devices in these classes are skipped, since keyboards, pointers and cameras were
            // reported earlier; every HIDClass device is dropped as well.
            if (cls is "Camera" or "Image" or "Keyboard" or "Mouse" or "HIDClass") continue; // already above
            Section s = usb.Sub(name.Length > 0 ? name : "USB device");
            s.Add("Class", cls.Length > 0 ? cls : null);
            s.Add("Manufacturer", Wmi.Str(d, "Manufacturer"));
            string? status = Wmi.Str(d, "Status");
            // A status is listed only when it is present and not "OK", so healthy devices show no
            // Status line.
            if (status != null && status != "OK") s.Add("Status", status);
            AddDevice(s, Wmi.Str(d, "PNPDeviceID"), drivers);
        }
        if (!usb.IsEmpty) sec.Sections.Add(usb);

        // Printers - the queues themselves (network printers too, since they show here).
        var prn = new Section("Printers");
        foreach (ManagementObject p in Wmi.Query("SELECT * FROM Win32_Printer"))
        {
            string name = Wmi.Str(p, "Name") ?? "Printer";
            // The default printer is marked in its section title, not as a separate field.
            Section s = prn.Sub(name + (Wmi.Bool(p, "Default") == true ? " (default)" : ""));
            s.Add("Port", Wmi.Str(p, "PortName"));
            s.Add("Driver", Wmi.Str(p, "DriverName"));
            s.Add("Print processor", Wmi.Str(p, "PrintProcessor"));
            s.Add("Location", Wmi.Str(p, "Location"));
            // Known PrinterStatus codes get words. Unknown or missing codes fall back to the
            // Status text.
            s.Add("Status", Wmi.U32(p, "PrinterStatus") is uint ps ? ps switch { 1 => "Other", 2 => "Unknown", 3 => "Idle",
                4 => "Printing", 5 => "Warming up", 6 => "Stopped printing", 7 => "Offline", _ => Wmi.Str(p, "Status") } : Wmi.Str(p, "Status"));
            s.Add("Priority", Wmi.U32(p, "Priority") is uint pr ? pr.ToString() : null);
            // Both resolutions must be between 1 and 99999, otherwise no Resolution line is added.
            if (Wmi.U32(p, "HorizontalResolution") is uint res && res > 0 && res < 100000 && Wmi.U32(p, "VerticalResolution") is uint vres && vres > 0 && vres < 100000)
                s.Add("Resolution", $"{res} x {vres} dpi");
            s.Add("Network / shared", (Wmi.Bool(p, "Network") == true ? "network" : "local") + (Wmi.Bool(p, "Shared") == true ? ", shared" : ""));
            if (Wmi.Bool(p, "WorkOffline") == true) s.Add("Work offline", "Yes");
            // Configuration (duplex, colour, paper) lives in a sibling class keyed by name
            foreach (ManagementObject c in Wmi.Query($"SELECT Duplex, Color, PaperSize, Orientation FROM Win32_PrinterConfiguration WHERE Name = '{name.Replace("\\", "\\\\").Replace("'", "\\'")}'"))
            {
                s.Add("Duplex", Wmi.Bool(c, "Duplex") == true ? "On" : "Off");
                // Color code 2 means colour. Any other value, including missing, is reported as
                // Monochrome.
                s.Add("Print quality", (Wmi.U32(c, "Color") == 2u ? "Colour" : "Monochrome") + (Wmi.U32(p, "HorizontalResolution") is > 0 and < 100000 ? $", {Wmi.U32(p, "HorizontalResolution")} dpi" : ""));
                s.Add("Paper", Wmi.Str(c, "PaperSize") is string paper ? paper + (Wmi.U32(c, "Orientation") == 2u ? ", landscape" : "") : null);
                break;
            }
        }
        if (!prn.IsEmpty) sec.Sections.Add(prn);

        return sec;
    }

    /// <summary>
    /// Returns null for an empty id. It falls back to the raw id when the key is missing, "Layout
    /// Text" is not a string, or the registry throws.
    /// </summary>
    private static string? LayoutName(string? layoutId)
    {
        // 00000409 -> "United States - English". Id is the hex KLID; readable names live in the registry.
        if (string.IsNullOrEmpty(layoutId)) return null;
        try
        {
            using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Keyboard Layouts\" + layoutId);
            return key?.GetValue("Layout Text") as string ?? layoutId;
        }
        catch { return layoutId; }
    }

    /// <summary>
    /// Takes the first VID_xxxx&amp;PID_xxxx match and upper-cases both parts, e.g.
    /// "USB\VID_abcd&amp;PID_12ef\7" gives ("ABCD", "12EF"). Without a match it returns (null,
    /// null).
    /// </summary>
    private static (string? vid, string? pid) UsbIds(string pnpId)
    {
        var m = Regex.Match(pnpId, "VID_([0-9A-Fa-f]{4})&PID_([0-9A-Fa-f]{4})");
        return m.Success ? (m.Groups[1].Value.ToUpperInvariant(), m.Groups[2].Value.ToUpperInvariant()) : (null, null);
    }

    private static void AddDevice(Section sec, string? pnp,
        Dictionary<string, (string? Version, string? Date, string? Provider, string? Inf, string? Manufacturer)> drivers)
    {
        if (pnp == null) return;
        // The text before the first backslash picks the connection. Known prefixes are renamed and
        // others pass through unchanged, e.g. "SWD" stays "SWD".
        sec.Add("Connection", pnp.Split('\\')[0] switch
        {
            "USB" => "USB", "HID" => "HID", "ACPI" => "Built-in (ACPI)", "BTHENUM" or "BTHLE" => "Bluetooth", "PCI" => "PCI", var x => x,
        });
        (string? vid, string? pid) = UsbIds(pnp);
        // vid is set only on a regex match, in which case pid is set too.
        if (vid != null) sec.Add("USB id", vid + ":" + pid);
        // Driver details appear only when the signed-driver map holds this exact id (case
        // ignored).
        if (drivers.TryGetValue(pnp, out var d))
        {
            Section driver = sec.Sub("Driver");
            driver.Add("Provider", d.Provider);
            driver.Add("Version", d.Version);
            driver.Add("Date", d.Date);
            driver.Add("INF", d.Inf);
        }
    }
}
