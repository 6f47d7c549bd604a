namespace Tormero.Core.Reports;

/// <summary>
/// Job details shown in the client-ready report's header.
/// </summary>
public sealed record ClientJob(string Customer, string JobNumber, string Notes, string BeforeSnapshot, bool IncludeInventory);
