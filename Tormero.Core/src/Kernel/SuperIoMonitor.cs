using Tormero.Core.Sensors;

namespace Tormero.Core.Kernel;

// Board-level monitoring through the Super-I/O chip. The monitor finds a
// Nuvoton, Fintek or ITE chip on the configuration ports and checks that its
// hardware-monitor logical device is active. It then reads voltages,
// temperatures and fan tachometers through the kernel driver.
//
// Mapping a reading to the board's own rail and fan names is the board
// profile's job, not this class's.
public sealed class SuperIoMonitor
{
    /// <summary>
    /// Every chip read goes through Read, which counts attempts and failures for Diagnostics. The
    /// driver is used, not owned; it is never disposed here.
    /// </summary>
    private readonly SensorDriver _drv;
    private readonly Layout _layout;
    private readonly BoardProfile _profile;
    /// <summary>
    /// Both counters only grow, so Diagnostics shows totals since construction. _lastError keeps
    /// only the most recent failure text.
    /// </summary>
    private long _reads, _failed;
    private string _lastError;

    public string ChipName { get; }
    public ushort ChipId { get; }
    public ushort ConfigPort { get; }
    public SensorDriver.SioVendor Vendor { get; }
    public ushort HwmBase { get; }

    private SuperIoMonitor(SensorDriver drv, SensorDriver.SioInfo info,
        string name, Layout layout, BoardProfile profile)
    {
        _drv = drv; _layout = layout; _profile = profile;
        ChipName = name; ChipId = info.ChipId; ConfigPort = info.ConfigPort;
        Vendor = info.Vendor; HwmBase = info.HwmBase;
    }

    public string Diagnostics => $"{ChipName} (id {ChipId:X4}) at 0x{ConfigPort:X2}, HWM base 0x{HwmBase:X3}; " +
        $"rails from {_profile.Source}; reads {_reads - _failed}/{_reads} ok" +
        (_failed > 0 ? $", last error {_lastError}" : "");

    // Scan both super-I/O configuration ports.
    //
    // boardManufacturer/boardProduct pick the board profile, which gives the
    // rail and fan names. They do not affect the register layout: that is the
    // chip's, not the vendor's.
    public static SuperIoMonitor Detect(SensorDriver drv, string boardManufacturer,
        string boardProduct = null)
    {
        // LastDiagnostics is static, so each Detect call replaces the previous call's notes.
        // Concurrent Detect calls would mix their entries.
        LastDiagnostics.Clear();
        if (!drv.HasSioSmbus)
        {
            LastDiagnostics.Add("driver predates Super-I/O support (needs v0.3)");
            return null;
        }
        // Ports are tried in this order and the first chip that passes every check wins. A chip on
        // 0x4E is never looked at once one on 0x2E has been accepted.
        foreach (ushort port in new ushort[] { 0x2E, 0x4E })
        {
            var info = drv.SioIdentify(port);
            if (info == null) { LastDiagnostics.Add($"0x{port:X2}: identify call failed: {SensorDriver.ErrorText(drv.LastError)}"); continue; }
            if (info.Vendor == SensorDriver.SioVendor.None) { LastDiagnostics.Add($"0x{port:X2}: nothing answered the Nuvoton / ITE / SMSC keys"); continue; }
            // A chip can be identified while its hardware-monitor logical
            // device is disabled.
            if (info.HwmBase == 0)
            {
                LastDiagnostics.Add($"0x{port:X2}: {info.Vendor} chip {info.ChipId:X4} but its hardware-monitor logical device is inactive");
                continue;
            }
            var (name, layout) = Identify(info);
            if (layout == null)
            {
                LastDiagnostics.Add($"0x{port:X2}: {name} (id {info.ChipId:X4}) at HWM 0x{info.HwmBase:X3} - no register map for this chip yet");
                continue;
            }
            // The non-classic chips need the driver's EC read (v0.3.2).
            if (layout.Kind != ChipKind.Classic && !drv.HasEcRead)
            {
                LastDiagnostics.Add($"0x{port:X2}: {name} (id {info.ChipId:X4}) at HWM 0x{info.HwmBase:X3} - needs the v0.3.2 driver");
                continue;
            }
            // The chip's short name is the last word of the display name, e.g. "NCT6798D" from
            // "Nuvoton NCT6798D".
            var profile = BoardTables.Resolve(name.Split(' ').Last(), layout.Ite,
                boardManufacturer, boardProduct);
            var monitor = new SuperIoMonitor(drv, info, name, layout, profile);
            // VendorCheck reads through the new instance, so those reads already count toward its
            // read and failure totals.
            if (!monitor.VendorCheck())
            {
                // Answering the entry keys is not proof enough; a second,
                // independent register has to confirm the chip.
                LastDiagnostics.Add($"0x{port:X2}: {name} answered but the vendor-ID register did not match");
                continue;
            }
            LastDiagnostics.Add($"0x{port:X2}: {monitor.Diagnostics}");
            return monitor;
        }
        // Null here covers both an empty board and every candidate being rejected; LastDiagnostics
        // tells the two apart.
        return null;
    }

