/*
 * Adds coding lanes for local model servers at runtime. First, a built-in default server source is
 * kept only when no saved source shares its provider; lanes are discovered for it through
 * CodingCatalogDiscovery, with each probe limited to three seconds, and then appended. Next,
 * listening endpoints and the saved, default and configured provider endpoints are scanned. A
 * provider and a priority-81 lane are registered for each server that has no lane with the same
 * provider or name. Finally the OllamaCodingLaneSource is refreshed. Lanes are changed by
 * reassigning Lanes on the resolved options Value.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Coding.Routing;

namespace MileVan.Hosting;

/// <summary>Re-probes the configured local model servers (Ollama's native API plus LM Studio /
/// OpenAI-compatible stacks such as llama.cpp, vLLM, and llamafile) and feeds what is actually
/// loaded back into the coding-lane catalog, so newly pulled models and recently added servers
/// become selectable without restarting the service. Servers whose provider or name already has
/// a lane are not registered again.</summary>
internal static class LocalCodingModelDiscovery
{
    internal static async Task RefreshAsync(
        IServiceProvider services,
        CancellationToken ct = default)
    {
        var laneOptions = services.GetRequiredService<IOptions<CodingLaneOptions>>().Value;
        var configured = new ModelSourcesStore(services.GetRequiredService<MileVanDataPaths>()).Read();
        var defaultLmStudio = services.GetRequiredService<IOptions<SydeTor.LlmRouting.Configuration.LMStudioProviderOptions>>().Value;
        // When a saved source already has this provider, the array is empty: nothing is probed
        // here and no default endpoint is scanned below.
        var defaults = new[]
        {
            new SydeTor.LlmRouting.Configuration.ConfiguredModelSource
            {
                Name = "lmstudio", Kind = "LMStudio", RequiresApiKey = false,
                Endpoint = defaultLmStudio.Endpoint ?? "http://127.0.0.1:1234/v1"
            }
        }.Where(source => !configured.Sources.Any(saved => saved.Provider == source.Provider)).ToArray();
        var catalog = new SydeTor.LlmRouting.Providers.ConfiguredModelCatalog(
            services.GetRequiredService<IHttpClientFactory>(),
            services.GetRequiredService<SydeTor.LlmRouting.Configuration.ILlmApiKeyProvider>());
        var configuredLanes = await CodingCatalogDiscovery.DiscoverAsync(
            defaults.Select(source => new CodingLane(source.Name, source.Provider, string.Empty)
            {
                Priority = 80
            }),
            laneOptions.Lanes,
            async (lane, cancellation) =>
            {
                // Linked to the caller's token, so a probe ends after three seconds or on outer
                // cancellation, whichever comes first.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                timeout.CancelAfter(TimeSpan.FromSeconds(3));
                return await catalog.DiscoverAsync(
                    defaults.Single(source => source.Provider == lane.Provider), timeout.Token).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);
        // Builds a new collection from the existing lanes plus the discovered ones and assigns it
        // to the options instance resolved above.
        laneOptions.Lanes = [.. laneOptions.Lanes, .. configuredLanes];

        var discovery = new SydeTor.LlmRouting.Providers.LocalModelServerDiscovery(catalog);
        var servers = await discovery.DiscoverAsync(
            SydeTor.LlmRouting.Providers.LocalModelServerDiscovery.ListeningEndpoints(),
            configured.Sources.Select(source => source.Endpoint)
                .Concat(defaults.Select(source => source.Endpoint))
                .Append(services.GetRequiredService<IOptions<SydeTor.LlmRouting.Configuration.OllamaProviderOptions>>().Value.Endpoint),
            ct).ConfigureAwait(false);
        var providers = services.GetRequiredService<SydeTor.Abstractions.LlmRouting.ILlmProviderRegistry>();
        foreach (var source in servers)
        {
            // Checked against the list as it grows in this loop, so of two servers with the same
            // provider only the first gets a lane and a registered provider.
            if (laneOptions.Lanes.Any(lane => lane.Provider == source.Provider || lane.Name == source.Name)) { continue; }
            providers.RegisterProvider(SydeTor.LlmRouting.Providers.ConfiguredCompatibleProvider.Create(
                source,
                services.GetRequiredService<SydeTor.LlmRouting.Configuration.ILlmApiKeyProvider>(),
                services.GetRequiredService<IHttpClientFactory>(),
                services.GetRequiredService<ILoggerFactory>()));
            // Priority 81 keeps these lanes distinct from the default-source lanes, which use 80.
            laneOptions.Lanes = [.. laneOptions.Lanes, new CodingLane(source.Name, source.Provider, source.Model)
            {
                Priority = 81,
                Description = "Local model server (" + source.Endpoint + ")"
            }];
        }
        // Runs after both discovery passes and awaits the same token.
        await services.GetRequiredService<OllamaCodingLaneSource>().RefreshAsync(ct).ConfigureAwait(false);
    }
}
