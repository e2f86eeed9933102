using Microsoft.Extensions.Options;
using SydeTor.Coding.Routing;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.LocalRuntime;

namespace MileVan.Hosting;

/// <summary>
/// When no terminal lanes are configured, seeds one from each ByoK provider
/// (if it has an API key and a default model) plus the native lanes of CLI tools found
/// — so Code works as soon as the user adds a key or installs a CLI tool. It
/// runs at the end of options configuration and never overrides explicitly
/// configured lanes.
/// </summary>
public sealed class DefaultLaneSeeder : IPostConfigureOptions<CodingLaneOptions>
{
    private readonly ILlmApiKeyProvider _keys;
    private readonly LlmProvidersOptions _providers;
    private readonly Func<string, bool> _cliInstalled;

    /// <summary>
    /// Lane name of the Venice model preferred when another model declines.
    /// </summary>
    public const string DeclineFallbackLaneName = "venice-uncensored";

    public DefaultLaneSeeder(
        ILlmApiKeyProvider keys, LlmProvidersOptions providers)
        : this(keys, providers, IsCliInstalled)
    {
    }

    /// <summary>
    /// Lets the CLI presence check be replaced.
    /// </summary>
    internal DefaultLaneSeeder(
        ILlmApiKeyProvider keys, LlmProvidersOptions providers, Func<string, bool> cliInstalled)
    {
        _keys = keys;
        _providers = providers;
        _cliInstalled = cliInstalled;
    }
    private static bool IsCliInstalled(string provider) => CodingLaneDiscovery.IsCliInstalled(provider);

    public void PostConfigure(string name, CodingLaneOptions options)
    {
        // Any configured lane disables seeding entirely.
        if (options.Lanes.Count > 0) return;

        var seeded = new List<CodingLane>(CodingLaneDiscovery.NativeLanes(_cliInstalled));
        // Selection groups already claimed by CLI lanes, compared case-insensitively.
        var groups = new HashSet<string>(
            seeded.Select(l => l.SelectionGroup).Where(g => !string.IsNullOrWhiteSpace(g))!,
            StringComparer.OrdinalIgnoreCase);

        // API lanes take priorities from 10 upward in ByokProviders order. For example, OpenAI and
        // Claude keys give 10 and 11, and the Venice fallback then takes the next value.
        int priority = 10;
        // ByoK API lanes: HTTP calls against the user's configured provider account, no subscription CLI involved.
        foreach (var (laneName, provider) in ByokProviders)
        {
            bool hasKey;
            // PostConfigure is synchronous, so the key check blocks. Any failure counts as no key.
            try { hasKey = _keys.HasApiKeyAsync(provider).GetAwaiter().GetResult(); }
            catch { hasKey = false; }
            if (!hasKey) continue;

            var model = DefaultModel(provider);
            if (string.IsNullOrWhiteSpace(model)) continue;

            // If this provider was already discovered as a subscription CLI lane, keep both visibly separate in the UI.
            var group = groups.Contains(provider) ? provider + " API" : provider;

            seeded.Add(new CodingLane(laneName, provider, model)
            {
                ModelLocation = CodingModelLocations.ReviewedEndpoint(provider, Endpoint(provider)),
                Description = provider + " API (BYOK)",
                SelectionGroup = group,
                Priority = priority++,
                ReducedRefusal = LocalModelBehaviors.Classify(model, null).ReducedRefusal
            });
        }

        // When a Venice lane exists, add the configured decline fallback model as a lane preferred on refusals.
        if (seeded.Any(l => l.Provider == "Venice"))
        {
            // Skipped when blank, or when a Venice lane already uses this model (trimmed, ordinal
            // match).
            var fallback = _providers.Venice.DeclineFallbackModel;
            if (!string.IsNullOrWhiteSpace(fallback)
                && !seeded.Any(l => l.Provider == "Venice"
                    && string.Equals(l.Model, fallback.Trim(), StringComparison.Ordinal)))
            {
                seeded.Add(new CodingLane(DeclineFallbackLaneName, "Venice", fallback.Trim())
                {
                    ModelLocation = CodingModelLocations.ReviewedEndpoint("Venice", _providers.Venice.Endpoint),
                    Description = "Venice API (BYOK), tried first when another model declines a request",
                    SelectionGroup = "Venice",
                    Priority = priority++,
                    PreferOnDecline = true,
                    ReducedRefusal = true
                });
            }
        }

        // Tool-loop fallback lanes follow.
        seeded.AddRange(CodingLaneDiscovery.ToolLoopFallbackLanes(_cliInstalled));

        // AutoSeeded marks these lanes as generated rather than configured.
        options.Lanes = seeded;
        options.AutoSeeded = true;
    }

    private string? Endpoint(string provider) => provider switch
    {
        "OpenAI" => _providers.OpenAI.Endpoint,
        "Claude" => _providers.Claude.Endpoint,
        "Gemini" => _providers.Gemini.Endpoint,
        "OpenRouter" => _providers.OpenRouter.Endpoint,
        "DeepSeek" => _providers.DeepSeek.Endpoint,
        "Grok" => _providers.Grok.Endpoint,
        "Venice" => _providers.Venice.Endpoint,
        _ => null
    };

    private string? DefaultModel(string provider) => provider switch
    {
        "OpenAI" => _providers.OpenAI.DefaultModel,
        "Claude" => _providers.Claude.DefaultModel,
        "Gemini" => _providers.Gemini.DefaultModel,
        "OpenRouter" => _providers.OpenRouter.DefaultModel,
        "DeepSeek" => _providers.DeepSeek.DefaultModel,
        "Grok" => _providers.Grok.DefaultModel,
        "Venice" => _providers.Venice.DefaultModel,
        _ => null
    };

    /// <summary>
    /// This order sets the seeded API lanes' priorities.
    /// </summary>
    private static readonly (string Lane, string Provider)[] ByokProviders =
    [
        ("openai", "OpenAI"),
        ("anthropic", "Claude"),
        ("gemini", "Gemini"),
        ("openrouter", "OpenRouter"),
        ("deepseek", "DeepSeek"),
        ("grok", "Grok"),
        ("venice", "Venice")
    ];
}