    /// <summary>
    /// How a chip is read.
    ///
    /// Classic - byte registers through the hardware-monitor index/data window:
    /// ITE's IT87xx and the older Nuvoton parts.
    ///
    /// Ec - the register pairs of the newer Nuvoton parts (NCT6683/6686/6687),
    /// read through the driver's EC path. Voltages come as a byte and a high
    /// nibble at 0.001 V a step, scaled per rail.
    ///
    /// Fintek - Fintek's layout, sampled like Ec but with byte-wide voltages.
    /// </summary>
    private enum ChipKind { Classic, Ec, Fintek }

    /// <summary>
    /// Voltages, VoltageNames and VoltScale are indexed in parallel, as are Temps, TempHalf and
    /// TempNames. Classic sampling indexes TempHalf with every Temps index, so it must be at least
    /// as long as Temps. A zero in TempHalf means the sensor has no half-degree bit.
    /// </summary>
    private sealed record Layout(ushort[] Voltages, string[] VoltageNames,
        double VoltStep, int[] DoubledInputs, ushort[] Temps, ushort[] TempHalf,
        ushort[] TempSource, string[] TempNames, ushort[] Fans, bool Ite,
        ChipKind Kind = ChipKind.Classic, double[] VoltScale = null,
        string[] FanNames = null);

