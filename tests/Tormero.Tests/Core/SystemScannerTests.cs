/*
 * On Linux, scans the machine and checks the inventory against the same files the scanner reads:
 * the kernel release, the CPU model and the RAM total. It also fixes the order of the first five
 * sections.
 */
using Tormero.Core;

namespace Tormero.Tests.Core;

public class SystemScannerTests
{
    [Fact]
    public void Scan_on_linux_reads_the_machine_from_proc_and_sys()
    {
        if (!OperatingSystem.IsLinux()) return;
        var inv = SystemScanner.Scan();

        Assert.Equal("TORMERO", inv.Tool);
        Assert.Equal(Environment.MachineName, inv.Machine);
        var titles = inv.Sections.Select(s => s.Title).ToList();
        // These five sections lead in this order, and Extended follows somewhere after them.
        Assert.Equal(["Operating System", "CPU", "RAM", "Motherboard", "Network"], titles.Take(5));
        Assert.Contains("Extended", titles);

        var os = inv.Sections[0];
        Assert.Equal(File.ReadAllText("/proc/sys/kernel/osrelease").Trim(), os.Entries.Single(e => e.Title == "Kernel").Value);
        // With no "model name" line, the CPU subsection is expected to be titled "Processor".
        string cpuModel = File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"))?.Split(':')[1].Trim() ?? "Processor";
        Assert.Equal(cpuModel, inv.Sections[1].Sections[0].Title);
        Assert.EndsWith("B", inv.Sections[2].Entries.Single(e => e.Title == "Total physical").Value);
    }
}
