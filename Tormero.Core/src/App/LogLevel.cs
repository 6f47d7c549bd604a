namespace Tormero.Core.App;

/// <summary>
/// Severity of a log line. The log is the only trail we get when something goes wrong on a
/// machine we are not sitting at, so the line has to say what kind of wrong it is.
/// </summary>
public enum LogLevel
{
    /// <summary>Detail that only matters while chasing a fault.</summary>
    Debug,
    /// <summary>Routine progress: started, scanned, saved.</summary>
    Info,
    /// <summary>Something was off but the tool carried on.</summary>
    Warn,
    /// <summary>A feature or sensor failed.</summary>
    Error,
}
