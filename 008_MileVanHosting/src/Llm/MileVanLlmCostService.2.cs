using SydeTor.Abstractions.LlmRouting;

namespace MileVan.Hosting.Llm;

/// <summary>
/// ILlmCostService for MileVan.Hosting.
/// Returns an empty cost table — cost data is optional.
/// This runtime does not fetch or store pricing from any remote source.
/// </summary>
public sealed class MileVanLlmCostService : ILlmCostService
{
    /// <summary>
    /// One shared instance is returned to every caller, so a caller that adds entries changes what
    /// later callers see.
    /// </summary>
    private static readonly Dictionary<string, (decimal Input, decimal Output)> Empty =
        new();

    public Task<Dictionary<string, (decimal Input, decimal Output)>> GetCostsAsync()
        => Task.FromResult(Empty);

    public Task<Dictionary<string, (decimal Input, decimal Output)>> RefreshAllCostsAsync()
        => Task.FromResult(Empty);

    public (decimal Input, decimal Output) GetModelCost(string modelKey)
        => (0m, 0m);

    /// <summary>
    /// Every cost is zero, so usage records priced through this service show zero cost in the
    /// tracker's summaries.
    /// </summary>
    public decimal CalculateCost(string modelKey, int inputTokens, int outputTokens)
        => 0m;

    public decimal CalculateCost(
        string modelKey,
        int freshInputTokens,
        int cacheReadTokens,
        int cacheCreationTokens,
        int outputTokens)
        => 0m;

    public decimal CalculateEmbeddingCost(string modelKey, int tokens)
        => 0m;

    public Task ReloadCostsAsync() => Task.CompletedTask;
}
