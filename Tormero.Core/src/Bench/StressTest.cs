using System.Diagnostics;

namespace Tormero.Core.Bench;

/// <summary>
/// One run of the stress test: CPU threads whose results are checked, memory that is written and read back, and every sensor on the
/// machine watched the whole time. A correct processor always produces the same answer, so any wrong one is a real fault: overclock
/// instability, too little voltage, RAM outside what it is rated for, or failing hardware.
/// </summary>
public sealed class StressTest
{
    public int    Minutes { get; init; } = 15;
    public bool   Cpu     { get; init; } = true;
    /// <summary>How much memory to fill and check; 0 leaves memory out of the run.</summary>
    public int    MemoryMb { get; init; }
    public required Func<List<(string Id,string Label,string Unit,string Group,double Value, double? Limit)>> Read { get; init; }

    /// <summary>
    /// Makes roughly 1 in N CPU results wrong, for testing the test (0 = never).
    /// </summary>
    public int FaultEvery { get; init; }

    /// <summary>
    /// The 0.05-minute floor keeps the division finite when Minutes is 0 or negative.
    /// </summary>
    public double        Progress => Math.Min(1, _sw.Elapsed.TotalMinutes / Math.Max(0.05, Minutes));
    public TimeSpan      Elapsed  => _sw.Elapsed;
    public long          Units    => Interlocked.Read(ref _units);
    public long          CpuErrors => Interlocked.Read(ref _cpuErrors);
    public long          MemoryErrors => Interlocked.Read(ref _memErrors);
    public long          MemoryPasses => Interlocked.Read(ref _memPasses);
    public string?       FirstError { get; private set; }
    public bool          Stopped    { get; private set; }
    public string        Phase      { get; private set; } = "waiting";
    public Dictionary<string, StressSensor> Sensors { get; } = new();
    public string        Verdict     { get; private set; } = "";
    public List<string>  Findings    { get; } = new();

    private readonly Stopwatch _sw = new();
    private long _units, _cpuErrors, _memErrors, _memPasses;

    // ---------------------------------------------------------------- run

    public void Run(CancellationToken ct)
    {
        // Reference answers are computed once on this thread before any load starts; every worker
        // compares against the same 64 values, so a unit index wraps with modulo 64.
        var expected = new ulong[64];
        var scratch = new byte[Workloads.ScratchBytes];
        for(int i = 0; i < expected.Length; i++) expected[i] = Workloads.CpuUnit(i, scratch);   // the answers every thread must reproduce

        Phase = "running";
        _sw.Start();
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var length = TimeSpan.FromMinutes(Minutes);
        var threads = new List<Thread>();
        int cpuThreads = Cpu ? Environment.ProcessorCount : 0;
        // With both CPU and memory on, one logical processor is given up so the memory worker is
        // not starved; on a single-processor machine the CPU thread is kept and both share it.
        if(Cpu && MemoryMb > 0 && cpuThreads > 1) cpuThreads--;        // leave a thread for the memory worker
        for(int t = 0; t < cpuThreads; t++)
        {
            // Copied so each closure captures its own value; each thread starts at a different
            // unit so threads work on different indices at the same moment.
            int start = t;
            threads.Add(new Thread(() => CpuWorker(start, expected, stop.Token))
                        { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "tormero-stress-cpu" });
        }
        if(MemoryMb > 0)
            threads.Add(new Thread(() => MemoryWorker(MemoryMb, stop.Token))
                        { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "tormero-stress-mem" });
        threads.ForEach(t => t.Start());

        try
        {
            while(_sw.Elapsed < length && !ct.IsCancellationRequested)
            {
                Record();
                ct.WaitHandle.WaitOne(2000);
            }
        }
        finally
        {
            // Taken before stop.Cancel(), so only the caller's token marks a run as stopped by
            // hand; reaching the time limit does not.
            Stopped = ct.IsCancellationRequested;
            stop.Cancel();
            // Workers poll the token between units or chunks, so they normally end quickly; a
            // thread still busy after 5 s is left behind as a background thread and the final
            // counts are read without it.
            threads.ForEach(t => t.Join(5000));
            _sw.Stop();
            // One last reading after the workers have ended, so the closing state is in the totals
            // and timeline.
            Record();
            Judge();
            Phase = "done";
        }
    }

    // ---------------------------------------------------------------- workloads

