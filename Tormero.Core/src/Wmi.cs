using System.Globalization;
using System.Management;

namespace Tormero.Core;

/// <summary>
/// WMI queries and the readers the collectors use on their results. Every reader returns null
/// when the property is missing, empty or of another type, so a collector's row is simply left
/// out (see <see cref="Section.Add"/>).
/// </summary>
public static class Wmi
{
    /// <summary>Runs a WQL query. Where WMI is not supported (off Windows) or the query fails,
    /// the result is an empty list, so callers can enumerate it unguarded.</summary>
    public static List<ManagementObject> Query(string wql, string scope = @"root\cimv2")
    {
        var list = new List<ManagementObject>();
        if (!OperatingSystem.IsWindows()) return list;
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, wql);
            foreach (ManagementBaseObject o in searcher.Get())
                if (o is ManagementObject mo) list.Add(mo);
        }
        catch (Exception e) when (e is ManagementException or System.Runtime.InteropServices.COMException
                                     or UnauthorizedAccessException or PlatformNotSupportedException) { }
        return list;
    }

    /// <summary>The instances of <paramref name="cls"/> associated with <paramref name="obj"/>.</summary>
    public static List<ManagementObject> Related(ManagementObject obj, string cls)
    {
        var list = new List<ManagementObject>();
        try
        {
            foreach (ManagementBaseObject o in obj.GetRelated(cls))
                if (o is ManagementObject mo) list.Add(mo);
        }
        catch (Exception e) when (e is ManagementException or System.Runtime.InteropServices.COMException) { }
        return list;
    }

    private static object? Value(ManagementBaseObject obj, string prop)
    {
        try { return obj[prop]; }
        catch (ManagementException) { return null; }
    }

    /// <summary>A string property, trimmed; null when missing or blank.</summary>
    public static string? Str(ManagementBaseObject obj, string prop)
    {
        string? s = Value(obj, prop) switch
        {
            null => null,
            string t => t,
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            var o => o.ToString(),
        };
        s = s?.Trim();
        return string.IsNullOrEmpty(s) ? null : s;
    }

    /// <summary>A string-array property; null when missing.</summary>
    public static string[]? StrArray(ManagementBaseObject obj, string prop) => Value(obj, prop) switch
    {
        string[] a => a,
        Array a => a.Cast<object?>().Select(x => x?.ToString() ?? "").ToArray(),
        _ => null,
    };

    public static uint? U32(ManagementBaseObject obj, string prop)
    {
        try { return Value(obj, prop) is { } v and not string ? Convert.ToUInt32(v, CultureInfo.InvariantCulture) : null; }
        catch (Exception e) when (e is OverflowException or InvalidCastException) { return null; }
    }

    public static ulong? U64(ManagementBaseObject obj, string prop)
    {
        object? v = Value(obj, prop);
        try
        {
            // Some 64-bit WMI properties arrive as strings.
            if (v is string s) return ulong.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong n) ? n : null;
            return v is null ? null : Convert.ToUInt64(v, CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is OverflowException or InvalidCastException) { return null; }
    }

    public static bool? Bool(ManagementBaseObject obj, string prop) => Value(obj, prop) as bool?;

    /// <summary>A CIM datetime ("yyyymmddHHMMSS.mmmmmmsUUU") as local time.</summary>
    public static DateTime? Date(ManagementBaseObject obj, string prop)
    {
        string? s = Str(obj, prop);
        if (s is null) return null;
        try { return ManagementDateTimeConverter.ToDateTime(s); }
        catch (Exception e) when (e is ArgumentOutOfRangeException or FormatException) { return null; }
    }

    /// <summary>A byte count in the largest binary unit that keeps it at or above 1 ("16.0 GB").</summary>
    public static string? Bytes(ulong? bytes)
    {
        if (bytes is not { } b) return null;
        string[] units = ["B", "KB", "MB", "GB", "TB", "PB"];
        double v = b;
        int i = 0;
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return i == 0 ? $"{b} B" : v.ToString("0.0", CultureInfo.InvariantCulture) + " " + units[i];
    }

    /// <summary>A byte count in decimal gigabytes, as drive makers label capacity ("512 GB").</summary>
    public static string? Gb(ulong? bytes) =>
        bytes is { } b ? (b / 1e9).ToString("0.#", CultureInfo.InvariantCulture) + " GB" : null;

    /// <summary>A clock in MHz; null or 0 (unknown) gives null.</summary>
    public static string? Mhz(uint? mhz) => mhz is > 0 ? $"{mhz} MHz" : null;
}