    private static (string, Layout) Identify(SensorDriver.SioInfo info)
    {
        if (info.Vendor == SensorDriver.SioVendor.Fintek)
        {
            string name = info.ChipId switch
            {
                0x0541 => "Fintek F71882", 0x0601 => "Fintek F71862", 0x0723 => "Fintek F71889F",
                0x0814 => "Fintek F71869", 0x0901 => "Fintek F71808E", 0x0909 => "Fintek F71889ED",
                0x1005 => "Fintek F71889AD", 0x1007 => "Fintek F71869A", 0x1106 => "Fintek F71878AD",
                0x1118 => "Fintek F71811", _ => $"Fintek {info.ChipId:X4}"
            };

            // Unknown Fintek parts get no register map. The known ones share
            // one layout, with the fan counters 16 registers apart from 0xA0.
            if (name.EndsWith($"{info.ChipId:X4}"))
                return (name, null);

            // DoubledInputs is only applied in SampleOther, so these doubled rails are read at
            // twice the 8 mV step. Index 8 (VBAT) at 0x9C reads 0x9C × 0.008 × 2 = 2.496 V.
            return (name, new Layout(
                Voltages: new ushort[] { 0x20, 0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28 },
                VoltageNames: new[] { "+3.3V", "VCORE", "VIN2", "VIN3", "VIN4", "VIN5", "VIN6", "3VSB", "VBAT" },
                VoltStep: 0.008,
                DoubledInputs: new[] { 0, 7, 8 },
                Temps: new ushort[] { 0x72, 0x74, 0x76 }, TempHalf: new ushort[3], TempSource: Array.Empty<ushort>(),
                TempNames: new[] { "Temperature 1", "Temperature 2", "Temperature 3" },
                Fans: new ushort[] { 0xA0, 0xB0, 0xC0, 0xD0 }, Ite: true, Kind: ChipKind.Fintek,
                FanNames: new[] { "CPU fan", "System fan 1", "System fan 2", "System fan 3" }));
        }

        // This test comes before the ITE and plain Nuvoton tables, so these IDs take the Ec layout
        // whatever the vendor. Both 0xD440 and 0xD441 name the NCT6686D.
        if (info.ChipId is 0xC732 or >= 0xD440 and <= 0xD441 or 0xD592)
        {
            string enhanced = info.ChipId switch
            {
                0xC732 => "Nuvoton NCT6683D",
                0xD592 => "Nuvoton NCT6687D",
                _ => "Nuvoton NCT6686D",
            };
            // Each voltage occupies a register pair, so the addresses step by two. The pair's
            // second byte supplies only its high nibble.
            return (enhanced, new Layout(
                Voltages: new ushort[] { 0x120, 0x122, 0x124, 0x126, 0x128, 0x12A, 0x12C, 0x12E, 0x130, 0x13A, 0x13E, 0x136, 0x138, 0x13C },
                VoltageNames: new[] { "+12V", "+5V", "VCORE", "SIO VIN3", "DRAM", "CPU I/O", "CPU SA", "SIO VIN7", "+3.3V", "VTT", "VREF", "3VSB", "AVSB", "VBAT" },
                VoltStep: 0.001, DoubledInputs: Array.Empty<int>(),
                Temps: new ushort[] { 0x100, 0x102, 0x104, 0x106, 0x108, 0x10A, 0x10C },
                TempHalf: new ushort[7], TempSource: Array.Empty<ushort>(),
                TempNames: new[] { "CPU", "System", "MOS (VRM)", "Chipset", "CPU socket", "PCIe 1", "M.2 1" },
                Fans: new ushort[] { 0x140, 0x142, 0x144, 0x146, 0x148, 0x14A, 0x14C, 0x14E },
                Ite: false, Kind: ChipKind.Ec,
                VoltScale: new double[] { 12, 5, 1, 1, 2, 1, 1, 1, 1, 1, 1, 1, 1, 1 },
                FanNames: new[] { "CPU fan", "Pump fan", "Fan 3", "Fan 4", "Fan 5", "Fan 6", "Fan 7", "Fan 8" }));
        }

        if (info.Vendor == SensorDriver.SioVendor.ITE)
        {
            string name = info.ChipId switch
            {
                0x8705 => "ITE IT8705F",
                0x8712 => "ITE IT8712F",
                0x8716 => "ITE IT8716F",
                0x8718 => "ITE IT8718F",
                0x8720 => "ITE IT8720F",
                0x8721 => "ITE IT8721F",
                0x8726 => "ITE IT8726F",
                0x8728 => "ITE IT8728F",
                0x8771 => "ITE IT8771E",
                0x8772 => "ITE IT8772E",
                0x8620 => "ITE IT8620E",
                0x8628 => "ITE IT8628E",
                0x8631 => "ITE IT8631E",
                0x8655 => "ITE IT8655E",
                0x8665 => "ITE IT8665E",
                0x8686 => "ITE IT8686E",
                0x8688 => "ITE IT8688E",
                0x8689 => "ITE IT8689E",
                0x8695 => "ITE IT8695E",
                0x8733 => "ITE IT8792E",
                _ => $"ITE IT{info.ChipId:X4}",
            };
            // IT8705F / IT8712F get no fan map; the newer E-series parts read
            // their voltages at the finer step.
            bool noFanMap = info.ChipId is 0x8705 or 0x8712;
            // The finer step matters: a raw count of 100 is 1.09 V on these parts and 1.6 V on the
            // others.
            bool enhancedIo = info.ChipId is 0x8620 or 0x8628 or 0x8631 or 0x8655
                or 0x8665 or 0x8686 or 0x8688 or 0x8689 or 0x8695 or 0x8733;
            return (name, new Layout(
                Voltages: new ushort[] { 0x20, 0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28 },
                VoltageNames: new[] { "VCORE", "VIN1", "VIN2", "VIN3", "VIN4", "VIN5", "VIN6", "VIN7", "VBAT" },
                VoltStep: enhancedIo ? 0.0109 : 0.016,
                DoubledInputs: Array.Empty<int>(),
                Temps: new ushort[] { 0x29, 0x2A, 0x2B }, TempHalf: new ushort[3], TempSource: Array.Empty<ushort>(),
                TempNames: new[] { "Temperature 1", "Temperature 2", "Temperature 3" },
                Fans: noFanMap ? Array.Empty<ushort>() : new ushort[] { 0x0D, 0x0E, 0x0F, 0x80, 0x82, 0x4C },
                Ite: true));
        }

        string nuvotonName = info.ChipId switch
        {
            0xB470 => "Nuvoton NCT6771F", 0xC330 => "Nuvoton NCT6776F", 0xC560 => "Nuvoton NCT6779D",
            0xC803 => "Nuvoton NCT6791D", 0xC911 or 0xC913 => "Nuvoton NCT6792D",
            0xD121 => "Nuvoton NCT6793D", 0xD352 => "Nuvoton NCT6795D", 0xD423 or 0xD42A => "Nuvoton NCT6796D",
            0xD451 => "Nuvoton NCT6797D", 0xD428 or 0xD42B => "Nuvoton NCT6798D",
            0xD802 => "Nuvoton NCT6799D", _ => $"Nuvoton {info.ChipId:X4}"
        };

        // The high byte of the chip ID is the family, e.g. 0xD4 for 0xD423. It chooses the fan
        // count and the longer temperature table.
        byte fam = (byte)(info.ChipId >> 8);

        // NCT6771F / NCT6776F: volts at 8 mV/count, three or five fans.
        if (info.ChipId is 0xB470 or 0xC330)
            return (nuvotonName, new Layout(
                Voltages: new ushort[] { 0x20, 0x21, 0x22, 0x23, 0x24, 0x25, 0x550, 0x551, 0x552 },
                VoltageNames: new[] { "VCORE", "VIN1", "AVCC", "+3.3V", "VIN4", "VIN5", "3VSB", "VBAT", "VTT" },
                VoltStep: 0.008,
                DoubledInputs: new[] { 2, 3, 6, 7 },
                Temps: new ushort[] { 0x27, 0x73, 0x75 },
                TempHalf: new ushort[] { 0, 0x74, 0x76 }, TempSource: Array.Empty<ushort>(),
                TempNames: new[] { "SYSTIN", "CPUTIN", "AUXTIN" },
                Fans: info.ChipId == 0xB470
                    ? new ushort[] { 0x656, 0x658, 0x65A }
                    : new ushort[] { 0x656, 0x658, 0x65A, 0x65C, 0x65E }, Ite: false));

        // NCT6779D and the NCT679x family share one layout; only the fan
        // count differs.
        if (fam is 0xC5 or 0xC8 or 0xC9 or 0xD1 or 0xD3 or 0xD4 or 0xD8)
        {
            // NCT6779D keeps five fans, families C8/C9/D1 keep six, and the rest keep all seven
            // entries.
            int fanCount = info.ChipId == 0xC560 ? 5 : fam is 0xC8 or 0xC9 or 0xD1 ? 6 : 7;
            return (nuvotonName, new Layout(
                Voltages: new ushort[] { 0x480, 0x481, 0x482, 0x483, 0x484, 0x485,
                    0x486, 0x487, 0x488, 0x489, 0x48A, 0x48B, 0x48C, 0x48D, 0x48E },
                VoltageNames: new[] { "VCORE", "VIN1", "AVCC", "+3.3V", "VIN4", "VIN8",
                    "VIN5", "3VSB", "VBAT", "VTT", "VIN6", "VIN7", "VIN2", "VIN3", "VIN9" },
                VoltStep: 0.008,
                DoubledInputs: new[] { 2, 3, 7, 8 },
                Temps: fam is 0xD4 or 0xD8
                    ? new ushort[] { 0x73, 0x491, 0x490, 0x492, 0x493, 0x494, 0x495, 0x27, 0x496 }
                    : new ushort[] { 0x73, 0x491, 0x490, 0x492, 0x493, 0x494, 0x495, 0x27 },
                TempHalf: fam is 0xD4 or 0xD8
                    ? new ushort[] { 0x74, 0, 0, 0, 0, 0, 0, 0, 0 }
                    : new ushort[] { 0x74, 0, 0, 0, 0, 0, 0, 0 },
                TempSource: Array.Empty<ushort>(),
                TempNames: new[] { "CPU (PECI)", "CPU socket", "Motherboard", "Auxiliary 0",
                    "Auxiliary 1", "Auxiliary 2", "Auxiliary 3", "Auxiliary 4", "T-sensor" },
                Fans: new ushort[] { 0x4C0, 0x4C2, 0x4C4, 0x4C6, 0x4C8, 0x4CA, 0x4CE }
                    .Take(fanCount).ToArray(), Ite: false));
        }

        // Unlisted Nuvoton IDs get a name but no layout. Detect then skips the port with a
        // diagnostic.
        return (nuvotonName, null);
    }

