namespace Tormero.Core.Bench;

/// <summary>The benchmark workloads and the sizes they work on.</summary>
public static class Workloads
{
    /// <summary>Bytes a workload writes and reads on its scratch data.</summary>
    public const int ScratchBytes = 32 * 1024;
}
