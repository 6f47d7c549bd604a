/*
 * Reads the processor's identity with CPUID and, on Windows, its cache and core layout from
 * GetLogicalProcessorInformationEx, and packs both into one immutable CpuIdentity. Get runs Read
 * once and caches the result in s_cached. Read decodes the family, model and stepping, looks up a
 * code name and revision in fixed tables, and builds the instruction list from feature bits.
 * Topology fetches the raw record buffer that ReadCaches, ReadCores and ReadCoresPlain each walk.
 * ReadCores also pins the current thread to each logical processor in turn to read its APIC ID.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Tormero.Core.Sensors;

// Identità silicio da CPUID: vendor, stringa commerciale, famiglia, modello e stepping, nome in
// codice e processo solo quando la coppia famiglia/modello è nota (mai inventati), revisione di
// stepping, set di istruzioni, cache e mappa dei core.
public sealed class CpuIdentity
{
    /// <summary>
    /// Holds the first successful Read result; a failed or unsupported read leaves it null, so the
    /// next Get call tries again.
    /// </summary>
    private static CpuIdentity s_cached;

    public string Vendor { get; init; } = "";        // "GenuineIntel" / "AuthenticAMD"
    public string Brand { get; init; } = "";         // stringa raw (marketing, quando c'è)
    public int Family { get; init; }                 // famiglia base (CPUID f1 EAX[11:8])
    public int ExtFamily { get; init; }              // EAX[27:20]
    /// <summary>
    /// Base model nibble, EAX[7:4] of leaf 1.
    /// </summary>
    public int Model { get; init; }
    /// <summary>
    /// EAX[19:16] of leaf 1; it only enters DisplayModel for family 6 or 0xF.
    /// </summary>
    public int ExtModel { get; init; }
    /// <summary>
    /// EAX[3:0] of leaf 1; RevisionOf uses it with the display family and model.
    /// </summary>
    public int Stepping { get; init; }
    public int DisplayFamily { get; init; }          // famiglia effettiva (formula SDM)
    public int DisplayModel { get; init; }
    public string CodeName { get; init; }            // null = non mappato (mai inventato)
    public string Process { get; init; }             // 14 nm / 10 nm / 7 nm …
    public string Revision { get; init; }            // lettera di stepping (A0, B1…)

    public bool HypervisorPresent { get; init; }     // EAX=1 ECX[31]: siamo in una VM
    public bool VirtualizationSupported { get; init; } // VT-x (ECX[5]) / AMD-V (ECX[2])
    /// <summary>
    /// EDX bit 28 of leaf 1. It does not count threads per core.
    /// </summary>
    public bool HyperThreadingSupported { get; init; }
    /// <summary>
    /// Names in the order Read tests them, one entry per feature bit that is set.
    /// </summary>
    public IReadOnlyList<string> Instructions { get; init; } = [];
    /// <summary>
    /// Empty when not running on Windows or when the topology query fails.
    /// </summary>
    public IReadOnlyList<CacheLevel> Caches { get; init; } = [];
    /// <summary>
    /// One entry per processor-core record, numbered in buffer order.
    /// </summary>
    public IReadOnlyList<CoreInfo> Cores { get; init; } = [];

    /// <summary>
    /// Returns null when the CPU is not x86 or Read throws; callers must handle null.
    /// </summary>
    public static CpuIdentity Get()
    {
        if (s_cached is not null) return s_cached;
        // Checked before any CpuId call, because CpuId cannot run on hardware without X86Base.
        if (!System.Runtime.Intrinsics.X86.X86Base.IsSupported) return null;
        // Any exception in Read, including from the P/Invoke topology calls, becomes null instead
        // of propagating.
        try { s_cached = Read(); } catch { return null; }
        return s_cached;
    }

    private static CpuIdentity Read()
    {
        // Vendor: EBX-EDX-ECX di EAX=0.
        var (maxBasic, ebx0, ecx0, edx0) = System.Runtime.Intrinsics.X86.X86Base.CpuId(0, 0);
        // The vendor string is 12 ASCII bytes laid out in EBX, EDX, ECX order, so the registers
        // are passed in that order rather than register order.
        string vendor = Regs(ebx0, edx0, ecx0);
        var (eax1, _, ecx1, edx1) = System.Runtime.Intrinsics.X86.X86Base.CpuId(1, 0);

        // Leaf 1 EAX packs stepping, model, family, extended model and extended family; each field
        // is masked out by shift and mask.
        int stepping = eax1 & 0xF;
        int modelLow = (eax1 >> 4) & 0xF;
        int fam = (eax1 >> 8) & 0xF;
        int extModel = (eax1 >> 16) & 0xF;
        int extFam = (eax1 >> 20) & 0xFF;
        // Formule SDM: se la famiglia base è 0xF si somma extfam; il modello reale usa extmodel
        // in testa solo con famiglia 6/F (altrimenti il nibble alto non esiste).
        int displayFamily = fam == 0xF ? fam + extFam : fam;
        // Example: fam 0xF with extFam 0x8 gives display family 0x17; extModel 7 and modelLow 1
        // give display model 0x71, which CodeNameOf maps to its 0x71 entry. With fam 6, extModel 9
        // and modelLow 0xE give 0x9E.
        int displayModel = fam == 0xF || fam == 6 ? (extModel << 4) + modelLow : modelLow;
        // This flag picks the vendor-only features, the LZCNT/ABM label, the virtualization bit
        // and which lookup tables apply.
        bool amd = vendor.Contains("AMD", StringComparison.OrdinalIgnoreCase);

        // Leaf 0x80000000 EAX gives the highest extended leaf. It is read as unsigned, because
        // values like 0x80000004 are negative as int.
        uint maxExt = (uint)System.Runtime.Intrinsics.X86.X86Base.CpuId(unchecked((int)0x80000000), 0).Item1;
        int eax81 = 0, ecx81 = 0;
        // When leaf 0x80000001 is not reported, both values stay 0, so every feature test that
        // reads them is false.
        if (maxExt >= 0x80000001) { var e = System.Runtime.Intrinsics.X86.X86Base.CpuId(unchecked((int)0x80000001), 0); eax81 = e.Item3; ecx81 = e.Item4; }
        int ebx7 = 0, ecx7 = 0, edx7 = 0;
        // Leaf 7 is read only if leaf 0 says it exists; otherwise its registers stay 0 and the
        // AVX2/AVX-512/BMI family of tests are false.
        if (maxBasic >= 7) { var e = System.Runtime.Intrinsics.X86.X86Base.CpuId(7, 0); ebx7 = e.Item2; ecx7 = e.Item3; edx7 = e.Item4; }

        var instr = new List<string>();
        // Local helper: appends the name only when the bit is set, so instr lists only features
        // that are present.
        void F(bool on, string name) { if (on) instr.Add(name); }
        F(Bit(edx1, 23), "MMX");
        F(amd && Bit(ecx81, 22), "MMX+");
        F(Bit(edx1, 25), "SSE");
        F(Bit(edx1, 26), "SSE2");
        F(Bit(ecx1, 0), "SSE3");
        F(Bit(ecx1, 9), "SSSE3");
        F(Bit(ecx1, 19), "SSE4.1");
        F(Bit(ecx1, 20), "SSE4.2");
        F(amd && Bit(eax81, 6), "SSE4A");
        F(Bit(ecx1, 28), "AVX");
        F(Bit(ebx7, 5), "AVX2");
        F(Bit(ebx7, 16), "AVX-512F");
        F(Bit(ebx7, 17), "AVX-512DQ");
        F(Bit(ebx7, 28), "AVX-512CD");
        F(Bit(ebx7, 30), "AVX-512BW");
        F(Bit(ebx7, 31), "AVX-512VL");
        F(Bit(ecx7, 1), "AVX-512VBMI");
        F(Bit(ecx7, 11), "AVX-512VNNI");
        F(Bit(ebx7, 21), "AVX-512IFMA");
        F(Bit(ecx1, 12), "FMA3");
        F(amd && Bit(eax81, 16), "FMA4");
        F(Bit(ecx1, 25), "AES");
        F(Bit(ecx1, 1), "PCLMUL");
        F(Bit(ebx7, 29), "SHA");
        F(Bit(ecx7, 9), "VAES");
        F(Bit(ebx7, 3), "BMI1");
        F(Bit(ebx7, 8), "BMI2");
        F(Bit(ebx7, 19), "ADX");
        F(Bit(ecx1, 23), "POPCNT");
        // The same extended bit is reported under a vendor-specific name.
        F(Bit(eax81, 5), amd ? "ABM" : "LZCNT");
        F(Bit(ecx1, 22), "MOVBE");
        F(Bit(ecx1, 29), "F16C");
        F(Bit(ecx1, 30), "RDRAND");
        F(Bit(ebx7, 18), "RDSEED");
        F(Bit(ecx81, 27), "RDTSCP");
        F(Bit(ecx81, 20), "NX");
        F(Bit(ecx81, 29), "AMD64/EM64T");
        // VT-x and AMD-V use different bits and are gated by vendor, so at most one of them
        // appears.
        F(!amd && Bit(ecx1, 5), "VT-x");
        F(amd && Bit(eax81, 2), "AMD-V");
        F(Bit(ecx1, 26), "XSAVE");
        F(Bit(edx7, 24), "AMX-TILE");

        // Both lookups use the display family and model, not the raw nibbles; unknown pairs give
        // nulls.
        var (codeName, process) = CodeNameOf(amd, displayFamily, displayModel);
        string revision = RevisionOf(amd, displayFamily, displayModel, stepping);

        return new CpuIdentity
        {
            Vendor = vendor,
            Brand = BrandString(maxExt),
            Family = fam,
            ExtFamily = extFam,
            Model = modelLow,
            ExtModel = extModel,
            Stepping = stepping,
            DisplayFamily = displayFamily,
            DisplayModel = displayModel,
            CodeName = codeName,
            Process = process,
            Revision = revision,
            HypervisorPresent = Bit(ecx1, 31),
            VirtualizationSupported = amd ? Bit(eax81, 2) : Bit(ecx1, 5),
            HyperThreadingSupported = Bit(edx1, 28),
            Instructions = instr,
            Caches = OperatingSystem.IsWindows() ? ReadCaches() : [],
            Cores = OperatingSystem.IsWindows() ? ReadCores() : [],
        };
    }

    /// <summary>
    /// Tests bit n of reg; for example Bit(0b1000, 3) is true and Bit(0b1000, 2) is false.
    /// </summary>
    private static bool Bit(int reg, int n) => ((reg >> n) & 1) != 0;

    /// <summary>
    /// Writes each register's 4 bytes in machine byte order and reads the result as ASCII; trailing
    /// NULs and spaces are trimmed.
    /// </summary>
    private static string Regs(params int[] regs)
    {
        var b = new byte[regs.Length * 4];
        // On x86, BitConverter is little-endian, so the low byte of each register becomes the
        // first character.
        for (int i = 0; i < regs.Length; i++) BitConverter.GetBytes(regs[i]).CopyTo(b, i * 4);
        return Encoding.ASCII.GetString(b).Trim('\0', ' ');
    }

    // Nome commerciale da EAX 0x80000002..4 (48 char). Si legge solo se la leaf esiste.
    private static string BrandString(uint maxExt)
    {
        // Without leaf 0x80000004 the three brand leaves cannot all be read, so Brand is empty.
        if (maxExt < 0x80000004) return "";
        var sb = new StringBuilder();
        for (int leaf = 2; leaf <= 4; leaf++)
        {
            // Leaves 0x80000002..4 each return 16 bytes in EAX, EBX, ECX, EDX order, joined to 48
            // characters.
            var (a, b, c, d) = System.Runtime.Intrinsics.X86.X86Base.CpuId(unchecked((int)(0x80000000u + (uint)leaf)), 0);
            sb.Append(Regs(a, b, c, d));
        }
        // Regs trims each 16-byte chunk and this trims the joined string, so leading padding is
        // also removed.
        return sb.ToString().Trim();
    }

    // Solo le famiglie che conosciamo davvero: il resto resta null.
    private static (string name, string process) CodeNameOf(bool amd, int family, int model)
    {
        // AMD lookup is keyed on the (display family, display model) pair; any pair not listed
        // returns (null, null).
        if (amd) return (family, model) switch
        {
            (0x17, 0x01) => ("Summit Ridge", "14 nm"),
            (0x17, 0x08) => ("Pinnacle Ridge", "12 nm"),
            (0x17, 0x11) => ("Raven Ridge", "14 nm"),
            (0x17, 0x18) => ("Picasso", "12 nm"),
            (0x17, 0x20) => ("Dali", "14 nm"),
            (0x17, 0x31) => ("Castle Peak / Rome", "7 nm"),
            (0x17, 0x60) => ("Renoir", "7 nm"),
            (0x17, 0x68) => ("Lucienne", "7 nm"),
            (0x17, 0x71) => ("Matisse", "7 nm"),
            (0x17, 0x90) => ("Van Gogh", "7 nm"),
            (0x17, 0xA0) => ("Mendocino", "6 nm"),
            (0x19, 0x01) => ("Milan", "7 nm"),
            (0x19, 0x08) => ("Chagall", "7 nm"),
            (0x19, 0x11) => ("Genoa", "5 nm"),
            (0x19, 0x18) => ("Storm Peak", "5 nm"),
            (0x19, 0x21) => ("Vermeer", "7 nm"),
            (0x19, 0x40) or (0x19, 0x44) => ("Rembrandt", "6 nm"),
            (0x19, 0x50) => ("Cezanne", "7 nm"),
            (0x19, 0x61) => ("Raphael", "5 nm"),
            (0x19, 0x74) => ("Phoenix", "4 nm"),
            (0x19, 0x75) => ("Hawk Point", "4 nm"),
            (0x19, 0x78) => ("Phoenix 2", "4 nm"),
            (0x19, 0xA0) => ("Bergamo / Siena", "5 nm"),
            (0x1A, 0x02) => ("Turin", "4 nm"),
            (0x1A, 0x11) => ("Turin Dense", "3 nm"),
            (0x1A, 0x24) => ("Strix Point", "4 nm"),
            (0x1A, 0x44) => ("Granite Ridge", "4 nm"),
            (0x1A, 0x60) => ("Krackan Point", "4 nm"),
            (0x1A, 0x70) => ("Strix Halo", "4 nm"),
            _ => (null, null),
        };
        // For non-AMD vendors only family 6 is mapped; any other family returns nulls without
        // looking at the model.
        if (family != 6) return (null, null);
        return model switch
        {
            0x2A => ("Sandy Bridge", "32 nm"),
            0x2D => ("Sandy Bridge-E", "32 nm"),
            0x3A => ("Ivy Bridge", "22 nm"),
            0x3E => ("Ivy Bridge-E", "22 nm"),
            0x3C or 0x45 or 0x46 => ("Haswell", "22 nm"),
            0x3F => ("Haswell-E", "22 nm"),
            0x3D or 0x47 => ("Broadwell", "14 nm"),
            0x4F or 0x56 => ("Broadwell-E", "14 nm"),
            0x4E or 0x5E => ("Skylake", "14 nm"),
            0x55 => ("Skylake-SP / Cascade Lake", "14 nm"),
            0x8E or 0x9E => ("Kaby Lake / Coffee Lake", "14 nm"),
            0xA5 or 0xA6 => ("Comet Lake", "14 nm"),
            0xA7 => ("Rocket Lake", "14 nm"),
            0x66 => ("Cannon Lake", "10 nm"),
            0x7D or 0x7E => ("Ice Lake", "10 nm"),
            0x6A or 0x6C => ("Ice Lake-SP", "10 nm"),
            0x8C or 0x8D => ("Tiger Lake", "10 nm"),
            0x97 or 0x9A => ("Alder Lake", "Intel 7"),
            0xBE => ("Alder Lake-N", "Intel 7"),
            0xB7 or 0xBA or 0xBF => ("Raptor Lake", "Intel 7"),
            0x8F => ("Sapphire Rapids", "Intel 7"),
            0xCF => ("Emerald Rapids", "Intel 7"),
            0xAA or 0xAC => ("Meteor Lake", "Intel 4"),
            0xBD => ("Lunar Lake", "TSMC N3B"),
            0xC6 => ("Arrow Lake", "TSMC N3B"),
            0xC5 => ("Arrow Lake-U", "Intel 3"),
            0xAD or 0xAE => ("Granite Rapids", "Intel 3"),
            0xAF => ("Sierra Forest", "Intel 3"),
            0xCC => ("Panther Lake", "Intel 18A"),
            0x96 => ("Elkhart Lake", "10 nm"),
            0x9C => ("Jasper Lake", "10 nm"),
            0x5C => ("Apollo Lake", "14 nm"),
            0x7A => ("Gemini Lake", "14 nm"),
            _ => (null, null),
        };
    }

    // Lettera di stepping (quello che chiede chi fa overclock/undervolt) dalla tabella di
    // silicio. Si sputa solo se la coppia famiglia/modello è verificata reale: mai una revisione
    // inventata per fare scena.
    private static string RevisionOf(bool amd, int family, int model, int stepping)
    {
        // A revision needs an exact (family, model, stepping) match; for example (0x19, 0x21, 2)
        // gives "VMR-B2", while stepping 1 of the same model gives null.
        if (amd) return (family, model, stepping) switch
        {
            (0x17, 0x01, 1) => "ZP-B1",
            (0x17, 0x01, 2) => "ZP-B2",
            (0x17, 0x08, 2) => "PiR-B2",
            (0x17, 0x11, 0) => "RV-A1",
            (0x17, 0x18, 1) => "PCO-B1",
            (0x17, 0x71, 0) => "MTS-B0",
            (0x17, 0x60, 1) => "RN-A1",
            (0x17, 0x68, 1) => "LCN-A1",
            (0x17, 0x31, 0) => "CPK-B0",
            (0x19, 0x21, 0) => "VMR-B0",
            (0x19, 0x21, 2) => "VMR-B2",
            (0x19, 0x50, 0) => "CZN-A1",
            (0x19, 0x61, 2) => "RPL-B2",
            (0x19, 0x74, 1) => "PHX-A1",
            (0x19, 0x75, 2) => "HPT-B2",
            (0x19, 0x44, 1) => "RMB-A1",
            (0x1A, 0x44, 0) => "GNR-B0",
            (0x1A, 0x24, 0) => "STX-B0",
            _ => null,
        };
        // As in CodeNameOf, non-AMD families other than 6 have no revision table.
        if (family != 6) return null;
        // Keyed on display model and stepping; a model with an unlisted stepping gives null.
        return (model, stepping) switch
        {
            (0x9E, 0x9) => "U0",
            (0x9E, 0xA) => "P0",
            (0x9E, 0xB) => "B0",
            (0x9E, 0xC) or (0x9E, 0xD) => "R0",
            (0x8E, 0x9) => "H0",   // KBL-U
            (0x8E, 0xA) => "Y0",
            (0x8E, 0xB) => "W0",
            (0x8E, 0xC) => "V0",
            (0xA5, 0x2) => "Q0",   // CML-H
            (0xA5, 0x3) or (0xA5, 0x5) => "G1",
            (0xA6, 0x0) => "A0",   // CML-U
            (0xA7, 0x0) => "A0",   // Rocket Lake
            (0xA7, 0x1) => "B0",
            (0x97, 0x2) => "C0",   // ADL-S
            (0x97, 0x5) => "H0",
            (0x9A, 0x3) => "L0",   // ADL-P
            (0xB7, 0x1) => "B0",   // Raptor Lake
            (0xBF, 0x2) => "C0",   // RPL-S
            (0xBF, 0x5) => "H0",
            (0x5E, 0x3) => "R0",   // Skylake
            (0x4E, 0x3) => "D0",
            _ => null,
        };
    }

    // ====== GetLogicalProcessorInformationEx: cache + core map ======

    private const int RelationProcessorCore = 0, RelationCache = 2, RelationAll = 0xFFFF;

    /// <summary>
    /// Two-call pattern: the first call with a null buffer only reports the needed size in len, and
    /// the second fills a buffer of that size. Returns null when either step fails.
    /// </summary>
    private static byte[] Topology()
    {
        int len = 0;
        GetLogicalProcessorInformationEx(RelationAll, null, ref len);
        // A non-positive size means the query gave nothing usable, so no buffer is allocated.
        if (len <= 0) return null;
        var buf = new byte[len];
        return GetLogicalProcessorInformationEx(RelationAll, buf, ref len) ? buf : null;
    }

    private static List<CacheLevel> ReadCaches()
    {
        var topo = Topology();
        var list = new List<CacheLevel>();
        if (topo is null) return list;

        // (livello, tipo) -> (conteggio istanze, size, line, assoc). Core e package condividono la
        // stessa cache: le ripetizioni vanno contate come istanze, non come righe duplicate.
        var agg = new Dictionary<(int lvl, string type), (int n, uint size, int line, int assoc)>();
        int o = 0;
        // Each record starts with a 4-byte relationship and a 4-byte total size, so at least 8
        // bytes must remain before a header can be read.
        while (o + 8 <= topo.Length)
        {
            int rel = BitConverter.ToInt32(topo, o);
            int size = BitConverter.ToInt32(topo, o + 4);
            // A zero or negative size would stop o from moving forward, so the walk ends there.
            if (size <= 0) break;
            if (rel == RelationCache)
            {
                int p = o + 8;
                // Cache record layout after the header: level byte, associativity byte, 2-byte
                // line size, 4-byte cache size, 4-byte type.
                byte assoc = topo[p + 1];
                ushort lineSize = BitConverter.ToUInt16(topo, p + 2);
                uint cacheSize = BitConverter.ToUInt32(topo, p + 4);
                int cacheType = BitConverter.ToInt32(topo, p + 8);
                string type = cacheType switch { 0 => "Unified", 1 => "Instruction", 2 => "Data", 3 => "Trace", _ => "?" };
                var key = ((int)topo[p], type);
                // The first record for a key fixes size, line and associativity; later ones only
                // increment the count. For example, eight L2 Unified records become one entry with
                // Count 8.
                agg[key] = agg.TryGetValue(key, out var cur)
                    ? (cur.n + 1, cur.size, cur.line, cur.assoc)
                    : (1, cacheSize, lineSize, assoc);
            }
            // Records are variable length, so the next one starts at o plus this record's own
            // size.
            o += size;
        }
        // Sorted by level, then Data before Instruction before every other type.
        foreach (var kv in agg.OrderBy(k => k.Key.lvl).ThenBy(k => k.Key.type == "Data" ? 0 : k.Key.type == "Instruction" ? 1 : 2))
            list.Add(new CacheLevel(kv.Key.lvl, kv.Key.type, kv.Value.n, kv.Value.size, kv.Value.line, kv.Value.assoc));
        return list;
    }

    // Mappa fisica: indice, primo processore logico e classe di efficienza per core, SENZA
    // pinnare il thread su ogni core (niente lettura degli APIC ID).
    public static List<(int core, int logical, byte eff)> CoreMap()
    {
        // Returns an empty list outside Windows without calling into kernel32.
        if (!OperatingSystem.IsWindows()) return new();
        // Uses ReadCoresPlain so the thread's affinity is never changed. A core with no logical
        // processors gets 0 from FirstOrDefault.
        return ReadCoresPlain()
            .Select(c => (c.Index, c.LogicalProcessors.FirstOrDefault(), c.EfficiencyClass))
            .ToList();
    }

    /// <summary>
    /// Same walk as ReadCores, but ApicIds is left empty and the thread is never moved.
    /// </summary>
    private static List<CoreInfo> ReadCoresPlain()
    {
        var topo = Topology();
        var cores = new List<CoreInfo>();
        if (topo is null) return cores;
        int idx = 0, o = 0;
        while (o + 8 <= topo.Length)
        {
            int rel = BitConverter.ToInt32(topo, o);
            int size = BitConverter.ToInt32(topo, o + 4);
            if (size <= 0) break;
            if (rel == RelationProcessorCore)
            {
                int p = o + 8;
                int effClass = topo[p + 1];
                // GroupCount sits after Flags, EfficiencyClass and 20 reserved bytes; the group
                // affinity entries follow at offset 24.
                int groupCount = BitConverter.ToUInt16(topo, p + 22);
                var lps = new List<int>();
                int gp = p + 24;
                for (int i = 0; i < groupCount; i++)
                {
                    // Each group entry is 16 bytes: an 8-byte mask, then a 2-byte group number and
                    // padding.
                    ulong mask = BitConverter.ToUInt64(topo, gp);
                    ushort grp = BitConverter.ToUInt16(topo, gp + 8);
                    for (int b = 0; b < 64; b++)
                        if ((mask & (1UL << b)) != 0) lps.Add(grp * 64 + b);
                    gp += 16;
                }
                cores.Add(new CoreInfo(idx++, [.. lps], [], (byte)effClass));
            }
            o += size;
        }
        return cores;
    }

    /// <summary>
    /// Like ReadCoresPlain, but also collects an APIC ID for each logical processor, which briefly
    /// moves the calling thread onto each one.
    /// </summary>
    private static List<CoreInfo> ReadCores()
    {
        var topo = Topology();
        var cores = new List<CoreInfo>();
        if (topo is null) return cores;
        int idx = 0, o = 0;
        while (o + 8 <= topo.Length)
        {
            int rel = BitConverter.ToInt32(topo, o);
            int size = BitConverter.ToInt32(topo, o + 4);
            if (size <= 0) break;
            if (rel == RelationProcessorCore)
            {
                int p = o + 8;
                // PROCESSOR_RELATIONSHIP: Flags(1) EfficiencyClass(1) Reserved(20) GroupCount(2)
                int effClass = topo[p + 1];
                int groupCount = BitConverter.ToUInt16(topo, p + 22);
                int gp = p + 24;
                var lps = new List<int>();
                for (int i = 0; i < groupCount; i++)
                {
                    ulong mask = BitConverter.ToUInt64(topo, gp);
                    ushort grp = BitConverter.ToUInt16(topo, gp + 8);
                    for (int b = 0; b < 64; b++)
                        if ((mask & (1UL << b)) != 0) lps.Add(grp * 64 + b);
                    gp += 16;
                }
                // APIC ID per processore logico: è la vera "identità" univoca del core.
                var lpsArr = lps.ToArray();
                // Runs ApicIdOf once per logical processor, in the same order as lpsArr, so the
                // two arrays line up index by index.
                var apics = lpsArr.Select(ApicIdOf).ToArray();
                cores.Add(new CoreInfo(idx++, lpsArr, apics, (byte)effClass));
            }
            o += size;
        }
        return cores;
    }

    // APIC ID x2 di un logical processor: leaf 0xB sotto un affinity single-LP, poi RIPRISTINO
    // della maschera di partenza.
    private const int MaxLogicalForApic = 64;

    /// <summary>
    /// Returns -1 whenever the thread cannot be pinned to the requested processor.
    /// </summary>
    private static int ApicIdOf(int logical)
    {
        // Maschera mono-bit: oltre 64 LP lo shift non copre il processore (l'affinity è per
        // gruppo), quindi -1 = non rilevato.
        if (logical >= MaxLogicalForApic) return -1;
        var thread = GetCurrentThread();
        // SetThreadAffinityMask returns the previous mask, which is kept so it can be restored.
        nuint prev = SetThreadAffinityMask(thread, (nuint)1 << logical);
        // A zero return means the call failed and the thread was not moved, so no CPUID is read.
        if (prev == 0) return -1; // affinity rifiutata: mai maschera 0
        // Yield gives the scheduler a chance to move the thread onto the new processor before
        // CPUID runs there. EDX of leaf 0xB is the x2APIC ID. The finally block restores the
        // original mask even if CpuId throws.
        try { Thread.Yield(); return System.Runtime.Intrinsics.X86.X86Base.CpuId(0xB, 0).Item4; }
        finally { SetThreadAffinityMask(thread, prev); }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(int relationship, byte[] buffer, ref int length);

    [DllImport("kernel32.dll")]
    private static extern nuint SetThreadAffinityMask(nint thread, nuint mask);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentThread();

    public sealed record CacheLevel(int Level, string Type, int Count, uint SizeBytes, int LineSize, int Associativity)
    {
        /// <summary>
        /// For example, Level 2 and Type "Unified" give "L2 Unified".
        /// </summary>
        public string Label => $"L{Level} {Type}";
        /// <summary>
        /// Count of identical instances times the size formatted by Wmi.Bytes.
        /// </summary>
        public string Text => $"{Count} x {Wmi.Bytes(SizeBytes)}";
    }

    // EfficiencyClass di Windows: classi diverse nello stesso sistema = CPU ibrida.
    public sealed record CoreInfo(int Index, int[] LogicalProcessors, int[] ApicIds, byte EfficiencyClass);
}
