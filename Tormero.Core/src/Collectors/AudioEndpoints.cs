using NAudio.CoreAudioApi;

namespace Tormero.Core.Collectors;

/// <summary>
/// The audio endpoints Windows knows (the Sound control panel's playback and recording lists),
/// with which one is the default for media and for communications, the state and the shared
/// mode format. Read through the Core Audio device enumerator; empty off Windows or on failure.
/// </summary>
public static class AudioEndpoints
{
    public sealed record Endpoint(string Name, bool IsDefault, bool IsDefaultComms, string State, string? Format);

    public static List<Endpoint> Render() => List(DataFlow.Render);

    public static List<Endpoint> Capture() => List(DataFlow.Capture);

    static List<Endpoint> List(DataFlow flow)
    {
        var list = new List<Endpoint>();
        if (!OperatingSystem.IsWindows()) return list;
        try
        {
            using var en = new MMDeviceEnumerator();
            string? media = DefaultId(en, flow, Role.Multimedia), comms = DefaultId(en, flow, Role.Communications);
            foreach (var d in en.EnumerateAudioEndPoints(flow, DeviceState.Active | DeviceState.Disabled | DeviceState.Unplugged))
                using (d)
                    list.Add(new Endpoint(d.FriendlyName, d.ID == media, d.ID == comms, d.State.ToString(), Format(d)));
        }
        catch (Exception e) { App.AppLog.Warn("audio endpoints: " + e.Message); }
        return list;
    }

    static string? DefaultId(MMDeviceEnumerator en, DataFlow flow, Role role)
    {
        // No default endpoint (nothing plugged in) is reported as an exception.
        try { using var d = en.GetDefaultAudioEndpoint(flow, role); return d.ID; }
        catch (System.Runtime.InteropServices.COMException) { return null; }
    }

    /// <summary>The shared-mode format, "48000 Hz, 24-bit, 2 channels"; null when the endpoint
    /// isn't active or doesn't say.</summary>
    static string? Format(MMDevice d)
    {
        if (d.State != DeviceState.Active) return null;
        try
        {
            var f = d.AudioClient.MixFormat;
            return $"{f.SampleRate} Hz, {f.BitsPerSample}-bit, {f.Channels} channels";
        }
        catch (System.Runtime.InteropServices.COMException) { return null; }
    }
}
