using System;
using System.Collections.Generic;
using System.Net;

namespace NetSentinel.Models;
/// <summary>A socket with only the owning process id.</summary>
public sealed record RawSocket(
    Protocol Protocol,
    IPEndPoint Local,
    IPEndPoint Remote,
    string State,
    int Pid);
/// <summary>A socket plus the owning process.</summary>
public sealed record ConnectionInfo(
    int Pid,
    string ProcessName,
    string ProcessPath,
    Protocol Protocol,
    string State,
    IPEndPoint Local,
    IPEndPoint Remote);
/// <summary>
/// Byte counts are per connection, not totals.
/// </summary>
public sealed record TrafficSample(ConnectionInfo Connection, long BytesDown, long BytesUp);
public sealed record MonitorSnapshot(
    DateTime Time,
    IReadOnlyList<ConnectionInfo> Connections,
    double DownloadBytesPerSec,
    double UploadBytesPerSec,
    long TotalReceived,
    long TotalSent,
    IReadOnlyList<TrafficSample> Traffic);
/// <summary>
/// Equality and hashing cover only the positional members plus Verb, Suffix, Warning and Analysis;
/// Analysis is settable, so changing it alters equality after the event is placed in a set or
/// dictionary.
/// </summary>
public sealed record NetworkEvent(
    DateTime Time,
    string ProcessName,
    string ProcessPath,
    Protocol Protocol,
    IPEndPoint Remote)
{
    /// <summary>The event headline. Localized, so it is looked up at construction time.</summary>
    public string Verb { get; init; } = Localization.T("AlertFirstConnection");
    /// <summary>Optional tail after the headline.</summary>
    public string Suffix { get; init; } = string.Empty;
    /// <summary>Whether the event is flagged as a warning.</summary>
    public bool Warning { get; init; }
    /// <summary>Analysis text; null until set.</summary>
    public string? Analysis { get; set; }
    /// <summary>
    /// Computed on every read, so each access calls AppInfo.Icon again with the current
    /// ProcessPath; nothing is stored in the record or compared by its equality.
    /// </summary>
    public System.Windows.Media.ImageSource Icon => AppInfo.Icon(ProcessPath);
}
