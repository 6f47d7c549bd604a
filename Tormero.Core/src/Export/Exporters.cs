using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace Tormero.Core.Export;

/// <summary>
/// Writes an <see cref="Inventory"/> in each <see cref="ExportFormat"/>: the same sections, rows and
/// notes in every format, so an export says the same thing whichever file it is.
/// </summary>
public static class Exporters
{
    /// <summary>HTML-escapes text for an element body or a quoted attribute; null gives "".</summary>
    public static string Esc(string? s) => s is null ? "" : s
        .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
        .Replace("\"", "&quot;").Replace("'", "&#39;");

    /// <summary>The file extension of a format, without the dot.</summary>
    public static string Extension(ExportFormat f) => f switch
    {
        ExportFormat.Json => "json",
        ExportFormat.Xml => "xml",
        ExportFormat.Html => "html",
        _ => "txt",
    };

    /// <summary>The inventory written in <paramref name="f"/>.</summary>
    public static string Write(Inventory inv, ExportFormat f) => f switch
    {
        ExportFormat.Json => Json(inv),
        ExportFormat.Xml => Xml(inv),
        ExportFormat.Html => Html(inv),
        _ => Text(inv),
    };

    private static readonly JsonSerializerOptions JsonOut = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>The inventory's own JSON (tool, machine, generatedLocal, sections), which
    /// SnapshotStore.Import reads back.</summary>
    public static string Json(Inventory inv) => JsonSerializer.Serialize(inv, JsonOut);

    /// <summary>The same model as the JSON: &lt;inventory&gt; holding &lt;section title&gt;s of
    /// &lt;entry title&gt;value&lt;/entry&gt; rows (a note has no title) and nested sections.</summary>
    public static string Xml(Inventory inv)
    {
        static XElement Sec(Section s) => new("section", new XAttribute("title", s.Title),
            s.Entries.Select(e => new XElement("entry", e.Title is null ? null : new XAttribute("title", e.Title), e.Value)),
            s.Sections.Select(Sec));
        return new XElement("inventory",
            new XAttribute("tool", inv.Tool), new XAttribute("machine", inv.Machine),
            new XAttribute("generatedLocal", inv.GeneratedLocal), inv.Sections.Select(Sec)).ToString();
    }

    /// <summary>Plain text: each section under its title, rows as aligned "title  value" pairs,
    /// a note on a line of its own, child sections indented.</summary>
    public static string Text(Inventory inv)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"{inv.Tool} inventory of {inv.Machine}, {inv.GeneratedLocal}");
        void Sec(Section s, string pad)
        {
            sb.AppendLine().AppendLine(pad + s.Title);
            if (pad.Length == 0) sb.AppendLine(new string('=', s.Title.Length));
            int w = s.Entries.Where(e => e.Title != null).Select(e => e.Title!.Length).DefaultIfEmpty(0).Max();
            foreach (var e in s.Entries)
                sb.AppendLine(pad + "  " + (e.Title is null ? e.Value : e.Title.PadRight(w) + "  " + e.Value));
            foreach (var c in s.Sections) Sec(c, pad + "  ");
        }
        foreach (var s in inv.Sections) Sec(s, "");
        return sb.ToString();
    }

    /// <summary>One self-contained HTML page, every text escaped.</summary>
    public static string Html(Inventory inv)
    {
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\">")
          .Append($"<title>{Esc(inv.Tool)} - {Esc(inv.Machine)}</title><style>")
          .Append("body{font:13.5px/1.5 \"Segoe UI\",system-ui,sans-serif;color:#111a20;max-width:900px;margin:0 auto;padding:24px}")
          .Append("h2{font-size:15px;color:#0b7c8f;border-bottom:1px solid #d6dee4;margin:20px 0 6px} h3{font-size:13.5px;margin:12px 0 4px}")
          .Append("table{border-collapse:collapse;width:100%} td{padding:3px 6px;vertical-align:top;border-bottom:1px solid #eef2f5} td.k{color:#5a6872;width:32%}")
          .Append("</style></head><body>")
          .Append($"<h1>{Esc(inv.Machine)}</h1><div>{Esc(inv.Tool)} &middot; {Esc(inv.GeneratedLocal)}</div>");
        void Sec(Section s, int depth)
        {
            var h = depth == 0 ? "h2" : "h3";
            sb.Append($"<{h} style=\"margin-left:{depth * 14}px\">{Esc(s.Title)}</{h}>");
            if (s.Entries.Count > 0)
            {
                sb.Append($"<table style=\"margin-left:{depth * 14}px\">");
                foreach (var e in s.Entries)
                    sb.Append(e.Title is null ? $"<tr><td colspan=\"2\">{Esc(e.Value)}</td></tr>"
                                              : $"<tr><td class=\"k\">{Esc(e.Title)}</td><td>{Esc(e.Value)}</td></tr>");
                sb.Append("</table>");
            }
            foreach (var c in s.Sections) Sec(c, depth + 1);
        }
        foreach (var s in inv.Sections) Sec(s, 0);
        return sb.Append("</body></html>").ToString();
    }
}
