namespace Tormero.App;

/// <summary>
/// When each sensor last raised an alert that was let through, so one sensor alerts at most once
/// per cooldown window. Sensor ids compare ordinally.
/// </summary>
internal sealed class AlertCooldown
{
    private readonly Dictionary<string, DateTime> _last = new(StringComparer.Ordinal);

    /// <summary>True, and the window starts again, when <paramref name="sensorId"/> has not been
    /// let through within <paramref name="window"/> before <paramref name="now"/>.</summary>
    public bool Admit(string sensorId, DateTime now, TimeSpan window)
    {
        if (_last.TryGetValue(sensorId, out var last) && now - last < window) return false;
        _last[sensorId] = now;
        return true;
    }

    /// <summary>Forgets every sensor, so the next alert of each goes through.</summary>
    public void Clear() => _last.Clear();
}
