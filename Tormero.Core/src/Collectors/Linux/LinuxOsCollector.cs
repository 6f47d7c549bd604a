/*
 * Builds the Linux "Operating System" report as one Section tree from os-release, /proc and /sys
 * files, environment variables and the output of a few version commands. Collect fills the
 * top-level rows first, then three child sections (Security, Runtimes, Environment), each attached
 * only if it ended up non-empty. Two private helpers each feed one row: SecureBoot reads an EFI
 * variable file, and Virtualisation classifies the machine by testing markers in a fixed order.
 * The class holds no fields, so every call rereads everything.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Tormero.Core.Collectors.Linux;

public sealed class LinuxOsCollector : ICollector
{
    public string Title => "Operating System";

    public Section Collect()
    {
        var result = new Section(Title);

        var release = Fs.KeyValues("/etc/os-release", '=');
        // The heading falls back from PRETTY_NAME to NAME to the literal "Linux", so it is never
        // null even when os-release is missing.
        result.Note(release.GetValueOrDefault("PRETTY_NAME") ?? release.GetValueOrDefault("NAME") ?? "Linux");
        result.Add("Distribution", release.GetValueOrDefault("NAME"));
        // VERSION is preferred; VERSION_ID is used only when VERSION is absent.
        result.Add("Version", release.GetValueOrDefault("VERSION") ?? release.GetValueOrDefault("VERSION_ID"));
        result.Add("Based on", release.GetValueOrDefault("ID_LIKE"));
        result.Add("Kernel", Fs.Text("/proc/sys/kernel/osrelease"));
        result.Add("Kernel build", Fs.Text("/proc/sys/kernel/version"));
        result.Add("Architecture", RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant());
        result.Add("Host name", Fs.Text("/proc/sys/kernel/hostname"));

        // Only the first space-separated token of /proc/uptime is parsed, with the invariant
        // culture. For "93784.52 12345.6" that gives 93784.52 s, shown as "1d 2h 3m". If the file
        // is unreadable, the null flows into TryParse and both uptime rows are skipped.
        if (double.TryParse(Fs.Text("/proc/uptime")?.Split(' ')[0],
                NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
        {
            var span = TimeSpan.FromSeconds(seconds);
            result.Add("Uptime", $"{(int)span.TotalDays}d {span.Hours}h {span.Minutes}m");
            // Boot time is derived as local now minus uptime, so it can differ from the real boot
            // time by the time spent in this method.
            result.Add("Last boot", DateTime.Now.Subtract(span).ToString("yyyy-MM-dd HH:mm:ss"));
        }

        try
        {
            // Creation times in or before the year 2000 are reported as null. Any exception is
            // swallowed, leaving the install date row out.
            result.Add("Install date", File.GetCreationTime("/var/log/installer").Year > 2000
                ? File.GetCreationTime("/var/log/installer").ToString("yyyy-MM-dd")
                : null);
        }
        catch
        {
        }

        result.Add("Computer type", Virtualisation());
        result.Add("Init system", Directory.Exists("/run/systemd/system") ? "systemd" : null);
        result.Add("Logged-in user", Environment.UserName);
        result.Add("Desktop", Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP") ??
                              Environment.GetEnvironmentVariable("DESKTOP_SESSION"));
        // WAYLAND_DISPLAY is tested first, so a session that sets both variables reports Wayland.
        result.Add("Display server",
            Environment.GetEnvironmentVariable("WAYLAND_DISPLAY") != null ? "Wayland"
            : Environment.GetEnvironmentVariable("DISPLAY") != null ? "X11" : null);

        var sec = new Section("Security");
        // Only the exact texts "1" and "0" map to a mode; anything else, or an unreadable file,
        // gives null.
        sec.Add("SELinux", Fs.Text("/sys/fs/selinux/enforce") switch { "1" => "Enforcing", "0" => "Permissive", _ => null });
        sec.Add("AppArmor", Directory.Exists("/sys/kernel/security/apparmor") ? "Present" : null);
        sec.Add("Secure Boot", Fs.Text("/sys/firmware/efi/efivars") != null ? null : SecureBoot());
        // This row is never null, so the Security section is always attached.
        sec.Add("Firmware", Directory.Exists("/sys/firmware/efi") ? "UEFI" : "BIOS (legacy)");
        sec.Add("Kernel lockdown", Fs.Text("/sys/kernel/security/lockdown"));
        if (!sec.IsEmpty) result.Sections.Add(sec);

        var runtimes = new Section("Runtimes");
        // Only the first line of each command's output is kept, except for Python, whose whole
        // trimmed output is used.
        runtimes.Add("glibc", Fs.Run("ldd", "--version", 5000)?.Split('\n')[0]);
        runtimes.Add(".NET (this tool)", Environment.Version.ToString());
        runtimes.Add("Python", Fs.Run("python3", "--version", 5000)?.Trim());
        runtimes.Add("Java", Fs.Run("java", "-version", 5000)?.Split('\n')[0]);
        if (!runtimes.IsEmpty) result.Sections.Add(runtimes);

        var env = new Section("Environment");
        env.Add("Shell", Environment.GetEnvironmentVariable("SHELL"));
        env.Add("Home", Environment.GetEnvironmentVariable("HOME"));
        env.Add("Locale", Environment.GetEnvironmentVariable("LANG"));
        env.Add("Time zone", TimeZoneInfo.Local.Id);
        env.Add("Processors (logical)", Environment.ProcessorCount.ToString());
        if (!env.IsEmpty) result.Sections.Add(env);

        return result;
    }

    private static string? SecureBoot()
    {
        try
        {
            var path = Directory.GetFiles("/sys/firmware/efi/efivars", "SecureBoot-*").FirstOrDefault();
            if (path == null) return null;

            // efivars files carry a 4 byte attribute header before the payload.
            var bytes = File.ReadAllBytes(path);
            // Byte 4 is the first payload byte after the header. A value of 1 means "On" and any
            // other value "Off". A file shorter than 5 bytes gives null, and so does any I/O
            // failure caught below.
            return bytes.Length >= 5 ? bytes[4] == 1 ? "On" : "Off" : null;
        }
        catch
        {
            return null;
        }
    }

    private static string Virtualisation()
    {
        var product = Fs.Text("/sys/class/dmi/id/product_name") ?? "";
        var vendor = Fs.Text("/sys/class/dmi/id/sys_vendor") ?? "";
        var hypervisor = Fs.Text("/sys/hypervisor/type");
        var cpuinfo = Fs.Text("/proc/cpuinfo") ?? "";

        // The checks run in priority order and the first hit wins: WSL kernel strings, then
        // /.dockerenv, then /sys/hypervisor/type, then DMI product or vendor hints, then the
        // cpuinfo flag.
        if (Fs.Text("/proc/sys/kernel/osrelease")?.Contains("Microsoft", StringComparison.OrdinalIgnoreCase) == true ||
            Fs.Text("/proc/version")?.Contains("microsoft", StringComparison.OrdinalIgnoreCase) == true)
            return "Virtual (Windows Subsystem for Linux)";
        if (File.Exists("/.dockerenv")) return "Container (Docker)";
        if (hypervisor != null) return "Virtual (" + hypervisor + ")";

        // Each hint is matched case-insensitively against both the product and the vendor, and the
        // first match in array order decides. "Virtual Machine" is reported as Hyper-V.
        foreach (var (hint, name) in new[]
                 {
                     ("VMware", "VMware"), ("VirtualBox", "VirtualBox"), ("KVM", "KVM"), ("QEMU", "QEMU"),
                     ("Virtual Machine", "Hyper-V"), ("Xen", "Xen"), ("Parallels", "Parallels")
                 })
            if (product.Contains(hint, StringComparison.OrdinalIgnoreCase) ||
                vendor.Contains(hint, StringComparison.OrdinalIgnoreCase))
                return "Virtual (" + name + ")";
        // Multiline mode lets ^ anchor on any line, so any "flags" line containing the word
        // "hypervisor" counts.
        if (Regex.IsMatch(cpuinfo, @"^flags\s*:.*\bhypervisor\b", RegexOptions.Multiline))
            return "Virtual (hypervisor present)";

        return "Physical";
    }
}
