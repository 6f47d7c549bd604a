/*
 * Holds one fleet machine's connection details, last-known state, inventory facts and readings,
 * with two computed status values; the untagged properties go through System.Text.Json
 * serialization and the two tagged ones stay out of it.
 */
using System.Globalization;

namespace Tormero.Core.Fleet;

public sealed class FleetMachine
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string Token { get; set; } = "";
    public string? CertPin { get; set; }
    public string AddedUtc { get; set; } = "";
    public string? LastSeenUtc { get; set; }
    public string? LastError { get; set; }
    public string? Machine { get; set; }
    public string? Version { get; set; }
    public string? Licence { get; set; }
    public bool Driver { get; set; }
    public string? InventoryUtc { get; set; }
    public Dictionary<string, string> Facts { get; set; } = new();
    public List<FleetReading> Readings { get; set; } = new();
    public int ChangesLast7Days { get; set; }
    /// <summary>
    /// Not serialized, so after loading these start at default values: a NextPoll of
    /// DateTime.MinValue and Busy false.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public DateTime NextPoll { get; set; }
    [System.Text.Json.Serialization.JsonIgnore] public bool Busy { get; set; }

    /// <summary>
    /// A timestamp that fails to parse counts as offline; seen 3 minutes ago with no error gives
    /// true, 6 minutes gives false.
    /// </summary>
    public bool Online => LastError == null && LastSeenUtc != null
        && DateTime.TryParse(LastSeenUtc, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)
        && DateTime.UtcNow - t < TimeSpan.FromMinutes(5);
    /// <summary>
    /// Readings without a limit never count; a value equal to its limit does, so 80 against 80
    /// counts.
    /// </summary>
    public int OverLimit => Readings.Count(r => r.Limit != null && r.Value >= r.Limit);
}

public sealed record FleetReading(string Id, string Label, string Unit, string Group, double Value, double? Limit);
public sealed record FleetChange(string Utc, string Kind, string Path, string? Old, string? New);
