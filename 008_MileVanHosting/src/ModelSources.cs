using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Coding.Routing;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.LocalRuntime;
using SydeTor.LlmRouting.Providers;
using SydeTor.RemoteControl.Agent;
using Microsoft.Extensions.Options;

namespace MileVan.Hosting;

/// <summary>
/// The canonical per-root model-source document: the configured sources, the
/// managed Ollama artifacts behind them and the recorded local model preferences.
/// </summary>
public sealed record ModelSourcesDocument(long Revision, IReadOnlyList<ConfiguredModelSource> Sources)
{
    public Guid Generation
    {
        get;
        init;
    }

    /// <summary>The raw read-back stamp the document was read against — never
    /// serialized. Part of <see cref="Identity"/>, which compares generation,
    /// then revision, then stamp.</summary>
    [JsonIgnore]
    internal string? ReadStamp
    {
        get;
        init;
    }

    /// <summary>
    /// Tuple equality compares the fields in the order given.
    /// </summary>
    internal (Guid Generation, long Revision, string? ReadStamp) Identity => (Generation, Revision, ReadStamp);

    /// <summary>
    /// The managed Ollama installations behind the configured sources, carried on
    /// the canonical document rather than in a second store.
    /// </summary>
    public IReadOnlyList<ManagedOllamaArtifact> ManagedArtifacts
    {
        get;
        init;
    } = [];

    /// <summary>
    /// The local model preferences recorded beside the artifacts and sources.
    /// </summary>
    public IReadOnlyList<LocalModelPreference> LocalModels
    {
        get;
        init;
    } = [];

    /// <summary>
    /// Whether local models are preferred when a request is declined;
    /// <c>true</c> by default.
    /// </summary>
    public bool PreferLocalModelsOnDecline
    {
        get;
        init;
    } = true;
}

