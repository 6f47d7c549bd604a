/*
 * Immutable records holding per-process connection summaries, path-based block rules whose
 * direction defaults to "both", and labelled percentage bar rows with optional icon and IP.
 */
using System.Windows.Media;

namespace NetSentinel.Models;

public sealed record AppSummary(
    int Pid,
    string ProcessName,
    string ProcessPath,
    int Connections,
    int Destinations);

public sealed record AppRule(string Path, bool Blocked, DateTime CreatedUtc)
{
    public string Direction { get; init; } = "both";
}

public sealed record BarRow(string Label, string Value, double Percent, ImageSource? Icon = null)
{
    // IP for this row; empty when the row has none.
    public string Ip { get; init; } = string.Empty;
    /// <summary>
    /// Stays false until an initializer sets a non-empty Ip.
    /// </summary>
    public bool HasIp => Ip.Length > 0;
}
