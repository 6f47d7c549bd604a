using System.Runtime.CompilerServices;

namespace Tormero.Tests.NetSentinel;

/// <summary>
/// NetSentinel keeps its files under LocalApplicationData; the tests point that (XDG_DATA_HOME on
/// Linux) at a fresh temporary folder before any of its classes read it.
/// </summary>
static class AppDataFolder
{
    [ModuleInitializer]
    internal static void Init()
    {
        var folder = Path.Combine(Path.GetTempPath(), "tormero-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
    }
}