    /// <summary>
    /// Whether the monitor is really there. Non-classic chips are taken as
    /// found. ITE chips must read 0x90 at 0x58 of the HWM block; Nuvoton chips
    /// must read the vendor ID 0x5CA3 from 0x4F (low byte) and 0x804F (high
    /// byte).
    /// </summary>
    private bool VendorCheck()
    {
        if (_layout.Kind != ChipKind.Classic)
            return true;
        if (_layout.Ite)
            return Read(0x58) == 0x90;           // ITE's 0x90 at 0x58 in the HWM block
        int lo = Read(0x4F);
        // The high byte comes from bank 0x80 of the same register: Read splits 0x804F into bank
        // 0x80 and index 0x4F.
        int hi = Read(0x804F);
        return ((hi << 8) | lo) == 0x5CA3;       // Nuvoton's vendor ID
    }

    private int Read(ushort address)
    {
        // For classic chips the high byte of the address is the bank and the low byte the index.
        // Only Ec chips take the full 16-bit address.
        byte? v = _layout.Kind == ChipKind.Ec
            ? _drv.HwmEcRead(ConfigPort, address)
            : _drv.HwmRead(ConfigPort, (byte)(address >> 8), (byte)(address & 0xFF));
        _reads++;
        if (v == null) { _failed++; _lastError = SensorDriver.ErrorText(_drv.LastError); }
        // The result is -1 on failure and 0-255 otherwise, so callers test for failure with v < 0.
        return v == null ? -1 : (byte)v;
    }

