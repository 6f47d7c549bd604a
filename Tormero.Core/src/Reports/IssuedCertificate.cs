using System.Text.Json.Serialization;

namespace Tormero.Core.Reports;

/// <summary>Health certificate, render-ready: grades and labels are stored as text, so a saved copy
/// reads the same way wherever it is opened.</summary>
public sealed class CertificateData
{
    /// <summary>
    /// Every property has a non-null default, so a certificate whose JSON leaves out a field still
    /// renders.
    /// </summary>
    [JsonPropertyName("version")] public int Version { get; set; } = 1;
    [JsonPropertyName("computer")] public string Computer { get; set; } = "";
    /// <summary>
    /// Overall doubles as a CSS class name in the report, so its text has to match one of the grade
    /// classes.
    /// </summary>
    [JsonPropertyName("overall")] public string Overall { get; set; } = "Good";
    [JsonPropertyName("findings")] public List<string> Findings { get; set; } = new();
    [JsonPropertyName("sections")] public List<CertSection> Sections { get; set; } = new();
    [JsonPropertyName("note")] public string Note { get; set; } = "";
    [JsonPropertyName("checked")] public string Checked { get; set; } = "";
}

public sealed class CertSection
{
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("rows")] public List<string[]> Rows { get; set; } = new();

    /// <summary>
    /// Blank or whitespace-only values are skipped, so empty fields never produce rows. Returns
    /// this so calls can be chained.
    /// </summary>
    public CertSection Add(string k, string v)
    {
        if (!string.IsNullOrWhiteSpace(v)) Rows.Add(new[] { k, v.Trim() });
        return this;
    }
}

/// <summary>One issued certificate.</summary>
public sealed record IssuedCertificate(
    string Id,
    string Url,
    string IssuedUtc,
    string Issuer,
    CertificateData Data,
    bool Withdrawn = false);
