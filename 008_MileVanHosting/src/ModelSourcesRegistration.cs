/*
 * Registers the model sources saved in the data folder as LLM providers and coding lanes in the
 * service collection. The saved sources are read once, when this method runs, and the captured
 * list feeds both the provider switch and the lane post-configuration, so later edits to the store
 * do not change these registrations. Ollama inventory is then handled at run time by
 * OllamaCodingLaneSource, which is made the lane source unless another custom source is already
 * registered.
 */
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Coding.Routing;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.Providers;
using SydeTor.LlmRouting.LocalRuntime;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System.Net.Http;

namespace MileVan.Hosting;

public static class ModelSourcesRegistration
{
    public static IServiceCollection AddMileVanModelSources(this IServiceCollection services, MileVanDataPaths paths)
    {
        var sources = new ModelSourcesStore(paths).Read().Sources;
        services.AddSingleton<ModelSourcesStore>();
        services.AddSingleton<OllamaSetupClient>();
        services.AddSingleton<OpenModelDiscovery>();
        services.AddSingleton<OllamaCodingLaneSource>();
        // Only the last ICodingLaneSource registration is checked. A custom source registered
        // earlier is kept, and only the options-backed default is swapped out.
        var old = services.LastOrDefault(d => d.ServiceType == typeof(ICodingLaneSource));
        if (old is null || old.ImplementationType == typeof(OptionsCodingLaneSource))
        {
            if (old is not null) services.Remove(old);
            services.AddSingleton<ICodingLaneSource>(sp => sp.GetRequiredService<OllamaCodingLaneSource>());
        }
        // Turned off for every setup, not only when an Ollama source is saved.
        services.PostConfigure<OllamaProviderOptions>(o => o.AutoPullMissingModels = false);
        foreach (var source in sources.Where(s => s.Enabled))
        {
            // Each enabled source is checked, with its model allowed to be empty, before any
            // provider settings are registered for it. Disabled sources are skipped completely.
            source.Validate(optionalModel: true);
            // A kind not listed here gets no provider settings but still gets a lane below. Each
            // Compatible source adds its own extra ILlmProvider rather than replacing one.
            switch (source.Kind)
            {
                case "OpenRouter": services.PostConfigure<OpenRouterProviderOptions>(o => { o.Endpoint = source.Endpoint; o.DefaultModel = source.Model; }); break;
                case "Ollama": services.PostConfigure<OllamaProviderOptions>(o => { o.Endpoint = source.Endpoint; o.DefaultModel = source.Model; o.Nodes.Clear(); o.AutoPullMissingModels = false; }); break;
                case "LMStudio": services.PostConfigure<LMStudioProviderOptions>(o => { o.Endpoint = source.Endpoint; o.DefaultModel = source.Model; }); break;
                case "Compatible": services.AddSingleton<ILlmProvider>(sp => ConfiguredCompatibleProvider.Create(source, sp.GetRequiredService<ILlmApiKeyProvider>(), sp.GetRequiredService<IHttpClientFactory>(), sp.GetRequiredService<ILoggerFactory>())); break;
            }
        }
        // This runs when CodingLaneOptions is first resolved, not here, so a name conflict is
        // thrown at that point.
        services.PostConfigure<CodingLaneOptions>(options =>
        {
            foreach (var source in sources.Where(s => s.Enabled))
            {
                // A lane matches a source by name, ignoring case. It may only be replaced when the
                // provider also matches.
                var existing = options.Lanes.FindIndex(l => l.Name.Equals(source.Name, StringComparison.OrdinalIgnoreCase));
                if (existing >= 0 && !options.Lanes[existing].Provider.Equals(source.Provider, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"Source name '{source.Name}' conflicts with an existing lane. Choose another source name.");
                // A replaced lane keeps its Priority and PreferOnDecline. A new lane goes after
                // the current count, so with 3 lanes the first new one gets 23 and the next gets
                // 24.
                var lane = new CodingLane(source.Name, source.Provider, source.Model) { Description = $"{source.Name} ({source.Kind})", Priority = existing >= 0 ? options.Lanes[existing].Priority : options.Lanes.Count + 20, PreferOnDecline = existing >= 0 && options.Lanes[existing].PreferOnDecline };
                if (existing >= 0) options.Lanes[existing] = lane; else options.Lanes.Add(lane);
            }
        });
        return services;
    }
}
