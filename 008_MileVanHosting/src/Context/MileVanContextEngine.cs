/*
 * Puts a coding context engine into the host in three places: an availability check, a search tool
 * in the capability catalog, and a keyed context injector. Availability uses a configuration
 * override if one parses as a boolean, and otherwise the app preference, which defaults to
 * enabled. At host start, the search tool is registered with a delegate that picks the working
 * root from the ambient turn. The injector builds a context pack from the user's message inside
 * the conversation's active checkout. Post-configuration then adds the injector's name to both
 * injector name lists in CodingOptions.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.Context;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;
using SydeTor.Coding;
using SydeTor.Coding.Context;

namespace MileVan.Hosting.Context;

/// <summary>Context-engine availability: a configuration override wins, otherwise the app preference.</summary>
public sealed class MileVanContextEngineAvailability : ICodingContextEngineAvailability
{
    AppPreferencesStore store;
    IConfiguration? configuration;

    public const string OverrideKey = "Coding:ContextEngine:Override";

    public MileVanContextEngineAvailability(AppPreferencesStore preferences,
        IConfiguration? configuration = null)
    {
        this.store = preferences;
        this.configuration = configuration;
    }

    public ValueTask<bool> IsEnabledAsync(CancellationToken ct = default)
    {
        // Only text that bool.TryParse accepts forces the result, such as "true" or "False". A
        // missing key, or a value like "yes", falls through to the preference.
        if (bool.TryParse(configuration?[OverrideKey], out var forced)) return ValueTask.FromResult(forced);
        // If there is no preferences store, the engine counts as enabled.
        return ValueTask.FromResult(store?.Current.ContextEngineEnabled ?? true);
    }
}

/// <summary>Registers the context-pack search tool in the capability catalog when the host starts.</summary>
public sealed class MileVanContextToolRegistration : IHostedService
{
    ICapabilityCatalog catalog;
    ICodingContextPackEngine engine;
    IOptions<CodingOptions> options;
    ICodingContextEngineAvailability availability;
    ActiveCodingWorkspaces activeWorkspaces;
    CodingContextTurnOverrides? turnOverrides;

    public MileVanContextToolRegistration(ICapabilityCatalog catalog, ICodingContextPackEngine engine,
        IOptions<CodingOptions> options, ICodingContextEngineAvailability availability,
        ActiveCodingWorkspaces activeWorkspaces,
        CodingContextTurnOverrides? turnOverrides = null)
    { this.catalog = catalog; this.engine = engine; this.options = options; this.availability = availability;
        this.activeWorkspaces = activeWorkspaces; this.turnOverrides = turnOverrides; }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The root is supplied as a delegate, so the ambient turn is read when the delegate runs,
        // not once at startup.
        var descriptor = CodingContextTools.CreateSearchTool(engine, () =>
        {
            var turn = AsyncLocalCurrentTurnContextAccessor.Ambient;
            // The conversation's active workspace comes first, then the turn's own WorkspaceRoot,
            // and last the configured repository root.
            if (turn is not null && activeWorkspaces.Get(turn.ConversationId) is { } active) return active.FullRoot;
            if (!string.IsNullOrWhiteSpace(turn?.WorkspaceRoot)) return turn.WorkspaceRoot;
            return options.Value.RepositoryRoot;
        }, () => options.Value, availability, turnOverrides, "coding");
        // Registration happens only in StartAsync. StopAsync leaves the descriptor in the catalog.
        this.catalog.Register(descriptor);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) { return Task.CompletedTask; }
}

public static class MileVanContextEngineExtensions
{
    /// <summary>Adds the context-engine availability, the search tool registration and the context
    /// injector names.</summary>
    public static IServiceCollection AddMileVanContextEngine(this IServiceCollection services)
    {
        // TryAdd keeps any registration made earlier for these interfaces. The factory passes
        // along a preferences store that may be missing, and the availability check then treats
        // that as enabled.
        services.TryAddSingleton<ICodingContextEngineAvailability>(sp =>
            new MileVanContextEngineAvailability(sp.GetService<AppPreferencesStore>()!,
                sp.GetService<IConfiguration>()));
        services.TryAddSingleton<ICodingContextPackEngine, CodingContextPackEngine>();
        services.AddHostedService<MileVanContextToolRegistration>();
        // The "codingContextEngine" injector: the engine's coding-turn pack for the turn's words in its checkout, when the
        // engine serves the turn (configuration switch, then the turn's own setting, else the host's availability).
        services.AddKeyedSingleton<IContextInjector>("codingContextEngine", (sp, _) => new ContextInjector(async (request, ct) =>
        {
            var settings = sp.GetRequiredService<IOptions<CodingOptions>>().Value.ContextEngine;
            // The checks short-circuit in order. No active workspace, a blank message, or a
            // disabled ContextEngine setting each return null before availability is consulted.
            // The ambient turn's ContextEngineEnabled, when set, overrides the availability
            // service, which is only awaited when the turn leaves it null.
            if (sp.GetRequiredService<ActiveCodingWorkspaces>().Get(request.ConversationId) is not { } workspace || string.IsNullOrWhiteSpace(request.UserMessage)
                || !settings.Enabled || !(AsyncLocalCurrentTurnContextAccessor.Ambient?.ContextEngineEnabled
                    ?? await sp.GetRequiredService<ICodingContextEngineAvailability>().IsEnabledAsync(ct).ConfigureAwait(false)))
                return null;
            var pack = await sp.GetRequiredService<ICodingContextPackEngine>().BuildAsync(workspace.FullRoot, request.UserMessage, settings, ct).ConfigureAwait(false);
            // An empty pack injects nothing. Otherwise the pack is rendered under the
            // "coding-context" label.
            return pack.Items.Count == 0 ? null : KnowledgeContextPackFormatter.Render(pack, "coding-context", 1);
        }));
        services.PostConfigure<CodingOptions>(coding =>
        {
            // The name is added to both lists, so the injector applies on the regular injector
            // path and on the native lane.
            AddName(coding.AdditionalInjectorNames, "codingContextEngine");
            AddName(coding.NativeLaneInjectorNames, "codingContextEngine");
        });
        return services;
    }

    static void AddName(List<string> names, string name)
    {
        // The check ignores case, so "CodingContextEngine" already in the list prevents a
        // duplicate. Running post-configuration more than once also leaves a single entry.
        if (!names.Contains(name, StringComparer.OrdinalIgnoreCase)) names.Add(name);
    }
}
