using System.Management;

namespace Tormero.Core.Storage;

/// <summary>
/// Drive health for every physical disk, one <see cref="DriveHealth"/> each, read through the
/// Windows storage providers: the Storage Management API's physical disks and their reliability
/// counters (NVMe and SATA alike: temperature, wear, hours, errors) and, for ATA drives, the
/// driver's S.M.A.R.T. attribute and threshold tables. Counters and attributes need an elevated
/// run; without one a drive carries a <see cref="DriveHealth.Note"/> saying so. Empty off Windows.
/// </summary>
public static class SmartReader
{
    const string StorageScope = @"root\Microsoft\Windows\Storage";
    const string NeedsElevation = "S.M.A.R.T. attributes need the TORMERO sensor service (installed with the kernel driver) or an elevated run";
    const string PredictOnly = "ATA thresholds (pass only; needs the sensor service or an elevated run)";

    /// <param name="attributes">Also read the ATA attribute tables (slower; the live sensor
    /// source only needs temperatures).</param>
    public static List<DriveHealth> ReadAll(bool attributes)
    {
        var list = new List<DriveHealth>();
        if (!OperatingSystem.IsWindows()) return list;

        // Win32_DiskDrive ties the disk number to the PnP id the SMART tables are keyed by.
        var pnpByIndex = Wmi.Query("SELECT Index, PNPDeviceID FROM Win32_DiskDrive")
            .Where(d => Wmi.U32(d, "Index") is not null)
            .ToDictionary(d => (int)Wmi.U32(d, "Index")!.Value, d => Wmi.Str(d, "PNPDeviceID") ?? "");

        foreach (var disk in Wmi.Query("SELECT * FROM MSFT_PhysicalDisk", StorageScope))
        {
            if (!int.TryParse(Wmi.Str(disk, "DeviceId"), out int index)) continue;
            uint bus = Wmi.U32(disk, "BusType") ?? 0;
            var h = new DriveHealth
            {
                PhysicalDrive = index,
                Model = Wmi.Str(disk, "FriendlyName") ?? Wmi.Str(disk, "Model") ?? $"Disk {index}",
                Firmware = Wmi.Str(disk, "FirmwareVersion"),
                BusType = BusName(bus),
                CapacityBytes = Wmi.U64(disk, "Size"),
                Protocol = bus == 17 ? "nvme" : bus is 3 or 11 ? "ata" : "none",
            };
            foreach (var c in Wmi.Related(disk, "MSFT_StorageReliabilityCounter"))
            {
                h.TemperatureC = Wmi.U32(c, "Temperature") is > 0 and { } t ? t : null;
                h.WarningTempC = Wmi.U32(c, "TemperatureMax") is > 0 and { } w ? w : null;
                h.PercentUsed = h.Protocol == "nvme" && Wmi.U32(c, "Wear") is { } wear ? wear : null;
                h.PowerOnHours = Wmi.U32(c, "PowerOnHours");
                h.PowerCycles = Wmi.U32(c, "StartStopCycleCount");
                h.MediaErrors = Wmi.U64(c, "ReadErrorsUncorrected");
            }
            if (h.TemperatureC is null && h.PowerOnHours is null) h.Note = NeedsElevation;
            if (h.Protocol == "ata" && pnpByIndex.TryGetValue(index, out var pnp))
                ReadAta(h, pnp, attributes);
            list.Add(h);
        }
        return list.OrderBy(d => d.PhysicalDrive).ToList();
    }

    static string BusName(uint bus) => bus switch
    {
        1 => "SCSI", 3 => "ATA", 6 => "Fibre Channel", 7 => "USB", 8 => "RAID", 10 => "SAS", 11 => "SATA",
        12 => "SD", 13 => "MMC", 15 => "File-backed virtual", 16 => "Storage Spaces", 17 => "NVMe",
        _ => "unknown",
    };

    /// <summary>The driver's failure prediction and, when asked, the 30 twelve-byte attribute
    /// entries of the SMART data page with the matching thresholds.</summary>
    static void ReadAta(DriveHealth h, string pnp, bool attributes)
    {
        ManagementObject? Match(string cls) => Wmi.Query("SELECT * FROM " + cls, @"root\wmi")
            .FirstOrDefault(o => Wmi.Str(o, "InstanceName") is { } name && name.StartsWith(pnp, StringComparison.OrdinalIgnoreCase));

        if (Match("MSStorageDriver_FailurePredictStatus") is { } status)
            h.PredictFailure = Wmi.Bool(status, "PredictFailure");
        if (!attributes) return;
        if (Match("MSStorageDriver_FailurePredictData")?["VendorSpecific"] is not byte[] data)
        {
            if (h.PredictFailure is not null) h.Note = PredictOnly;
            return;
        }
        var limits = new Dictionary<byte, int>();
        if (Match("MSStorageDriver_FailurePredictThresholds")?["VendorSpecific"] is byte[] th)
            for (int i = 2; i + 12 <= th.Length; i += 12)
                if (th[i] != 0) limits[th[i]] = th[i + 1];
        for (int i = 2; i + 12 <= data.Length; i += 12)
        {
            byte id = data[i];
            if (id == 0) continue;
            ulong raw = 0;
            for (int b = 5; b >= 0; b--) raw = raw << 8 | data[i + 5 + b];
            h.Attributes.Add(new SmartAttribute(id, AttributeName(id), data[i + 3], data[i + 4], limits.GetValueOrDefault(id), raw));
            switch (id)
            {
                case 5: h.ReallocatedSectors = raw; break;
                case 9: h.PowerOnHours ??= raw & 0xFFFFFFFF; break;
                case 12: h.PowerCycles ??= raw; break;
                case 194: h.TemperatureC ??= raw & 0xFF; break;
                case 197: h.PendingSectors = raw; break;
                case 199: h.CrcErrors = raw; break;
            }
        }
        h.Note = null;
    }

    static string AttributeName(byte id) => id switch
    {
        1 => "Raw read error rate", 3 => "Spin-up time", 4 => "Start/stop count", 5 => "Reallocated sectors",
        7 => "Seek error rate", 9 => "Power-on hours", 10 => "Spin retry count", 12 => "Power cycles",
        177 => "Wear levelling count", 187 => "Reported uncorrectable errors", 190 => "Airflow temperature",
        194 => "Temperature", 196 => "Reallocation events", 197 => "Pending sectors", 198 => "Offline uncorrectable",
        199 => "UltraDMA CRC errors", 241 => "Total LBAs written", 242 => "Total LBAs read",
        _ => $"Attribute {id}",
    };
}
