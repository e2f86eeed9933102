namespace SydeTor.Abstractions.LlmRouting;

/// <summary>A provider that describes its models beyond their ids.</summary>
public interface ILlmModelCatalogProvider
{
    /// <summary>The provider's models with what is known of each.</summary>
    Task<LlmModelCatalog> GetModelCatalogAsync(CancellationToken ct = default);
}