    // Plain names for the chip's sensor labels.
    private static string Friendly(string source) => source switch
    {
        "SYSTIN" => "Motherboard", "CPUTIN" => "CPU socket",
        "PECI 0" => "CPU (PECI)", "PCH chip" => "Chipset",
        "AUXTIN0" => "Auxiliary 0", "AUXTIN1" => "Auxiliary 1",
        "AUXTIN2" => "Auxiliary 2", "AUXTIN3" => "Auxiliary 3",
        _ => source,
    };

    // Which Nuvoton bank holds each fan's control block, and where its live
    // output value sits.
    private static readonly byte[] FanBanks = { 0x01, 0x02, 0x03, 0x08, 0x09, 0x0A, 0x0B };
    /// <summary>
    /// FanOutputNow runs parallel to FanBanks; entry i is the live output register of fan i.
    /// </summary>
    private static readonly ushort[] FanOutputNow = { 0x001, 0x003, 0x011, 0x013, 0x015, 0xA09, 0xB09 };

    // Fan source codes (bits 4:0 of a fan's select register) to sensor labels.
    private static readonly string[] NuvotonSources =
    {
        "", "SYSTIN", "CPUTIN", "AUXTIN0", "AUXTIN1", "AUXTIN2", "AUXTIN3",
        "AUXTIN4", "SMBus 0", "SMBus 1", "SMBus 2", "SMBus 3", "SMBus 4",
        "SMBus 5", "", "", "PECI 0", "PECI 1", "PCH CPU max", "PCH chip",
        "PCH CPU", "PCH MCH", "DIMM 0", "DIMM 1", "DIMM 2", "DIMM 3",
        "Bytes", "", "", "", "", ""
    };

