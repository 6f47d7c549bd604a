using System.Globalization;
using Tormero.Core.Support;

namespace Tormero.App.Ui;

/// <summary>
/// The support surfaces' words for what the support client reports: a request's state, its
/// times and sizes, and the short codes its calls fail with.
/// </summary>
internal static class SupportText
{
    /// <summary>Whose turn it is, as the requester reads it.</summary>
    public static string StateText(SupportState state) => state switch
    {
        SupportState.AwaitingUs => "Waiting for support",
        SupportState.AwaitingThem => "Support has replied",
        SupportState.Closed => "Closed",
        _ => state.ToString(),
    };

    /// <summary>A server time (UTC) in this PC's time zone and date format.</summary>
    public static string Local(DateTime utc) =>
        DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

    /// <summary>A size as people read it: 900 bytes, 12 KB, 3.4 MB.</summary>
    public static string Size(int bytes) => bytes switch
    {
        < 1024 => bytes + " bytes",
        < 1024 * 1024 => (bytes / 1024.0).ToString("0.#", CultureInfo.CurrentCulture) + " KB",
        _ => (bytes / 1024.0 / 1024.0).ToString("0.#", CultureInfo.CurrentCulture) + " MB",
    };

    /// <summary>What to tell the user for a code the support client returns.</summary>
    public static string ProblemText(string code) => code switch
    {
        "offline" => "TORMERO could not reach the support server. Check the connection and try again.",
        "toomany" => "Too many messages were sent from this PC in a short time. Try again in an hour.",
        "refused" => "The support server did not accept the message. Try again later.",
        "gone" => "Support no longer holds this request. Remove it from the list and send a new one.",
        "kind" => "That file is not a kind TORMERO opens from a support reply.",
        "failed" => "The file could not be saved on this PC.",
        _ => "Something went wrong (" + code + "). Try again later.",
    };
}
