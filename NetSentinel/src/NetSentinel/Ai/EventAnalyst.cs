/*
 * Sends one alert's facts, serialized as JSON, to AiClient.CompleteAsync together with an English
 * or Italian system prompt, and returns the provider's result. Successful answers go into a
 * process-wide dictionary guarded by one lock and are reused for six hours. The lock is released
 * during the provider call, so two identical requests made at the same time may both reach the
 * provider.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NetSentinel.Ai;

/// <summary>
/// Asks the configured AI provider to explain one alert, keeping the answers for a while so the same
/// alert is not sent again.
/// </summary>
public static class EventAnalyst
{
    const int CacheLimit = 200;

    static readonly TimeSpan CacheLength = TimeSpan.FromHours(6);
    /// <summary>
    /// Lookups never remove expired entries. An expired entry stays until the same key is written
    /// again or the whole dictionary is cleared.
    /// </summary>
    static readonly Dictionary<string, (DateTime At, string Text)> Cache = [];
    static readonly object CacheLock = new();

    // The answer comes back in the user's language and in a fixed shape.
    const string SystemPromptEnglish = """
        You are a security analyst inside a Windows network monitor. You receive the facts of one network alert as JSON. Use only these facts: do not invent addresses, names or threat intelligence. If the facts are not enough for a judgement, say so. Answer in English, in exactly this form:
        Risk: low, medium or high
        Why: up to three short points, each on its own line starting with '-'
        Action: one short line: watch, check the file, block the address, block the program, or nothing
        """;

    const string SystemPromptItalian = """
        Sei un analista di sicurezza dentro un monitor di rete per Windows. Ricevi i fatti di un avviso di rete in JSON. Usa solo questi fatti: non inventare indirizzi, nomi o informazioni su minacce. Se i fatti non bastano per un giudizio, dillo. Rispondi in italiano, esattamente in questa forma:
        Rischio: basso, medio o alto
        Motivo: al massimo tre punti brevi, ognuno su una riga che inizia con '-'
        Azione: una riga breve: osservare, controllare il file, bloccare l'indirizzo, bloccare il programma, o nessuna
        """;

    public static async Task<AiResult> AnalyzeAsync(
        AlertFacts facts, bool english, string provider, string apiKey, string model,
        CancellationToken ct = default)
    {
        string system = english ? SystemPromptEnglish : SystemPromptItalian;
        string json = JsonSerializer.Serialize(facts);
        // Any change in a fact yields a new key and a fresh request, for example
        // SimilarAlertsLastHour going from 2 to 3. The API key is not part of the key.
        string cacheKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            provider + "|" + model + "|" + (english ? "en" : "it") + "|" + json)));

        lock (CacheLock)
        {
            if (Cache.TryGetValue(cacheKey, out var hit) && DateTime.UtcNow - hit.At < CacheLength)
                return new AiResult(true, hit.Text);
        }

        var result = await AiClient.CompleteAsync(
            provider, apiKey, model, system, json, wantRepair: false, ct);

        // Failed results are not cached, so a retry reaches the provider again.
        if (result.Ok)
        {
            lock (CacheLock)
            {
                // When the dictionary reaches 200 entries, it is emptied completely rather than
                // dropping single entries.
                if (Cache.Count >= CacheLimit) Cache.Clear();
                Cache[cacheKey] = (DateTime.UtcNow, result.Text);
            }
        }

        return result;
    }
}
