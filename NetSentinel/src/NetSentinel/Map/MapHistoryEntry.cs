namespace NetSentinel.Map;

// Stored form of a map event in the history file.
public sealed record MapHistoryEntry(
    DateTime Time,
    string App,
    string Ip,
    int Port,
    string Country,
    string Iso,
    bool Inbound);
