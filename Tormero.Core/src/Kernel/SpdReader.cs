/*
 * Finds memory modules on the SMBus, reads their SPD contents through the driver and decodes them
 * into DimmSpd records; saved images go through the same decoders. ReadAll checks the driver, logs
 * PCI and controller details, then probes type byte 2 at 0x50-0x57 and sends each answering module
 * to the driver-reading DecodeDdr4 or DecodeDdr5 overload. Those overloads fetch pages with
 * ReadDdr4 or ReadDdr5 under ReadChecked and then call the public byte-array decoders, which
 * DecodeImage also calls. Page selection is state held on the bus, and each reader puts it back to
 * page 0. RefreshTemperatures relies on the Slot and Type values that ReadAll recorded.
 */
using System.Text;

namespace Tormero.Core.Kernel;

/// <summary>
/// Reads DIMM configuration over the SMBus - SPD EEPROMs and SPD5 hub registers -
/// through the kernel driver's SMBus support.
///
/// DDR4 SPD is read in 256-byte pages, selected with a write to 0x36 / 0x37;
/// SPD5 hubs are read in 128-byte pages selected on the hub itself.
///
/// Decoding covers the base block (type, geometry, checksum, part number), the
/// JEDEC timing table, XMP 2.0 (DDR4) and XMP 3.0 / EXPO (DDR5) profiles;
/// temperatures come from the DDR4 thermal sensors and the SPD5 hub registers.
/// References: JEDEC JESD400-5B (SPD5), JESD21-C 4_01_02_12 (DDR4 SPD).
/// </summary>
public static class SpdReader
{
    /// <summary>
    /// Shared by every caller and cleared at the start of each ReadAll call, so it only ever
    /// describes the most recent scan.
    /// </summary>
    public static List<string> LastDiagnostics { get; } = new();

