namespace NetSentinel.Ai;

/// <summary>
/// The AI providers the analyst can use. Both speak the OpenAI-style chat-completions protocol.
/// </summary>
public static class AiProviders
{
    /// <summary>
    /// Environment variable that replaces every provider's base address (a local endpoint, a
    /// proxy, a test server).
    /// </summary>
    public const string BaseAddressVariable = "TORMERO_AI_URL";

    /// <summary>The model used when none is set: a general chat model of the provider.</summary>
    public static string DefaultModel(string provider) => provider == "glm" ? "glm-4-flash" : "deepseek-chat";

    /// <summary>The provider's API base address; chat completions are posted to "{base}/chat/completions".</summary>
    public static string BaseAddress(string provider)
    {
        var custom = Environment.GetEnvironmentVariable(BaseAddressVariable);
        if (!string.IsNullOrWhiteSpace(custom)) return custom.TrimEnd('/');
        return provider == "glm" ? "https://open.bigmodel.cn/api/paas/v4" : "https://api.deepseek.com";
    }
}
