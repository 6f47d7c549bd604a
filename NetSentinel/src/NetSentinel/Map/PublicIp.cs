using System.Net;
using System.Net.Http;

namespace NetSentinel.Map;

// The machine's current internet IP. checkip.amazonaws.com answers the
// bare address as plain text; the value is re-checked as an IPv4 address
// before use.
public static class PublicIp
{
    private const string Endpoint = "https://checkip.amazonaws.com/";

    /// <summary>
    /// Shared single client; the 8 second timeout ends a slow call as TaskCanceledException, caught
    /// below.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(8) };

    public static async Task<string?> GetAsync()
    {
        try
        {
            var text = (await Client.GetStringAsync(Endpoint)).Trim();
            // Only an IPv4 answer is accepted; an IPv6 address or any other text gives null, the
            // same as a network failure.
            return IPAddress.TryParse(text, out var ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                ? text
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            TrayNotifier.Log($"public IP not available: {ex.Message}");
            return null;
        }
    }
}