/// <summary>DI registration for the per-root canonical model-source document.</summary>
public static class ModelSourcesRegistration
{
    public static IServiceCollection AddMileVanModelSources(this IServiceCollection services, MileVanDataPaths paths, IConfiguration? configuration = null)
    {
        // Read the document once; every sources-derived registration below is
        // built from this one read.
        ModelSourcesDocument document = new ModelSourcesStore(paths).ReadOrEmpty(out _);
        services.AddSingleton<ModelSourcesStore>();
        // This resolves to the same singleton store instance.
        services.AddSingleton<IOllamaArtifactAdmission>(sp => sp.GetRequiredService<ModelSourcesStore>());
        ManagedOllamaCompatibleHandler.Register(services);
        services.AddSingleton<OllamaSetupClient>();
        // Vision storage options, bound from configuration when it is supplied.
        services.AddOptions<MileVan.Hosting.Models.OllamaVisionStorageOptions>();
        if (configuration is not null)
        {
            services.Configure<MileVan.Hosting.Models.OllamaVisionStorageOptions>(
                configuration.GetSection("Coding:OllamaVisionStorage"));
        }
        services.AddSingleton<IOllamaVisionArtifactStore, MileVan.Hosting.Models.OllamaVisionArtifactStore>();
        services.AddSingleton<OllamaVisionRepair>();
        // One app procedure store; an earlier registration wins.
        services.TryAddSingleton<SydeTor.Agent.Procedures.IAgentProcedureStore,
            MileVan.Hosting.Projects.FileAppProcedureStore>();
        services.AddSingleton<OpenModelDiscovery>();

        // Use the Ollama-aware lane source when no lane source is registered or
        // only the options-based one is; any other custom lane source is kept.
        services.AddSingleton<OllamaCodingLaneSource>();
        // A single resolution returns the last registration, so that descriptor is the one checked
        // and replaced.
        var existingLaneSource = services.LastOrDefault(d => d.ServiceType == typeof(ICodingLaneSource));
        if (existingLaneSource is null || existingLaneSource.ImplementationType == typeof(OptionsCodingLaneSource))
        {
            if (existingLaneSource is not null)
            {
                services.Remove(existingLaneSource);
            }
            services.AddSingleton<ICodingLaneSource>(sp => sp.GetRequiredService<OllamaCodingLaneSource>());
        }

        // Managed Ollama never auto-pulls missing models.
        services.PostConfigure<OllamaProviderOptions>(o => o.AutoPullMissingModels = false);

        // Each enabled source is validated before anything is registered for it, so an invalid
        // enabled source fails startup here. When several enabled sources share a kind, their
        // PostConfigure calls run in order, and the last one's endpoint and model win.
        foreach (ConfiguredModelSource source in document.Sources.Where(s => s.Enabled))
        {
            source.Validate(requireApiKey: true);
            // A kind not listed below gets no provider settings, but it still gets a lane further
            // down.
            switch (source.Kind)
            {
                case "OpenRouter":
                    services.PostConfigure<OpenRouterProviderOptions>(o =>
                    {
                        o.Endpoint = source.Endpoint!;
                        o.DefaultModel = source.Model;
                    });
                    break;
                case "Ollama":
                    services.PostConfigure<OllamaProviderOptions>(o =>
                    {
                        o.Endpoint = source.Endpoint!;
                        o.DefaultModel = source.Model;
                        // This drops any nodes configured elsewhere, leaving this source's
                        // endpoint.
                        o.Nodes.Clear();
                        // This runs after the blanket PostConfigure above, and it keeps auto-pull
                        // off for this source as well.
                        o.AutoPullMissingModels = false;
                    });
                    break;
                case "LMStudio":
                    services.PostConfigure<LMStudioProviderOptions>(o =>
                    {
                        o.Endpoint = source.Endpoint!;
                        o.DefaultModel = source.Model;
                    });
                    break;
                case "Compatible":
                    // A compatible source is registered as its own ILlmProvider.
                    services.AddSingleton<ILlmProvider>(sp => ConfiguredCompatibleProvider.Create(
                        source,
                        sp.GetRequiredService<ILlmApiKeyProvider>(),
                        sp.GetRequiredService<IHttpClientFactory>(),
                        sp.GetRequiredService<ILoggerFactory>()));
                    break;
            }
        }

        // Derive one lane per enabled source. A lane with the same name and the
        // same provider is replaced in place; the same name under a different
        // provider fails closed, naming the conflict.
        services.PostConfigure<CodingLaneOptions>(options =>
        {
            // This runs when CodingLaneOptions is first resolved, not during registration, so a
            // name conflict throws at that point. It works from the startup read, so later edits
            // to the document are not reflected here.
            foreach (ConfiguredModelSource source in document.Sources.Where(s => s.Enabled))
            {
                // Names match case-insensitively, and FindIndex takes the first match. Two enabled
                // sources with the same name therefore meet the lane the first one derived, so the
                // second either replaces it or throws.
                int existing = options.Lanes.FindIndex(l => l.Name.Equals(source.Name, StringComparison.OrdinalIgnoreCase));
                if (existing >= 0 && !options.Lanes[existing].Provider.Equals(source.Provider, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "Source name '" + source.Name + "' conflicts with an existing lane. Choose another source name.");
                }
                // A new lane's priority is the lane count plus 20. For example, with 3 lanes it
                // gets 23, and the next new one gets 24.
                var derived = new CodingLane(source.Name, source.Provider, source.Model)
                {
                    ModelLocation = CodingModelLocations.ReviewedEndpoint(source.Provider, source.Endpoint)!,
                    Description = source.Name + " (" + source.Kind + ")",
                    // Replace in place: inherit the existing lane's priority and
                    // preferences. A new name lands after the existing lanes.
                    Priority = existing >= 0 ? options.Lanes[existing].Priority : options.Lanes.Count + 20,
                    PreferOnDecline = existing >= 0 && options.Lanes[existing].PreferOnDecline,
                    ReducedRefusal = (existing >= 0 && options.Lanes[existing].ReducedRefusal)
                        || LocalModelBehaviors.Classify(source.Model).ReducedRefusal,
                };
                if (existing >= 0)
                {
                    // Writing back at the same index keeps the lane's position in the list.
                    options.Lanes[existing] = derived;
                }
                else
                {
                    options.Lanes.Add(derived);
                }
            }
        });

        return services;
    }
}
