using System.Globalization;
using System.Text.Json;

namespace Tormero.Core.Fleet;

public sealed partial class FleetConsole
{
    /// <summary>
    /// One poll of one machine, through its remote API: /v1/health (machine, version, licence,
    /// driver) and /v1/sensors (the readings and their limits) every time, /v1/inventory when
    /// <see cref="InventoryEvery"/> has passed since the last one or when asked. The certificate
    /// seen first is pinned. A failure is kept as the machine's error; the move from answering to
    /// not answering, and back, is raised as "offline" / "online".
    /// </summary>
    async Task PollCoreAsync(FleetMachine m, CancellationToken ct, bool forceInventory)
    {
        string? seen = null, error = null, prevError, prevSeen;
        Inventory? inv = null;
        lock (_gate) { prevError = m.LastError; prevSeen = m.LastSeenUtc; }
        try
        {
            using var http = Client(m, fp => seen = fp);
            var health = await GetJson(http, "v1/health", ct);
            var sensors = await GetJson(http, "v1/sensors", ct);
            bool due = forceInventory || m.InventoryUtc is null
                || !DateTime.TryParse(m.InventoryUtc, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at)
                || DateTime.UtcNow - at >= InventoryEvery;
            if (due) inv = (await GetJson(http, "v1/inventory", ct)).Deserialize<Inventory>(Lenient);
            lock (_gate)
            {
                m.Machine = Str(health, "machine") ?? m.Machine;
                m.Version = Str(health, "version");
                m.Licence = Str(health, "licence");
                m.Driver = health.TryGetProperty("driver", out var d) && d.ValueKind == JsonValueKind.True;
                m.Readings = Readings(sensors);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
        catch (HttpRequestException e) when (e.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            error = "the access token was refused";
        }
        catch (Exception e)
        {
            // The TLS check refuses a certificate that differs from the pinned one; say so, so the
            // operator can choose to trust the new one.
            error = m.CertPin != null && seen != null && !string.Equals(seen, m.CertPin, StringComparison.OrdinalIgnoreCase)
                ? "its certificate has changed since it was first seen" : e.Message;
        }
        if (error is null && inv is not null) TakeInventory(m, inv);
        FleetMachine copy;
        lock (_gate)
        {
            if (m.CertPin is null && seen is not null) m.CertPin = seen;
            if (error is null) m.LastSeenUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            m.LastError = error;
            m.NextPoll = DateTime.UtcNow + PollEvery;
            // A machine still in the list is saved; one removed while it was polled stays removed.
            if (_machines.Contains(m)) Save();
            copy = Copy(m);
        }
        if (prevSeen is not null && (prevError is null) != (error is null))
            Changed?.Invoke(copy, error is null ? "online" : "offline", Array.Empty<FleetChange>());
    }

    /// <summary>The readings of a /v1/sensors answer: {"sensors":[{id, label, unit, group,
    /// current, threshold}]}; a sensor with no current value is left out.</summary>
    static List<FleetReading> Readings(JsonElement sensors)
    {
        var list = new List<FleetReading>();
        if (!sensors.TryGetProperty("sensors", out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
        static double? Num(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
        foreach (var s in arr.EnumerateArray())
            if (Num(s, "current") is double value)
                list.Add(new FleetReading(Str(s, "id") ?? "", Str(s, "label") ?? "", Str(s, "unit") ?? "",
                    Str(s, "group") ?? "", value, Num(s, "threshold")));
        return list;
    }
}
