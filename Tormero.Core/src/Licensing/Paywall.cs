using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Tormero.Core.App;

namespace Tormero.Core.Licensing;

/// <summary>
/// Local tallies of paywall views and buy clicks per feature, stored in paywall.json beside
/// licence.json.
/// </summary>
public static class Paywall
{
    private static Dictionary<string, Count>? _counts;

    private static string Dir => Licensing.Store.Dir;
    private static string FilePath => Path.Combine(Dir, "paywall.json");

    private static readonly object Gate = new();
    /// <summary>
    /// The Ordinal comparer matches the counters, so "Scan" and "scan" are counted as separate
    /// features.
    /// </summary>
    private static readonly HashSet<string> SeenThisRun = new(StringComparer.Ordinal);

    /// <summary>A feature token: 1-24 ASCII letters. Anything else is ignored.</summary>
    public static bool ValidFeature(string? f) => f != null && System.Text.RegularExpressions.Regex.IsMatch(f, "^[A-Za-z]{1,24}$");

    /// <summary>One view of <paramref name="feature"/>'s screen this run (repeat calls ignored).</summary>
    public static void Viewed(string feature)
    {
        if (!ValidFeature(feature)) return;
        lock (Gate)
        {
            // A second view of the same feature in one process is not counted; clicks have no such
            // limit.
            if (!SeenThisRun.Add(feature)) return;
            Bump(feature, view: true);
        }
    }

    /// <summary>One press of <paramref name="feature"/>'s buy button this run - every press counts.</summary>
    public static void Clicked(string feature)
    {
        if (!ValidFeature(feature)) return;
        lock (Gate) Bump(feature, view: false);
    }

    /// <summary>The whole envelope as one telemetry field value: comma-joined <c>feature.views.clicks</c>
    /// triples ordered by views plus clicks, highest first, at most 16.
    /// null when nothing counted yet, so the census is plain unknown.</summary>
    public static string? CensusValue()
    {
        lock (Gate)
        {
            Dictionary<string, Count> counts = Load();
            if (counts.Count == 0) return null;
            var sb = new System.Text.StringBuilder();
            // Ties in the view-plus-click total keep no guaranteed order. Features beyond the top
            // 16 are left out of the value but stay stored.
            foreach ((string feature, Count c) in counts.OrderByDescending(kv => kv.Value.Views + kv.Value.Clicks).Take(16))
            {
                if (sb.Length > 0) sb.Append(',');
                sb.Append(feature).Append('.').Append(c.Views).Append('.').Append(c.Clicks);
            }
            return sb.ToString();
        }
    }

    private static void Bump(string feature, bool view)
    {
        Dictionary<string, Count> counts = Load();
        Count c = counts.TryGetValue(feature, out Count? existing) ? existing : new Count(0, 0);
        // Count is immutable, so a new record replaces the entry. The whole file is rewritten on
        // every bump.
        counts[feature] = view ? c with { Views = c.Views + 1 } : c with { Clicks = c.Clicks + 1 };
        try
        {
            Directory.CreateDirectory(Dir);
            // A failed write keeps the in-memory tally, and the next successful bump persists
            // everything.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(counts));
        }
        catch (Exception e) { AppLog.Warn("paywall counters not saved: " + e.Message); }
    }

    private static Dictionary<string, Count> Load()
    {
        // The tally is read from disk once per process and then served from memory; later edits to
        // the file are not seen.
        if (_counts is not null) return _counts;
        try
        {
            if (File.Exists(FilePath))
            {
                Dictionary<string, Count>? loaded = JsonSerializer.Deserialize<Dictionary<string, Count>>(File.ReadAllText(FilePath));
                if (loaded is not null)
                    return _counts = loaded.Where(kv => ValidFeature(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
            }
        }
        catch { /* unreadable counters: start a fresh tally */ }
        return _counts = new Dictionary<string, Count>(StringComparer.Ordinal);
    }

    private sealed record Count(int Views, int Clicks);   // persisted as {"Views":n,"Clicks":n}
}
