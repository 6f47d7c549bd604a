/*
 * Holds the app's conclusion about its current tier, where that came from and when it ends, and
 * turns it into a one-line message. DaysLeft rounds the time left up to whole days and never goes
 * below zero, so 36 hours left gives 2 and a past end gives 0.
 */
namespace Tormero.Core.Licensing;

/// <summary>
/// What TORMERO concluded about what it is allowed to do right now, and why.
/// </summary>
public sealed record LicenceState(
    Tier      Tier,
    LicenceSource Source,
    DateTime? UntilUtc,
    string?   LicensedTo = null,
    string?   LicenceId  = null,
    int       Seats      = 0,
    string?   Problem    = null)
{
    /// <summary>Days left until <see cref="UntilUtc"/>; null = never ends.</summary>
    public int? DaysLeft =>
        UntilUtc is { } u ? Math.Max(0, (int)Math.Ceiling((u - DateTime.UtcNow).TotalDays)) : null;

    /// <summary>
    /// Chooses the message by Source alone, and any other source falls to the Free text with
    /// Problem appended. A licence end is printed one day earlier, so an end at the first moment
    /// after the last day shows that last day.
    /// </summary>
    public string Summary => Source switch
    {
        LicenceSource.Unenforced =>
            "Licensing is not active yet - every feature is included.",

        LicenceSource.EarlyAdopter =>
            $"TORMERO Pro, free for early users until {UntilUtc:yyyy-MM-dd} - thank you for being here before the launch.",

        LicenceSource.Trial =>
            $"TORMERO trial, every feature - {DaysLeft} day{(DaysLeft == 1 ? "" : "s")} left.",

        LicenceSource.Licence =>
            $"TORMERO {Features.TierName(Tier)}"
          + (string.IsNullOrEmpty(LicensedTo) ? "" : $", licensed to {LicensedTo}")
          + (UntilUtc is { } u ? $", valid through {u.AddDays(-1):yyyy-MM-dd}" : " (lifetime)"),

        _ => "TORMERO Free." + (string.IsNullOrEmpty(Problem) ? "" : " " + Problem),
    };
}