    /// <summary>Probes the memory-module addresses (0x50-0x57 DDR4/DDR5) and decodes each module.
    /// Empty when the driver predates SMBus support or exposes no controller.</summary>
    public static List<DimmSpd> ReadAll(SensorDriver drv)
    {
        var dimms = new List<DimmSpd>();
        LastDiagnostics.Clear();
        // Without SMBus support no controller calls are made and an empty list is returned.
        if (!drv.HasSioSmbus)
        {
            LastDiagnostics.Add("driver predates SMBus support (needs v0.3)");
            return dimms;
        }

        // PCI 0:20.0: vendor in the low word, device in the high word.
        var piix = drv.ReadPciConfig(0, 20, 0, 0x00, 4);
        // Intel PCH: the first function at 0:31.x that answers with vendor 8086.
        var intel = Enumerable.Range(0, 8)
            .Select(fn => drv.ReadPciConfig(0, 31, (byte)fn, 0x00, 4))
            .FirstOrDefault(id => id is uint v && (v & 0xFFFF) == 0x8086 && (v >> 16) != 0xFFFF);
        // This probe and the class search below only add diagnostic text; nothing found here
        // affects which modules are read.
        LastDiagnostics.Add("PCI 0:20.0 = " + (piix is uint v0 ? $"{v0 & 0xFFFF:X4}:{v0 >> 16:X4}" : "no answer")
            + (intel is uint vi ? $", 0:31.x Intel {vi >> 16:X4}" : ""));
        // Intel's SMBus sits behind its own bridge: find it by class/vendor.
        for (byte fn = 0; fn < 8; fn++)
        {
            // Skips functions that do not answer or do not report the expected vendor word; a
            // missing answer fails the pattern match rather than throwing.
            if (drv.ReadPciConfig(0, 31, fn, 0x00, 4) is not uint iv || (iv & 0xFFFF) != 0x8086) continue;
            // The class register holds the class code in its upper 24 bits, so shifting out the
            // revision byte leaves the value compared here.
            if (drv.ReadPciConfig(0, 31, fn, 0x08, 4) is not uint cls || (cls >> 8) != 0x0C0500) continue;
            // A failed read shows as all ones or zero in the log, so a missing register is still
            // visible in the output.
            uint cmd = drv.ReadPciConfig(0, 31, fn, 0x04, 2) ?? 0xFFFF,
                 smbBar = drv.ReadPciConfig(0, 31, fn, 0x20, 4) ?? 0,
                 hostC = drv.ReadPciConfig(0, 31, fn, 0x40, 1) ?? 0xFF;
            LastDiagnostics.Add($"SMBus PCI 0:31.{fn}: CMD {cmd:X4} (I/O {((cmd & 0x1) != 0 ? "on" : "off")}), SMBBAR {smbBar:X8}, HOSTC {hostC:X2}");
            break;
        }
        // A null result means the call itself failed, and LastError holds the reason.
        var id = drv.SmbusIdentify();
        if (id == null)
        {
            LastDiagnostics.Add("SMBus identify call failed: " + SensorDriver.ErrorText(drv.LastError));
            return dimms;
        }
        LastDiagnostics.Add("SMBus: " + id.Describe());
        // Host 0 means no controller was found, so there is nothing to probe.
        if (id.Host == 0) return dimms;

        var found = new List<string>();
        // Slots 0-7 map to addresses 0x50-0x57, and the same index gives the 0x18+slot sensor
        // address used by RefreshTemperatures.
        for (byte slot = 0; slot < 8; slot++)
        {
            byte addr = (byte)(0x50 + slot);
            // Probe: the SPD type byte (2) decides DDR4 vs DDR5 and module vs nothing.
            bool paged = drv.SmbusSelectPage(0x36, 0);
            // The page-select error is saved now because the following read overwrites LastError.
            int pageErr = paged ? 0 : drv.LastError;
            if (drv.SmbusRead(addr, 2, SensorDriver.SmbusKind.ReadByte) is not { } typeByte)
            {
                LastDiagnostics.Add($"0x{addr:X2}: {SensorDriver.ErrorText(drv.LastError)}"
                    + (paged ? "" : $" (page select: {SensorDriver.ErrorText(pageErr)})"));
                continue;
            }
            LastDiagnostics.Add($"0x{addr:X2}: byte 2 = 0x{typeByte & 0xFF:X2}");
            // 0xFF on the type byte is how these controllers answer probes for
            // absent modules; every other answer is logged.
            if ((typeByte & 0xFF) != 0xFF) found.Add($"{addr:X2}={typeByte & 0xFF:X2}");
            // From here on a module appears in the result even if decoding throws; the exception
            // text goes into Note.
            var d = new DimmSpd { Slot = slot };
            try
            {
                switch (typeByte & 0xFF)
                {
                    case 0x0B: d.Type = "DDR3"; d.Note = "DDR3 SPD is identified but not decoded"; break;
                    case 0x0C: d.Type = "DDR4"; DecodeDdr4(drv, addr, d); break;
                    case 0x0E: d.Type = "DDR4E"; DecodeDdr4(drv, addr, d); break;
                    // LPDDR types are named but not decoded, so only Type and Slot are set.
                    case 0x0F: d.Type = "LPDDR3"; break;
                    case 0x10: d.Type = "LPDDR4"; break;
                    case 0x12: d.Type = "DDR5"; DecodeDdr5(drv, addr, d); break;
                    case 0x13: d.Type = "LPDDR5"; break;
                    default:
                        // This continue skips dimms.Add, so absent slots leave no entry at all.
                        if ((typeByte & 0xFF) == 0xFF) continue;   // absent
                        d.Type = $"type {typeByte & 0xFF:X2}"; break;
                }
            }
            catch (Exception e) { d.Note = "decode failed: " + e.Message; }
            dimms.Add(d);
        }
        LastDiagnostics.Add("SMBus modules answered: " + (found.Count > 0 ? string.Join(" ", found) : "none"));
        return dimms;
    }

    // ---- DDR4: page-windowed SPD at 0x50+slot, per-module temp sensor at 0x18+slot ------

    /// <summary>Decode a saved 512- (or 1024-) byte SPD image. Type byte
    /// at offset 2 picks DDR4 (0x0C) or SPD5 (0x12).</summary>
    public static DimmSpd DecodeImage(byte[] image)
    {
        var d = new DimmSpd();
        // Fewer than 3 bytes cannot hold the type byte, so only a note is returned.
        if (image.Length < 3) { d.Note = "not an SPD image"; return d; }
        switch (image[2])
        {
            case 0x0B: d.Type = "DDR3"; d.Note = "DDR3 SPD is identified but not decoded"; break;
            case 0x0C: d.Type = "DDR4"; DecodeDdr4(image, d); break;
            case 0x0E: d.Type = "DDR4E"; DecodeDdr4(image, d); break;
            case 0x12: d.Type = "DDR5"; DecodeDdr5(image, d); break;
            default: d.Type = $"type {image[2]:X2}"; d.Note = "unsupported memory type"; break;
        }
        return d;
    }

