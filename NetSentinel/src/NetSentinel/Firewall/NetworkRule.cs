using System.IO;
using System.Text.Json.Serialization;

namespace NetSentinel.Firewall;

// One blocked target from the Network tab: a remote address/range or a domain
// resolved to its addresses. Blocking works at the address level (Windows
// Firewall remote addresses), so a domain block covers the IPs it had, not
// future re-resolutions.
public sealed class NetworkRule
{
    public string Kind { get; set; } = "address"; // "address" | "domain" | "port" | "app" | "application"
    public string Value { get; set; } = string.Empty; // what the owner typed/picked
    public List<string> Addresses { get; set; } = []; // resolved addresses (fw names)

    // Per-program rules (Kind == "app"): Program is the full executable
    // path, Value the remote endpoint. Empty for every address/domain rule.
    public string Program { get; set; } = string.Empty;

    [JsonIgnore]
    public string DisplayValue => Kind == "app"
        ? Path.GetFileName(Program) + "  →  " + Value
        : Value;

    // "out" (default) = program -> Value, "in" = Value -> program on this
    // PC. Missing on rules saved by earlier versions, which were outbound.
    public string Direction { get; set; } = "out";

    // The blocked addresses, without the /32 of a single address.
    [JsonIgnore]
    public string AddressesText => string.Join(", ", Addresses.Select(a =>
        a.EndsWith("/32", StringComparison.Ordinal) ? a[..^3] : a));
    /// <summary>
    /// Any Kind other than domain, port or app, including an unknown value, is shown as an address
    /// or range.
    /// </summary>
    [JsonIgnore]
    public string KindText => Kind switch
    {
        "domain" => "Dominio",
        "port" => "Porta remota",
        AddressBlocker.ApplicationKind => "Programma",
        "app" => Direction == "in" ? "App: entrata da IP" : "App: uscita verso IP",
        _ => "Indirizzo o range"
    };

    /// <summary>
    /// Default applies when a rule is created in code or loaded without this field; local time, not
    /// UTC.
    /// </summary>
    public DateTime Added { get; set; } = DateTime.Now;
}
