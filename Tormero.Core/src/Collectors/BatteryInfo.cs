namespace Tormero.Core.Collectors;

/// <summary>
/// One battery's identity and wear data.
/// </summary>
/// <remarks>
/// <para>All capacity figures are in milliwatt-hours.</para>
/// </remarks>
public sealed record BatteryInfo(
    string? Name,
    string? Manufacturer,
    string? Chemistry,
    string? Serial,
    long? DesignMWh,        // design capacity, in mWh
    long? FullMWh,          // full-charge capacity, in mWh — what it can hold <i>now</i>
    long? RemainingMWh,     // capacity remaining right now
    int? Cycles,
    int? ChargePercent,     // 0-100
    string? State,          // charging / discharging / idle
    double? RateW,          // instantaneous discharge/charge rate, watts
    double? VoltageV)       // present voltage, volts
{
    /// <summary>
    /// Design vs. full-charge capacity, or <see langword="null" /> when we
    /// don't have both.
    /// </summary>
    /// <remarks>
    /// Wear is <i>how much shorter than design</i> the pack can now run.
    /// A brand-new pack has full-charge capacity == design capacity → 0% wear.
    /// One that has aged to half of design → 50%. A pack reporting more than
    /// its design capacity reads as 0%.
    /// </remarks>
    public double? WearPercent
    {
        // Null flows into Condition, whose switch maps it to null, so callers see no verdict
        // rather than a misleading band.
        get
        {
            // If either figure is missing — or reads as 0 — we can't compute
            // wear; a nonsense 0% would be worse than an honest "don't know".
            if (DesignMWh is null or <= 0 || FullMWh is null or <= 0)
                return null;

            // Wear is 100 minus full as a percent of design: design 50000, full 42000 gives 100 -
            // 84 = 16% wear. Math.Max clamps a pack reporting above design (e.g. 52000 gives -4)
            // to 0, so wear stays in 0..100; it can't exceed 100 because full is already required
            // positive.
            return Math.Max(0, 100.0 - FullMWh.Value * 100.0 / DesignMWh.Value);
        }
    }

    /// <summary>
    /// A plain-language verdict on <see cref="WearPercent"/>, for display.
    /// Thresholds are chosen so each band is distinguishable at a glance.
    /// </summary>
    public string? Condition => WearPercent switch
    {
        null       => null,
        < 10       => "Good - like new",
        < 20       => "Good",
        < 35       => "Fair - noticeably shorter runtime",
        < 50       => "Worn - replacement worth considering",
        _          => "Poor - replace",
    };
}