    void CpuWorker(int start, ulong[] expected, CancellationToken ct)
    {
        var scratch = new byte[Workloads.ScratchBytes];
        int unit = start;
        while(!ct.IsCancellationRequested)
        {
            int i = unit++ % expected.Length;
            ulong got = Workloads.CpuUnit(i, scratch);
            long n = Interlocked.Increment(ref _units);
            // Counts by the global unit number, so with FaultEvery = 1000 the 1000th, 2000th...
            // units are flipped whichever thread computed them.
            if(FaultEvery > 0 && n % FaultEvery == 0) got ^= 1UL << 17;        // self-test: inject a wrong answer
            // Only the thread whose increment returns 1 writes FirstError, so the first CPU error
            // recorded is never overwritten by a later one.
            if(got != expected[i] && Interlocked.Increment(ref _cpuErrors) == 1)
                FirstError = $"after {_sw.Elapsed:hh\\:mm\\:ss}: a CPU thread computed {got:X16} where the answer is {expected[i]:X16}";
        }
    }

    void MemoryWorker(int mb, CancellationToken ct)
    {
        // Chunks of 64 MB the test owns until it ends; allocation can fail, and that is data rather than an error.
        var chunks = new List<ulong[]>();
        // Each chunk is 64 MB of ulongs, 8,388,608 elements; a size that is not a multiple of 64
        // rounds up, so 100 MB reserves two chunks, 128 MB.
        try { for(int m = mb; m > 0; m -= 64) chunks.Add(new ulong[64UL * 1024 * 1024 / 8]); }
        catch(OutOfMemoryException) { if(FirstError == null) FirstError = $"could only reserve {chunks.Count * 64} MB of the {mb} MB asked for"; }

        ulong pass = 0;
        while(!ct.IsCancellationRequested)
        {
            pass++;
            for(int c = 0; c < chunks.Count && !ct.IsCancellationRequested; c++)       // fill
            {
                var blk = chunks[c];
                // The seed mixes pass and chunk index so every pass and every chunk holds
                // different values; a stale value left from an earlier pass or a neighbouring
                // chunk then reads back as an error instead of matching by chance.
                ulong seed = pass * 0x9E3779B97F4A7C15UL ^ (ulong)c << 40;
                for(int i = 0; i < blk.Length; i++) blk[i] = (ulong)i * 15485907386658061715UL ^ seed;
            }
            for(int c = 0; c < chunks.Count && !ct.IsCancellationRequested; c++)       // check
            {
                var blk = chunks[c];
                ulong seed = pass * 0x9E3779B97F4A7C15UL ^ (ulong)c << 40;
                for(int i = 0; i < blk.Length; i++)
                {
                    ulong want = (ulong)i * 15485907386658061715UL ^ seed;
                    if(blk[i] != want && Interlocked.Increment(ref _memErrors) == 1 && FirstError == null)
                        FirstError = $"after {_sw.Elapsed:hh\\:mm\\:ss}: memory read back {blk[i]:X16} where {want:X16} was written";
                }
            }
            // A pass cut short by cancellation is not counted, so MemoryPasses counts only
            // complete fill-and-check cycles.
            if(!ct.IsCancellationRequested) Interlocked.Increment(ref _memPasses);
        }
    }

    // ---------------------------------------------------------------- sensors

    /// <summary>Sensors that tell the story of a stress test: the CPU's temperature, clock, power and load.</summary>
    static readonly string[] Story = { "cpu.temp", "cpu.package.temp", "cpu.load.total", "cpu.clock", "cpu.power", "cpu.package.power" };
    /// <summary>
    /// A sensor has a timeline if it is listed in Story, or if it is a CPU-wide temperature, clock
    /// or power reading; per-core sensors are left out to keep the timelines few.
    /// </summary>
    static bool Tells(string id, string unit) => Story.Contains(id)
                                                || (id.StartsWith("cpu.", StringComparison.Ordinal) && (unit=="°C" || unit=="MHz" || unit=="W") && !id.Contains("core", StringComparison.Ordinal));

