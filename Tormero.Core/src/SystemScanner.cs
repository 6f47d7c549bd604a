using System.Reflection;
using Tormero.Core.App;
using Tormero.Core.Collectors;
using Tormero.Core.Collectors.Linux;
using Tormero.Core.Collectors.MacOS;

namespace Tormero.Core;

/// <summary>
/// Takes an inventory of this machine: runs this platform's collectors in order and gathers
/// their sections. Nothing else builds an <see cref="Inventory"/> from the machine itself.
/// </summary>
public static class SystemScanner
{
    /// <summary>This build's version as its informational version says (it may carry a "+"
    /// suffix; the build is set to leave it off).</summary>
    public static string ToolVersion { get; } =
        typeof(SystemScanner).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(SystemScanner).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Whether the "Extended" section (services, tasks, startup, environment...) is
    /// collected; the settings window switches it.</summary>
    public static bool IncludeExtended { get; set; } = true;

    /// <summary>The collectors of this platform, in report order.</summary>
    public static List<ICollector> Collectors()
    {
        List<ICollector> list;
        if (OperatingSystem.IsLinux())
        {
            list = [new LinuxOsCollector(), new LinuxCpuCollector(), new LinuxMemoryCollector(),
                    new LinuxMotherboardCollector(), new LinuxNetworkCollector(), new BatteryCollector()];
            if (IncludeExtended) list.Add(new LinuxExtendedCollector());
        }
        else if (OperatingSystem.IsMacOS())
        {
            list = [new MacOsCollector(), new MacCpuCollector(), new MacMemoryCollector(), new MacMotherboardCollector(),
                    new MacGraphicsCollector(), new MacStorageCollector(), new MacOpticalCollector(),
                    new MacAudioCollector(), new MacPeripheralsCollector(), new MacNetworkCollector()];
        }
        else
        {
            list = [new OsCollector(), new CpuCollector(), new MemoryCollector(), new MotherboardCollector(),
                    new GraphicsCollector(), new StorageCollector(), new OpticalCollector(), new AudioCollector(),
                    new PeripheralsCollector(), new NetworkCollector(), new BatteryCollector()];
            if (IncludeExtended) list.Add(new ExtendedCollector());
        }
        return list;
    }

    /// <summary>Scans the machine. A collector that fails leaves a section saying so, and the
    /// others still run; a section with nothing in it (no battery, say) is left out.</summary>
    public static Inventory Scan()
    {
        var inv = new Inventory
        {
            Machine = Environment.MachineName,
            GeneratedLocal = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
        };
        foreach (var c in Collectors())
        {
            Section s;
            try { s = c.Collect(); }
            catch (Exception e)
            {
                AppLog.Warn($"inventory: {c.Title}: {e.Message}");
                s = new Section(c.Title);
                s.Note("Could not be read: " + e.Message);
            }
            if (!s.IsEmpty) inv.Sections.Add(s);
        }
        return inv;
    }
}
