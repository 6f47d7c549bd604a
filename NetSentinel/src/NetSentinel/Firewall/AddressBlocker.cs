using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NetSentinel.Firewall;

/// <summary>
/// The Network tab's blocks, kept as JSON and applied as Windows Firewall rules: a remote
/// address or range (optionally one port), a domain (its resolved addresses, re-resolved on a
/// timer), a remote port, a whole program, or one program towards one address.
/// </summary>
public static class AddressBlocker
{
    /// <summary>Kind of a whole-program block: the program may reach nothing.</summary>
    public const string ApplicationKind = "application";

    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    static readonly Regex DomainName = new(@"^(?=.{1,253}$)([a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z]{2,63}$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    static readonly object Gate = new();
    static List<NetworkRule>? _rules;

    static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NetSentinel", "network-rules.json");

    public static List<NetworkRule> Load()
    {
        List<NetworkRule> rules = new();
        try
        {
            if (File.Exists(FilePath))
                rules = JsonSerializer.Deserialize<List<NetworkRule>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        { TrayNotifier.Log("network rules unreadable: " + ex.Message); }
        _rules = rules;
        return rules;
    }

    /// <summary>
    /// Blocks an address ("1.2.3.4"), a range ("1.2.3.0/24") or a domain, each optionally with
    /// ":port". An identical rule already there is returned as it is.
    /// </summary>
    public static NetworkRule AddAddress(List<NetworkRule> rules, string value)
    {
        value = value.Trim();
        var host = HostOf(value);
        NetworkRule rule;
        if (TryNetwork(host, out var network))
            rule = new NetworkRule { Kind = "address", Value = value, Addresses = [network] };
        else if (DomainName.IsMatch(host))
            rule = new NetworkRule { Kind = "domain", Value = value.ToLowerInvariant() };
        else
            throw new FormatException($"'{value}' is not an address, a range or a domain name.");
        if (value != host && PortOf(value) == 0) throw new FormatException($"'{value}' has no valid port.");
        var added = Add(rules, rule);
        // Address rules are known in full and go to the firewall now; a domain waits for its
        // addresses (ApplyOneAsync).
        if (added.Addresses.Count > 0) _ = Task.Run(() => ApplyLogged(added));
        return added;
    }

    /// <summary>Blocks one program towards one address ("out"), or that address towards the program ("in").</summary>
    public static NetworkRule AddAppAddress(List<NetworkRule> rules, string programPath, string ip, string direction)
    {
        if (string.IsNullOrWhiteSpace(programPath)) throw new ArgumentException("The connection has no program path.");
        if (!IPAddress.TryParse(ip, out var address)) throw new FormatException($"'{ip}' is not an address.");
        var added = Add(rules, new NetworkRule
        {
            Kind = "app", Program = programPath, Value = address.ToString(), Direction = direction == "in" ? "in" : "out",
            Addresses = [Single(address)],
        });
        Apply(added);
        return added;
    }

    /// <summary>Blocks everything a program sends.</summary>
    public static NetworkRule AddApplication(List<NetworkRule> rules, string programPath)
    {
        programPath = programPath.Trim().Trim('"');
        if (!Path.IsPathFullyQualified(programPath)) throw new ArgumentException($"'{programPath}' is not a full program path.");
        var added = Add(rules, new NetworkRule { Kind = ApplicationKind, Program = programPath, Value = programPath });
        Apply(added);
        return added;
    }

    /// <summary>Blocks a remote port (TCP and UDP) for every program.</summary>
    public static NetworkRule AddPortBlock(List<NetworkRule> rules, string port)
    {
        if (!int.TryParse(port.Trim(), out var number) || number is < 1 or > 65535)
            throw new FormatException($"'{port}' is not a port (1-65535).");
        var added = Add(rules, new NetworkRule { Kind = "port", Value = number.ToString() });
        Apply(added);
        return added;
    }

    /// <summary>Puts every saved rule into the firewall again (at start); failures are logged, not thrown.</summary>
    public static void ApplyAll(IReadOnlyList<NetworkRule> rules)
    {
        foreach (var rule in rules) ApplyLogged(rule);
    }

    /// <summary>Resolves a domain rule's addresses, then puts the rule into the firewall.</summary>
    public static async Task ApplyOneAsync(NetworkRule rule)
    {
        if (rule.Kind == "domain") await ResolveAsync(rule);
        await Task.Run(() => Apply(rule));
        SaveCurrent();
    }

    /// <summary>Resolves every domain again; a rule whose addresses changed is applied again.</summary>
    public static async Task RefreshDomainsAsync(List<NetworkRule> rules)
    {
        bool changed = false;
        foreach (var rule in rules.Where(r => r.Kind == "domain").ToList())
        {
            var before = string.Join(",", rule.Addresses);
            await ResolveAsync(rule);
            if (before == string.Join(",", rule.Addresses)) continue;
            changed = true;
            await Task.Run(() => ApplyLogged(rule));
        }
        if (changed) Save(rules);
    }

    public static void Remove(List<NetworkRule> rules, NetworkRule rule)
    {
        if (OperatingSystem.IsWindows()) Netsh.DeleteRule(RuleName(rule));
        rules.Remove(rule);
        Save(rules);
    }

    /// <summary>The port at the end of a key such as "1.2.3.4:443", "[::1]:443" or "host:80"; 0 when there is none.</summary>
    public static int PortOf(string key)
    {
        var colon = key.LastIndexOf(':');
        if (HostOf(key) == key || colon < 0) return 0;
        return int.TryParse(key[(colon + 1)..], out var port) && port is > 0 and <= 65535 ? port : 0;
    }

    /// <summary>
    /// The input with the chosen port attached: a Tag of "any" (or none) leaves it as typed, a
    /// port number is added as ":port" (IPv6 addresses in brackets).
    /// </summary>
    public static string WithPort(string input, object? portTag)
    {
        input = input.Trim();
        if (portTag is not string tag || tag == "any" || !int.TryParse(tag, out var port)) return input;
        var host = HostOf(input);
        return (host.Contains(':') ? $"[{host}]" : host) + ":" + port;
    }

    // The part before an optional ":port". A bare IPv6 address keeps all its colons; one in
    // brackets is unwrapped.
    static string HostOf(string key)
    {
        if (key.StartsWith('['))
        {
            var close = key.IndexOf(']');
            return close > 0 ? key[1..close] : key;
        }
        var colon = key.LastIndexOf(':');
        if (colon < 0 || key.IndexOf(':') != colon) return key;
        return key[..colon];
    }

    static bool TryNetwork(string text, out string network)
    {
        network = string.Empty;
        var slash = text.IndexOf('/');
        var addressText = slash < 0 ? text : text[..slash];
        if (!IPAddress.TryParse(addressText, out var address)) return false;
        int max = address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        int prefix = max;
        if (slash >= 0 && (!int.TryParse(text[(slash + 1)..], out prefix) || prefix < 1 || prefix > max)) return false;
        network = $"{address}/{prefix}";
        return true;
    }

    static string Single(IPAddress address) => $"{address}/{(address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128)}";

    static async Task ResolveAsync(NetworkRule rule)
    {
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(HostOf(rule.Value));
            rule.Addresses = addresses.Select(Single).Distinct().OrderBy(a => a, StringComparer.Ordinal).ToList();
        }
        catch (SocketException ex) { TrayNotifier.Log($"domain {rule.Value} not resolved: {ex.Message}"); }
    }

    static NetworkRule Add(List<NetworkRule> rules, NetworkRule rule)
    {
        var existing = rules.FirstOrDefault(r => Key(r) == Key(rule));
        if (existing is not null) return existing;
        rules.Add(rule);
        Save(rules);
        return rule;
    }

    static string Key(NetworkRule r) => $"{r.Kind}|{r.Program}|{r.Direction}|{r.Value}".ToLowerInvariant();

    /// <summary>Each rule's firewall name; the firewall rules of one block share it, so one delete lifts them all.</summary>
    static string RuleName(NetworkRule r) => "Tormero block " + (r.Kind == "app" ? $"{r.Program} {r.Direction} {r.Value}" : $"{r.Kind} {r.Value}");

    static void ApplyLogged(NetworkRule rule)
    {
        try { Apply(rule); }
        catch (InvalidOperationException ex) { TrayNotifier.Log("network block not applied: " + ex.Message); }
    }

    static void Apply(NetworkRule rule)
    {
        if (!OperatingSystem.IsWindows()) return;
        var name = RuleName(rule);
        Netsh.DeleteRule(name);
        var remote = "remoteip=" + string.Join(",", rule.Addresses);
        switch (rule.Kind)
        {
            case "app":
                Netsh.AddRule(name, rule.Direction, $"program=\"{rule.Program}\" {remote}");
                break;
            case ApplicationKind:
                Netsh.AddRule(name, "out", $"program=\"{rule.Program}\"");
                break;
            case "port":
                Netsh.AddRule(name, "out", $"protocol=tcp remoteport={rule.Value}");
                Netsh.AddRule(name, "out", $"protocol=udp remoteport={rule.Value}");
                break;
            default:
                // A domain not resolved yet has nothing to block.
                if (rule.Addresses.Count == 0) return;
                var port = PortOf(rule.Value);
                if (port > 0)
                {
                    Netsh.AddRule(name, "out", $"{remote} protocol=tcp remoteport={port}");
                    Netsh.AddRule(name, "out", $"{remote} protocol=udp remoteport={port}");
                }
                else
                {
                    Netsh.AddRule(name, "out", remote);
                    Netsh.AddRule(name, "in", remote);
                }
                break;
        }
    }

    static void SaveCurrent()
    {
        if (_rules is not null) Save(_rules);
    }

    static void Save(List<NetworkRule> rules)
    {
        lock (Gate)
        {
            _rules = rules;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(rules, Options));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { TrayNotifier.Log("network rules not saved: " + ex.Message); }
        }
    }
}