    /// <summary>
    /// Which entry of the temperature table a fan's source code selects. Only
    /// the NCT6779/679x layout (whose first sensor is "CPU (PECI)") has one;
    /// null elsewhere and for codes without a matching sensor.
    /// </summary>
    private int? SourceReading(int code)
    {
        // The layout is recognized by its first temperature name and table length, so renaming or
        // reordering those TempNames silently turns this mapping off.
        if (_layout.Ite || _layout.TempNames.Length < 8
            || _layout.TempNames[0] != "CPU (PECI)")
            return null;
        return code switch
        {
            16 => 0,   // PECI 0 (CPU PECI)
            2  => 1,   // CPUTIN (CPU socket)
            1  => 2,   // SYSTIN (Motherboard)
            3  => 3,   // AUXTIN0
            4  => 4,   // AUXTIN1
            5  => 5,   // AUXTIN2
            6  => 6,   // AUXTIN3
            7  => 7,   // AUXTIN4
            _  => null,
        };
    }

    /// <summary>
    /// The board's fan control settings, decoded from the Nuvoton fan banks
    /// for the editor: source select 0x00, first temperature 0x01, mode 0x02
    /// (bits 4-7), target 0x09, critical temperature 0x35, curve temperatures
    /// 0x21-0x24 and curve duties 0x27-0x2A.
    /// </summary>
    public List<FanCurve> FanCurves()
    {
        var curves = new List<FanCurve>();
        if (_layout.Ite || _layout.Kind != ChipKind.Classic)
            return curves;

        // FanBanks and FanOutputNow have seven entries each, which caps the fans decoded here at
        // seven.
        for (int i = 0; i < Math.Min(_layout.Fans.Length, FanBanks.Length); i++)
        {
            int bank = FanBanks[i] << 8;
            int sel = Read((ushort)(bank | 0x00));
            int mode = Read((ushort)(bank | 0x02));
            int target = Read((ushort)(bank | 0x09));
            int hot = Read((ushort)(bank | 0x35));
            int first = Read((ushort)(bank | 0x01));
            int now = Read(FanOutputNow[i]);
            // A 0xFF temperature is not 255 °C; such points are skipped below.
            var points = Enumerable.Range(0x21, 4).Select(r => Read((ushort)(bank | r))).ToArray();
            var duty = Enumerable.Range(0x27, 4).Select(r => Read((ushort)(bank | r))).ToArray();

            if (sel < 0 || mode < 0) continue;   // bus fault mid-discovery

            string modeName = (mode >> 4) switch
            {
                0 => "Manual (fixed duty)",
                1 => "Thermal Cruise",
                2 => "Speed Cruise",
                4 => "Smart Fan IV (curve)",
                var m => $"mode {m}"
            };
            // Source codes with an empty label, such as 0 or 14, give a null source rather than an
            // empty string.
            string source = NuvotonSources[sel & 0x1F] is { Length: > 0 } s ? Friendly(s) : null;

            var raw = $"fan {i}: bank {FanBanks[i]:X} sel {sel:X2} mode {mode:X2} " +
                      $"target {target:X2} now {now:X2} crit {hot:X2} temps {string.Join(" ", points.Select(x => x.ToString("X2")))} " +
                      $"duty {string.Join(" ", duty.Select(x => x.ToString("X2")))}";

            var curve = new List<FanPoint>();
            // A curve point is kept only when its temperature is 1-127 and its duty read
            // succeeded. A point lower than the point before it is dropped. When a middle point is
            // skipped, the next point is compared with the skipped raw value, not with the last
            // point kept.
            if ((mode >> 4) == 4)   // Smart Fan IV only
                for (int p = 0; p < 4; p++)
                    if (points[p] is > 0 and < 128 && duty[p] >= 0)
                        if (p == 0 || points[p] >= points[p - 1])
                            curve.Add(new(points[p], (int)Math.Round(duty[p] * 100.0 / 255)));

            string label = _profile.Fans.TryGetValue(i, out var named) ? named :
                           i == 0 ? "System fan" : i == 1 ? "CPU fan" : $"Auxiliary fan {i - 2}";

            curves.Add(new FanCurve(
                i, label, modeName, source,
                (now is >= 0 and <= 255) ? (int?)Math.Round(now * 100.0 / 255) : null,
                mode >> 4 == 0
                    ? (target is >= 0 and <= 255 ? (int?)Math.Round(target * 100.0 / 255) : null)
                    : null,
                curve,
                hot is > 0 and < 128 ? hot : null,
                raw,
                mode >> 4 == 1 && first is > 0 and < 128 ? first : null,
                SourceReading(sel & 0x1F)));
        }
        return curves;
    }

