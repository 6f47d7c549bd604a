using System.Text;
using ClosedXML.Excel;

namespace Tormero.Core.Fleet;

/// <summary>
/// The fleet as tables for an asset register: one row per machine, one row per hardware change,
/// written as an Excel workbook or as CSV.
/// </summary>
public static class FleetExport
{
    /// <summary>The fact keys of <see cref="FleetConsole.Facts"/>, in column order.</summary>
    private static readonly string[] FactKeys = ["Windows", "Board", "CPU", "RAM", "GPU", "Drives", "BIOS"];

    public static readonly string[] AssetColumns =
    [
        "Name", "Address", "Machine", "Online", "Last seen (UTC)", "TORMERO", "Licence", "Driver",
        .. FactKeys, "Over a limit", "Changes (7 days)", "Inventory (UTC)", "Added (UTC)",
    ];

    public static readonly string[] ChangeColumns = ["When (UTC)", "Machine", "Change", "What", "Before", "After"];

    /// <summary>One row per machine, in <see cref="AssetColumns"/> order.</summary>
    public static List<string[]> AssetRows(IEnumerable<FleetMachine> machines) => machines.Select(m => new[]
    {
        m.Name, m.Url, m.Machine ?? "", m.Online ? "yes" : "no", m.LastSeenUtc ?? "", m.Version ?? "",
        m.Licence ?? "", m.Driver ? "yes" : "no",
    }.Concat(FactKeys.Select(k => m.Facts.GetValueOrDefault(k, "")))
     .Concat([m.OverLimit.ToString(), m.ChangesLast7Days.ToString(), m.InventoryUtc ?? "", m.AddedUtc]).ToArray()).ToList();

    /// <summary>Every change recorded since <paramref name="fromUtc"/> on every machine, oldest
    /// first, in <see cref="ChangeColumns"/> order.</summary>
    public static List<string[]> ChangeRows(FleetConsole console, DateTime fromUtc) =>
        console.Machines()
            .SelectMany(m => console.Changes(m.Id, fromUtc).Select(c => new[]
            {
                c.Utc, m.Name.Length > 0 ? m.Name : m.Machine ?? m.Url, c.Kind, c.Path, c.Old ?? "", c.New ?? "",
            }))
            .OrderBy(r => r[0], StringComparer.Ordinal).ToList();

    /// <summary>A workbook with one sheet per table, its header row bold and frozen.</summary>
    public static byte[] Xlsx(params (string Sheet, string[] Columns, List<string[]> Rows)[] sheets)
    {
        using var wb = new XLWorkbook();
        foreach (var (name, cols, rows) in sheets)
        {
            var ws = wb.AddWorksheet(name);
            for (int c = 0; c < cols.Length; c++) ws.Cell(1, c + 1).Value = cols[c];
            for (int r = 0; r < rows.Count; r++)
                for (int c = 0; c < rows[r].Length; c++) ws.Cell(r + 2, c + 1).Value = rows[r][c];
            ws.Row(1).Style.Font.Bold = true;
            ws.SheetView.FreezeRows(1);
        }
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }

    /// <summary>CSV with a header row; a field holding a comma, a quote or a line break is quoted.</summary>
    public static string Csv(string[] columns, List<string[]> rows)
    {
        static string F(string s) => s.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        var sb = new StringBuilder();
        foreach (var row in rows.Prepend(columns)) sb.Append(string.Join(",", row.Select(F))).Append("\r\n");
        return sb.ToString();
    }
}
