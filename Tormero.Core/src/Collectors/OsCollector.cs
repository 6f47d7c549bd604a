/*
 * Fills one "Operating System" section from the WMI Win32_OperatingSystem rows and falls back to
 * the runtime's OS description when nothing was added. It always ends with the version of .NET
 * this tool runs on.
 */
using System.Runtime.InteropServices;

namespace Tormero.Core.Collectors;

/// <summary>
/// The Windows edition, version and build, install and boot times. Reports read its unnamed row
/// (the product name) and "Version".
/// </summary>
public sealed class OsCollector : ICollector
{
    public string Title => "Operating System";

    public Section Collect()
    {
        var root = new Section(Title);
        foreach (var os in Wmi.Query("SELECT * FROM Win32_OperatingSystem"))
        {
            root.Note(Wmi.Str(os, "Caption") ?? "Windows");
            root.Add("Version", Wmi.Str(os, "Version"));
            root.Add("Build", Wmi.Str(os, "BuildNumber"));
            root.Add("Architecture", Wmi.Str(os, "OSArchitecture"));
            // WMI defines MUILanguages as a string array, so if Str yields nothing, the first
            // element is used.
            root.Add("Language", Wmi.Str(os, "MUILanguages") ?? Wmi.StrArray(os, "MUILanguages")?.FirstOrDefault());
            root.Add("Installed", Wmi.Date(os, "InstallDate")?.ToString("yyyy-MM-dd"));
            root.Add("Last boot", Wmi.Date(os, "LastBootUpTime")?.ToString("yyyy-MM-dd HH:mm"));
            root.Add("Host name", Wmi.Str(os, "CSName"));
            root.Add("Registered user", Wmi.Str(os, "RegisteredUser"));
        }
        if (root.IsEmpty) root.Note(RuntimeInformation.OSDescription);
        root.Add(".NET (this tool)", Environment.Version.ToString());
        return root;
    }
}
