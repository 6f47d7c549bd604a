/*
 * Builds the "Audio" section from two sources. WMI sound-card records come first, each with a
 * shortened device id. The playback and recording endpoint lists from AudioEndpoints follow.
 * Groups with nothing in them are left out, and a note is added when nothing at all was found.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace Tormero.Core.Collectors;

/// <summary>
/// Sound cards and the audio endpoints (playback and recording devices) Windows exposes.
/// </summary>
public sealed class AudioCollector : ICollector
{
    public string Title => "Audio";

    public Section Collect()
    {
        var root = new Section(Title);

        var cards = root.Sub("Sound cards");
        foreach (var obj in Wmi.Query("SELECT * FROM Win32_SoundDevice", @"root\cimv2"))
        {
            var d = cards.Sub(Wmi.Str(obj, "Name") ?? "Audio device");
            d.Add("Manufacturer", Wmi.Str(obj, "Manufacturer"));
            d.Add("Status", Wmi.Str(obj, "Status"));
            string? pnp = Wmi.Str(obj, "PNPDeviceID");
            // Keeps only the first two backslash-separated parts of the PNP id, so "A\B\C" becomes
            // "A\B".
            if (pnp != null) d.Add("Device id", string.Join("\\", pnp.Split('\\').Take(2)));
        }
        // Sub has already attached the card group to root, so it is taken back out when WMI
        // returned no devices.
        if (cards.IsEmpty) root.Sections.Remove(cards);

        foreach (var (label, endpoints) in new[]
        {
            ("Playback devices", AudioEndpoints.Render()),
            ("Recording devices", AudioEndpoints.Capture()),
        })
        {
            if (endpoints.Count == 0) continue;
            var section = root.Sub(label);
            // Default endpoints come first, then active ones, because false sorts before true.
            foreach (var e in endpoints.OrderByDescending(e => e.IsDefault).ThenBy(e => e.State != "Active"))
            {
                var notes = new List<string>();
                if (e.IsDefault) notes.Add("default");
                if (e.IsDefaultComms && !e.IsDefault) notes.Add("default for communications");
                if (e.State != "Active") notes.Add(e.State.ToLowerInvariant());
                // Joins the notes and then the format, so a default endpoint with format F reads
                // "default, F". An endpoint that has neither shows "active".
                section.Add(e.Name, string.Join(", ", notes.Concat(e.Format is not null ? new[] { e.Format } : System.Array.Empty<string>()))
                    is { Length: > 0 } value ? value : "active");
            }
        }

        if (root.IsEmpty) root.Note("No audio devices detected");
        return root;
    }
}
