using System.IO;
using System.Text.Json;
using NetSentinel.Models;

namespace NetSentinel.Firewall;

/// <summary>
/// The per-program block rules, kept as JSON so they can be applied again when the engine
/// opens. A missing or unreadable file gives no rules.
/// </summary>
public sealed class RuleStore
{
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NetSentinel", "rules.json");

    public List<AppRule> Load()
    {
        try
        {
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<List<AppRule>>(File.ReadAllText(_path)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        { TrayNotifier.Log("program rules unreadable: " + ex.Message); }
        return new();
    }

    public void Save(IEnumerable<AppRule> rules)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(rules.ToList(), Options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { TrayNotifier.Log("program rules not saved: " + ex.Message); }
    }
}
