namespace Tormero.Core.Telemetry;

/// <summary>
/// Posts a <see cref="TelemetryReport"/> to the collection endpoint.
///
/// <para>
/// Best-effort and never throws: a dead or unreachable endpoint must not
/// break a scan, so any failure just reports <c>false</c>.
/// </para>
/// </summary>
public static class TelemetryClient
{
    public static async Task<(bool Ok, string Status)> SendAsync(
        TelemetryReport report,
        string endpoint,
        CancellationToken ct = default)
    {
        try
        {
            // A fresh client per call, disposed afterwards, with its own 15-second limit.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd($"TORMERO/{report.Version}");

            using var content = new StringContent(report.ToJson(), System.Text.Encoding.UTF8, "application/json");
            using var resp = await http.PostAsync(endpoint, content, ct);
            // A non-success response still returns its status, e.g. (false, "503 Service
            // Unavailable").
            return (resp.IsSuccessStatusCode, $"{(int)resp.StatusCode} {resp.ReasonPhrase}");
        }
        catch (Exception e)
        {
            // Cancellation ends up here too, returning false instead of throwing.
            return (false, e.Message);
        }
    }
}
