using System.Globalization;

namespace Tormero.App;

/// <summary>
/// One live reading as the tray gauge and the overlay show it: the sensor's label, its value and
/// unit, and whether it is over its alert limit.
/// </summary>
internal sealed record Shown(string Label, double Value, string Unit, bool Alert)
{
    /// <summary>
    /// The value as it is drawn: whole numbers from 10 up (54.3 shows as "54", 4200 as "4200"),
    /// one decimal below that (7.46 shows as "7.5"), and "-" for a reading that has no number.
    /// </summary>
    public string Text => !double.IsFinite(Value) ? "-"
        : Value.ToString(Math.Abs(Value) >= 10 ? "0" : "0.#", CultureInfo.CurrentCulture);
}
