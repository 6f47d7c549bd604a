/*
 * Turns a sensor chip plus the board's manufacturer and product strings into a BoardProfile.
 * Resolve reduces the manufacturer to a vendor name and reads the embedded table, which is loaded
 * once and shared by every call. The table maps the chip to a function and the product to a model,
 * then picks the config matching function, vendor and model. Any miss along that path falls back
 * to chip defaults with vendor conventions layered on top.
 */
using System.Text.Json;

namespace Tormero.Core.Kernel;

/// <summary>Resolves a board into its BoardProfile. The per-board tables live in the embedded BoardSensorTables.json: <c>chipFunction</c> maps each chip to its function,
/// <c>identify</c> maps product strings to board models, and <c>configs</c> holds the (fn + manufacturer + models) entries whose input tuples are
/// voltages [pin, name, Ri, Rf, Vf], temperatures [pin, name] and fans [pin, name].</summary>
public static class BoardTables
{
    /// <summary>
    /// The Lazy runs Load at most once, and a null result is kept as well. A missing or unreadable
    /// table is therefore never retried, and every board resolves to defaults.
    /// </summary>
    private static readonly Lazy<Table?> s_table = new(() => Load());

    private static Table? Load()
    {
        try
        {
            using var s = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Tormero.Core.Kernel.BoardSensorTables.json");
            // A missing resource yields null, and so does any exception while parsing, because the
            // catch below swallows it.
            return s is null ? null : JsonSerializer.Deserialize<Table>(s);
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns null only for a blank string. Recognised prefixes collapse to one spelling, so
    /// "Micro-Star International" and "MSI" both become "MSI". Unrecognised names come back trimmed
    /// as they are, so they match only configs whose manufacturer is that exact, case-sensitive
    /// string.
    /// </summary>
    private static string? Vendor(string manufacturer)
    {
        if (string.IsNullOrWhiteSpace(manufacturer)) return null;
        string m = manufacturer.Trim();
        if (m.StartsWith("ASUS", StringComparison.OrdinalIgnoreCase)) return "ASUS";
        if (m.StartsWith("ASRock", StringComparison.OrdinalIgnoreCase)) return "ASRock";
        if (m.StartsWith("Gigabyte", StringComparison.OrdinalIgnoreCase) || m.StartsWith("Giga-Byte", StringComparison.OrdinalIgnoreCase)) return "Gigabyte";
        if (m.StartsWith("Micro-Star", StringComparison.OrdinalIgnoreCase) || m.StartsWith("MSI", StringComparison.OrdinalIgnoreCase)) return "MSI";
        if (m.StartsWith("EVGA", StringComparison.OrdinalIgnoreCase)) return "EVGA";
        if (m.StartsWith("Biostar", StringComparison.OrdinalIgnoreCase)) return "Biostar";
        if (m.StartsWith("Shuttle", StringComparison.OrdinalIgnoreCase)) return "Shuttle";
        if (m.StartsWith("Supermicro", StringComparison.OrdinalIgnoreCase)) return "Supermicro";
        if (m.StartsWith("DFI", StringComparison.OrdinalIgnoreCase)) return "DFI";
        // Elitegroup is matched anywhere in the string, ECS only at the start.
        if (m.StartsWith("ECS", StringComparison.OrdinalIgnoreCase) || m.Contains("Elitegroup", StringComparison.OrdinalIgnoreCase)) return "ECS";
        return m;
    }

    /// <summary>The board's profile — from the matched table when the board's model is in it, else vendor conventions over the chip's own defaults.</summary>
    public static BoardProfile Resolve(string chip, bool ite, string manufacturer, string product)
    {
        string? vendor = Vendor(manufacturer);
        Table? t = s_table.Value;
        // The chip name must equal a chipFunction key exactly, since the dictionary uses the
        // default case-sensitive comparer.
        if (t is not null && vendor is not null && t.chipFunction.TryGetValue(chip, out string? fn))
        {
            string? model = null;
            if (!string.IsNullOrWhiteSpace(product))
            {
                string p = product.Trim();
                // Rules are tried in list order and the first hit sets the model. An unknown match
                // kind never matches.
                foreach (IdentRule r in t.identify)
                    if (r.match switch
                    {
                        "Equals" => p.Equals(r.name, StringComparison.OrdinalIgnoreCase),
                        "StartsWith" => p.StartsWith(r.name, StringComparison.OrdinalIgnoreCase),
                        "Contains" => p.Contains(r.name, StringComparison.OrdinalIgnoreCase),
                        _ => false,
                    })
                    { model = r.model; break; }
            }
            if (model is not null)
            {
                // The function, vendor and model are all compared case-sensitively. If no config
                // exists for the first matched model, later rules are not tried and the code falls
                // through to defaults.
                Config? c = t.configs.FirstOrDefault(c => c.fn == fn && c.manufacturer == vendor && c.models.Contains(model));
                if (c is not null) return FromConfig(c, $"board table: {product}");
            }
        }
        // Boards the tables do not name: the chip's default inputs, plus the rails and sensors of each vendor's usual design.
        bool hasConvention = vendor is "ASUS" or "MSI" or "Gigabyte";
        var profile = new BoardProfile { Source = hasConvention ? $"{vendor} convention" : "chip defaults (board not in the tables)" };
        if (ite)
        {
            // With ri 0 a rail reads raw, because the factor is 1 + 0/1. With ri 5 a 2.0 V reading
            // on +12V gives 2.0 × 6 = 12.0 V.
            Add(profile, 0, "VCORE", 0.0, 1.0); Add(profile, 7, "3VSB", 1.0, 1.0); Add(profile, 8, "VBAT", 1.0, 1.0);
            if (vendor == "Gigabyte")
            {
                Add(profile, 1, "+3.3V", 0.65, 1.0); Add(profile, 2, "+12V", 5.0, 1.0); Add(profile, 3, "+5V", 1.5, 1.0); Add(profile, 4, "CPU SoC", 0.0, 1.0); Add(profile, 6, "DIMM", 0.0, 1.0);
                profile.Temperatures[0] = "Motherboard"; profile.Temperatures[1] = "Chipset"; profile.Temperatures[2] = "CPU socket";
            }
        }
        else
        {
            // Non-ITE defaults. Under the ASUS/MSI convention, +5V with ri 4 turns 1.25 V into 5.0
            // V, and +12V with ri 11 turns 1.0 V into 12.0 V.
            Add(profile, 0, "VCORE", 0.0, 1.0); Add(profile, 2, "AVCC", 1.0, 1.0); Add(profile, 3, "+3.3V", 1.0, 1.0); Add(profile, 7, "3VSB", 1.0, 1.0); Add(profile, 8, "VBAT", 1.0, 1.0);
            if (vendor is "ASUS" or "MSI")
            {
                // +5V and +12V through their dividers, VTT without one
                Add(profile, 1, "+5V", 4.0, 1.0); Add(profile, 4, "+12V", 11.0, 1.0); Add(profile, 9, "CPU termination (VTT)", 0.0, 1.0);
                if (vendor == "MSI") Add(profile, 13, "DIMM", 1.0, 1.0);
            }
        }
        return profile;
    }

    /// <summary>
    /// Vf is always 0 here, so Apply reduces to raw × (1 + ri/rf). A later Add on the same pin
    /// replaces the earlier rail.
    /// </summary>
    private static void Add(BoardProfile p, int i, string name, double ri, double rf) => p.Voltages[i] = new BoardProfile.Rail(i, name, ri, rf, 0.0);

    /// <summary>
    /// Tuples are read by position. A short tuple or a value of the wrong JSON kind throws, and
    /// Resolve does not catch it. When a pin repeats, the last tuple wins.
    /// </summary>
    private static BoardProfile FromConfig(Config c, string source)
    {
        var p = new BoardProfile { Source = source };
        foreach (JsonElement[] t in c.v)
            p.Voltages[t[0].GetInt32()] = new BoardProfile.Rail(t[0].GetInt32(), t[1].GetString() ?? "", t[2].GetDouble(), t[3].GetDouble(), t[4].GetDouble());
        foreach (JsonElement[] t in c.t) p.Temperatures[t[0].GetInt32()] = t[1].GetString() ?? "";
        foreach (JsonElement[] t in c.f) p.Fans[t[0].GetInt32()] = t[1].GetString() ?? "";
        return p;
    }

    /// <summary>
    /// The lowercase property names are the JSON keys, because System.Text.Json matches names
    /// case-sensitively by default.
    /// </summary>
    private sealed class Table
    {
        public Dictionary<string, string> chipFunction { get; set; } = new();
        public List<IdentRule> identify { get; set; } = new();
        public List<Config> configs { get; set; } = new();
    }
    private sealed class IdentRule { public string match { get; set; } = ""; public string name { get; set; } = ""; public string model { get; set; } = ""; }
    private sealed class Config
    {
        public string fn { get; set; } = "";
        public string manufacturer { get; set; } = "";
        public List<string> models { get; set; } = new();
        /// <summary>
        /// The v tuples are [pin, name, Ri, Rf, Vf]; the t and f tuples are [pin, name].
        /// </summary>
        public List<JsonElement[]> v { get; set; } = new();
        public List<JsonElement[]> t { get; set; } = new();
        public List<JsonElement[]> f { get; set; } = new();
    }
}
