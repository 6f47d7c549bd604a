namespace Tormero.Core.Diff;

/// <summary>How one row changed between two snapshots.</summary>
public enum ChangeKind
{
    /// <summary>In the newer snapshot only.</summary>
    Added,
    /// <summary>In the older snapshot only.</summary>
    Removed,
    /// <summary>Present in both, but with a different value.</summary>
    Changed,
}
