namespace SydeTor.Abstractions.LlmRouting;

/// <summary>Prices per model, and the cost of a call from its token counts.</summary>
public interface ILlmCostService
{
    /// <summary>Input and output prices per million tokens, by model key.</summary>
    Task<Dictionary<string, (decimal InputPer1M, decimal OutputPer1M)>> GetCostsAsync();

    /// <summary>Reads the prices anew from their sources.</summary>
    Task<Dictionary<string, (decimal InputPer1M, decimal OutputPer1M)>> RefreshAllCostsAsync();

    /// <summary>The prices of one model.</summary>
    (decimal InputPer1M, decimal OutputPer1M) GetModelCost(string modelKey);

    /// <summary>The cost of a call.</summary>
    decimal CalculateCost(string modelKey, int inputTokens, int outputTokens);

    /// <summary>The cost of a call with cache reads and writes counted apart.</summary>
    decimal CalculateCost(string modelKey, int freshInputTokens, int cacheReadTokens, int cacheCreationTokens, int outputTokens);

    /// <summary>The cost of an embedding call.</summary>
    decimal CalculateEmbeddingCost(string modelKey, int tokens);

    /// <summary>Reloads the prices.</summary>
    Task ReloadCostsAsync();
}
