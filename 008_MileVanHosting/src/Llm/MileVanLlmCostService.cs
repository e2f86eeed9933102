using System.Collections.Generic;
using System.Threading.Tasks;
using SydeTor.Abstractions.LlmRouting;

namespace MileVan.Hosting.Llm;

/// <summary>
/// No-op <see cref="ILlmCostService"/> for MileVan: no cost table and every cost is zero.
/// </summary>
public sealed class MileVanLlmCostService : ILlmCostService
{
    /// <summary>
    /// Both cost getters return this same instance, not a copy.
    /// </summary>
    private static readonly Dictionary<string, (decimal InputPer1M, decimal OutputPer1M)> Empty = new();

    public Task<Dictionary<string, (decimal InputPer1M, decimal OutputPer1M)>> GetCostsAsync()
        => Task.FromResult(Empty);

    public Task<Dictionary<string, (decimal InputPer1M, decimal OutputPer1M)>> RefreshAllCostsAsync()
        => Task.FromResult(Empty);

    public (decimal InputPer1M, decimal OutputPer1M) GetModelCost(string modelKey)
        => (decimal.Zero, decimal.Zero);

    /// <summary>
    /// Zero for any model key and any token counts, including zero or negative counts.
    /// </summary>
    public decimal CalculateCost(string modelKey, int inputTokens, int outputTokens)
        => decimal.Zero;

    // 5-arg split-bucket overload: there is no cache pricing either, so this is just as
    // zero as the 3-arg one.
    public decimal CalculateCost(string modelKey, int freshInputTokens, int cacheReadTokens,
        int cacheCreationTokens, int outputTokens)
        => decimal.Zero;

    public decimal CalculateEmbeddingCost(string modelKey, int tokens)
        => decimal.Zero;

    public Task ReloadCostsAsync() => Task.CompletedTask;
}
