using System.Text.RegularExpressions;
using Tormero.Core.Sensors;

namespace Tormero.Core.Collectors.Linux;

/// <summary>
/// CPU identification and live state from /proc/cpuinfo and sysfs. Field names vary a
/// little between architectures, so this reads field-by-field with fallbacks rather
/// than one fixed layout.
/// </summary>
public sealed class LinuxCpuCollector : ICollector
{
    public string Title => "CPU";

    public Section Collect()
    {
        var root = new Section(Title);

        // Parse /proc/cpuinfo into repeating blocks (one per logical CPU).
        var lines = Fs.Lines("/proc/cpuinfo");
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int logical = 0;
        var packages = new HashSet<string>();
        var cores = new HashSet<(string Package, string Core)>();

        foreach (var line in lines)
        {
            int colon = line.IndexOf(':');
            if (colon <= 0) continue;
            string key = line[..colon].Trim();
            string value = line[(colon + 1)..].Trim();
            if (key == "processor")
            {
                logical++;
                // A later "processor" line skips only when fields already hold data, so key/value
                // pairs before the first "processor" line land in the first block.
                if (fields.Count > 0) continue;
            }
            // Only the first logical CPU's fields are kept; later blocks add only package and core
            // ids.
            if (logical <= 1) fields[key] = value;
            if (logical >= 1)
            {
                if (key == "physical id") packages.Add(value);
                // Core ids repeat across packages, so each is keyed with its package; a missing
                // physical id counts as package "0".
                if (key == "core id") cores.Add((fields.GetValueOrDefault("physical id") ?? "0", value));
            }
        }

        // x86 gives "model name", some ARM kernels give "Model" or "Hardware"; the generic name is
        // used only when none is present.
        string model = fields.GetValueOrDefault("model name") ?? fields.GetValueOrDefault("Model") ?? fields.GetValueOrDefault("Hardware") ?? "Processor";
        var s = root.Sub(model);
        var ident = CpuIdentity.Get();
        s.Add("Manufacturer", fields.GetValueOrDefault("vendor_id"));
        s.Add("Code name", ident?.CodeName);
        s.Add("Technology", ident?.Process);
        if (fields.TryGetValue("cpu family", out var family))
            s.Add("Family / model / stepping", $"{family} / {fields.GetValueOrDefault("model")} / {fields.GetValueOrDefault("stepping")}" + (ident == null ? "" : $"  ({ident.DisplayFamily:X}h / {ident.DisplayModel:X}h)"));
        s.Add("Microcode", fields.GetValueOrDefault("microcode"));
        s.Add("Sockets", packages.Count > 0 ? packages.Count.ToString() : null);
        // The kernel's per-package "cpu cores" wins over the count of distinct core ids.
        s.Add("Cores", fields.GetValueOrDefault("cpu cores") ?? (cores.Count > 0 ? cores.Count.ToString() : null));
        s.Add("Threads", logical > 0 ? logical.ToString() : null);

        // Clocks from cpufreq where present (cpuinfo_max_freq is authoritative).
        long? maxKhz = Fs.Long("/sys/devices/system/cpu/cpu0/cpufreq/cpuinfo_max_freq");
        long? minKhz = Fs.Long("/sys/devices/system/cpu/cpu0/cpufreq/cpuinfo_min_freq");
        long? curKhz = Fs.Long("/sys/devices/system/cpu/cpu0/cpufreq/scaling_cur_freq");
        // cpufreq values are in kHz, so 3600000 shows as 3600 MHz.
        s.Add("Max clock", maxKhz is > 0 ? $"{maxKhz / 1000} MHz" : null);
        s.Add("Min clock", minKhz is > 0 ? $"{minKhz / 1000} MHz" : null);
        // Without cpufreq this falls back to cpuinfo's "cpu MHz", cutting the decimals: "2394.562"
        // shows as 2394 MHz.
        s.Add("Current clock", curKhz is > 0 ? $"{curKhz / 1000} MHz" : fields.GetValueOrDefault("cpu MHz") is { } mhz ? mhz.Split('.')[0] + " MHz" : null);
        s.Add("Governor", Fs.Text("/sys/devices/system/cpu/cpu0/cpufreq/scaling_governor"));
        s.Add("Bogomips", fields.GetValueOrDefault("bogomips"));
        s.Add("Address sizes", fields.GetValueOrDefault("address sizes"));

        // Derived feature flags (SMT, virtualisation, instruction sets) — served from
        // CpuIdentity so Linux shows what Windows shows rather than a raw flag wall.
        if (ident != null)
        {
            // SMT counts as enabled only when there are more logical CPUs than distinct cores, and
            // at least one core id was seen.
            s.Add("Hyperthreading / SMT", ident.HyperThreadingSupported
                ? (logical > cores.Count && cores.Count > 0 ? "Supported, enabled" : "Supported")
                : "Not supported");
            s.Add("Virtualization", ident.VirtualizationSupported ? "Supported" : "Not supported");
            if (ident.HypervisorPresent) s.Add("Hypervisor", "Present (running as a guest)");
        }
        string? flags = fields.GetValueOrDefault("flags") ?? fields.GetValueOrDefault("Features");
        if (ident?.Instructions is { Count: > 0 })
            s.Add("Instructions", string.Join(", ", ident.Instructions));
        else if (flags != null)
            s.Add("Flags", flags);

        string? bugs = fields.GetValueOrDefault("bugs");
        if (!string.IsNullOrEmpty(bugs)) s.Add("Known errata (kernel)", bugs);

        // The kernel reports every CPU vulnerability it knows about and what it is doing
        // about it — worth surfacing, since it answers "am I mitigated" directly.
        var vulns = new Section("Vulnerability mitigations");
        // Directories and files under vulnerabilities are both listed; each entry's name becomes
        // the label and its text the value.
        foreach (string file in Fs.Dirs("/sys/devices/system/cpu/vulnerabilities").Concat(SafeFiles("/sys/devices/system/cpu/vulnerabilities")))
            vulns.Add(Path.GetFileName(file), Fs.Text(file));
        if (!vulns.IsEmpty) s.Sections.Add(vulns);

        // The per-CPU cache hierarchy, deduplicated — every core reports the same shared
        // caches, so each physical cache is counted once.
        var cachesSection = new Section("Caches");
        var caches = new Dictionary<(string Level, string Type), (int Count, string Size, string Ways)>();
        foreach (string cpu in Fs.Dirs("/sys/devices/system/cpu").Where(d => Regex.IsMatch(Path.GetFileName(d), @"^cpu\d+$")))
        {
            foreach (string idx in Fs.Dirs(Path.Combine(cpu, "cache")))
            {
                string level = Fs.Text(Path.Combine(idx, "level")) ?? "?";
                string type = Fs.Text(Path.Combine(idx, "type")) ?? "?";
                var key = (level, type);
                string sharedList = Fs.Text(Path.Combine(idx, "shared_cpu_list")) ?? "";
                // Count one physical instance of each shared cache: the CPU whose first
                // listed sibling it is.
                if (!caches.TryGetValue(key, out var v))
                    v = (0, Fs.Text(Path.Combine(idx, "size")) ?? "", Fs.Text(Path.Combine(idx, "ways_of_associativity")) ?? "");
                // Only the first entry of shared_cpu_list matters: "0-7" and "0,4" both give "0".
                string first = sharedList.Split(',', '-')[0];
                // Only the CPU named first in the list counts the cache, so a cache shared by
                // eight CPUs counts once. Size and ways come from whichever CPU is seen first for
                // that level and type.
                if (Path.GetFileName(cpu) == "cpu" + first) v.Count++;
                caches[key] = v;
            }
        }
        // Level and type sort as strings, which is right for the single-digit levels sysfs
        // reports.
        foreach (var kv in caches.OrderBy(k => k.Key.Level).ThenBy(k => k.Key.Type))
            cachesSection.Add($"L{kv.Key.Level} {kv.Key.Type}", $"{kv.Value.Count} x {kv.Value.Size}" + (kv.Value.Ways.Length > 0 ? $", {kv.Value.Ways}-way" : ""));
        // cpuinfo's single "cache size" is used only when sysfs gave no cache entries.
        if (cachesSection.IsEmpty && fields.TryGetValue("cache size", out var cs))
            cachesSection.Add("Cache (reported)", cs);
        if (!cachesSection.IsEmpty) s.Sections.Add(cachesSection);

        // Live thermal zones are hwmon/acpi domains; the CPU package temperature is the
        // one the user actually wants to watch under load.
        foreach (string zone in Fs.Dirs("/sys/class/thermal").Where(d => Path.GetFileName(d).StartsWith("thermal_zone")))
        {
            string type = Fs.Text(Path.Combine(zone, "type")) ?? "";
            long? milli = Fs.Long(Path.Combine(zone, "temp"));
            // Zones that can't be read or that report zero or less are skipped.
            if (milli is not > 0) continue;
            if (type.Contains("cpu", StringComparison.OrdinalIgnoreCase) ||
                type.Contains("x86_pkg", StringComparison.OrdinalIgnoreCase) ||
                type.Contains("k10", StringComparison.OrdinalIgnoreCase))
                root.Add($"Thermal zone ({type})", $"{milli / 1000.0:0.#} °C");
        }

        return root;
    }

    private static IEnumerable<string> SafeFiles(string dir)
    {
        // Errors from the directory read give an empty list, so a missing or unreadable directory
        // adds nothing.
        try { return Directory.Exists(dir) ? Directory.GetFiles(dir) : []; }
        catch { return []; }
    }
}
