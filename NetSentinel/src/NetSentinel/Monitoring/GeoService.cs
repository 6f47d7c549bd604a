using System.IO;
using System.Net;

namespace NetSentinel.Monitoring;

/// <summary>
/// Where an address is, held locally.
///
/// The tool exists to watch this machine without talking to anyone else, so
/// addresses are located against a database on disk rather than by asking a
/// service about each one.
///
/// The database is GeoLite2 at country level; a city is never claimed.
/// </summary>
public static class GeoService
{
    // The reader is opened once for the life of the process.
    private static readonly Lazy<MmdbReader?> Reader = new(Load);

    /// <summary>
    /// Reading this opens the database on first use, with the disk access that brings.
    /// </summary>
    public static bool Available => Reader.Value is not null;

    /// <summary>
    /// null when no database is loaded or when it has nothing for the address.
    /// </summary>
    public static GeoCountry? Lookup(IPAddress address) => Reader.Value?.Lookup(address);

    private static MmdbReader? Load()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Data", "GeoLite2-Country.mmdb");

            // A missing file is not an error and writes no log entry; only a file that fails to
            // open is logged.
            return File.Exists(path) ? MmdbReader.Open(path) : null;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Without the database lookups simply return nothing; the log
            // says why.
            TrayNotifier.Log($"GeoLite2 not loaded: {e.Message}");

            return null;
        }
    }
}
