namespace Tormero.Core.Bench;

using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// What this PC actually does under load, measured rather than read off a spec sheet.
///
/// CPU throughput is work units per second from a fixed integer kernel, reported as multi-thread, single-thread, and the ratio between them. Memory is streamed through half the hardware threads with buffers far larger than any cache, and separately walked one element at a time through a chain that defeats the prefetcher, so a quoted latency is a DRAM access rather than a cache hit. The disk pass writes and reads a large file past the operating system's cache, and measures queue depth one random reads.
/// </summary>
public sealed class Benchmark
{
    public double Progress { get; private set; }
    public string Phase { get; private set; } = "waiting";
    public string? Error { get; private set; }
    public List<BenchScore> Scores { get; } = [];
    /// <summary>Where the disk pass writes. Defaults to the temporary folder.</summary>
    public string DiskFolder { get; init; } = Path.GetTempPath();
    public bool Quick { get; init; }

    private const double ReferenceUnitsPerSecond = 9400;   // one modern laptop core; the score is relative to this
    /// <summary>
    /// Passing the raw flag asks for unbuffered I/O; without it the disk figures would measure the
    /// page cache.
    /// </summary>
    private const FileOptions NoBuffering = (FileOptions)0x20000000;   // FILE_FLAG_NO_BUFFERING, which FileOptions has no name for

    public void Run(CancellationToken ct)
    {
        try
        {
            var secs = Quick ? 1.5 : 4.0;
            Step("CPU, one core", 0.02);
            var single = CpuUnitsPerSecond(1, secs, ct);
            // Scores scale so the reference rate of 9400 units a second is 1000 points.
            Scores.Add(new BenchScore("cpu.single", "CPU single-thread", Math.Round(single / ReferenceUnitsPerSecond * 1000), "points", $"{single:0} work units a second on one thread", HigherIsBetter: true));

            Step("CPU, every core", 0.2);
            var threads = Environment.ProcessorCount;
            var multi = CpuUnitsPerSecond(threads, secs, ct);
            // The ratio to single-thread shows how well the work scales across cores.
            Scores.Add(new BenchScore("cpu.multi", "CPU multi-thread", Math.Round(multi / ReferenceUnitsPerSecond * 1000), "points", $"{threads} threads, {multi / single:0.0}x one thread", HigherIsBetter: true));

            Step("Memory bandwidth", 0.4);
            var (read, write, copy) = MemoryBandwidth(Quick ? 64 : 256, ct);
            Scores.Add(new BenchScore("mem.read", "Memory read", Math.Round(read, 1), "GB/s", "sequential, every thread", HigherIsBetter: true));
            Scores.Add(new BenchScore("mem.write", "Memory write", Math.Round(write, 1), "GB/s", "sequential, every thread", HigherIsBetter: true));
            Scores.Add(new BenchScore("mem.copy", "Memory copy", Math.Round(copy, 1), "GB/s", "one thread", HigherIsBetter: true));

            Step("Memory latency", 0.55);
            var latency = MemoryLatency(Quick ? 32 : 128, ct);
            Scores.Add(new BenchScore("mem.latency", "Memory latency", Math.Round(latency, 1), "ns", "random reads across a block larger than the caches", HigherIsBetter: false));

            Step("Disk", 0.65);
            Disk(Quick ? 128 : 512, ct);

            Step("done", 1);
        }
        catch (OperationCanceledException) { Phase = "stopped"; }
        catch (Exception ex) { Error = ex.Message; Phase = "failed"; }
    }

    private void Step(string phase, double progress) { Phase = phase; Progress = progress; }

