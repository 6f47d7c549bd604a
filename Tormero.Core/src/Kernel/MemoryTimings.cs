using Tormero.Core.Sensors;

namespace Tormero.Core.Kernel;

/// <summary>The DRAM's own timings, read from the Zen memory controller: the controller's registers hold what it is currently running — CL, tRCD, tRP, tRAS, tRC, the recovery times,
/// tRFC/tREFI and the command rate — so the numbers are the ones the board trained. Per channel: each UMC is read through the same offsets, and only channels whose
/// registers hold plausible timings are returned. The reading is gated on an AMD CPU of family 17h or later.</summary>
public sealed class MemoryTimings
{
    public int Channel { get; set; }
    public string Type { get; set; } = "";

    /// <summary>
    /// Transfer rate in MT/s; Mhz halves it because DDR moves two transfers per clock.
    /// </summary>
    public double Mts { get; set; }
    public double Mhz => Mts / 2;

    public int CL { get; set; }
    public int Rcd { get; set; }
    public int RcdWr { get; set; }
    public int Rp { get; set; }
    public int Ras { get; set; }
    public int Rc { get; set; }
    public int Rrds { get; set; }
    public int Rrdl { get; set; }
    public int Faw { get; set; }
    public int Wr { get; set; }
    public int Cwl { get; set; }
    public int Rfc { get; set; }
    public int Refi { get; set; }
    public int CommandRate { get; set; }    // 1 or 2

    public bool GearDown { get; set; }
    public bool PowerDown { get; set; }

    /// <summary>The raw registers by their offset within the UMC bank — so anything we do not model yet is still there for someone who
    /// needs it, and wrong guesses are visible instead of lost.</summary>
    public Dictionary<string, uint> Raw { get; set; } = new();

    public string Summary => $"{Type}-{Mts:0}, CL {CL}-{Rcd}-{Rp}-{Ras}, tRC {Rc}, {CommandRate}T{(GearDown ? ", gear-down" : "")}";

    /// <summary>Reads every channel the bank exposes. Null when the CPU is not a Zen part, the driver is too old to
    /// read SMN registers, or no channel's registers hold anything that looks like a DIMM's timings.</summary>
    public static List<MemoryTimings>? Read(SensorDriver drv, double bclkMhz = 100)
    {
        // Driver versions below 0x301 give no SMN access, so nothing is read.
        if (drv.Version is not uint v || v < 0x301) return null;
        CpuIdentity? cpu = CpuIdentity.Get();
        if (cpu is null || !cpu.Vendor.Contains("AMD", StringComparison.OrdinalIgnoreCase) || cpu.DisplayFamily < 0x17) return null;

        var list = new List<MemoryTimings>();
        // Up to eight channels are probed; absent ones fail the checks below and are skipped.
        for (int c = 0; c < 8; c++)
        {
            // the UMCs sit 1 MiB apart from 0x00050000
            uint b = (uint)(0x00050000 | (c << 20));
            uint? Reg(uint off) => drv.ReadSmn(b | off);
            // a channel whose config register is unreadable or has bit 19 set is skipped
            if (Reg(0xDF0) is not uint cfg || ((cfg >> 19) & 1) != 0) continue;
            // A channel is used when either register has bit 0 set; a null from either compares as
            // not equal and does not count.
            uint? config = Reg(0x00), cadBusConfig = Reg(0x08);
            if ((config & 1) == 1 || (cadBusConfig & 1) == 1)
            {
                var m = new MemoryTimings { Channel = c };
                // An unreadable type register reads as 0 and so as DDR4.
                m.Type = ((Reg(0x100) ?? 0u) & 3) switch
                {
                    0 => "DDR4", 1 => "DDR5", 2 => "LPDDR4", 3 => "LPDDR5", _ => "DDR"
                };

                bool ddr5 = m.Type is "DDR5" or "LPDDR5";
                // Unreadable timing registers become 0, which zeroes their fields instead of
                // dropping the channel; the CL check below filters the empty case.
                uint t1 = Reg(0x200) ?? 0, t2 = Reg(0x204) ?? 0, t3 = Reg(0x208) ?? 0, t4 = Reg(0x20C) ?? 0;
                uint t5 = Reg(0x210) ?? 0, t6 = Reg(0x214) ?? 0, t7 = Reg(0x218) ?? 0;
                uint t10 = Reg(0x230) ?? 0;
                uint t13 = Reg(0x260) ?? 0;
                uint t19 = Reg(0x12C) ?? 0;
                // the raw registers themselves, by their offset within the UMC bank
                foreach ((string off, uint val) in new[] { ("200", t1), ("204", t2), ("208", t3), ("20C", t4), ("210", t5), ("214", t6), ("218", t7), ("230", t10), ("260", t13), ("12C", t19), ("DF0", cfg) })
                    m.Raw["0x" + off] = val;
                // the memory clock ratio: 16 bits in hundredths on DDR5, 7 bits in thirds otherwise; times BCLK, times two for MT/s
                double realMemClk = ddr5 ? (t1 & 65535) / 100.0 : (t1 & 127) / 3.0;
                // On DDR5 a ratio field of 3200 gives 32.00 × 100 MHz × 2 = 6400 MT/s; otherwise a
                // field of 96 gives 32 × 100 × 2 = 6400 MT/s.
                m.Mts = Math.Round(realMemClk * bclkMhz * 2);
                m.CL = (int)(t2 >> 0) & 63; m.Ras = (int)(t2 >> 8) & 127; m.Rcd = (int)(t2 >> 16) & 63; m.RcdWr = (int)(t2 >> 24) & 63;
                m.Rc = (int)(t3 >> 0) & 255; m.Rp = (int)(t3 >> 16) & 63;
                m.Rrds = (int)(t4 >> 0) & 31; m.Rrdl = (int)(t4 >> 8) & 31; m.Faw = (int)(t5 >> 0) & 255; m.Cwl = (int)(t6 >> 0) & 63; m.Wr = (int)(t7 >> 0) & 255;
                // tREFI in the low 16 bits of 0x230, tRFC in the low 11 bits of 0x260
                m.Refi = (int)(t10 >> 0) & 65535;
                m.Rfc = (int)(t13 >> 0) & 2047;
                // The command-rate and gear-down bits sit higher on DDR5 because the wider ratio
                // field fills the low 16 bits.
                m.CommandRate = (t1 >> (ddr5 ? 17 : 10) & 1) == 1 ? 2 : 1;
                m.GearDown = (t1 >> (ddr5 ? 18 : 11) & 1) == 1;
                m.PowerDown = (t19 >> 28 & 1) == 1;
                // CL 0 or 63 (all six bits set) reads as an empty or unreadable register, and a
                // zero clock means no DIMM, so such channels are left out.
                if (m.CL != 0 && m.CL != 63 && m.Mts > 0) list.Add(m);
            }
        }
        // An empty list is returned as null so callers test for one case only.
        return list.Count > 0 ? list : null;
    }
}
