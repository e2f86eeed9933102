using System.Text.Json;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Learning;

namespace MileVan.Hosting.Observability;

/// <summary>Reads the model usage this host recorded (the usage file) into an overview of a period of days.</summary>
public static class MileVanUsageOverview
{
    /// <summary>The most calls the usage file keeps; a file this full may have dropped older calls.</summary>
    public const int ReadLimit = 5000;

    /// <summary>
    /// Usage recorded in the last <paramref name="days"/> days (UTC, today included): tokens, calls, failures, recorded
    /// cost, tokens per day and per model. No usage file reads as no calls.
    /// </summary>
    public static async Task<AiUsageOverview> ReadAsync(MileVanDataPaths paths, int days, CancellationToken ct = default)
    {
        days = Math.Max(1, days);
        List<LlmUsageRecord> all = [];
        if (File.Exists(paths.UsagePath))
        {
            await using var stream = File.OpenRead(paths.UsagePath);
            all = await JsonSerializer.DeserializeAsync<List<LlmUsageRecord>>(stream, cancellationToken: ct).ConfigureAwait(false) ?? [];
        }

        var first = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(1 - days);
        var calls = all.Where(r => DateOnly.FromDateTime(r.RequestTimestamp) >= first).ToList();
        var tokensByDay = calls.GroupBy(r => DateOnly.FromDateTime(r.RequestTimestamp))
            .ToDictionary(g => g.Key, g => g.Sum(Tokens));
        var priced = calls.Where(r => r.EstimatedCost > 0).ToList();
        return new AiUsageOverview(
            calls.Sum(r => (long)r.InputTokens),
            calls.Sum(r => (long)r.OutputTokens),
            calls.Count,
            calls.Count(r => !r.Success),
            priced.Count > 0 ? priced.Sum(r => r.EstimatedCost) : null,
            calls.Count - priced.Count,
            all.Count >= ReadLimit,
            Enumerable.Range(0, days).Select(i => first.AddDays(i))
                .Select(day => new AiUsageDay(day, tokensByDay.GetValueOrDefault(day))).ToList(),
            calls.GroupBy(r => (Provider: r.Provider ?? "", Model: r.Model ?? ""))
                .Select(g => new AiUsageModel(g.Key.Provider, g.Key.Model, g.Count(), g.Sum(r => (long)r.InputTokens), g.Sum(r => (long)r.OutputTokens)))
                .OrderByDescending(m => m.InputTokens + m.OutputTokens).ToList());
    }

    // A record that only reported a total still counts its tokens.
    private static long Tokens(LlmUsageRecord record) =>
        record.InputTokens + record.OutputTokens > 0 ? record.InputTokens + record.OutputTokens : record.TotalTokens;
}
