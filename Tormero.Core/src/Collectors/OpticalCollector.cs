/*
 * Lists each WMI CD-ROM drive as a subsection with its drive letter and media flag, or adds a note
 * when there are none.
 */
using System.Management;

namespace Tormero.Core.Collectors;

/// <summary>
/// Optical drives (CD/DVD/Blu-ray).
/// </summary>
public sealed class OpticalCollector : ICollector
{
    public string Title => "Optical Drives";

    public Section Collect()
    {
        var root = new Section(Title);
        foreach (var obj in Wmi.Query("SELECT * FROM Win32_CDROMDrive", @"root\cimv2"))
        {
            var d = root.Sub(Wmi.Str(obj, "Name") ?? "Optical drive");
            d.Add("Drive", Wmi.Str(obj, "Drive"));
            // A null MediaLoaded leaves the value null rather than the text "False".
            d.Add("Media loaded", Wmi.Bool(obj, "MediaLoaded")?.ToString());
        }
        if (root.IsEmpty) root.Note("No optical disk drives detected");
        return root;
    }
}
