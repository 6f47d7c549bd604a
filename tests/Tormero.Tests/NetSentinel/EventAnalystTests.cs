/*
 * Tests EventAnalyst and AiClient against a local HTTP listener that acts as a chat-completions
 * endpoint. The base-address environment variable sends the provider's requests to it. The handler
 * records every request and picks its answer from the request body: an error for "bad-process", an
 * empty choices list for "empty-choices", and otherwise a padded answer. The test then counts
 * requests to show that only successful analyses are reused.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using global::NetSentinel.Ai;
using Xunit;

namespace Tormero.Tests.NetSentinel;

public class EventAnalystTests
{
    /// <summary>
    /// Only the process name varies between calls, and it appears in the request body, which is how
    /// the server chooses its answer.
    /// </summary>
    static AlertFacts Facts(string process) => new("2026-01-01 10:00:00", process, "/opt/x/" + process, "first connection",
        "Tcp", "203.0.113.5", 443, "Italy", false, null, false, false, ["Tcp 203.0.113.5:443 ESTABLISHED"], 1);

    [Fact]
    public async Task AnalysisComesFromTheProviderAndIsCachedOnlyWhenOk()
    {
        var requests = new List<string>();
        using var server = Serve(async context =>
        {
            using var reader = new StreamReader(context.Request.InputStream);
            var body = await reader.ReadToEndAsync();
            // Each record is the Authorization header, a space, then the body, so the prefix and
            // the model name can be checked.
            requests.Add(context.Request.Headers["Authorization"] + " " + body);
            bool refused = body.Contains("bad-process");
            context.Response.StatusCode = refused ? 401 : 200;
            return refused
                ? """{"error":{"message":"invalid key"}}"""
                : body.Contains("empty-choices") ? """{"choices":[]}"""
                : """{"choices":[{"message":{"role":"assistant","content":" Risk: low\n- known host "}}]}""";
        }, out var url);
        // The variable is set for the whole process, and every later call in this test goes to the
        // local listener.
        Environment.SetEnvironmentVariable(AiProviders.BaseAddressVariable, url);

        var first = await EventAnalyst.AnalyzeAsync(Facts("good-process"), true, "deepseek", "k1", "deepseek-chat");
        var second = await EventAnalyst.AnalyzeAsync(Facts("good-process"), true, "deepseek", "k1", "deepseek-chat");
        // The content's leading and trailing spaces are trimmed from the answer.
        Assert.Equal(new AiResult(true, "Risk: low\n- known host"), first);
        Assert.Equal(first, second);
        // The second call with identical facts is answered without a request.
        Assert.Single(requests);
        Assert.StartsWith("Bearer k1 ", requests[0]);
        Assert.Contains("\"model\":\"deepseek-chat\"", requests[0]);

        var failed = await EventAnalyst.AnalyzeAsync(Facts("bad-process"), true, "deepseek", "k1", "deepseek-chat");
        await EventAnalyst.AnalyzeAsync(Facts("bad-process"), true, "deepseek", "k1", "deepseek-chat");
        // A failure reads "HTTP", the status code and the error message from the reply, and it is
        // not cached, so both bad calls reach the server and make 3 requests in all.
        Assert.Equal(new AiResult(false, "HTTP 401: invalid key"), failed);
        Assert.Equal(3, requests.Count);

        // An empty choices list is an empty answer, not an exception.
        Assert.Equal(new AiResult(false, "no answer in the reply"),
            await AiClient.CompleteAsync("deepseek", "k1", "deepseek-chat", "Reply with OK.", "empty-choices"));
    }

    /// <summary>A chat-completions endpoint on this machine; url is its base address.</summary>
    static HttpListener Serve(Func<HttpListenerContext, Task<string>> answer, out string url)
    {
        // Binding port 0 makes the system pick a free port, and stopping the probe releases it for
        // the listener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        url = $"http://127.0.0.1:{port}/v1";
        var listener = new HttpListener();
        // HttpListener prefixes must end with a slash.
        listener.Prefixes.Add(url + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
                var text = await answer(context);
                var bytes = Encoding.UTF8.GetBytes(text);
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                // Close sends the response and ends that request.
                context.Response.Close();
            }
        });
        return listener;
    }
}