    public List<SensorReading> Sample()
    {
        if (_layout.Kind != ChipKind.Classic)
            return SampleOther();

        var r = new List<SensorReading>();

        for (int i = 0; i < _layout.Voltages.Length; i++)
        {
            int v = Read(_layout.Voltages[i]);
            // A raw 0 or 0xFF is treated as an unconnected input. DoubledInputs is not applied on
            // this path; only a board profile can rescale a rail here.
            if (v <= 0 || v == 255) continue;
            double volts = v * _layout.VoltStep;
            // On Nuvoton chips VBAT is reported only while bit 0 of 0x5D is set.
            if (!_layout.Ite && i == 8 && (Read(0x5D) & 0x01) == 0) continue;

            // A board profile names the rail and corrects its reading.
            string label;
            if (_profile.Voltages.TryGetValue(i, out var rail))
            {
                volts = rail.Apply(volts);
                label = rail.Name;
            }
            else label = _layout.VoltageNames[i];

            // The 0-20 V window is checked after the profile correction, so a rail the profile
            // scales above 20 V is dropped.
            if (volts > 0 && volts <= 20)
                r.Add(new($"board.volt.{i}", label, "V", SensorKind.Voltage, Math.Round(volts, 3), "Motherboard"));
        }

        for (int i = 0; i < _layout.Temps.Length; i++)
        {
            // A zero address marks an unused slot in the table.
            if (_layout.Temps[i] == 0) continue;
            int v = Read(_layout.Temps[i]);
            if (v < 0) continue;
            // The byte is read as two's complement: 0xFE is -2 °C. The next check still discards
            // anything at or below zero.
            double temp = (sbyte)v;                      // signed: a sensor a few degrees below zero is real
            // The half bit is bit 7 of a separate register. A failed read (-1) has every bit set
            // and adds 0.5.
            if (_layout.TempHalf[i] != 0 && (Read(_layout.TempHalf[i]) & 0x80) != 0) temp += 0.5;
            if (temp <= 0 || temp >= 125) continue;      // unconnected header
            // Only a profile that vouches for a header speaks for it: with a
            // profile, headers it does not name are dropped. Without one, the
            // chip's own names are used for plausible readings only.
            string named;
            // A profile that names any temperature suppresses every header it does not name.
            // Without a profile, readings outside 5-110 °C are also dropped.
            if (_profile.Temperatures.TryGetValue(i, out named)) { }
            else if (_profile.Temperatures.Count > 0 || temp < 5 || temp > 110) continue;
            else named = i < _layout.TempNames.Length ? _layout.TempNames[i] : $"Temperature {i}";
            r.Add(new($"board.temp.{i}", named, "°C", SensorKind.Temperature, temp, "Motherboard"));
        }

        for (int i = 0; i < _layout.Fans.Length; i++)
        {
            int rpm;
            if (_layout.Ite)
            {
                // ITE counter: RPM = 1350000 / count, with the high byte of
                // fans 1-3 eleven registers above the low one.
                ushort baseReg = _layout.Fans[i], high = baseReg >= 0x0D && baseReg <= 0x0F
                    ? (ushort)(baseReg + 0x0B) : (ushort)(baseReg + 0x01);
                int lo = Read(baseReg), hi = Read(high);
                if (lo < 0 || hi < 0) continue;
                int count = (hi << 8) | lo;
                // A count of 0 or 0xFFFF means no tachometer pulse. It becomes 0 RPM, and the
                // range check then drops it. A count of 1350 reads 1000 RPM.
                rpm = count is 0 or 0xFFFF ? 0 : 1_350_000 / count;
            }
            else
            {
                // Unlike ITE, the Nuvoton high byte is at the lower address.
                int hi = Read(_layout.Fans[i]), lo = Read((ushort)(_layout.Fans[i] + 1));
                if (hi < 0 || lo < 0) continue;
                rpm = (hi << 8) | lo;   // the Nuvoton register pair reads RPM directly
            }
            // Readings below 100 or above 20000 RPM are treated as a stalled or absent fan and not
            // reported.
            if (rpm < 100 || rpm > 20_000) continue;
            string name = _profile.Fans.TryGetValue(i, out var named) ? named :
                          _layout.Ite ? (i == 0 ? "CPU fan" : $"System fan {i}") :
                          i == 0 ? "System fan" : i == 1 ? "CPU fan" : $"Auxiliary fan {i - 2}";
            r.Add(new($"board.fan.{i}", name, "RPM", SensorKind.Fan, rpm, "Motherboard"));
        }

        return r;
    }

