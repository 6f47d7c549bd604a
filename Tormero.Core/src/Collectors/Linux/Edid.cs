/*
 * Decodes monitor name, maker code, size and year from a raw EDID block, reading each field at a
 * fixed offset.
 */
using System;
using System.Text;

namespace Tormero.Core.Collectors.Linux;

internal static class Edid
{
    public static string? Name(byte[] e)
    {
        // Scans the four 18-byte descriptors at 54, 72, 90 and 108 for the one tagged as the name.
        for (int i = 54; i + 18 <= 128; i += 18)
        {
            if (e[i] == 0 && e[i + 1] == 0 && e[i + 3] == 0xFC)
                return Encoding.ASCII.GetString(e, i + 5, 13).Split('\n')[0].Trim();
        }
        return null;
    }

    public static string? Manufacturer(byte[] e)
    {
        int id = (e[8] << 8) | e[9];
        // Three 5-bit letters where 1 is 'A', so 0x0421 gives AAA, followed by bytes 11 and 10 in
        // hex.
        return "" + (char)(64 + ((id >> 10) & 31)) + (char)(64 + ((id >> 5) & 31)) + (char)(64 + (id & 31)) + $"{e[11]:X2}{e[10]:X2}";
    }

    public static double? DiagonalInches(byte[] e)
        => e[21] > 0 && e[22] > 0 ? Math.Round(Math.Sqrt(e[21] * e[21] + e[22] * e[22]) / 2.54, 1) : null;

    public static int? Year(byte[] e) => e[17] > 0 ? 1990 + e[17] : null;
}
