namespace Tormero.Core.App;

/// <summary>Writable locations. Portable mode keeps everything beside the exe for users without install rights.</summary>
public static class AppPaths
{
    public const string MarkerName = "TORMERO.portable";

    public static string ExeFolder => AppContext.BaseDirectory;
    public static bool Portable { get; }
    public static string Root { get; }

    static AppPaths()
    {
        // Either the environment switch or a marker file beside the exe turns portable mode on;
        // the variable must be exactly "1".
        Portable = Environment.GetEnvironmentVariable("TORMERO_PORTABLE") == "1"
                   || File.Exists(Path.Combine(ExeFolder, MarkerName));

        // In portable mode an TORMERO_PORTABLE_DATA value can move the data folder off the exe
        // folder; an empty value is ignored.
        Root = !Portable
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORMERO")
            : (Environment.GetEnvironmentVariable("TORMERO_PORTABLE_DATA") is { Length: > 0 } over
                ? over
                : Path.Combine(ExeFolder, "Data"));
    }
}
