/*
 * Lists PCI devices from sysfs, naming each one from lspci output when available and otherwise
 * from a vendor table plus raw ids. The list is built on the first call and kept in a static
 * field, so later calls return that same list without rescanning.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Tormero.Core.Collectors.Linux;

internal static class Pci
{
    private static List<Device>? s_cache;

    public static List<Device> Devices()
    {
        if (s_cache is not null) return s_cache;
        var list = new List<Device>();

        var names = new Dictionary<string, string>();
        string? lspci = Fs.Run("lspci", "-mm", 5000);
        if (lspci is not null)
        {
            foreach (string line in lspci.Split('\n', System.StringSplitOptions.RemoveEmptyEntries))
            {
                // Captures the slot, skips the class field, and joins the vendor and device fields
                // to form the name.
                var m = Regex.Match(line, "^(\\S+) \"([^\"]*)\" \"([^\"]*)\" \"([^\"]*)\"");
                if (m.Success) names[m.Groups[1].Value] = m.Groups[3].Value + " " + m.Groups[4].Value;
            }
        }

        foreach (string dir in Fs.Dirs("/sys/bus/pci/devices"))
        {
            string slot = Path.GetFileName(dir);
            string vendor = Fs.Text(Path.Combine(dir, "vendor")) ?? "0x0000";
            string device = Fs.Text(Path.Combine(dir, "device")) ?? "0x0000";
            string cls = Fs.Text(Path.Combine(dir, "class")) ?? "0x000000";
            // Sysfs slots carry a domain prefix that lspci -mm omits, so 0000:00:02.0 is looked up
            // as 00:02.0.
            string key = slot.Length > 5 ? slot[5..] : slot;
            string? name = names.GetValueOrDefault(key);
            // An unknown vendor 0x1234 with device 0xabcd becomes PCI device 1234:ABCD.
            name ??= VendorName(vendor) + " device " + vendor[2..].ToUpperInvariant() + ":" + device[2..].ToUpperInvariant();
            list.Add(new Device(slot, vendor, device, cls, name));
        }
        return s_cache = list;
    }

    private static string VendorName(string vendor) => vendor.ToLowerInvariant() switch
    {
        "0x8086" or "0x8087" => "Intel", "0x1022" => "AMD", "0x1002" => "AMD/ATI",
        "0x10de" => "NVIDIA", "0x10ec" => "Realtek", "0x14e4" => "Broadcom",
        "0x1b21" => "ASMedia", "0x144d" => "Samsung", "0x15b7" => "Western Digital",
        "0x1cc1" => "ADATA", "0x1987" => "Phison", "0x126f" => "Silicon Motion", "0x1106" => "VIA",
        "0x1af4" => "Red Hat (virtio)", "0x15ad" => "VMware", "0x1414" => "Microsoft",
        "0x80ee" => "VirtualBox", "0x1d6b" => "Linux Foundation",
        _ => "PCI",
    };

    public sealed record Device(string Slot, string Vendor, string DeviceId, string Class, string Name);
}
