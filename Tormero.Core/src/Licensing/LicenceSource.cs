namespace Tormero.Core.Licensing;

/// <summary>
/// Where the present entitlement came from.
/// </summary>
public enum LicenceSource
{
    /// <summary>Not a machine that enforces limits at all.</summary>
    Unenforced,

    /// <summary>A signed licence file on this machine.</summary>
    Licence,

    /// <summary>Pro features kept by an early user of the program.</summary>
    EarlyAdopter,

    /// <summary>The timed trial.</summary>
    Trial,

    /// <summary>No time limit: the built-in tier.</summary>
    Free,
}