    /// <summary>Live per-DIMM temperatures: one word read per module, no re-probe.</summary>
    public static void RefreshTemperatures(SensorDriver drv, List<DimmSpd> dimms)
    {
        foreach (var d in dimms)
        {
            byte slot = (byte)d.Slot;
            // DDR3 modules use the same 0x18+slot sensor path as DDR4, and other types are
            // skipped. A failed read leaves the previous TemperatureC in place.
            if (d.Type.StartsWith("DDR4") || d.Type == "DDR3")
            {
                // Thermal sensor register 0x05 at 0x18+slot:
                // 13-bit, sign at bit 12, LSB T/16 °C, byte-swapped on the wire.
                if (drv.SmbusRead((byte)(0x18 + slot), 0x05, SensorDriver.SmbusKind.ReadWord) is { } raw)
                {
                    // The two bytes are swapped before masking. For example, raw 0x9001 becomes
                    // 0x0190 = 400, and 400 / 16 = 25.0 °C.
                    int v = (((raw & 0xFF) << 8) | (raw >> 8)) & 0x1FFF;
                    // Two's complement over 13 bits: 0x1FF0 has bit 12 set, 8176 - 8192 = -16,
                    // which gives -1.0 °C.
                    if ((v & 0x1000) != 0) v -= 0x2000;
                    d.TemperatureC = Math.Round(v / 16.0, 2);
                }
            }
            else if (d.Type == "DDR5")
            {
                // Hub register 0x31 (word addr 49): sign bit 13, LSB T/4 °C.
                if (drv.SmbusRead((byte)(0x50 + slot), 0x31, SensorDriver.SmbusKind.ReadWord) is { } raw)
                {
                    // Drops the two fraction bits below the quarter-degree LSB. For example, raw
                    // 0x0160 gives 88, and 88 * 0.25 = 22.0 °C.
                    int v = (raw >> 2) & 0x7FF;
                    // Sign is taken from bit 13 of the raw word, which is bit 11 of the shifted
                    // value, so 0x800 is subtracted.
                    if ((raw & 0x2000) != 0) v -= 0x800;
                    d.TemperatureC = Math.Round(v * 0.25, 2);
                }
            }
        }
    }
    /// <summary>
    /// Reads length bytes in 256-byte pages, selecting page n with a write to 0x36+n, so 512 bytes
    /// use 0x36 and then 0x37.
    /// </summary>
    private static byte[] ReadDdr4(SensorDriver drv, byte addr, int length)
    {
        var spd = new byte[length];
        for (int page = 0; page * 256 < length; page++)
        {
            drv.SmbusSelectPage((byte)(0x36 + page), 0);
            for (int i = 0; i < 256 && page * 256 + i < length; i++)
            {
                // A failed byte read is stored as 0xFF instead of aborting, so a partial read is
                // caught later by the CRC check.
                spd[page * 256 + i] = (byte)(drv.SmbusRead(addr, (byte)i, SensorDriver.SmbusKind.ReadByte) ?? 0xFF);
            }
        }
        drv.SmbusSelectPage(0x36, 0);  // never leave the EEPROM mapped
        return spd;
    }

    /// <summary>SPD5 hub offsets: base config [0x000,0x200), manuf. info [0x200,0x400),
    /// end-user [0x400,0x800). Each 128-byte page is selected on the hub and read
    /// through offsets 0x80-0xFF; the hub is set back to page 0 afterwards.</summary>
    private static byte[] ReadDdr5(SensorDriver drv, byte addr, int length)
    {
        var spd = new byte[length];
        // A 1024-byte read covers eight 128-byte pages, 0-7.
        for (int page = 0; page * 128 < length; page++)
        {
            drv.SmbusSelectPage(addr, (byte)page);
            for (int i = 0; i < 128 && page * 128 + i < length; i++)
            {
                // Setting bit 7 of the offset addresses the selected 128-byte page window, as
                // described in the summary.
                spd[page * 128 + i] = (byte)(drv.SmbusRead(addr, (byte)(0x80 | i), SensorDriver.SmbusKind.ReadByte) ?? 0xFF);
            }
        }
        drv.SmbusSelectPage(addr, 0);
        return spd;
    }

