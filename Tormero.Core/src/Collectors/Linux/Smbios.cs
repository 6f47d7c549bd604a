/*
 * Parses the raw SMBIOS table exposed by the kernel into structures, each holding its formatted
 * bytes and its string set, and maps selected numeric codes to text. The table is read at most
 * once per process: s_tried blocks rereads, so after a failed read every call returns null.
 * Accessors return 0 or null for offsets beyond a structure's formatted length, so callers can ask
 * for fields that shorter structures lack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Tormero.Core.Collectors.Linux;

internal sealed class Smbios
{
    public byte[] Data = [];
    public int Type;
    public int Length;
    public int Handle;
    public List<string> Strings = new();
    public int Byte(int off) => off < Length ? Data[off] : 0;
    public int Word(int off) => off + 1 < Length ? Data[off] | (Data[off + 1] << 8) : 0;
    public uint DWord(int off) => off + 3 < Length ? BitConverter.ToUInt32(Data, off) : 0;
    /// <summary>
    /// The byte at off is a 1-based index into Strings; 0, an out-of-range index, or a blank string
    /// gives null.
    /// </summary>
    public string? Str(int off)
    {
        int i = Byte(off);
        if (i <= 0 || i > Strings.Count) return null;
        string s = Strings[i - 1].Trim();
        return s.Length > 0 ? s : null;
    }

    private static List<Smbios>? s_cache;
    private static bool s_tried;

    public static List<Smbios>? Read()
    {
        if (s_tried) return s_cache;
        s_tried = true;
        byte[] blob;
        try { blob = File.ReadAllBytes("/sys/firmware/dmi/tables/DMI"); } catch { return null; }
        var list = new List<Smbios>();
        int p = 0;
        while (p + 4 <= blob.Length)
        {
            // Each header holds the type, the formatted length, and a little-endian handle.
            var s = new Smbios { Type = blob[p], Length = blob[p + 1], Handle = blob[p + 2] | (blob[p + 3] << 8) };
            // A length below the header size, or one that runs past the blob end, stops parsing
            // and keeps the structures read so far.
            if (s.Length < 4 || p + s.Length > blob.Length) break;
            s.Data = blob[p..(p + s.Length)];
            int q = p + s.Length;
            // Two zero bytes directly after the formatted area mean the string set is empty.
            if (q + 1 < blob.Length && blob[q] == 0 && blob[q + 1] == 0) { q += 2; }
            else
            {
                while (q < blob.Length)
                {
                    int e = Array.IndexOf(blob, (byte)0, q);
                    if (e < 0) { q = blob.Length; break; }
                    // An empty string ends the set, and the increment steps past its terminating
                    // zero.
                    if (e == q) { q++; break; }
                    s.Strings.Add(Encoding.ASCII.GetString(blob, q, e - q));
                    q = e + 1;
                }
            }
            list.Add(s);
            // Type 127 is the end-of-table marker, so any bytes after it are ignored.
            if (s.Type == 127) break;
            p = q;
        }
        return s_cache = list;
    }

    /// <summary>
    /// Unknown positive codes print in hex, so 40 gives type 28h; 0 and 2 give null.
    /// </summary>
    public static string? MemoryType(int code) => code switch
    {
        24 => "DDR3", 26 => "DDR4", 30 => "LPDDR4", 34 => "DDR5", 35 => "LPDDR5",
        19 => "DDR", 20 => "DDR2", 29 => "LPDDR3", 31 => "Logical non-volatile", 2 => null,
        _ => code > 0 ? $"type {code:X2}h" : null,
    };

    public static string? FormFactor(int code) => code switch
    {
        9 => "DIMM", 10 => "TSOP", 13 => "SO-DIMM", 14 => "SRIMM", 15 => "FB-DIMM", 16 => "Die", _ => null,
    };

    public static string SlotType(int code) => code switch
    {
        6 => "PCI", 15 => "AGP 8x",
        165 => "PCI Express", 166 => "PCI Express x1", 167 => "PCI Express x2", 168 => "PCI Express x4",
        169 => "PCI Express x8", 170 => "PCI Express x16", 171 => "PCI Express Gen 2",
        177 => "PCI Express Gen 3", 182 => "PCI Express Gen 3 x16", 184 => "PCI Express Gen 4",
        189 => "PCI Express Gen 4 x16", 190 => "PCI Express Gen 5", 195 => "PCI Express Gen 5 x16",
        21 => "M.2", 22 => "M.2 Socket 3",
        _ => $"type {code:X2}h",
    };

    public static string? SlotWidth(int code) => code switch
    {
        8 => "x1", 9 => "x2", 10 => "x4", 11 => "x8", 12 => "x12", 13 => "x16", 14 => "x32", _ => null,
    };

    /// <summary>
    /// Takes the code as text; non-numeric input gives null, and unlisted numbers read as type n.
    /// </summary>
    public static string? ChassisType(string code) => int.TryParse(code, out int n) ? n switch
    {
        3 => "Desktop", 4 => "Low profile desktop", 6 => "Mini tower", 7 => "Tower", 8 => "Portable",
        9 => "Laptop", 10 => "Notebook", 13 => "All-in-one", 14 => "Sub-notebook",
        17 => "Main server chassis", 23 => "Rack mount", 31 => "Convertible", 32 => "Detachable",
        35 => "Mini PC", 36 => "Stick PC", _ => $"type {n}",
    } : null;
}
