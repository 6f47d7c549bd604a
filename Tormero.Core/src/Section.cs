using System.Text.Json.Serialization;

namespace Tormero.Core;

/// <summary>
/// One titled block of an inventory: rows of facts and, under them, child sections.
///
/// Collectors add every row they try to read; a failed query yields null, and a row whose value
/// is null is left out, so no collector has to test each value before adding it. An empty string
/// is a value (the thing exists and is blank) and keeps its row.
/// </summary>
public sealed class Section
{
    /// <summary>For the JSON reader.</summary>
    public Section() { }

    public Section(string title) => Title = title;

    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("entries")] public List<Entry> Entries { get; set; } = new();
    [JsonPropertyName("sections")] public List<Section> Sections { get; set; } = new();

    /// <summary>True when the section holds neither rows nor child sections.</summary>
    [JsonIgnore] public bool IsEmpty => Entries.Count == 0 && Sections.Count == 0;

    /// <summary>Adds a titled row; a null value leaves the row out.</summary>
    public void Add(string title, string? value)
    {
        if (value != null) Entries.Add(new Entry { Title = title, Value = value });
    }

    /// <summary>Adds a row with no title, shown across both columns (the unnamed row of a
    /// section names the thing itself, for example the product).</summary>
    public void Note(string? value)
    {
        if (value != null) Entries.Add(new Entry { Value = value });
    }

    /// <summary>Appends a child section and returns it.</summary>
    public Section Sub(string title)
    {
        var child = new Section(title);
        Sections.Add(child);
        return child;
    }
}

/// <summary>One row of a <see cref="Section"/>; a null title marks a note.</summary>
public sealed class Entry
{
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("value")] public string? Value { get; set; }
}
