/*
 * Tests single inventories and the features built on them: exporting to each format, saving and
 * comparing snapshots, deciding which paths are volatile, the client report, QR codes and language
 * switching. TempDir and Sample are shared helpers, and FleetTests imports them statically. Sample
 * builds a fixed three-section inventory whose CPU name, RAM total, uptime and module count can
 * each be changed, so two calls with different arguments give a known diff.
 */
using System.Xml.Linq;
using Tormero.Core;
using Tormero.Core.Diff;
using Tormero.Core.Export;
using Tormero.Core.Localization;
using Tormero.Core.Reports;
using Tormero.Core.Web;

namespace Tormero.Tests.Core;

public class ReportTests
{
    /// <summary>
    /// Each call creates a new, uniquely named folder, so no two tests share a store.
    /// </summary>
    internal static string TempDir() => Directory.CreateTempSubdirectory("tormero-").FullName;

    /// <summary>A small inventory shaped like the collectors' (the OS note, a CPU by name, RAM).</summary>
    internal static Inventory Sample(string cpu = "Ryzen 5", string ram = "16 GB", string uptime = "1 h", int dimms = 2)
    {
        var inv = new Inventory { Machine = "PC-7", GeneratedLocal = "2025-01-01 10:00:00" };
        var os = new Section("Operating System");
        // Note adds a row with no title, ahead of the titled rows.
        os.Note("Windows 11 Pro"); os.Add("Version", "23H2"); os.Add("Uptime", uptime);
        var c = new Section("CPU");
        // The CPU is a subsection titled by its name, so renaming the CPU changes the path of
        // every row under it.
        var chip = c.Sub(cpu); chip.Add("Cores", "8"); chip.Add("Threads", "16");
        var r = new Section("RAM");
        r.Add("Total physical", ram);
        // Each module gets its own subsection, and every one of them is titled "DIMM".
        for (int i = 0; i < dimms; i++) r.Sub("DIMM").Add("Size", "8 GB");
        // The sections come in the order OS, CPU, RAM, so index 1 is the CPU in the tests below.
        inv.Sections.AddRange([os, c, r]);
        return inv;
    }

    [Fact]
    public void An_inventory_exports_to_each_format_with_its_extension_and_escaped_html()
    {
        var inv = Sample(cpu: "Intel <Core> i7 & co");
        // The extensions follow the order in which ExportFormat declares its values.
        Assert.Equal(["json", "xml", "txt", "html"], Enum.GetValues<ExportFormat>().Select(Exporters.Extension));
        // The JSON export imports back as a snapshot.
        var store = new SnapshotStore(TempDir());
        // Import takes the exported JSON text and returns the name that Load accepts.
        var name = store.Import(Exporters.Write(inv, ExportFormat.Json), "");
        // Sections[1].Sections[0] is the CPU subsection, and its title keeps the angle brackets
        // and the ampersand unescaped.
        Assert.Equal("Intel <Core> i7 & co", store.Load(name).Sections[1].Sections[0].Title);
        var xml = XElement.Parse(Exporters.Write(inv, ExportFormat.Xml));
        // In the XML, the second section's subsection ends with the Threads entry, whose value is
        // 16.
        Assert.Equal("16", xml.Elements("section").ElementAt(1).Element("section")!.Elements("entry").Last().Value);
        // ReplaceLineEndings makes the check hold with CRLF output too, and the subsection's
        // entries are indented with their titles padded.
        Assert.Contains("\n    Cores    8\n", Exporters.Write(inv, ExportFormat.Text).ReplaceLineEndings("\n"));
        var html = Exporters.Write(inv, ExportFormat.Html);
        Assert.Contains("Intel &lt;Core&gt; i7 &amp; co", html);
        Assert.DoesNotContain("<Core>", html);
    }

