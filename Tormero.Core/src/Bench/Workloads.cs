namespace Tormero.Core.Bench;

/// <summary>The benchmark workloads and the sizes they work on.</summary>
public static class Workloads
{
    /// <summary>Bytes a workload writes and reads on its scratch data.</summary>
    public const int ScratchBytes = 32 * 1024;

    /// <summary>Passes of the mixing loop over the scratch data in one unit.</summary>
    const int Passes = 8;

    /// <summary>
    /// One unit of CPU work: fills <paramref name="scratch"/> from <paramref name="seed"/>, mixes
    /// it in place with integer multiplies, rotates and dependent loads, and returns a checksum.
    /// The answer depends on the seed alone (the scratch is overwritten first), so every thread
    /// computing the same seed must get the same value; the stress test compares them.
    /// </summary>
    public static ulong CpuUnit(long seed, byte[] scratch)
    {
        var words = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, ulong>(scratch.AsSpan(0, Math.Min(scratch.Length, ScratchBytes)));
        ulong x = (ulong)seed * 0x9E3779B97F4A7C15UL + 0x2545F4914F6CDD1DUL;
        for (int i = 0; i < words.Length; i++)
        {
            // xorshift64*: cheap, full-period fill.
            x ^= x >> 12; x ^= x << 25; x ^= x >> 27;
            words[i] = x * 0x2545F4914F6CDD1DUL;
        }
        ulong acc = x, mask = (ulong)words.Length - 1;
        for (int pass = 0; pass < Passes; pass++)
            for (int i = 0; i < words.Length; i++)
            {
                // The next index depends on the running value, so loads can't be predicted away.
                ulong j = acc & mask;
                acc = ulong.RotateLeft(acc ^ words[(int)j], 17) * 0xBF58476D1CE4E5B9UL + words[i];
                words[i] = acc;
            }
        return acc ^ (acc >> 31);
    }
}
