/*
 * Builds the "RAM" report section from several sources, in a fixed order. It starts with Windows
 * memory totals, page files, slot counts and the installed modules from WMI. It then adds live
 * controller timings and SPD data supplied by DriverData. A "Memory" summary is assembled while
 * the modules are walked and is inserted at the front once the count is known. When the driver
 * supplies no timings or SPD, a note is added instead that explains why, using the CPU vendor or
 * the SMBus probe lines.
 */
using System.Text.RegularExpressions;
using Tormero.Core.Kernel;
using Tormero.Core.Licensing;
using Tormero.Core.Sensors;

namespace Tormero.Core.Collectors;

public sealed class MemoryCollector : ICollector
{
    public string Title => "RAM";

    public Section Collect()
    {
        var s = new Section(Title);

        // Only the first row is used; the break stops after one computer-system entry.
        foreach (var cs in Wmi.Query("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
        {
            s.Add("Total physical", Wmi.Bytes(Wmi.U64(cs, "TotalPhysicalMemory")));
            break;
        }
        foreach (var os in Wmi.Query("SELECT FreePhysicalMemory, TotalVisibleMemorySize, TotalVirtualMemorySize, FreeVirtualMemory FROM Win32_OperatingSystem"))
        {
            var free = Wmi.U64(os, "FreePhysicalMemory");
            var total = Wmi.U64(os, "TotalVisibleMemorySize");
            // Win32_OperatingSystem reports these sizes in kilobytes, hence the multiplication by
            // 1024; a null value stays null through the lifted arithmetic.
            if (free != null) s.Add("Available", Wmi.Bytes(free * 1024));
            // Usage comes from the visible total minus the free amount, e.g. total 16,000,000 KB
            // and free 4,000,000 KB give "75 %". The total > 0 check avoids dividing by zero.
            if (total != null && total > 0 && free != null)
                s.Add("In use", $"{100.0 * (total.Value - free.Value) / total.Value:0} %");

            var vTotal = Wmi.U64(os, "TotalVirtualMemorySize");
            var vFree = Wmi.U64(os, "FreeVirtualMemory");
            if (vTotal != null && vTotal > 0)
                s.Add("Commit limit (virtual)", Wmi.Bytes(vTotal * 1024) + (vFree != null ? $", {Wmi.Bytes(vFree * 1024)} free" : ""));
            break;
        }
        // Unlike the queries above there is no break here, so each page file gets its own line.
        foreach (var pf in Wmi.Query("SELECT Name, AllocatedBaseSize, CurrentUsage FROM Win32_PageFileUsage"))
            s.Add("Page file", $"{Wmi.Str(pf, "Name")}: {Wmi.U32(pf, "AllocatedBaseSize")} MB, {Wmi.U32(pf, "CurrentUsage")} MB in use");

        // used counts the Win32_PhysicalMemory rows below, and slots is taken from the first
        // memory array only; together they yield the free-slot figure.
        int used = 0;
        uint? slots = null;
        foreach (var arr in Wmi.Query("SELECT * FROM Win32_PhysicalMemoryArray"))
        {
            slots = Wmi.U32(arr, "MemoryDevices");
            s.Add("Total slots", slots?.ToString());
            // MaxCapacity is in kilobytes, so it is scaled by 1024 like the OS figures.
            s.Add("Max capacity", Wmi.Bytes(Wmi.U64(arr, "MaxCapacity") * 1024));
            break;
        }

        // A set, so modules sharing a channel letter count once toward the channel total.
        var channels = new HashSet<string>();
        uint? configuredMhz = null, ratedMhz = null;
        string? kind = null;
        var mods = s.Sub("Modules (SPD)");
        foreach (var m in Wmi.Query("SELECT * FROM Win32_PhysicalMemory"))
        {
            used++;
            // The ??= operators keep the first non-null value seen, so the summary reflects the
            // first module that reports each field.
            configuredMhz ??= Wmi.U32(m, "ConfiguredClockSpeed");
            ratedMhz ??= Wmi.U32(m, "Speed");
            // The SMBIOS type code is preferred; MemoryType is the fallback when it is null.
            kind ??= MemType(Wmi.U32(m, "SMBIOSMemoryType") ?? Wmi.U32(m, "MemoryType"));

            var locator = Wmi.Str(m, "DeviceLocator");
            var bank = Wmi.Str(m, "BankLabel");
            var ch = ChannelOf(locator, bank);
            if (ch != null) channels.Add(ch);

            // Falls back to a 1-based "Slot n" name from the running count when the module has no
            // locator.
            var mod = mods.Sub(locator ?? $"Slot {used}");
            mod.Add("Capacity", Wmi.Bytes(Wmi.U64(m, "Capacity")));
            mod.Add("Type", MemType(Wmi.U32(m, "SMBIOSMemoryType") ?? Wmi.U32(m, "MemoryType")));
            mod.Add("Configured speed", Wmi.Mhz(Wmi.U32(m, "ConfiguredClockSpeed")));
            mod.Add("Rated speed", Wmi.Mhz(Wmi.U32(m, "Speed")));
            mod.Add("Manufacturer", Wmi.Str(m, "Manufacturer"));
            mod.Add("Part number", Wmi.Str(m, "PartNumber"));
            mod.Add("Bank", Wmi.Str(m, "BankLabel"));
        }
        // Removes the "Modules (SPD)" subsection from s.Sections when no module was added to it.
        if (mods.IsEmpty) s.Sections.Remove(mods);

        s.Add("Used slots", used > 0 ? $"{used}" : null);
        // These guards keep the unsigned subtraction from wrapping, e.g. 4 slots and 2 used give
        // "2".
        if (slots is > 0 && used > 0 && (long)slots >= used)
            s.Add("Free slots", $"{(uint)slots - (uint)used}");

        if (used > 0)
        {
            var mem = new Section("Memory");
            mem.Add("Type", kind);
            // When no channel could be parsed, a single module still reads as "Single"; with more
            // modules the line is given null.
            mem.Add("Channels", channels.Count switch { 0 => used == 1 ? "Single" : null, 1 => "Single", 2 => "Dual", 3 => "Triple", 4 => "Quad", var n => $"{n}-channel" });
            if (configuredMhz is > 0)
                mem.Add("DRAM frequency", $"{configuredMhz / 2.0:0.#} MHz (DDR effective {configuredMhz} MT/s)");
            if (ratedMhz is > 0 && configuredMhz is > 0 && ratedMhz != configuredMhz)
                mem.Add("Profile", configuredMhz > ratedMhz ? $"Running above the JEDEC rating ({ratedMhz} MT/s) - XMP / EXPO or manual" : $"Running below the rated {ratedMhz} MT/s");
            // Inserted at index 0 so the summary precedes the subsections added earlier.
            s.Sections.Insert(0, mem);
        }

        // Live timings from the driver: the ones actually in force. The primary four, plus
        // (Pro) the secondaries that decide whether an overclock is stable and perform.
        var timings = DriverData.Timings();
        // A null list also fails this test and falls through to the explanatory note.
        if (timings?.Count > 0)
        {
            var tm = s.Sub("Live timings");
            // The primary timings are always listed; only the secondary group below depends on
            // this feature check.
            bool secondaries = Licensing.Licensing.Has(Feature.LiveMemoryTimings);
            foreach (var t in timings)
            {
                // Per-channel subsections are created only when there is more than one entry; a
                // single entry writes straight into "Live timings".
                var c = timings.Count > 1 ? tm.Sub($"Channel {t.Channel}") : tm;
                c.Add("Type", t.Type);
                c.Add("DRAM frequency", $"{t.Mhz:0.#} MHz ({t.Type}-{t.Mts:0})");
                c.Add("CAS# latency (CL)", $"{t.CL} clocks");
                c.Add("RAS# to CAS# delay (tRCD)", $"{t.Rcd} clocks" + (t.RcdWr != t.Rcd && t.RcdWr > 0 ? $" (write {t.RcdWr})" : ""));
                c.Add("RAS# precharge (tRP)", $"{t.Rp} clocks");
                c.Add("Cycle time (tRAS)", $"{t.Ras} clocks");
                c.Add("Bank cycle time (tRC)", $"{t.Rc} clocks");
                c.Add("Command rate (CR)", $"{t.CommandRate}T");
                if (secondaries)
                {
                    // Converts clocks to nanoseconds as clocks / MHz × 1000, e.g. 560 clocks at
                    // 3000 MHz give "187 ns".
                    c.Add("Refresh cycle (tRFC)", t.Rfc > 0 ? $"{t.Rfc} clocks ({t.Rfc / t.Mhz * 1000:0} ns)" : null);
                    c.Add("Refresh interval (tREFI)", t.Refi > 0 ? $"{t.Refi} clocks" : null);
                    c.Add("tRRD_S / tRRD_L / tFAW", t.Faw > 0 ? $"{t.Rrds} / {t.Rrdl} / {t.Faw}" : null);
                    c.Add("tWR / tCWL", t.Wr > 0 ? $"{t.Wr} / {t.Cwl}" : null);
                    c.Add("Gear-down mode", t.GearDown ? "On" : "Off");
                    c.Add("Power-down mode", t.PowerDown ? "On" : "Off");
                }
            }
            if (!secondaries)
                tm.Note("Secondary and tertiary timings (tRFC, tREFI, tRRD, tFAW, tWR, tCWL, gear-down) are part of TORMERO Pro.");
        }
        else
        {
            var cpu = CpuIdentity.Get();
            // A null CpuIdentity result counts as non-AMD, which selects the Intel wording below.
            bool amd = cpu?.Vendor.Contains("AMD", StringComparison.OrdinalIgnoreCase) ?? false;
            s.Note(DriverData.MissingNote("Live memory timings (the values in force)",
                amd ? "Live timings need driver v0.3.1 (memory-controller registers); the installed driver predates it."
                    : "Live timings are read from the AMD memory controller; Intel keeps them in memory-mapped registers the driver does not map."));
        }

        // SPD over SMBus, through the driver - what the modules themselves say.
        var (dimms, viaService) = DriverData.Dimms();
        if (dimms != null && dimms.Count > 0)
        {
            var sp = s.Sub("SPD");
            sp.Add("Modules read", dimms.Count + (viaService ? " (via sensor service)" : ""));
            // Slots are sorted and shown 1-based, so slot 0 appears as "Slot #1".
            foreach (var d in dimms.OrderBy(d => d.Slot))
            {
                var m = sp.Sub($"Slot #{d.Slot + 1}");
                m.Add("Type", d.Type + (d.ModuleType != null ? " " + d.ModuleType : ""));
                m.Add("Size", d.CapacityMb > 0 ? $"{d.CapacityMb:N0} MB" : null);
                m.Add("Organisation", d.Ranks > 0 ? $"{d.Ranks} rank{(d.Ranks > 1 ? "s" : "")}, x{d.DeviceWidth} devices, {d.BusWidth}-bit bus{(d.Ecc ? " + ECC" : "")}" : null);
                m.Add("Manufacturer", d.Manufacturer);
                // Omitted when the DRAM maker is missing or the same as the module maker, so no
                // name is repeated.
                m.Add("DRAM manufacturer", d.DramManufacturer != null && d.DramManufacturer != d.Manufacturer ? d.DramManufacturer : null);
                m.Add("Part number", d.PartNumber);
                m.Add("Revision", d.Revision);
                m.Add("Manufactured", d.ManufactureDate);
                m.Add("Max bandwidth", d.MaxMhz is > 0 ? d.Speed : null);
                m.Add("SPD extension", d.ProfileKind);
                m.Add("Temperature", d.TemperatureC is double tc ? $"{d.TemperatureC:0.#} °C" : null);
                if (d.Note != null) m.Note(d.Note);

                if (d.Jedec.Count > 0 || d.Profiles.Count > 0)
                {
                    var tSec = m.Sub("Timing table");
                    // JEDEC entries come first, then the extension profiles, each under its own
                    // name.
                    foreach (var t in d.Jedec.Concat(d.Profiles))
                    {
                        var x = tSec.Sub(t.Name);
                        x.Add("Frequency", $"{t.Mhz:0.#} MHz");
                        x.Add("CAS# latency", $"{t.Cl:0.#}");
                        x.Add("RAS# to CAS#", $"{t.Trcd}");
                        x.Add("RAS# precharge", $"{t.Trp}");
                        x.Add("tRAS", $"{t.Tras}");
                        x.Add("tRC", t.Trc > 0 ? $"{t.Trc}" : null);
                        x.Add("Voltage", t.Voltage is double v ? $"{v:0.000} V" : null);
                    }
                }
            }
        }
        else
        {
            // Say why, with the driver's own reason behind it rather than a bare "no host".
            var probe = DriverData.Probe(); // one fetch backs both signals below
            // Both prefixes begin with "spd ", which the [4..] slices below strip before display.
            var smbusLine = probe?.FirstOrDefault(l => l.StartsWith("spd SMBus:"));
            var missing = probe?.Where(l => l.StartsWith("spd 0x")).ToList() ?? [];
            // There are three cases: a host was found but no address answered (up to four failed
            // addresses are quoted), the probe reported no host, or no SMBus line exists at all.
            string why = smbusLine is not null && !smbusLine.Contains("no host")
                ? $"SPD could not be read: {smbusLine[4..]}; no module answered on any of {missing.Count} addresses" + (missing.Count > 0 ? $" ({string.Join("; ", missing.Select(l => l[4..]).Take(4))})." : ".")
                : smbusLine is not null
                    ? "SPD could not be read: no SMBus host controller was found (" + smbusLine[4..] + ")."
                    : "SPD could not be read: the SMBus probe did not run (see 'tormero smbus probe').";
            s.Note(DriverData.MissingNote($"The SPD's JEDEC / XMP tables and DIMM temperatures", why));
        }
        return s;
    }

    /// <summary>
    /// Tries the locator first and then the bank label, and returns the first channel letter or
    /// digit found, uppercased. For example, "ChannelB-DIMM1" gives "B", "DIMM_A1" gives "A", a
    /// bare "b2" gives "B", and no match gives null.
    /// </summary>
    private static string? ChannelOf(string? locator, string? bank)
    {
        foreach (var c in new[] { locator, bank })
        {
            if (string.IsNullOrEmpty(c)) continue;
            var m = Regex.Match(c, @"(?:CHANNEL|CH)\s*[_-]?\s*([A-Z0-9])", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value.ToUpperInvariant();
            m = Regex.Match(c, @"DIMM\s*[_-]?\s*([A-Z])\d", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value.ToUpperInvariant();
            // Many boards label a slot just "A1" / "B1"
            m = Regex.Match(c, @"^([A-Z])\d$", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value.ToUpperInvariant();
        }
        return null;
    }

    /// <summary>
    /// Maps SMBIOS memory-type codes to DDR generation names. A zero or null code gives null so the
    /// entry is left out, and any other code is shown raw as "type n".
    /// </summary>
    private static string? MemType(uint? code) => code switch
    {
        20 => "DDR", 21 => "DDR2", 24 => "DDR3", 26 => "DDR4", 34 => "DDR5",
        0 or null => null,
        var x => $"type {x}"
    };
}
