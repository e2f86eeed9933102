using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Coding.Routing;

/// <summary>The models a lane can run: its provider's catalog (a native lane's catalog provider when its runner names one).</summary>
public sealed class CodingModelCatalog(ILlmProviderRegistry registry, IEnumerable<INativeLaneRunner> runners)
{
    /// <summary>The lane's catalog; an unregistered provider gives an empty catalog with the reason.</summary>
    public async Task<LlmModelCatalog> GetCatalogAsync(CodingLane lane, CancellationToken ct = default)
    {
        var name = lane.IsNative
            ? runners.FirstOrDefault(r => r.Supports(lane))?.ModelCatalogProvider ?? lane.Provider
            : lane.Provider;
        var provider = registry.GetProvider(name);
        if (provider is null)
            return new LlmModelCatalog([], "lane:" + lane.Name) { UnavailableReason = $"No model provider named {name} is registered." };
        if (provider is ILlmModelCatalogProvider catalog)
            return await catalog.GetModelCatalogAsync(ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        return new LlmModelCatalog(await provider.GetAvailableModelsAsync().ConfigureAwait(false), provider.ProviderName);
    }

    /// <summary>The model ids of the lane's catalog.</summary>
    public async Task<IReadOnlyList<string>> GetModelsAsync(CodingLane lane, CancellationToken ct = default) =>
        (await GetCatalogAsync(lane, ct).ConfigureAwait(false)).Models;
}