    [Fact]
    public void Two_snapshots_compare_with_their_changes_listed()
    {
        var store = new SnapshotStore(TempDir());
        var a = store.Save(Sample(), "before");
        // Compared with the first snapshot, this one has a different CPU, 32 GB of RAM and one
        // module instead of two.
        var b = store.Save(Sample(cpu: "Ryzen 7", ram: "32 GB", dimms: 1), "after");
        var d = InventoryDiff.Compare(store.Load(a), store.Load(b));
        Assert.Contains(new Change(ChangeKind.Changed, "RAM / Total physical", "16 GB", "32 GB"), d.Changes);
        // A renamed CPU shows as removed and added rows, not as changed ones, because the name is
        // part of each path.
        Assert.Contains(new Change(ChangeKind.Removed, "CPU / Ryzen 5 / Cores", "8", null), d.Changes);
        Assert.Contains(new Change(ChangeKind.Added, "CPU / Ryzen 7 / Threads", null, "16"), d.Changes);
        // Of two alike modules, the one that went is one removal.
        Assert.Single(d.Changes, c => c.Path == "RAM / DIMM / Size");
        Assert.Equal((1, 2, 3), (d.Changed, d.Added, d.Removed));
    }

    [Fact]
    public void Readings_and_counters_are_volatile_hardware_is_not()
    {
        // Uptime, live readings and cache figures change between scans on their own, so they count
        // as volatile, while hardware facts do not.
        Assert.True(InventoryDiff.IsVolatile("Operating System / Uptime"));
        Assert.True(InventoryDiff.IsVolatile("Graphics / RTX 4070 / Live readings / Hot spot"));
        Assert.True(InventoryDiff.IsVolatile("Memory / Buffers / cache"));
        Assert.False(InventoryDiff.IsVolatile("RAM / Total physical"));
        Assert.False(InventoryDiff.IsVolatile("CPU / Family / model / stepping"));
    }

    [Fact]
    public void Snapshots_refuse_what_is_not_a_tormero_inventory()
    {
        var store = new SnapshotStore(TempDir());
        // A document from another tool is refused, as is a TORMERO document with no sections.
        Assert.Throws<InvalidDataException>(() => store.Import("""{"tool":"Other","sections":[{"title":"CPU"}]}""", ""));
        Assert.Throws<InvalidDataException>(() => store.Import("""{"tool":"TORMERO","sections":[]}""", ""));
        // A name that was never saved throws FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => store.Load("20250101-100000.json"));
    }

    [Fact]
    public void The_client_report_lists_what_changed_without_the_readings()
    {
        // The current inventory differs from the intake in RAM and in uptime, but uptime is
        // volatile, so the report counts only 1 change.
        var html = ClientReport.Html(new Branding(), new ClientJob("Ann <A>", "J-1", "Fans cleaned", "", true),
            new CertificateData { Computer = "PC-7" }, Sample(ram: "32 GB", uptime: "9 h"), (Sample(), "intake"));
        Assert.Contains("1 changed, 0 added, 0 removed", html);
        Assert.Contains("RAM / Total physical", html);
        Assert.DoesNotContain("Operating System / Uptime", html);
        // The customer name is HTML-escaped in the report.
        Assert.Contains("Ann &lt;A&gt;", html);
    }

    [Fact]
    public void A_qr_code_is_inline_svg_of_the_size_asked()
    {
        var svg = QrCode.Svg("https://certs.example/c/ABC123", 132);
        Assert.StartsWith("<svg", svg);
        Assert.Contains("width=\"132\"", svg);
        // A one-character difference in the text gives a different SVG.
        Assert.NotEqual(svg, QrCode.Svg("https://certs.example/c/ABC124", 132));
    }

    [Fact]
    public void Switching_language_changes_catalog_direction_and_page()
    {
        // L10n is static and shared, so the finally block puts English back for the other tests.
        try
        {
            Assert.Contains(L10n.Languages, l => l.Tag == "ar");
            // A regional tag falls back to its language, so "ar-EG" is used as "ar".
            L10n.Use("ar-EG");
            Assert.Equal(("ar", true), (L10n.Current, L10n.RightToLeft));
            Assert.NotEqual("Settings", L10n.T("Settings"));
            // A text with no translation is returned unchanged.
            Assert.Equal("No such text", L10n.T("No such text"));
            var page = DashboardPage.Localized();
            Assert.Contains("<html lang=\"ar\" dir=\"rtl\">", page);
            Assert.Contains("<script>window.__I18N={", page);
            // An unknown language falls back to English with an empty catalog and left-to-right
            // layout.
            L10n.Use("xx");
            Assert.Equal(("en", false, 0), (L10n.Current, L10n.RightToLeft, L10n.Catalog.Count));
        }
        finally { L10n.Use("en"); }
    }
}
