using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NetSentinel.Monitoring;

/// <summary>
/// One of this machine's interfaces on its own network.
/// </summary>
public sealed record LanInterface(string Name, IPAddress Address, IPAddress Mask, string Mac)
{
    /// <summary>
    /// The display shows the interface name, for example in a list box.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// A machine on your own network, with the last time it gave any sign and
/// whether it counts as online.
/// </summary>
public sealed record LanDevice(
    string Ip,
    string Mac,
    string Name,
    string Kind,
    string System,
    string Description,
    DateTime LastSeen,
    bool Online,
    string Evidence)
{
    /// <summary>
    /// Kind and Evidence are looked up as localization keys with a prefix, e.g. Kind "Printer"
    /// becomes the key "Kind_Printer", so new values need a matching entry.
    /// </summary>
    public string KindLabel => Localization.T("Kind_" + Kind);
    public string EvidenceText => Localization.T("Evidence_" + Evidence);
}
