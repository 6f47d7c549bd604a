namespace NetSentinel.Map;

/// <summary>
/// The text for a country, the centre of its largest ring and that ring's extent.
/// </summary>
public readonly record struct CountryLabel(
    string Name,
    double Lon,
    double Lat,
    double LonSpan,
    double LatSpan);
