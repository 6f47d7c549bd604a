namespace Tormero.Core.Export;

/// <summary>The on-disk formats a report can be written in.</summary>
public enum ExportFormat
{
    /// <summary>JSON, round-trippable. For a ticket, a script, or another tool.</summary>
    Json,
    /// <summary>XML, the same model as the JSON. For a monitoring or asset system that wants XML.</summary>
    Xml,
    /// <summary>Plain aligned text, for the person who reads it.</summary>
    Text,
    /// <summary>One self-contained HTML page.</summary>
    Html,
}