    private static void DecodeDdr4(SensorDriver drv, byte addr, DimmSpd d)
        => DecodeDdr4(ReadChecked(() => ReadDdr4(drv, addr, 512), 512, 126), d);

    /// <summary>Read SPD from a module, verify the base CRC, re-read once on
    /// mismatch; if the second read fails the check too, the first read is returned.</summary>
    private static byte[] ReadChecked(Func<byte[]> read, int length, int crcLen)
    {
        var first = read();
        // The stored CRC is little-endian: the low byte at crcLen, the high byte at crcLen+1.
        if (first.Length >= length && Crc16(first, 0, crcLen) == (first[crcLen] | (first[crcLen + 1] << 8)))
            return first;
        var second = read();
        // When both reads fail the check the first one is returned, and the decoder then reports
        // the mismatch itself.
        return second.Length >= length && Crc16(second, 0, crcLen) == (second[crcLen] | (second[crcLen + 1] << 8))
            ? second : first;
    }

    /// <summary>DDR4 SPD (JESD21-C 4_01_02_12 "DDR4 SPD Contents"; JEDEC MTB 125 ps
    /// granularity with FTB fine-tune bytes) including the timing table
    /// and Intel XMP 2.0 profiles.</summary>
    public static void DecodeDdr4(byte[] s, DimmSpd d)
    {
        // Combines a whole number of 125 ps units with a signed fine correction. For example, 10
        // and 0xFB give 1250 - 5 = 1245 ps.
        double Ps(int mtbByte, int ftbByte) => s[mtbByte] * 125.0 + (sbyte)s[ftbByte];

        if (s.Length < 512) { d.Note = "SPD image shorter than 512 bytes"; return; }
        // On a bad checksum, identity fields are still filled so the module can be named, but no
        // timings are decoded.
        if (Crc16(s, 0, 126) != (s[126] | (s[127] << 8)))
        {
            d.Note = "SPD base block checksum mismatch - the read was corrupted; timings withheld";
            d.Manufacturer = Jedec.Name(s[320], s[321]);
            d.PartNumber = Ascii(s, 329, 20);
            return;
        }
        d.ModuleType = (s[3] & 0x0F) switch
        {
            0x1 => "RDIMM", 0x2 => "UDIMM", 0x3 => "SO-DIMM", 0x4 => "LRDIMM",
            0x5 => "Mini-RDIMM", 0x6 => "Mini-UDIMM", 0x8 => "72b-SO-RDIMM", 0x9 => "72b-SO-UDIMM",
            0xC => "16b-SO-DIMM", 0xD => "32b-SO-DIMM", _ => null,
        };
        int megabits = (s[4] & 0x0F) switch
        {
            0 => 256, 1 => 512, 2 => 1024, 3 => 2048, 4 => 4096, 5 => 8192, 6 => 16384,
            7 => 32768, 8 => 12288, 9 => 24576, _ => 0,
        };
        // Byte 12 holds the rank count minus one in bits 3-5 and the device width as a power of
        // two times 4 in bits 0-2.
        d.Ranks = ((s[12] >> 3) & 0x7) + 1;
        d.DeviceWidth = 4 << (s[12] & 0x7);
        d.BusWidth = 8 << (s[13] & 0x7);
        d.Ecc = (s[13] & 0x08) != 0;
        // For example, 8192 Mbit dies, a 64-bit bus, x8 devices and 2 ranks give 1024 * 8 * 2 =
        // 16384 MB.
        if (megabits > 0 && d.DeviceWidth > 0) d.CapacityMb = megabits / 8 * (d.BusWidth / d.DeviceWidth) * d.Ranks;

        double tckMin = Ps(18, 125), taaMin = Ps(24, 123), trcdMin = Ps(25, 122),
               trpMin = Ps(26, 121), trasMin = ((s[27] & 0x0F) << 8 | s[28]) * 125.0,
               trcMin = ((s[27] & 0xF0) << 4 | s[29]) * 125.0 + (sbyte)s[120];
        if (tckMin > 0) d.MaxMhz = Math.Round(1_000_000.0 / tckMin, 1);
        var cls = new List<int>();
        bool start23 = (s[23] & 0x80) != 0;
        // Bit b of bytes 20-23 means CL base+b, where the base is 7, or 23 when bit 7 of byte 23
        // is set. For example, bit 0 of byte 20 means CL7.
        for (int b = 0; b < 30; b++) if ((s[20 + b / 8] & (1 << (b % 8))) != 0) cls.Add((start23 ? 23 : 7) + b);
        d.Jedec = JedecTable(cls, tckMin, taaMin, trcdMin, trpMin, trasMin, trcMin, 1.2);

        d.Manufacturer = Jedec.Name(s[320], s[321]);
        d.DramManufacturer = Jedec.Name(s[350], s[351]);
        d.PartNumber = Ascii(s, 329, 20);
        // 0 and 0xFF are read as "not programmed" and give null.
        d.Revision = s[349] is 0 or 0xFF ? null : $"{s[349]:X2}";
        d.ManufactureDate = Date(s[323], s[324]);

        // ---- XMP 2.0 (Extreme Memory Profiles, Intel) at 0x180 ----
        if (s[384] == 0x0C && s[385] == 0x4A)
        {
            d.ProfileKind = "XMP 2.0";
            for (int p = 0; p < 2; p++)
            {
                // Each bit of byte 386 enables one of the two profiles.
                if ((s[386] & (1 << p)) == 0) continue;
                // Profiles are 47 bytes apart, starting at 393.
                int b = 393 + p * 47;
                // Bit 7 is whole volts and the low seven bits are hundredths; for example, 0x94
                // gives 1 + 20 * 0.01 = 1.20 V.
                double vdd = (s[b] >> 7) + (s[b] & 0x7F) * 0.01;
                double tck = s[b + 3] * 125.0 + (sbyte)s[b + 38], taa = s[b + 8] * 125.0 + (sbyte)s[b + 37],
                       trcd = s[b + 9] * 125.0 + (sbyte)s[b + 36], trp = s[b + 10] * 125.0 + (sbyte)s[b + 35],
                       tras = ((s[b + 11] & 0x0F) << 8 | s[b + 12]) * 125.0,
                       trc = ((s[b + 11] & 0xF0) << 4 | s[b + 13]) * 125.0 + (sbyte)s[b + 34];
                if (tck <= 0) continue;
                var xmpCls = new List<int>();
                // The XMP CL mask always starts at CL7, with no high-range flag.
                for (int i = 0; i < 32; i++) if ((s[b + 4 + i / 8] & (1 << (i % 8))) != 0) xmpCls.Add(7 + i);
                double mhz = 1_000_000.0 / tck;
                // Picks the lowest listed CL whose time meets tAA within 1 ps, or the highest
                // listed CL if none does. For example, tCK 625 and tAA 13750 give CL22, since 22 *
                // 625 = 13750.
                int cl = xmpCls.Count > 0 ? xmpCls.Where(c => c * tck >= taa - 1.0).DefaultIfEmpty(xmpCls.Max()).Min() : (int)Math.Ceiling(taa / tck);
                d.Profiles.Add(new SpdTiming
                {
                    Name = $"XMP-{Math.Round(mhz * 2 / 66.6667) * 66.6667:0}" + (p == 1 ? " (profile 2)" : ""),
                    Mhz = Math.Round(mhz, 1), Cl = cl, Trcd = Clocks(trcd, tck), Trp = Clocks(trp, tck),
                    Tras = Clocks(tras, tck), Trc = Clocks(trc, tck), Voltage = Math.Round(vdd, 3),
                });
            }
        }
    }

