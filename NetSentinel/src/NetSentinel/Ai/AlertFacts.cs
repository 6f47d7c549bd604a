namespace NetSentinel.Ai;

/// <summary>
/// Everything the AI is allowed to know about one alert: nothing more. It is built from data the
/// monitor already has.
/// </summary>
public sealed record AlertFacts(
    string Time,
    string Process,
    string? ProcessPath,
    string Event,
    string? Protocol,
    string? RemoteAddress,
    int? RemotePort,
    string? RemoteCountry,
    bool Signed,
    string? Publisher,
    bool SuspiciousLocation,
    bool Blocked,
    IReadOnlyList<string> OpenConnections,
    int SimilarAlertsLastHour);