    /// <summary>Live diagnostics, because this path needs hardware to get fully right.</summary>
    public static List<string> LastDiagnostics { get; } = new();

    /// <summary>Readings of the non-classic layouts. For <see cref="ChipKind.Ec"/>
    /// a voltage is a byte and the high nibble of the next register at 0.001 V a
    /// step, scaled per rail; fan counters already read RPM.</summary>
    private List<SensorReading> SampleOther()
    {
        var r = new List<SensorReading>();
        bool ec = _layout.Kind == ChipKind.Ec;
        for (int i = 0; i < _layout.Voltages.Length; i++)
        {
            double volts;
            if (ec)
            {
                int hi = Read(_layout.Voltages[i]);
                int lo = Read((ushort)(_layout.Voltages[i] + 1));
                if (hi < 0 || lo < 0) continue;
                // The first register holds the upper eight bits and the next register's high
                // nibble the low four, a 12-bit count. Bytes 0x04 and 0xB0 give 75 counts, so
                // 0.075 V, then × 12 for the +12V rail gives 0.9 V.
                volts = 0.001 * (16 * hi + (lo >> 4)) * (_layout.VoltScale?[i] ?? 1);
            }
            else
            {
                int v = Read(_layout.Voltages[i]);
                if (v <= 0 || v == 255) continue;
                // The Fintek doubled inputs use the doubling here, e.g. +3.3V at 0xCE reads 0xCE ×
                // 0.008 × 2 = 3.296 V.
                volts = v * _layout.VoltStep * (_layout.DoubledInputs.Contains(i) ? 2 : 1);
            }
            // This path drops readings of 0.05 V and below, a stricter floor than the classic
            // path's.
            if (volts > 0.05 && volts <= 20)
                r.Add(new($"board.volt.{i}", _layout.VoltageNames[i], "V", SensorKind.Voltage, Math.Round(volts, 3), "Motherboard"));
        }

        for (int i = 0; i < _layout.Temps.Length; i++)
        {
            int v = Read(_layout.Temps[i]);
            if (v < 0) continue;
            // Only Ec chips consult a half-degree register. Fintek temperatures are whole degrees
            // here.
            double temp = (sbyte)v;
            if (ec)
            {
                int half = Read((ushort)(_layout.Temps[i] + 1));
                // Bit 7 of the next register adds half a degree.
                if (half >= 0 && (half & 0x80) != 0) temp += 0.5;
            }
            if (temp <= 0 || temp >= 125) continue;
            r.Add(new($"board.temp.{i}", _layout.TempNames[i], "°C", SensorKind.Temperature, temp, "Motherboard"));
        }

        for (int i = 0; i < _layout.Fans.Length; i++)
        {
            int hi = Read(_layout.Fans[i]), lo = Read((ushort)(_layout.Fans[i] + 1));
            if (hi < 0 || lo < 0) continue;
            int count = (hi << 8) | lo;
            // On the EC parts the counters already read RPM.
            int rpm = ec ? count : count > 0 && count < 0x0FFF ? 1_500_000 / count : 0;
            if (rpm < 100 || rpm > 20_000) continue;
            // Without FanNames, fans are numbered from 1.
            string name = _layout.FanNames is { } names && i < names.Length ? names[i] : $"Fan {i + 1}";
            r.Add(new($"board.fan.{i}", name, "RPM", SensorKind.Fan, rpm, "Motherboard"));
        }
        return r;
    }
}