    /// <summary>
    /// Work a second, across this many threads, for roughly this long.
    ///
    /// The unit is one run of the CPU kernel over a 32 KiB buffer owned by the thread.
    /// </summary>
    /// <returns>Units of work a second summed across the threads.</returns>
    public static double CpuUnitsPerSecond(int threads, double seconds, CancellationToken ct)
    {
        long units = 0;
        var sw = Stopwatch.StartNew();
        var stopAt = TimeSpan.FromSeconds(seconds);

        var workers = Enumerable.Range(0, threads).Select(t => new Thread(() =>
        {
            var buffer = new byte[Workloads.ScratchBytes];
            long local = 0;
            unchecked
            {
                // A distinct prime-spaced seed per thread keeps the threads from computing
                // identical inputs.
                var seed = t * 7919;
                while (sw.Elapsed < stopAt && !ct.IsCancellationRequested)
                {
                    Workloads.CpuUnit(seed++, buffer);
                    local++;
                }
            }
            // Each thread counts locally and adds once at the end, so the counter is not contended
            // in the loop.
            Interlocked.Add(ref units, local);
        }) { IsBackground = true, Priority = ThreadPriority.BelowNormal }).ToList();

        workers.ForEach(w => w.Start());
        workers.ForEach(w => w.Join());
        // Workers stop early on cancellation, so the partial count is discarded here rather than
        // reported.
        ct.ThrowIfCancellationRequested();
        return units / sw.Elapsed.TotalSeconds;
    }

    /// <returns>Read, write and copy bandwidth in GB/s, each summed across the threads.</returns>
    private static (double read, double write, double copy) MemoryBandwidth(int mb, CancellationToken ct)
    {
        var threads = Math.Max(1, Environment.ProcessorCount / 2);       // half the cores is what shows DRAM, not the cache in front of a core
        // Rounded down to a multiple of 64 bytes so the block splits evenly into cache lines and
        // vectors.
        var perThread = mb * 1024L * 1024L / threads / 64 * 64;
        var blocks = Enumerable.Range(0, threads).Select(_ => new long[perThread / sizeof(long)]).ToArray();
        foreach (var b in blocks) Array.Fill(b, 1L);         // faults the pages in before they are timed
        long sink = 0;

        double Pass(Action<long[]> work, int passes)
        {
            var sw = Stopwatch.StartNew();
            Parallel.ForEach(blocks, new ParallelOptions { MaxDegreeOfParallelism = threads, CancellationToken = ct }, b =>
            {
                for (var i = 0; i < passes; i++) work(b);
            });
            var bytes = (double)perThread * threads * passes;
            return bytes / sw.Elapsed.TotalSeconds / 1e9;
        }

        var read = Pass(b =>
        {
            var v = MemoryMarshal.Cast<long, Vector<long>>(b.AsSpan());
            var acc = Vector<long>.Zero;
            for (var i = 0; i < v.Length; i++) acc += v[i];
            // Feeding the sum into a shared value keeps the loop from being removed as dead code.
            Interlocked.Add(ref sink, acc[0]);
        }, 4);
        var write = Pass(b => b.AsSpan().Fill(7), 4);

        // One thread, copying between two arrays larger than the last-level cache.
        var agg = new long[Math.Max(perThread, 128L * 1024 * 1024) / sizeof(long)];
        var aggDst = new long[agg.Length];
        Array.Fill(agg, 3L); Array.Fill(aggDst, 0L);   // before the clock, faults the pages in
        // One untimed copy warms both arrays before the clock starts.
        agg.AsSpan().CopyTo(aggDst);
        var sw = Stopwatch.StartNew();
        for (var i = 0; i < 4; i++) { ct.ThrowIfCancellationRequested(); agg.AsSpan().CopyTo(aggDst); }
        // A copy moves each byte twice, one read and one write, hence the factor of 2.
        var copy = agg.Length * sizeof(long) * 4.0 * 2 / sw.Elapsed.TotalSeconds / 1e9;

        GC.KeepAlive(sink);
        return (read, write, copy);
    }

    /// <returns>Mean random-read latency in nanoseconds.</returns>
    private static double MemoryLatency(int mb, CancellationToken ct)
    {
        var count = mb * 1024 * 1024 / sizeof(int);
        var next = new int[count];
        for (var i = 0; i < count; i++) next[i] = i;

        // Sattolo's algorithm: a single random cycle through every element, so the prefetcher has no stride to follow and every read lands on a line it has not seen.
        var rng = new Random(12345);
        for (var i = count - 1; i > 0; i--)
        {
            // Next(i) returns below i, never i itself, which is what makes this a single cycle
            // rather than a random permutation with many short loops.
            var j = rng.Next(i);
            (next[i], next[j]) = (next[j], next[i]);
        }

        // Touch it first, so page faults are not in the measurement.
        int p = 0;
        for (var i = 0; i < 1_000_000; i++) p = next[p];

        var sw = Stopwatch.StartNew();
        const int steps = 20_000_000;
        for (var i = 0; i < steps; i++)
        {
            p = next[p];
            // Cancellation is checked every 1,048,576 steps so the check does not join the timed
            // path.
            if ((i & 0xFFFFF) == 0) ct.ThrowIfCancellationRequested();
        }
        GC.KeepAlive(p);
        // e.g. 2000 ms over 20,000,000 steps is 100 ns per read.
        return sw.Elapsed.TotalMilliseconds * 1_000_000 / steps;
    }

