using SydeTor.Abstractions.LlmRouting;

namespace MileVan.Hosting.Llm;

/// <summary>
/// ILlmCapabilitiesService for MileVan.Hosting.
/// Vision info is fully in-memory (no remote fetch required).
/// Falls back to VisionModelFamilies if the provider doesn't override.
/// </summary>
public sealed class MileVanLlmCapabilitiesService : ILlmCapabilitiesService
{
    private readonly ILlmProviderRegistry _registry;

    public MileVanLlmCapabilitiesService(ILlmProviderRegistry registry)
    {
        _registry = registry;
    }

    public bool SupportsVision(string provider, string model)
    {
        var providerImpl = _registry.GetProvider(provider);
        // A registered provider's answer wins, even when it is false; VisionModelFamilies is
        // consulted only when no provider is registered under that name.
        return providerImpl?.SupportsVision(model)
               ?? VisionModelFamilies.SupportsVision(provider, model);
    }

    public IEnumerable<string> GetVisionCapableModels(string provider)
    {
        // The model and provider lists come only from VisionModelFamilies, so they can disagree
        // with SupportsVision for a provider that overrides it.
        return VisionModelFamilies.GetVisionCapableModels(provider);
    }

    public IEnumerable<string> GetVisionCapableProviders()
    {
        return VisionModelFamilies.GetVisionCapableProviders();
    }

    public Task RefreshCapabilitiesAsync()
    {
        // No remote capabilities API implemented here.
        // These are loaded in-memory from VisionModelFamilies.
        return Task.CompletedTask;
    }

    public LlmModelCapability GetModelCapability(string provider, string model)
    {
        return new LlmModelCapability
        {
            Provider = provider,
            Model = model,
            SupportsVision = SupportsVision(provider, model),
            SupportsFunctionCalling = true,
            SupportsStreaming = true,
            SupportsEmbeddings = false,
        };
    }
}