    /// <summary>DDR5 SPD (JESD400-5B: base config 0x000-0x1FF, manufacturing
    /// 0x200-0x3FF, end-user 0x400-0x7FF) - geometry, the JEDEC table and profiles.</summary>
    private static void DecodeDdr5(SensorDriver drv, byte addr, DimmSpd d)
        => DecodeDdr5(ReadChecked(() => ReadDdr5(drv, addr, 1024), 1024, 510), d);

    public static void DecodeDdr5(byte[] s, DimmSpd d)
    {
        // DDR5 timings are 16-bit little-endian picosecond values, with no fine bytes.
        double Ps16(int at) => s[at] | (s[at + 1] << 8);

        if (s.Length < 1024) { d.Note = "SPD image shorter than 1024 bytes"; return; }
        if (Crc16(s, 0, 510) != (s[510] | (s[511] << 8)))
        {
            d.Note = "SPD base block checksum mismatch - the read was corrupted; timings withheld";
            d.Manufacturer = Jedec.Name(s[512], s[513]);
            d.PartNumber = Ascii(s, 521, 30);
            return;
        }
        d.ModuleType = (s[3] & 0x0F) switch
        {
            0x1 => "RDIMM", 0x2 => "UDIMM", 0x3 => "SO-DIMM", 0x4 => "LRDIMM", 0x7 => "MRDIMM",
            0xA => "DDIMM", 0xB => "Solder-down", 0xD => "CUDIMM", 0xE => "CSODIMM", _ => null,
        };
        int density = (s[4] & 0x1F) switch
        {
            0x1 => 4096, 0x2 => 8192, 0x3 => 12288, 0x4 => 16384, 0x5 => 24576, 0x6 => 32768,
            0x7 => 49152, 0x8 => 65536, _ => 0,
        };
        // Device width comes from bits 5-7 of byte 6, as 4 shifted left by that value.
        d.DeviceWidth = 4 << ((s[6] >> 5) & 0x7);
        d.Ranks = ((s[234] >> 3) & 0x7) + 1;
        int busWidth = 8 << (s[235] & 0x7);
        // Sub-channel count and ECC width share byte 235 with the per-channel bus width in bits
        // 0-2.
        int subchannels = ((s[235] >> 5) & 0x3) + 1;
        int eccBits = ((s[235] >> 3) & 0x3) switch { 1 => 4, 2 => 8, _ => 0 };
        d.BusWidth = busWidth * subchannels;
        d.Ecc = eccBits > 0;
        if (density > 0 && d.DeviceWidth > 0)
            d.CapacityMb = subchannels * (busWidth / d.DeviceWidth) * density / 8 * d.Ranks;

        double tckMin = Ps16(20), taaMin = Ps16(30), trcdMin = Ps16(32),
               trpMin = Ps16(34), trasMin = Ps16(36), trcMin = Ps16(38);
        if (tckMin > 0) d.MaxMhz = Math.Round(1_000_000.0 / tckMin, 1);
        var cls = new List<int>();
        // Bytes 24-28 give 40 bits, and bit b means CL 20 + 2b, so only even CLs from 20 upward
        // can be listed.
        for (int b = 0; b < 40; b++) if ((s[24 + b / 8] & (1 << (b % 8))) != 0) cls.Add(20 + 2 * b);
        d.Jedec = JedecTable(cls, tckMin, taaMin, trcdMin, trpMin, trasMin, trcMin, 1.1);

        d.Manufacturer = Jedec.Name(s[512], s[513]);
        d.DramManufacturer = Jedec.Name(s[552], s[553]);
        d.PartNumber = Ascii(s, 521, 30);
        d.Revision = s[551] is 0 or 0xFF ? null : $"{s[551]:X2}";
        d.ManufactureDate = Date(s[515], s[516]);

        // XMP runs before EXPO, so a module with both blocks gets "XMP 3.0 + EXPO".
        DecodeXmp3(s, d);
        DecodeExpo(s, d);
    }

