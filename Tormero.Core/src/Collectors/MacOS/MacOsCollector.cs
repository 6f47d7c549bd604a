/*
 * Implements the macOS collectors, each building one titled Section from sysctl values,
 * system_profiler data types fetched with Mac.Profile, and a few command outputs from Mac.Run.
 * Most follow one pattern: open a child group with Sub, render every array element of a profile
 * into it with Mac.Render, then remove the group again if nothing landed in it, so empty headings
 * are not shown. Scalar fields are read with TryGetProperty or GetValueOrDefault and become null
 * when absent. The graphics, optical and audio collectors add an explanatory note instead when
 * their section stays empty. None of the classes holds fields.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Tormero.Core.Collectors.MacOS;

public sealed class MacOsCollector : ICollector
{
    public string Title => "Operating System";

    public Section Collect()
    {
        var result = new Section(Title);

        var profile = Mac.Profile("SPSoftwareDataType");
        // Only the first element of the software profile is read; an absent or empty array leaves
        // the section without a heading note or these rows.
        if (profile is { } root && root.GetArrayLength() > 0)
        {
            var s = root[0];
            result.Note(s.TryGetProperty("os_version", out var v) ? v.GetString() : "macOS");
            result.Add("Kernel", s.TryGetProperty("kernel_version", out var k) ? k.GetString() : null);
            result.Add("Boot mode", s.TryGetProperty("boot_mode", out var bm) ? bm.GetString() : null);
            result.Add("Boot volume", s.TryGetProperty("boot_volume", out var bv) ? bv.GetString() : null);
            result.Add("Computer name", s.TryGetProperty("local_host_name", out var cn) ? cn.GetString() : null);
            result.Add("Logged-in user", s.TryGetProperty("user_name", out var un) ? un.GetString() : null);
            result.Add("Secure Virtual Memory", s.TryGetProperty("secure_vm", out var sz) ? sz.GetString() : null);
            result.Add("System Integrity Protection",
                s.TryGetProperty("system_integrity", out var sip) ? sip.GetString() : null);
            // The "up " prefix is stripped from the uptime text.
            result.Add("Uptime", s.TryGetProperty("uptime", out var up) ? up.GetString()?.Replace("up ", "") : null);
        }

        var sysctl = Mac.Sysctl();
        // "arm64" gets a friendly label, any other non-null value passes through unchanged, and a
        // missing key falls back to the runtime's architecture.
        result.Add("Architecture", sysctl.GetValueOrDefault("hw.machine") switch
        {
            "arm64" => "Apple silicon (arm64)",
            var m and not null => m,
            _ => RuntimeInformation.OSArchitecture.ToString()
        });
        // Only the exact value "1" means virtual; a missing or different value is reported as
        // physical.
        result.Add("Computer type", sysctl.GetValueOrDefault("kern.hv_vmm_present") == "1" ? "Virtual" : "Physical");
        result.Add(".NET (this tool)", Environment.Version.ToString());
        return result;
    }
}

public sealed class MacCpuCollector : ICollector
{
    public string Title => "CPU";

    public Section Collect()
    {
        var result = new Section(Title);
        var s = Mac.Sysctl();

        // The subsection is titled with the brand string, or "Processor" when that key is missing.
        var cpu = result.Sub(s.GetValueOrDefault("machdep.cpu.brand_string") ?? "Processor");
        // The vendor key wins; without it, a brand string starting with "Apple" yields "Apple",
        // otherwise null.
        cpu.Add("Manufacturer", s.GetValueOrDefault("machdep.cpu.vendor") ??
                                (s.GetValueOrDefault("machdep.cpu.brand_string")?.StartsWith("Apple") == true
                                    ? "Apple"
                                    : null));
        // The row appears only when the family key exists; model and stepping are interpolated
        // even if missing, which leaves them blank.
        cpu.Add("Family / model / stepping",
            s.TryGetValue("machdep.cpu.family", out var f)
                ? $"{f} / {s.GetValueOrDefault("machdep.cpu.model")} / {s.GetValueOrDefault("machdep.cpu.stepping")}"
                : null);
        cpu.Add("Cores", s.GetValueOrDefault("hw.physicalcpu"));
        cpu.Add("Threads", s.GetValueOrDefault("hw.logicalcpu"));
        cpu.Add("Performance cores", s.GetValueOrDefault("hw.perflevel0.physicalcpu"));
        cpu.Add("Efficiency cores", s.GetValueOrDefault("hw.perflevel1.physicalcpu"));
        // Integer division truncates: 2400000000 Hz becomes "2400 MHz".
        if (s.TryGetValue("hw.cpufrequency", out var hz) && long.TryParse(hz, out var value))
            cpu.Add("Clock", $"{value / 1_000_000} MHz");
        if (s.TryGetValue("hw.tbfrequency", out var tb))
            cpu.Add("Timebase", tb + " Hz");
        // Spaces in the feature list become commas. Without a feature list, the arm64 flag gives
        // "ARMv8-A", with ", SVE" appended when FEAT_SVE is "1".
        cpu.Add("Instructions", s.GetValueOrDefault("machdep.cpu.features")?.Replace(" ", ", ") ??
                                (s.GetValueOrDefault("hw.optional.arm64") == "1"
                                    ? "ARMv8-A" + (s.GetValueOrDefault("hw.optional.arm.FEAT_SVE") == "1"
                                        ? ", SVE"
                                        : "")
                                    : null));

        var caches = cpu.Sub("Caches");
        foreach (var (key, label) in new[]
                 {
                     ("hw.l1icachesize", "L1 Instruction"), ("hw.l1dcachesize", "L1 Data"), ("hw.l2cachesize", "L2"),
                     ("hw.l3cachesize", "L3")
                 })
            if (s.TryGetValue(key, out var raw) && long.TryParse(raw, out var size) && size > 0)
                caches.Add(label, Wmi.Bytes((ulong)size));
        if (caches.IsEmpty) cpu.Sections.Remove(caches);

        if (Mac.Profile("SPHardwareDataType") is { } hw && hw.GetArrayLength() > 0)
        {
            var h = hw[0];
            cpu.Add("Chip",
                h.TryGetProperty("chip_type", out var ct)
                    ? ct.GetString()
                    : null);
            cpu.Add("Processor (reported)", h.TryGetProperty("cpu_type", out var ty) ? ty.GetString() : null);
        }

        return result;
    }
}

public sealed class MacMemoryCollector : ICollector
{
    public string Title => "RAM";

    public Section Collect()
    {
        var result = new Section(Title);

        // A missing or unparseable hw.memsize leaves total at 0, which suppresses both the total
        // row and the percentage below.
        long total = Mac.Sysctl().TryGetValue("hw.memsize", out var mem) && long.TryParse(mem, out var bytes)
            ? bytes
            : 0;
        if (total > 0) result.Add("Total physical", Wmi.Bytes((ulong)total));

        var vm = Mac.Run("/usr/bin/vm_stat", "", 20000);
        // Pages uses vm! because it is called only inside the vm != null block. A label that does
        // not match counts as 0 pages.
        long Pages(string label)
        {
            var m = System.Text.RegularExpressions.Regex.Match(vm!, label + @":\s+(\d+)");
            return long.TryParse(m.Groups[1].Value, out var p) ? p : 0;
        }

        if (vm != null)
        {
            // The page size is read from the vm_stat header, with 4096 used when it cannot be
            // parsed.
            long pageSize =
                long.TryParse(
                    System.Text.RegularExpressions.Regex.Match(vm, @"page size of (\d+)").Groups[1].Value,
                    out var ps)
                    ? ps
                    : 4096;
            // Free, inactive and speculative pages are summed as available. For example, 1000 +
            // 2000 + 500 pages × 16384 bytes gives 57,344,000 bytes.
            var available = (Pages("Pages free") + Pages("Pages inactive") + Pages("Pages speculative")) * pageSize;
            result.Add("Available", Wmi.Bytes((ulong)available));
            // The total > 0 guard avoids dividing by zero. A total of 1000 with 250 available
            // shows "75 %".
            if (total > 0)
                result.Add("In use", $"{100.0 * (total - available) / total:0} %");
        }

        if (Mac.Profile("SPMemoryDataType") is { } mp)
            foreach (var g in mp.EnumerateArray())
                Mac.Render(result, g);
        return result;
    }
}

public sealed class MacMotherboardCollector : ICollector
{
    public string Title => "Motherboard";

    public Section Collect()
    {
        var result = new Section(Title);

        if (Mac.Profile("SPHardwareDataType") is { } hw && hw.GetArrayLength() > 0)
        {
            var h = hw[0];
            // The manufacturer row is written only when the hardware profile is present.
            result.Add("Manufacturer", "Apple");
            result.Add("Model", h.TryGetProperty("machine_name", out var n) ? n.GetString() : null);
            result.Add("Model identifier", h.TryGetProperty("machine_model", out var id) ? id.GetString() : null);
            result.Add("Model number", h.TryGetProperty("model_number", out var mn) ? mn.GetString() : null);
            result.Add("Boot ROM / firmware", h.TryGetProperty("boot_rom_version", out var b) ? b.GetString() : null);
            result.Add("SMC version", h.TryGetProperty("SMC_version_system", out var smc) ? smc.GetString() : null);
            result.Add("OS loader", h.TryGetProperty("os_loader_version", out var os) ? os.GetString() : null);
        }

        if (Mac.Profile("SPPCIDataType") is { } pci)
        {
            var group = result.Sub("PCI devices");
            foreach (var g in pci.EnumerateArray()) Mac.Render(group, g);
            if (group.IsEmpty) result.Sections.Remove(group);
        }

        if (Mac.Profile("SPThunderboltDataType") is { } tb)
        {
            var group = result.Sub("Thunderbolt / USB4");
            foreach (var g in tb.EnumerateArray()) Mac.Render(group, g);
            if (group.IsEmpty) result.Sections.Remove(group);
        }

        // This note is added on every call, whatever the profiles returned.
        result.Note("Board voltages, fans and temperatures need an SMC client; not read in this port.");
        return result;
    }
}

public sealed class MacGraphicsCollector : ICollector
{
    public string Title => "Graphics";

    public Section Collect()
    {
        var result = new Section(Title);
        if (Mac.Profile("SPDisplaysDataType") is { } root)
            foreach (var g in root.EnumerateArray())
                Mac.Render(result, g);
        // The note is added only when no adapter was rendered.
        if (result.IsEmpty) result.Note("No display adapter reported by system_profiler.");
        return result;
    }
}

public sealed class MacStorageCollector : ICollector
{
    public string Title => "Storage";

    public Section Collect()
    {
        var result = new Section(Title);

        foreach (var (key, label) in new[]
                 {
                     ("SPNVMeDataType", "NVMe"), ("SPSerialATADataType", "SATA"), ("SPUSBDataType", (string?)null),
                     ("SPStorageDataType", "Volumes")
                 })
        {
            // Entries with a null label are skipped before their profile is fetched.
            if (label == null) continue;
            if (Mac.Profile(key) is not { } data) continue;
            var group = result.Sub(label);
            foreach (var g in data.EnumerateArray()) Mac.Render(group, g);
            if (group.IsEmpty) result.Sections.Remove(group);
        }

        var smart = result.Sub("S.M.A.R.T");
        // Each NVMe bus element lists its drives under "_items". Each drive becomes one row, named
        // by "_name" or "drive" and valued by its SMART status string.
        if (Mac.Profile("SPNVMeDataType") is { } nvme)
            foreach (var bus in nvme.EnumerateArray())
                if (bus.TryGetProperty("_items", out var drives))
                    foreach (var drive in drives.EnumerateArray())
                        smart.Add(drive.TryGetProperty("_name", out var n) ? n.GetString() ?? "drive" : "drive",
                            drive.TryGetProperty("spnvme_smart_status", out var st) ? st.GetString() : null);

        // The second smartctl path is tried only when the first call returns null. A non-null
        // result only adds a note; no attributes are parsed.
        if ((Mac.Run("/usr/local/sbin/smartctl", "--json -H -A /dev/disk0", 20000) ??
             Mac.Run("/opt/homebrew/sbin/smartctl", "--json -H -A /dev/disk0", 20000)) != null)
            smart.Note("smartctl is installed; attribute detail is on the roadmap for macOS");
        // The S.M.A.R.T group is kept only if a drive row or the smartctl note was added.
        if (smart.IsEmpty) result.Sections.Remove(smart);
        return result;
    }
}

public sealed class MacOpticalCollector : ICollector
{
    public string Title => "Optical Drives";

    public Section Collect()
    {
        var result = new Section(Title);
        if (Mac.Profile("SPDiscBurningDataType") is { } root)
            foreach (var g in root.EnumerateArray())
                Mac.Render(result, g);
        if (result.IsEmpty) result.Note("No optical disk drives detected");
        return result;
    }
}

public sealed class MacAudioCollector : ICollector
{
    public string Title => "Audio";

    public Section Collect()
    {
        var result = new Section(Title);
        if (Mac.Profile("SPAudioDataType") is { } root)
            foreach (var g in root.EnumerateArray())
                Mac.Render(result, g);
        if (result.IsEmpty) result.Note("No audio devices detected");
        return result;
    }
}

public sealed class MacPeripheralsCollector : ICollector
{
    public string Title => "Peripherals";

    public Section Collect()
    {
        var result = new Section(Title);

        foreach (var (key, label) in new[]
                 {
                     ("SPUSBDataType", "USB"), ("SPBluetoothDataType", "Bluetooth"), ("SPCameraDataType", "Cameras"),
                     ("SPPrintersDataType", "Printers")
                 })
        {
            // Each of the four profiles gets its own group, skipped when the profile is null and
            // removed when rendering added nothing.
            if (Mac.Profile(key) is not { } data) continue;
            var group = result.Sub(label);
            foreach (var g in data.EnumerateArray()) Mac.Render(group, g);
            if (group.IsEmpty) result.Sections.Remove(group);
        }

        return result;
    }
}

public sealed class MacNetworkCollector : ICollector
{
    public string Title => "Network";

    public Section Collect()
    {
        var result = new Section(Title);
        // The computer name is always added, even if both profiles below are unavailable.
        result.Add("Computer name", Environment.MachineName);

        if (Mac.Profile("SPNetworkDataType") is { } net)
        {
            var group = result.Sub("Adapters");
            foreach (var g in net.EnumerateArray()) Mac.Render(group, g);
            if (group.IsEmpty) result.Sections.Remove(group);
        }

        if (Mac.Profile("SPAirPortDataType") is { } wifi)
        {
            var group = result.Sub("Wi-Fi");
            foreach (var g in wifi.EnumerateArray())
                Mac.Render(group, g, new HashSet<string> { "spairport_airport_other_local_wireless_networks" });
            if (group.IsEmpty) result.Sections.Remove(group);
        }

        return result;
    }
}
