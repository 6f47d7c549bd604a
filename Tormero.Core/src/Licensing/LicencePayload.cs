using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tormero.Core.Licensing;

/// <summary>
/// The part of a TORMERO licence that is signed and that the apps read. It sits as readable
/// JSON inside the key; what makes it unforgeable is the signature, not secrecy.
///
/// Field names are one letter to keep keys short enough to e-mail and paste.
/// </summary>
public sealed record LicencePayload
{
    /// <summary>
    /// A key with a different Version still parses; no line shown here reads this value.
    /// </summary>
    [JsonPropertyName("v")] public int    Version { get; init; } = 1;
    /// <summary>
    /// An omitted field keeps these defaults, so a payload without "t" reads as Pro.
    /// </summary>
    [JsonPropertyName("id")] public string Id     { get; init; } = "";

    /// <summary>free | pro | technician | business</summary>
    [JsonPropertyName("t")] public string TierName { get; init; } = "pro";

    /// <summary>Seats this key allows.</summary>
    [JsonPropertyName("s")] public int Seats { get; init; } = 1;

    /// <summary>Who this is licensed to (shown in the app). Optional.</summary>
    [JsonPropertyName("n")] public string? Name  { get; init; }
    /// <summary>
    /// Null fields are left out when signing (WhenWritingNull), which keeps keys short.
    /// </summary>
    [JsonPropertyName("e")] public string? Email { get; init; }

    /// <summary>ISO date (UTC) the key was issued.</summary>
    [JsonPropertyName("i")] public string Issued { get; init; } = "";

    /// <summary>ISO date (UTC) the tier runs until, INCLUSIVE. Absent = never expires.</summary>
    [JsonPropertyName("x")] public string? Expires { get; init; }

    /// <summary>The customer's purchase key (SPCT-...), when the licence was issued from one. Optional.</summary>
    [JsonPropertyName("k")] public string? PurchaseKey { get; init; }

    /// <summary>The device this key is bound to, as <see cref="MachineIdentity.Id"/>. Optional.</summary>
    [JsonPropertyName("m")] public string? Machine { get; init; }

    /// <summary>
    /// Matching is case-insensitive, and any unknown tier name maps to Free, which Parse then
    /// rejects.
    /// </summary>
    [JsonIgnore]
    public Tier Tier => TierName.ToLowerInvariant() switch
    {
        "business"   => Tier.Business,
        "technician" => Tier.Technician,
        "pro"        => Tier.Pro,
        _            => Tier.Free,
    };

    /// <summary>The first moment (UTC) after the tier's last day; null when it never expires.</summary>
    [JsonIgnore]
    public DateTime? ExpiresUtc =>
        DateTime.TryParseExact(Expires, "yyyy-MM-dd", null,
            System.Globalization.DateTimeStyles.AssumeUniversal
          | System.Globalization.DateTimeStyles.AdjustToUniversal, out var d)
        ? d.AddDays(1) : null;
}