    private static void DecodeXmp3(byte[] s, DimmSpd d)
    {
        if (s[640] != 0x0C || s[641] != 0x4A) return;
        // The kind is recorded even when the checksum below fails, so the block's presence is
        // still shown.
        d.ProfileKind = d.ProfileKind == null ? "XMP 3.0" : d.ProfileKind + " + XMP 3.0";
        // The header CRC covers bytes 640-701 and is stored at 702-703.
        if (Crc16(s, 640, 62) != (s[702] | (s[703] << 8))) { d.Note = "XMP 3.0 header checksum mismatch; profiles withheld"; return; }
        byte map = s[643];
        for (int p = 0; p < 2; p++)
        {
            // Byte 643 is a bitmap of enabled profiles; only bits 0 and 1 are checked.
            if ((map & (1 << p)) == 0) continue;
            int b = 704 + p * 64;
            // Each 64-byte profile carries its own CRC over its first 62 bytes. A bad one skips
            // just that profile.
            if (Crc16(s, b, 62) != (s[b + 62] | (s[b + 63] << 8))) { d.Note = $"XMP 3.0 profile {p + 1} checksum mismatch; withheld"; continue; }
            double tck = U16(s, b + 5);
            if (tck <= 0) continue;
            // Names are 16-byte fields from 654. An empty or absent name becomes "" so AddProfile
            // can test its length.
            string name = Ascii(s, 654 + p * 16, 16) ?? "";
            var cls = new List<int>();
            for (int i = 0; i < 40; i++) if ((s[b + 7 + i / 8] & (1 << (i % 8))) != 0) cls.Add(20 + 2 * i);
            AddProfile(d, "XMP", p, name, tck,
                U16(s, b + 13), U16(s, b + 15), U16(s, b + 17), U16(s, b + 19), U16(s, b + 21),
                cls, Volt(s[b + 1]));
        }
    }

