/*
 * Builds the RAM section from /proc/meminfo totals and, when SMBIOS structures can be read, adds
 * slot counts and per-module rows from type 16 and type 17 structures. Collect parses meminfo once
 * into a key/value map and converts values to bytes through a local helper. When Smbios.Read
 * returns null, a note replaces the module detail.
 */
namespace Tormero.Core.Collectors.Linux;

/// <summary>
/// Memory from /proc/meminfo (totals, swap) plus SMBIOS Memory Device structures for
/// the per-module detail — speed, type, manufacturer and part numbers — which Windows
/// surfaces from SMBIOS too.
/// </summary>
public sealed class LinuxMemoryCollector : ICollector
{
    public string Title => "RAM";

    public Section Collect()
    {
        var root = new Section(Title);
        var mi = Fs.KeyValues("/proc/meminfo", ':');
        // Strips the " kB" suffix and multiplies by 1024, so "MemTotal: 2048 kB" gives 2097152
        // bytes; a missing or unparsable key yields 0, which the rows below treat as unknown.
        long Kb(string k) => mi.TryGetValue(k, out string? v) && long.TryParse(v.Replace(" kB", ""), out long n) ? n * 1024 : 0;

        long total = Kb("MemTotal");
        long available = Kb("MemAvailable");
        long free = Kb("MemFree");
        // Without MemAvailable, free plus buffers plus page cache stands in as the available
        // estimate.
        if (available == 0) available = free + Kb("Buffers") + Kb("Cached"); // legacy kernels

        root.Add("Total physical", total > 0 ? Fs.Bytes(total) : null);
        root.Add("Available", available > 0 ? Fs.Bytes(available) : null);
        // Used share is (total - available) / total, e.g. 16 GB total with 4 GB available gives
        // "75 %".
        if (total > 0 && available > 0) root.Add("In use", $"{100.0 * (total - available) / total:0} %");
        root.Add("Buffers / cache", (Kb("Buffers") + Kb("Cached")) is > 0 and { } nc ? Fs.Bytes(nc) : null);
        // Swap always gets a row, showing "none" when SwapTotal is 0 or absent.
        root.Add("Swap", Kb("SwapTotal") is > 0 and { } st ? $"{Fs.Bytes(st)}, {Fs.Bytes(st - Kb("SwapFree"))} in use" : "none");
        root.Add("Huge pages", mi.GetValueOrDefault("HugePages_Total") is { } hp and not "0" ? $"{hp} x {mi.GetValueOrDefault("Hugepagesize")}" : null);

        // Per-module detail needs SMBIOS type 17, which sysfs makes readable as root-only
        // while the rest works unprivileged.
        var structs = Smbios.Read();
        if (structs is not null)
        {
            var arrays = structs.Where(s => s.Type == 16).ToList();
            var devices = structs.Where(s => s.Type == 17).ToList();
            if (arrays.Count > 0)
                root.Add("Total slots", arrays.Sum(a => a.Word(13)).ToString());
            // A zero size word marks an empty slot, so only populated devices count as used.
            var used = devices.Where(m => m.Word(12) != 0).ToList();
            root.Add("Used slots", used.Count.ToString());

            var modules = root.Sub("Modules (SMBIOS)");
            foreach (var m in devices)
            {
                int sizeMb = m.Word(12);
                if (sizeMb == 0) continue; // empty slot
                // A size word of 0x7FFF defers to the 31-bit value at offset 28; otherwise bit 15
                // means kilobytes, e.g. 0x8800 is 2048 KB, giving 2 MB.
                if (sizeMb == 0x7FFF) sizeMb = (int)m.DWord(28) & 0x7FFFFFFF; // extended size in MB
                else if ((sizeMb & 0x8000) != 0) sizeMb = (sizeMb & 0x7FFF) / 1024; // bit-15 set = KB

                var mod = modules.Sub(m.Str(16) ?? "Slot");
                mod.Add("Capacity", $"{sizeMb:N0} MB");
                mod.Add("Type", Smbios.MemoryType(m.Byte(18)));
                mod.Add("Form factor", Smbios.FormFactor(m.Byte(14)));
                // Length checks keep reads within the structure's formatted area for fields that
                // shorter structures lack.
                mod.Add("Configured speed", m.Length > 32 && m.Word(32) > 0 ? $"{m.Word(32)} MT/s" : null);
                mod.Add("Rated speed", m.Length > 21 && m.Word(21) > 0 ? $"{m.Word(21)} MT/s" : null);
                mod.Add("Manufacturer", m.Str(23));
                mod.Add("Part number", m.Str(26));
                mod.Add("Bank", m.Str(17));
                int dataWidth = m.Word(10);
                // Both 0 and 0xFFFF are treated as no width reported.
                mod.Add("Data width", dataWidth > 0 && dataWidth != 0xFFFF ? $"{dataWidth}-bit" : null);
                mod.Add("Voltage", m.Length > 39 && m.Word(38) > 0 ? $"{m.Word(38) / 1000.0:0.##} V" : null);
            }
            // Drops the Modules heading when every slot was empty.
            if (modules.IsEmpty) root.Sections.Remove(modules);
        }
        else
        {
            root.Note("Per-module details (SMBIOS type 17) need root to read /sys/firmware/dmi/tables/DMI.");
        }
        return root;
    }
}