    void Record()
    {
        List<(string Id,string Label,string Unit,string Group,double Value, double? Limit)> list;
        // A failed read skips this sample only; the run goes on and min, max and average come from
        // the readings that did succeed.
        try { list = Read(); } catch { return; }
        // Locked because Judge and any caller reading Sensors during the run share this
        // dictionary.
        lock(Sensors) foreach(var (id,label,unit,group,v,lim) in list)
        {
            // NaN or infinite readings would poison Min, Max and Sum, so they are dropped.
            if(double.IsNaN(v) || double.IsInfinity(v)) continue;
            if(!Sensors.TryGetValue(id, out var s)) Sensors[id] = s = new StressSensor { Id=id, Label=label, Unit=unit, Group=group,
                                                                                          Timeline = Tells(id, unit) ? new() : null };
            s.Min = Math.Min(s.Min, v);  s.Max = Math.Max(s.Max, v);  s.Sum += v;  s.N++;
            s.Limit = lim;
            s.Timeline?.Add(Math.Round(v, 2));
        }
    }

    // ---------------------------------------------------------------- verdict

    void Judge()
    {
        lock(Sensors)
        {
            if(CpuErrors > 0) Findings.Add($"{CpuErrors:N0} wrong result(s) from the CPU. A correct CPU never gets one: this is instability - an overclock or undervolt too far, memory settings (XMP/EXPO) the system cannot hold, too little voltage, or a failing part.");
            if(MemoryErrors > 0) Findings.Add($"{MemoryErrors:N0} memory error(s): what was written did not read back. Test the modules one at a time, or step back the memory profile.");

            // Heat: a reading at or over the sensor's own limit is reported as the fault it is.
            foreach(var s in Sensors.Values.Where(s => s.Unit=="°C" && s.N > 0))
            {
                bool cpu = s.Group.Equals("CPU", StringComparison.OrdinalIgnoreCase) || s.Id.StartsWith("cpu.", StringComparison.Ordinal);
                // A sensor with its own limit is judged only against that limit; the 95 °C rule
                // applies only when no limit is reached.
                if(s.Limit is {} lim && s.Max >= lim) { Findings.Add($"{s.Label} reached {s.Max:0} °C, over its alert limit of {lim:0} °C."); continue; }
                if(cpu && s.Max >= 95) Findings.Add($"{s.Label} reached {s.Max:0} °C - at or near the point where a CPU slows itself to stay safe. Check the cooler, its mounting and the case airflow.");
            }
            // Clock: a falling average under identical load is the classic thermal-throttling signature.
            foreach(var s in Sensors.Values.Where(s => s.Unit=="MHz" && s.Timeline is {Count:>=20} && s.Id.StartsWith("cpu.", StringComparison.Ordinal)))
            {
                var t = s.Timeline!;
                // Compares the first and last quarter of the samples. With 40 readings, q = 10:
                // readings 2-11 against 31-40; a drop of more than 15 %, such as 4500 to 3800 MHz,
                // is reported.
                int q = t.Count / 4;
                double first = t.Skip(1).Take(q).Average();          // skip the ramp-up reading
                double last  = t.Skip(t.Count - q).Average();
                if(first > 0 && last < first * 0.85)
                    Findings.Add($"{s.Label} fell from {first:0} to {last:0} MHz under the same load ({(1 - last/first)*100:0} % lower): the CPU is holding itself back - heat or a power limit.");
            }
            if(Stopped && Elapsed.TotalMinutes < Minutes) Findings.Add($"Stopped by hand after {Elapsed:hh\\:mm\\:ss} of the {Minutes} minutes asked for.");

            Verdict = CpuErrors + MemoryErrors > 0 ? "FAIL"
                    : Findings.Any(f => !f.StartsWith("Stopped", StringComparison.Ordinal)) ? "WARNING" : "PASS";
            if(Verdict == "PASS") Findings.Insert(0, $"Every result was correct over {Elapsed:hh\\:mm\\:ss} ({Units:N0} CPU work units{(MemoryPasses > 0 ? $", {MemoryPasses:N0} memory passes" : "")}), temperatures stayed within limits and clocks held.");
        }
    }
}

public sealed class StressSensor
{
    public required string Id    { get; init; }
    public required string Label { get; init; }
    public required string Unit  { get; init; }
    public required string Group { get; init; }
    public double Min { get; set; } = double.MaxValue;
    public double Max { get; set; } = double.MinValue;
    public double Sum { get; set; }
    public int    N   { get; set; }

    /// <summary>The sensor's own alert limit, taken from the reading; its temperature is checked against it.</summary>
    public double? Limit { get; set; }
    public double  Avg => N > 0 ? Sum / N : 0;
    public List<double>? Timeline { get; set; }     // only the sensors that tell the story: their shape IS the finding
}