    private static void DecodeExpo(byte[] s, DimmSpd d)
    {
        // The block needs all four signature bytes at 832-835 before anything is decoded.
        if (s[832] != 0x45 || s[833] != 0x58 || s[834] != 0x50 || s[835] != 0x4F) return;
        d.ProfileKind = d.ProfileKind == null ? "EXPO" : d.ProfileKind + " + EXPO";
        // One CRC covers bytes 832-957 and is stored at 958-959.
        if (Crc16(s, 832, 126) != (s[958] | (s[959] << 8))) { d.Note = "EXPO block checksum mismatch; profiles withheld"; return; }
        for (int p = 0; p < 2; p++)
        {
            // EXPO has no enable map here; a profile slot counts as present only when its tCK is
            // nonzero.
            int b = 842 + p * 40;
            double tck = U16(s, b + 4);
            if (tck <= 0) continue;
            // No CL mask is passed, so AddProfile rounds tAA up to whole clocks instead.
            AddProfile(d, "EXPO", p, "", tck,
                U16(s, b + 6), U16(s, b + 8), U16(s, b + 10), U16(s, b + 12), U16(s, b + 14),
                null, Volt(s[b]));
        }
    }

    private static void AddProfile(DimmSpd d, string kind, int index, string name, double tck,
        double taa, double trcd, double trp, double tras, double trc, List<int>? cls, double vdd)
    {
        double mhz = 1_000_000.0 / tck;
        // The label is the data rate rounded to the nearest 100. For example, tCK 333 ps gives
        // 3003 MHz, 6006, and then "6000".
        int label = (int)(Math.Round(mhz * 2 / 100.0) * 100);
        int cl = cls != null && cls.Count > 0
            ? cls.Where(c => c * tck >= taa - 1.0).DefaultIfEmpty(cls.Max()).Min()
            : Clocks(taa, tck);
        d.Profiles.Add(new SpdTiming
        {
            Name = $"{kind}-{label}" + (index > 0 ? $" (profile {index + 1})" : "") + (name.Length > 0 ? $" \"{name}\"" : ""),
            Mhz = Math.Round(mhz, 1), Cl = cl, Trcd = Clocks(trcd, tck), Trp = Clocks(trp, tck),
            Tras = Clocks(tras, tck), Trc = Clocks(trc, tck), Voltage = vdd,
        });
    }
    private static double U16(byte[] s, int at) => s[at] | (s[at + 1] << 8);
    /// <summary>
    /// The top three bits are whole volts and the low five are 0.05 V steps; for example, 0x24
    /// gives 1 + 4 * 0.05 = 1.20 V.
    /// </summary>
    private static double Volt(byte b) => (b >> 5) + (b & 0x1F) * 0.05;

