using System.Text.Json.Serialization;

namespace Tormero.Core;

/// <summary>
/// A whole scan of one machine: which tool made it, on which machine and when, and the sections
/// its collectors returned. This is what exports, snapshots, diffs and fleet polls carry.
/// </summary>
public sealed class Inventory
{
    [JsonPropertyName("tool")] public string Tool { get; set; } = "TORMERO";
    [JsonPropertyName("machine")] public string Machine { get; set; } = "";
    /// <summary>Local time of the scan, as shown to people ("yyyy-MM-dd HH:mm:ss").</summary>
    [JsonPropertyName("generatedLocal")] public string GeneratedLocal { get; set; } = "";
    [JsonPropertyName("sections")] public List<Section> Sections { get; set; } = new();
}