    private unsafe void Disk(int mb, CancellationToken ct)
    {
        var file = Path.Combine(DiskFolder, $"tormero-bench-{Environment.ProcessId}.tmp");
        var buffer = (byte*)NativeMemory.AlignedAlloc(1024 * 1024, 4096);   // page aligned, which unbuffered I/O requires
        try
        {
            new Span<byte>(buffer, 1024 * 1024).Fill(0x5A);
            // Writes the page index into the first byte of each 4 KiB page.
            for (var i = 0; i < 1024 * 1024; i += 4096) buffer[i] = (byte)(i >> 12);   // vary a byte per page so nothing stores a single repeated value

            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(DiskFolder))!);
            // Twice the file size must be free, as headroom beyond the file itself.
            if (drive.AvailableFreeSpace < (long)mb * 1024 * 1024 * 2)
                throw new IOException($"{drive.Name} has less than {mb * 2} MB free for the disk test");

            // Sequential write with unbuffered writes, so what is timed is the device and not a write of the whole file into the cache followed by a background flush that overlaps the next phase.
            var sw = Stopwatch.StartNew();
            using (var h = File.OpenHandle(file, FileMode.Create, FileAccess.Write, FileShare.None, NoBuffering | FileOptions.WriteThrough))
            {
                for (long done = 0; done < mb; done++)
                {
                    ct.ThrowIfCancellationRequested();
                    RandomAccess.Write(h, new ReadOnlySpan<byte>(buffer, 1024 * 1024), done * 1024 * 1024);
                }
            }
            var write = mb / sw.Elapsed.TotalSeconds;
            Progress = 0.78;

            sw.Restart();
            using (var h = File.OpenHandle(file, FileMode.Open, FileAccess.Read, FileShare.None, NoBuffering))
            {
                for (long done = 0; done < mb; done++)
                {
                    ct.ThrowIfCancellationRequested();
                    RandomAccess.Read(h, new Span<byte>(buffer, 1024 * 1024), done * 1024 * 1024);
                }
            }
            var read = mb / sw.Elapsed.TotalSeconds;
            Progress = 0.86;

            // Random 4K, one at a time: the queue depth every boot, search and file open is made of.
            long reads = 0;
            var offsets = new Random(7);
            // Offsets are whole 4 KiB slots within the file, keeping every read aligned as
            // unbuffered I/O requires.
            var slots = mb * 1024L * 1024 / 4096;
            sw.Restart();
            using (var h = File.OpenHandle(file, FileMode.Open, FileAccess.Read, FileShare.None, NoBuffering | FileOptions.RandomAccess))
            {
                while (sw.Elapsed.TotalSeconds < (Quick ? 1.5 : 4.0))
                {
                    ct.ThrowIfCancellationRequested();
                    RandomAccess.Read(h, new Span<byte>(buffer, 4096), offsets.NextInt64(slots) * 4096);
                    reads++;
                }
            }
            var iops = reads / sw.Elapsed.TotalSeconds;

            var folder = $"{mb} MB on {drive.Name.TrimEnd('\\')}";
            Scores.Add(new BenchScore("disk.seq.read", "Disk sequential read", Math.Round(read), "MB/s", folder, HigherIsBetter: true));
            Scores.Add(new BenchScore("disk.seq.write", "Disk sequential write", Math.Round(write), "MB/s", folder + ", written through", HigherIsBetter: true));
            Scores.Add(new BenchScore("disk.rand.read", "Disk 4K random read", Math.Round(iops), "IOPS", $"one at a time (QD1), {iops * 4 / 1024:0.0} MB/s", HigherIsBetter: true));
        }
        finally
        {
            NativeMemory.AlignedFree(buffer);
            // The file may be missing if creation failed; a failed delete must not hide the real
            // error.
            try { File.Delete(file); } catch { }
        }
    }
}