    /// <summary>CRC16 with the poly/seed both DDR4 and DDR5 base-config use.</summary>
    internal static int Crc16(byte[] data, int start, int count)
    {
        // This is a CRC-16 with polynomial 0x1021, zero seed, fed most significant bit first, and
        // the result is kept to 16 bits after every shift.
        int crc = 0;
        for (int i = start; i < start + count; i++)
        {
            crc ^= data[i] << 8;
            for (int b = 0; b < 8; b++) crc = (crc & 0x8000) != 0 ? (crc << 1 ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
        }
        return crc;
    }

    /// <summary>One rung per supported CL: the fastest clock (no faster than tCKmin)
    /// at which that CL still meets tAA.</summary>
    private static List<SpdTiming> JedecTable(List<int> cls, double tckMin, double taa,
        double trcd, double trp, double tras, double trc, double voltage)
    {
        var table = new List<SpdTiming>();
        // Without a minimum clock or tAA no rung can be computed, so an empty table is returned.
        if (tckMin <= 0 || taa <= 0) return table;
        int n = 0;
        foreach (int c in cls.OrderBy(c => c))
        {
            // Each CL runs at the slower of tCKmin and tAA/CL. For example, with tCKmin 625 and
            // tAA 13750, CL22 gives 625 ps (1600 MHz) and CL20 gives 687.5 ps (about 1454.5 MHz).
            double tck = Math.Max(tckMin, taa / c);
            double mhz = 1_000_000.0 / tck;
            if (mhz < 400) continue;   // rungs below DDR4-800 speed are noise
            table.Add(new SpdTiming
            {
                Name = $"JEDEC #{++n}", Mhz = Math.Round(mhz, 1), Cl = c,
                Trcd = Clocks(trcd, tck), Trp = Clocks(trp, tck), Tras = Clocks(tras, tck), Trc = Clocks(trc, tck),
                Voltage = voltage,
            });
        }
        return table;
    }

    /// <summary>
    /// The 0.01 allowance stops rounding noise from adding a clock. For example, 13750 / 833 =
    /// 16.506 rounds up to 17, while an exact 16.004 stays 16.
    /// </summary>
    private static int Clocks(double ps, double tck) => ps <= 0 ? 0 : (int)Math.Ceiling(ps / tck - 0.01);

    /// <summary>ASCII field up to the first 0x00/0xFF; non-printable bytes become spaces.</summary>
    private static string? Ascii(byte[] s, int at, int len)
    {
        var text = new StringBuilder();
        for (int i = 0; i < len; i++)
        {
            byte c = s[at + i];
            // 0x00 and 0xFF both end the field early, since unused SPD bytes may hold either
            // value.
            if (c is 0 or 0xFF) break;
            text.Append(c < 0x20 || c >= 0x7F ? ' ' : (char)c);
        }
        string result = text.ToString().Trim();
        // A blank or whitespace-only field gives null rather than an empty string.
        return result.Length > 0 ? result : null;
    }

    /// <summary>BCD manufacturing year and week.</summary>
    private static string? Date(byte year, byte week)
    {
        if (year is 0 or 0xFF) return null;
        // Both bytes are two BCD digits each; for example, year 0x21 and week 0x35 give "2021 week
        // 35".
        int y = 2000 + (year >> 4) * 10 + (year & 0x0F);
        int w = (week >> 4) * 10 + (week & 0x0F);
        // A week outside 1-53 gives only the year.
        return w <= 0 || w > 53 ? y.ToString() : $"{y} week {w}";
    }

    /// <summary>JEDEC continuation-byte manufacturer codes (JEP106 table subset).</summary>
    private static class Jedec
    {
        public static string? Name(byte bankByte, byte idByte)
        {
            // An unprogrammed pair gives null instead of a code string.
            if (bankByte == 0xFF && idByte == 0xFF) return null;
            // Bit 7 of each byte is masked out before lookup. The second lookup keeps the full ID
            // byte, so table keys above 0x7F can still match.
            int bank = bankByte & 0x7F, id = idByte & 0x7F;
            if (Names.TryGetValue((bank, id), out var n)) return n;
            if (Names.TryGetValue((bank, idByte), out n)) return n;
            // Unknown codes show the masked bank and the raw ID byte in hex.
            return $"JEDEC {bank:X2}:{idByte:X2}";
        }
        private static readonly Dictionary<(int Bank, int Id), string> Names = new()
        {
            [(0x0, 0x2C)] = "Micron", [(0x0, 0xAD)] = "SK hynix", [(0x0, 0xCE)] = "Samsung",
            [(0x0, 0x89)] = "Intel", [(0x0, 0x98)] = "Toshiba", [(0x0, 0xC1)] = "Infineon",
            [(0x0, 0x20)] = "STMicroelectronics",
            [(0x1, 0x98)] = "Kingston", [(0x1, 0x4F)] = "Transcend", [(0x1, 0x25)] = "Kingmax",
            [(0x2, 0xC8)] = "Nanya", [(0x2, 0xFE)] = "Elpida", [(0x2, 0x9E)] = "Corsair",
            [(0x4, 0xB0)] = "OCZ", [(0x4, 0xCB)] = "A-DATA", [(0x4, 0xCD)] = "G.Skill",
            [(0x4, 0xEF)] = "Team Group",
            [(0x5, 0x02)] = "Patriot", [(0x5, 0x9B)] = "Crucial", [(0x5, 0x51)] = "Qimonda",
            [(0x6, 0xC1)] = "ASint", [(0x6, 0x4E)] = "Apacer",
            [(0x7, 0x51)] = "Kingston (KTC)", [(0x7, 0x2A)] = "Klevv",
        };
    }
}
