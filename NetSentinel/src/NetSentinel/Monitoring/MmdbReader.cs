using System.IO;
using System.Net;
using MaxMind.Db;

namespace NetSentinel.Monitoring;

/// <summary>
/// A GeoLite2-style country database on disk, read with the MaxMind DB reader. Only the country
/// (ISO code and English name) is taken from each record.
/// </summary>
public sealed class MmdbReader
{
    private readonly Reader _reader;

    private MmdbReader(Reader reader) => _reader = reader;

    /// <summary>Opens the database; a file that is not a MaxMind database throws InvalidDataException.</summary>
    public static MmdbReader Open(string path)
    {
        try { return new MmdbReader(new Reader(path, FileAccessMode.Memory)); }
        catch (InvalidDatabaseException e) { throw new InvalidDataException(e.Message, e); }
    }

    /// <summary>The country of the address, or null when the database has none for it.</summary>
    public GeoCountry? Lookup(IPAddress address)
    {
        Dictionary<string, object>? record;
        try { record = _reader.Find<Dictionary<string, object>>(address); }
        catch (InvalidDatabaseException) { return null; }
        // City databases carry "country" too; "registered_country" covers addresses, such as
        // anycast ranges, that only have the registrant's country.
        if (record is null) return null;
        var country = (record.GetValueOrDefault("country") ?? record.GetValueOrDefault("registered_country")) as Dictionary<string, object>;
        if (country?.GetValueOrDefault("iso_code") is not string iso) return null;
        var name = (country.GetValueOrDefault("names") as Dictionary<string, object>)?.GetValueOrDefault("en") as string;
        return new GeoCountry(iso, name ?? iso);
    }
}
