using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace Tormero.Core.Localization;

/// <summary>
/// The language TORMERO speaks. English is the source text; each other language is a catalog
/// (English -> translation) shipped inside Core as a data file, Localization/&lt;tag&gt;.json. Text
/// with no entry stays English.
/// </summary>
public static class L10n
{
    private const string Prefix = "Tormero.Core.Localization.";

    /// <summary>The language in use, as its tag; "en" is English.</summary>
    public static string Current { get; private set; } = "en";

    /// <summary>True when the language in use is written right to left.</summary>
    public static bool RightToLeft { get; private set; }

    /// <summary>English -> translation for the language in use; empty for English.</summary>
    public static IReadOnlyDictionary<string, string> Catalog { get; private set; } = new Dictionary<string, string>();

    /// <summary>The translation of <paramref name="english"/>, or the English itself.</summary>
    public static string T(string english) => Catalog.TryGetValue(english, out var t) ? t : english;

    /// <summary>English, then each shipped catalog, by its name in its own language.</summary>
    public static IReadOnlyList<(string Tag, string Name)> Languages { get; } =
        new[] { ("en", "English") }.Concat(Assembly.GetExecutingAssembly().GetManifestResourceNames()
            .Where(n => n.StartsWith(Prefix, StringComparison.Ordinal) && n.EndsWith(".json", StringComparison.Ordinal))
            .Select(n => n[Prefix.Length..^5]).Order(StringComparer.Ordinal)
            .Select(tag => (tag, CultureInfo.GetCultureInfo(tag).NativeName))).ToList();

    /// <summary>The shipped language a setting names: "auto" (or nothing) is the Windows display
    /// language; a regional tag falls back to its language ("ar-SA" -> "ar"); anything not shipped
    /// is English.</summary>
    public static string Resolve(string? tag)
    {
        if (string.IsNullOrWhiteSpace(tag) || tag.Equals("auto", StringComparison.OrdinalIgnoreCase))
            tag = CultureInfo.CurrentUICulture.Name;
        foreach (var t in new[] { tag, tag.Split('-')[0] })
            foreach (var (known, _) in Languages)
                if (known.Equals(t, StringComparison.OrdinalIgnoreCase)) return known;
        return "en";
    }

    /// <summary>Switches to the language a setting names (see <see cref="Resolve"/>): its catalog,
    /// and its reading direction.</summary>
    public static void Use(string? tag)
    {
        var lang = Resolve(tag);
        var catalog = new Dictionary<string, string>();
        if (lang != "en")
        {
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(Prefix + lang + ".json")!;
            catalog = JsonSerializer.Deserialize<Dictionary<string, string>>(s) ?? catalog;
        }
        Catalog = catalog;
        RightToLeft = CultureInfo.GetCultureInfo(lang).TextInfo.IsRightToLeft;
        Current = lang;
    }
}
