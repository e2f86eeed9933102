using System.Collections.Generic;
using System.Threading.Tasks;
using SydeTor.Abstractions.LlmRouting;

namespace MileVan.Hosting.Llm;

/// <summary>
/// MileVan's <see cref="ILlmCapabilitiesService"/>: vision support is reported by the registered
/// provider, falling back to the static vision model family map. Function calling and streaming
/// are reported on; embeddings are reported off.
/// </summary>
public sealed class MileVanLlmCapabilitiesService : ILlmCapabilitiesService
{
    private readonly ILlmProviderRegistry _registry;

    public MileVanLlmCapabilitiesService(ILlmProviderRegistry registry)
    {
        _registry = registry;
    }

    /// <summary>
    /// A registered provider's answer wins, even when it is false. The family map is used only when
    /// no provider is registered under that name.
    /// </summary>
    public bool SupportsVision(string provider, string model)
        => _registry.GetProvider(provider)?.SupportsVision(model)
           ?? VisionModelFamilies.SupportsVision(provider, model);

    public IEnumerable<string> GetVisionCapableModels(string provider)
        => VisionModelFamilies.GetVisionCapableModels(provider);

    public IEnumerable<string> GetVisionCapableProviders()
        => VisionModelFamilies.GetVisionCapableProviders();

    /// <summary>
    /// The class keeps no cached state, so there is nothing to refresh.
    /// </summary>
    public Task RefreshCapabilitiesAsync() => Task.CompletedTask;

    /// <summary>
    /// A new object is built per call. Only vision support depends on the provider and model.
    /// </summary>
    public LlmModelCapability GetModelCapability(string provider, string model)
        => new()
        {
            Provider = provider,
            Model = model,
            SupportsVision = SupportsVision(provider, model),
            SupportsFunctionCalling = true,
            SupportsStreaming = true,
            SupportsEmbeddings = false,
        };
}
