using System;
using System.Collections.Generic;

namespace Tormero.Core.Sensors;

/// <summary>
/// Natural ("alphanumeric") ordering — the same comparison Windows Explorer
/// uses for file names: digit runs compare by numeric value instead of
/// character by character, so "I10 Skin 4" sorts before "I10 Skin 10".
/// Letters compare case-insensitively.
///
/// This comparer is allocation-free: it compares digit runs as spans, never
/// substrings.
/// </summary>
public sealed class NaturalOrder : IComparer<string>
{
    public static readonly NaturalOrder Instance = new();

    public int Compare(string? a, string? b)
    {
        // The same reference, including both null, is equal; null sorts before any string.
        if (ReferenceEquals(a, b)) return 0;
        if (a is null) return -1;
        if (b is null) return 1;

        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            bool da = char.IsAsciiDigit(a[i]);
            bool db = char.IsAsciiDigit(b[j]);

            if (da && db)
            {
                // Compare whole digit runs by numeric value. Measuring each run
                // first keeps the comparison allocation-free and works for
                // numbers of any length.
                int si = i, sj = j;
                while (i < a.Length && char.IsAsciiDigit(a[i])) i++;
                while (j < b.Length && char.IsAsciiDigit(b[j])) j++;

                // Significant digits only: strip leading zeros so the longer
                // run is the larger number.
                ReadOnlySpan<char> na = a.AsSpan(si, i - si).TrimStart('0');
                ReadOnlySpan<char> nb = b.AsSpan(sj, j - sj).TrimStart('0');

                // Trimmed lengths decide first: "9" has one significant digit and "10" two, so 9
                // sorts first. At equal lengths, ordinal digit order matches numeric order.
                if (na.Length != nb.Length) return na.Length.CompareTo(nb.Length);
                int c = na.SequenceCompareTo(nb);
                // Runs differing only in leading zeros count as equal, so "x07" and "x7" compare
                // as 0.
                if (c != 0) return c;
                // equal numeric value: keep scanning the rest of the strings
            }
            else
            {
                // A digit against a non-digit also lands here and compares by character code, so
                // "a1" sorts before "ab".
                int c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                if (c != 0) return c;
                i++;
                j++;
            }
        }
        // one is a prefix of the other — the shorter sorts first
        return (a.Length - i).CompareTo(b.Length - j);
    }
}
