/*
 * Builds the client's service report as one HTML string from the shop's branding, the job details,
 * the health certificate and the current inventory. The page is written in a fixed order: the
 * header and meta block, the technician's notes, an optional diff against an earlier snapshot, the
 * certificate's grade, findings and sections, and then an optional appendix with the inventory.
 * Every text value from the inputs is passed through H before it goes into the markup. The
 * appendix walks the nested inventory sections recursively through Appendix.
 */
using System.Text;
using Tormero.Core.Diff;
using Tormero.Core.Export;

namespace Tormero.Core.Reports;

/// <summary>The client-facing service report: one self-contained HTML document (print → PDF) that shows what
/// was wrong, what was done and what changed, with the shop's logo and contact details. The appendix gives
/// the whole inventory for the shop's own records.</summary>
public static class ClientReport
{
    private static string H(string s) => Exporters.Esc(s);

    /// <summary>
    /// The before argument is null when there is no earlier snapshot, and then the "What changed"
    /// block is left out.
    /// </summary>
    public static string Html(Branding brand, ClientJob job, CertificateData now, Inventory nowInv,
        (Inventory before, string label)? before)
    {
        var sb = new StringBuilder();
        // The month name comes from the current culture, so the header date follows the machine's
        // locale.
        var when = DateTime.Now.ToString("d MMMM yyyy");

        // A $$ raw string makes single braces literal, so the CSS rules stay as they are and only
        // double-brace holes are filled in.
        sb.Append($$"""
<!doctype html><html lang="en"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1">
<title>Service report{{(job.JobNumber.Length > 0 ? " " + H(job.JobNumber) : "")}} - {{H(job.Customer)}}</title>
<style>
:root{--ink:#111a20;--muted:#5a6872;--line:#d6dee4;--accent:#0b7c8f;--good:#1c7e4e;--warn:#a0630c;--bad:#c0392b}
*{box-sizing:border-box} body{margin:0;background:#fff;color:var(--ink);font:13.5px/1.5 "Segoe UI",system-ui,sans-serif}
.page{max-width:820px;margin:0 auto;padding:28px 26px 40px}
.head{display:flex;gap:18px;align-items:flex-start;border-bottom:2px solid var(--accent);padding-bottom:14px}
.head img{max-height:72px;max-width:220px;object-fit:contain}
.shop{flex:1} .shop b{font-size:18px} .shop div{color:var(--muted);font-size:12.5px;white-space:pre-line}
.doc{text-align:right} .doc h1{margin:0;font-size:20px} .doc div{color:var(--muted);font-size:12.5px}
.meta{display:grid;grid-template-columns:repeat(3,1fr);gap:10px;margin:16px 0}
.meta div{background:#f4f7f9;border-radius:8px;padding:8px 10px} .meta span{display:block;color:var(--muted);font-size:11px;text-transform:uppercase;letter-spacing:.05em}
h2{font-size:12.5px;text-transform:uppercase;letter-spacing:.06em;color:var(--accent);margin:20px 0 6px;border-bottom:1px solid var(--line);padding-bottom:3px}
.notes{white-space:pre-line} table{border-collapse:collapse;width:100%} td{padding:4px 6px;vertical-align:top;border-bottom:1px solid #eef2f5} td.k{color:var(--muted);width:32%}
.grade{display:inline-block;padding:3px 12px;border-radius:999px;color:#fff;font-weight:700} .Good{background:var(--good)} .Fair{background:var(--warn)} .Attention{background:var(--bad)}
del{color:var(--bad)} ins{color:var(--good);text-decoration:none} td.ch{width:22px;font-weight:700;text-align:center}
.sum{color:var(--muted)} .appendix td{font-size:12px} .appendix h3{font-size:12.5px;margin:12px 0 2px}
footer{margin-top:26px;color:var(--muted);font-size:11px;text-align:center}
@media print{.page{padding:0} h2{break-after:avoid} tr{break-inside:avoid} body{-webkit-print-color-adjust:exact;print-color-adjust:exact} }
</style></head><body><div class="page">
<div class="head">{{(brand.Logo.Length > 0 ? $"<img src=\"{brand.Logo}\" alt=\"\">" : "")}}
<div class="shop"><b>{{H(brand.ShopName.Length > 0 ? brand.ShopName : "Computer service")}}</b><div>{{H(brand.Contact)}}</div></div>
<div class="doc"><h1>Service report</h1><div>{{H(when)}}</div></div></div>
<div class="meta"><div><span>Customer</span>{{H(job.Customer.Length > 0 ? job.Customer : "-")}}</div>
<div><span>Job</span>{{H(job.JobNumber.Length > 0 ? job.JobNumber : "-")}}</div>
<div><span>Computer</span>{{H(now.Computer)}}</div></div>
""");

        // Notes that are only whitespace count as empty, so no heading is written without text
        // under it.
        if (job.Notes.Trim().Length > 0)
            sb.Append($"<h2>Work carried out</h2><div class=\"notes\">{H(job.Notes.Trim())}</div>");

        // This unwraps the nullable tuple, and b0.Value then gives the snapshot inventory and its
        // label.
        if (before is var b0 && b0 is not null)
        {
            var d = Tormero.Core.Diff.InventoryDiff.Compare(b0.Value.before, nowInv);
            // Volatile paths are removed before the summary and the table are written, so none of
            // them appear in the listed rows.
            d.Changes.RemoveAll(c => Tormero.Core.Diff.InventoryDiff.IsVolatile(c.Path));
            sb.Append($"<h2>What changed</h2><div class=\"sum\">Compared with the snapshot \"{H(b0.Value.label)}\" ({H(b0.Value.before.GeneratedLocal)}): {d.Changed} changed, {d.Added} added, {d.Removed} removed.</div>");
            if (d.Any)
            {
                sb.Append("<table>");
                // Only the first 150 changes are listed. For example, 180 changes give 150 rows
                // and then the line "... and 30 more".
                foreach (var c in d.Changes.Take(150))
                {
                    // Any kind other than Added or Removed is shown as old value → new value.
                    var (mark, html) = c.Kind switch
                    {
                        ChangeKind.Added   => ("+", $"<ins>{H(c.NewValue)}</ins>"),
                        ChangeKind.Removed => ("&minus;", $"<del>{H(c.OldValue)}</del>"),
                        _                  => ("~", $"<del>{H(c.OldValue)}</del> &rarr; <ins>{H(c.NewValue)}</ins>")
                    };
                    sb.Append($"<tr><td class=\"ch\">{mark}</td><td class=\"k\">{H(c.Path)}</td><td>{html}</td></tr>");
                }
                sb.Append("</table>");
                if (d.Changes.Count > 150) sb.Append($"<div class=\"sum\">... and {d.Changes.Count - 150} more.</div>");
            }
        }

        // The grade text also serves as a CSS class. Good, Fair and Attention get a coloured
        // badge, and other values get no background.
        sb.Append($"<h2>The PC now</h2><p><span class=\"grade {H(now.Overall)}\">{H(now.Overall)}</span></p><ul>");
        foreach (var f in now.Findings) sb.Append($"<li>{H(f)}</li>");
        sb.Append("</ul>");
        foreach (var sec in now.Sections)
        {
            sb.Append($"<h2>{H(sec.Title)}</h2><table>");
            // Each row is read as a key/value pair. CertSection.Add builds these pairs with a
            // trimmed value and skips blank values.
            foreach (var r in sec.Rows) sb.Append($"<tr><td class=\"k\">{H(r[0])}</td><td>{H(r[1])}</td></tr>");
            sb.Append("</table>");
        }

        if (job.IncludeInventory)
        {
            sb.Append("<h2>Appendix: full inventory</h2><div class=\"appendix\">");
            // The section titled "Extended" is left out of the appendix, and all other top-level
            // sections are rendered from depth 0.
            foreach (var s in nowInv.Sections.Where(s => s.Title != "Extended"))
                Appendix(sb, s, 0);
            sb.Append("</div>");
        }

        // This time is read separately from the header date, so the two can differ if rendering
        // runs past midnight.
        sb.Append($"<footer>Checked with TORMERO &middot; {H(DateTime.Now.ToString("yyyy-MM-dd HH:mm"))}</footer></div></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Writes one section's heading and entries, then recurses into its subsections one level
    /// deeper. Each level is indented 12px, so depth 2 gives 24px.
    /// </summary>
    private static void Appendix(StringBuilder sb, Section s, int depth)
    {
        sb.Append($"<h3 style=\"margin-left:{depth * 12}px\">{H(s.Title)}</h3>");
        // A section with no entries gets only its heading, and its subsections still follow.
        if (s.Entries.Count > 0)
        {
            sb.Append($"<table style=\"margin-left:{depth * 12}px\">");
            // An entry with a null title is a bare value, and it spans both columns in the muted
            // key style.
            foreach (var e in s.Entries)
                sb.Append(e.Title is null ? "<tr><td colspan=\"2\" class=\"k\">" + H(e.Value) + "</td></tr>"
                                          : $"<tr><td class=\"k\">{H(e.Title)}</td><td>{H(e.Value)}</td></tr>");
            sb.Append("</table>");
        }
        foreach (var c in s.Sections) Appendix(sb, c, depth + 1);
    }
}
