/*
 * Checks how a Section stores its rows: Note adds an untitled row, Add leaves the row out for a
 * null value but keeps an empty one, and Sub nests a section. It then checks that an inventory
 * round-trips through JSON, written in camelCase and read back by a case-insensitive reader.
 */
using System.Text.Json;
using Tormero.Core;

namespace Tormero.Tests.Core;

public class SectionTests
{
    [Fact]
    public void Rows_follow_the_null_and_empty_rules_and_round_trip_as_json()
    {
        var s = new Section("Storage");
        s.Note("Samsung SSD");          // untitled row
        s.Add("Serial", null);         // failed query: row left out
        s.Add("Label", "");            // blank but present: row kept
        s.Sub("Partitions").Add("C:", "100 GB");

        // Only the note and "Label" remain, and "Partitions" is a subsection rather than an entry.
        Assert.Equal([null, "Label"], s.Entries.Select(e => e.Title));
        Assert.Equal("", s.Entries[1].Value);
        Assert.False(s.IsEmpty);
        Assert.True(new Section("x").IsEmpty);

        var inv = new Inventory { Machine = "PC", Sections = { s } };
        string json = JsonSerializer.Serialize(inv);
        // Property names are written in camelCase.
        Assert.Contains("\"title\":\"Storage\"", json);
        // Case-insensitive readers (snapshots, fleet) also take PascalCase.
        var back = JsonSerializer.Deserialize<Inventory>(json.Replace("\"sections\"", "\"Sections\""),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        Assert.Equal("100 GB", back.Sections[0].Sections[0].Entries[0].Value);
        Assert.Null(back.Sections[0].Entries[0].Title);
    }
}
