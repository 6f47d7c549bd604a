/*
 * Builds the "Storage" section in three passes. A MSFT_PhysicalDisk query first collects media
 * type, bus, spindle speed and health, keyed by disk index. Each Win32_DiskDrive is then reported
 * with those details merged in, and its partitions and volumes are walked through WMI
 * associations. SmartReader's results become a separate S.M.A.R.T subsection at the end. A disk
 * with no matching MSFT record shows only the Win32 values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Tormero.Core.Storage;

namespace Tormero.Core.Collectors;

/// <summary>
/// Physical drives, their partitions and SMART health.
/// </summary>
public sealed class StorageCollector : ICollector
{
    public string Title => "Storage";

    public Section Collect()
    {
        var root = new Section(Title);
        var drives = root.Sub("Drives");

        // MSFT_PhysicalDisk holds the media type (SSD/HDD/SCM), and its HealthStatus, none of which
        // Win32_DiskDrive exposes. Keyed by DeviceId, which is the physical-disk index.
        var mediaById = new Dictionary<int, (string? Media, string? Bus, uint? SpindleRpm, string? Health)>();
        // If this query fails, mediaById stays empty or partial, and the drive loop below falls
        // back to Win32_DiskDrive values alone.
        try
        {
            foreach (var o in Wmi.Query(
                "SELECT DeviceId, MediaType, BusType, SpindleSpeed, HealthStatus FROM MSFT_PhysicalDisk",
                @"root\Microsoft\Windows\Storage"))
            {
                // Records whose DeviceId is not an integer are skipped, because they could never
                // match a disk Index.
                if (!int.TryParse(Wmi.Str(o, "DeviceId"), out int id)) continue;
                // Codes other than 3, 4 and 5 map to null, so the drive title gets no media
                // suffix.
                string? media = Wmi.U32(o, "MediaType") switch
                {
                    3 => "HDD", 4 => "SSD", 5 => "SCM", _ => null,
                };
                string? bus = Wmi.U32(o, "BusType") switch
                {
                    1 => "SCSI", 2 => "ATAPI", 3 => "ATA", 4 => "IEEE 1394", 5 => "SSA",
                    6 => "Fibre Channel", 7 => "USB", 8 => "RAID", 9 => "iSCSI", 10 => "SAS",
                    11 => "SATA", 12 => "SD", 13 => "MMC", 14 => "Virtual", 15 => "File-backed virtual",
                    16 => "Storage Spaces", 17 => "NVMe", 18 => "SCM", 19 => "UFS", _ => null,
                };
                string? health = Wmi.U32(o, "HealthStatus") switch
                {
                    0 => "Healthy", 1 => "Warning", 2 => "Unhealthy", _ => null,
                };
                // If two records share an id, the later one overwrites the earlier.
                mediaById[id] = (media, bus, Wmi.U32(o, "SpindleSpeed"), health);
            }
        }
        catch { /* the storage class is unavailable on Windows 7 / Server 2008 */ }

        foreach (var disk in Wmi.Query("SELECT * FROM Win32_DiskDrive", @"root\cimv2"))
        {
            string model = Wmi.Str(disk, "Model") ?? "Disk";
            string? winMedia = Wmi.Str(disk, "MediaType");
            uint? index = Wmi.U32(disk, "Index");
            // A missing Index becomes uint.MaxValue. Under default unchecked arithmetic that wraps
            // to -1, which matches no key and makes the Device line null.
            int id = (int)(index ?? uint.MaxValue);
            // On a miss, m is the default tuple with every field null, so each m.* check below
            // falls through.
            mediaById.TryGetValue(id, out var m);

            string? iface = Wmi.Str(disk, "InterfaceType");
            var size = Wmi.U64(disk, "Size");

            var d = drives.Sub(model + (m.Media != null ? $" ({m.Media})" : ""));
            d.Add("Device", id >= 0 ? $"PhysicalDrive{id}" : null);
            // When both buses are known and differ, for example m.Bus "NVMe" and iface "SCSI",
            // this shows "NVMe (SCSI)". Otherwise it shows iface alone.
            d.Add("Interface", m.Bus != null && m.Bus != iface ? m.Bus + $" ({iface})" : iface);
            d.Add("Media", m.Media ?? winMedia);
            // The rotational speed is only worth reporting for a spinning drive.
            if (m.SpindleRpm is > 0 && m.Media == "HDD") d.Add("Spindle speed", $"{m.SpindleRpm} RPM");
            // The member drives of a RAID array sit behind the controller, so flag it.
            if (m.Bus == "RAID" || iface?.Equals("RAID", System.StringComparison.OrdinalIgnoreCase) == true)
                d.Add("RAID", "Array (member disks are behind the controller)");
            d.Add("Capacity", Wmi.Gb(size));
            // The pattern rejects both null and zero sizes.
            d.Add("Exact size", size is > 0 ? $"{size.Value:N0} bytes" : null);
            d.Add("Health (Windows)", m.Health);
            d.Add("Firmware", Wmi.Str(disk, "FirmwareRevision"));
            d.Add("Serial", Wmi.Str(disk, "SerialNumber"));
            d.Add("Partitions", Wmi.U32(disk, "Partitions") is uint p ? p.ToString() : null);

            CollectPartitions(d, disk);
        }

        CollectHealth(root);
        return root;
    }

    /// <summary>
    /// Walks disk to partitions to logical disks through WMI associations. Only a partition that
    /// has a volume gets file-system and usage lines.
    /// </summary>
    private static void CollectPartitions(Section drive, ManagementObject disk)
    {
        foreach (ManagementObject p in Wmi.Related(disk, "Win32_DiskPartition"))
        {
            string? name = Wmi.Str(p, "DeviceID");
            var part = drive.Sub(name ?? "Partition");
            part.Add("Type", Wmi.Str(p, "Type"));
            part.Add("Size", Wmi.Bytes(Wmi.U64(p, "Size")));

            // If a partition has several logical disks, each one adds its lines to the same
            // partition section.
            foreach (ManagementObject v in Wmi.Related(p, "Win32_LogicalDisk"))
            {
                part.Add("Drive letter", Wmi.Str(v, "DeviceID"));
                part.Add("File system", Wmi.Str(v, "FileSystem"));
                part.Add("Volume name", Wmi.Str(v, "VolumeName"));
                part.Add("Volume serial", Wmi.Str(v, "VolumeSerialNumber"));
                var total = Wmi.U64(v, "Size");
                var free = Wmi.U64(v, "FreeSpace");
                if (total is > 0)
                {
                    part.Add("Size (fs)", Wmi.Bytes(total));
                    if (free is not null)
                    {
                        // Worked example: a total of 500 GB with 125 GB free gives 375 GB used,
                        // shown as 75% used and 25% free. The two percentages are rounded
                        // separately.
                        ulong used = total.Value - free.Value;
                        part.Add("Used", $"{Wmi.Bytes(used)} ({100.0 * used / total.Value:0}%)");
                        part.Add("Free", $"{Wmi.Bytes(free)} ({100.0 * free.Value / total.Value:0}%)");
                    }
                }
            }
        }
    }

    /// <summary>
    /// The S.M.A.R.T section is always attached, and when reading fails it holds just the error
    /// note.
    /// </summary>
    private static void CollectHealth(Section root)
    {
        var health = new Section("S.M.A.R.T");
        List<DriveHealth> drives;
        try
        {
            drives = SmartReader.ReadAll(true);
        }
        catch (System.Exception e)
        {
            health.Note("Drive health could not be read: " + e.Message);
            root.Sections.Add(health);
            return;
        }

        foreach (var h in drives)
        {
            var s = health.Sub(h.Model);
            s.Add("Device", $"PhysicalDrive{h.PhysicalDrive}");
            s.Add("Bus", h.BusType);
            // Protocol "none" drops the line entirely. A Via of "service" appends the
            // sensor-service suffix.
            s.Add("Health source", h.Protocol == "none"
                ? null
                : h.Protocol + (h.Via == "service" ? " via sensor service" : ""));

            // A null PredictFailure omits Status, so only a definite answer is shown.
            s.Add("Status", h.PredictFailure == true ? "FAILURE PREDICTED" :
                            h.PredictFailure == false ? "OK (no failure predicted)" : null);
            if (h.HealthPercent != null) s.Add("Life remaining", $"{h.HealthPercent:0}%");
            if (h.PercentUsed != null) s.Add("Wear used", $"{h.PercentUsed:0}%");
            if (h.SpareAvailablePct != null) s.Add("Spare available", $"{h.SpareAvailablePct:0}%");
            if (h.TemperatureC != null) s.Add("Temperature", $"{h.TemperatureC:0.#} °C");
            if (h.PowerOnHours != null) s.Add("Power-on hours", $"{h.PowerOnHours:n0} h");
            if (h.PowerCycles != null) s.Add("Power cycles", $"{h.PowerCycles:n0}");
            if (h.UnsafeShutdowns != null) s.Add("Unsafe shutdowns", $"{h.UnsafeShutdowns:n0}");
            if (h.MediaErrors != null) s.Add("Media errors", $"{h.MediaErrors:n0}");
            if (h.ReallocatedSectors != null) s.Add("Reallocated sectors", $"{h.ReallocatedSectors:n0}");
            if (h.PendingSectors != null) s.Add("Pending sectors", $"{h.PendingSectors:n0}");
            if (h.CrcErrors != null) s.Add("UltraDMA CRC errors", $"{h.CrcErrors:n0}");
            if (h.DataWrittenGb != null) s.Add("Total written", FormatVolume(h.DataWrittenGb.Value));
            if (h.DataReadGb != null) s.Add("Total read", FormatVolume(h.DataReadGb.Value));
            // Printed as two-digit hex, so a value of 5 shows as "0x05".
            if (h.CriticalWarning is > 0) s.Add("NVMe critical warning", $"0x{h.CriticalWarning:X2}");

            if (h.Attributes.Count > 0)
            {
                var attrs = s.Sub("Attributes");
                foreach (var a in h.Attributes.OrderBy(a => a.Id))
                {
                    string flag = a.Failing ? "  ** BELOW THRESHOLD **" : "";
                    // A zero threshold is treated as absent and left out of the text.
                    string thr = a.Threshold > 0 ? $", threshold {a.Threshold}" : "";
                    // The key starts with the attribute id in hex, so id 194 becomes "C2 "
                    // followed by the name.
                    attrs.Add($"{a.Id:X2} {a.Name}", $"raw {a.Raw:n0} (current {a.Current}, worst {a.Worst}{thr}){flag}");
                }
            }
            if (h.Note != null) s.Note(h.Note);
        }

        if (health.IsEmpty) health.Note("No physical drives reported drive-health data.");
        root.Sections.Add(health);
    }

    /// <summary>
    /// Uses decimal units: 1536 gives "1.54 TB" and 850.25 gives "850.3 GB".
    /// </summary>
    private static string FormatVolume(double gb) =>
        gb >= 1000 ? $"{gb / 1000:0.##} TB" : $"{gb:0.#} GB";
}
