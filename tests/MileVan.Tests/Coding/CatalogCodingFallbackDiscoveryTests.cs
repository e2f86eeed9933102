/*
 * Checks that fallback discovery reads a provider's model catalog and proposes only models that
 * support tools and stay under the price cap. It skips models already tried and puts the preferred
 * namespace first. One fake object acts as both the registered provider and its catalog. The
 * registry wraps it, and the discovery takes the enabled providers, namespaces and cap from
 * options.
 */
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Coding;
using SydeTor.Coding.Routing;
using SydeTor.LlmRouting.Services;

namespace MileVan.Tests.Coding;

public sealed class CatalogCodingFallbackDiscoveryTests
{
    /// <summary>
    /// The fake answers only what discovery needs. Its tool chat throws, so any chat attempt during
    /// discovery would fail the test. Its catalog details hold five models, each built to pass or
    /// fail one filter.
    /// </summary>
    private sealed class Catalog : ILlmProvider, ILlmModelCatalogProvider
    {
        public string ProviderName => "OpenRouter";
        public Task<(bool Success, string Message)> TestConnectivityAsync() => Task.FromResult((true, ""));
        public Task<List<string>> GetAvailableModelsAsync() => Task.FromResult(new List<string>());
        public bool SupportsVision(string model) => false;
        public Task<ChatToolUseResponse> ChatWithToolsAsync(ChatToolUseRequest request, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<LlmModelCatalog> GetModelCatalogAsync(CancellationToken ct = default) => Task.FromResult(new LlmModelCatalog([], "test")
        {
            Details =
            [
                new LlmCatalogModel("other/cheap") { SupportsTools = true, InputPricePerMillionUsd = 1 },
                new LlmCatalogModel("qwen/coder") { SupportsTools = true, InputPricePerMillionUsd = 1 },
                new LlmCatalogModel("qwen/no-tools") { SupportsTools = false },
                new LlmCatalogModel("qwen/pricey") { SupportsTools = true, InputPricePerMillionUsd = 50 },
                new LlmCatalogModel("qwen/tried") { SupportsTools = true },
            ],
        });
    }

    [Fact]
    public async Task Tool_models_within_the_caps_are_found_preferred_namespace_first()
    {
        var registry = new LlmProviderRegistry([new Catalog()]);
        var discovery = new CatalogCodingFallbackDiscovery(registry, Options.Create(new CodingOptions
        {
            FallbackDiscovery = new() { Enabled = true, Providers = ["OpenRouter"], PreferredModelNamespaces = ["qwen"], MaxInputPricePerMillionUsd = 10 },
        }));

        // "qwen/tried" is passed as a lane already used. It is left out even though it supports
        // tools and has no price set.
        var found = await discovery.DiscoverAsync([], [new CodingLane("t", "OpenRouter", "qwen/tried")],
            new CodingFallbackContext("c1", "hi", LaneOutcomeKind.Failed), default);

        // Traced: other/cheap passes (tools, price 1 ≤ 10) but is outside the preferred namespace.
        // qwen/coder passes and is preferred. no-tools fails the tool filter, pricey fails the cap
        // (50 > 10), and tried is already used. Preferred first gives coder, then cheap.
        Assert.Equal(["qwen/coder", "other/cheap"], found.Lanes.Select(l => l.Model));
    }
}
