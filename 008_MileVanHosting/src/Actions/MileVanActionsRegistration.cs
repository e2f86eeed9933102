using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SydeTor.Coding.Actions;

namespace MileVan.Hosting.Actions;

/// <summary>
/// Registers the coding-actions surface into the daemon:
/// <para>• <see cref="FileCodingActionStore"/> as the singleton store</para>
/// <para>• <see cref="MileVanActionBackgroundStarter"/> wired to the resolved
/// background-shell manager (resolved lazily per call)</para>
/// <para>• <see cref="MileVanActionLlmCallback"/> and a session route resolver</para>
/// <para>• The Core registrar for the rest of the coding-actions services.</para>
/// </summary>
public static class MileVanActionsRegistration
{
    public static IServiceCollection AddMileVanActions(this IServiceCollection services, MileVanDataPaths paths)
    {
        // TryAdd keeps any registration a host made earlier.
        services.TryAddSingleton<ICodingActionStore>(_ => new FileCodingActionStore(paths));
        // The manager is looked up on every call. When none is registered, StartAsync throws and
        // Stop/IsRunning report false.
        services.TryAddSingleton<ICodingActionBackgroundStarter>(sp =>
            new MileVanActionBackgroundStarter(() => sp.GetService<SydeTor.Coding.Tools.BackgroundShell.BackgroundShellManager>()));
        // Hands over the provider itself, so the callback never sees null and scopes each call.
        services.TryAddSingleton<ICodingActionLlmCallback>(sp =>
            new MileVanActionLlmCallback(() => sp));
        services.TryAddSingleton<ICodingActionSessionRouteResolver>(sp =>
        {
            // Checked once, when the singleton is first resolved. A catalog registered later is
            // not picked up.
            var sessions = sp.GetService<WorkspaceSessionCatalog>();
            return sessions is null ? new NullRouteResolver() : new SessionCatalogActionRouteResolver(sessions);
        });
        services.AddSydeTorCodingActions();
        return services;
    }

    private sealed class NullRouteResolver : ICodingActionSessionRouteResolver
    {
        public (string? LaneName, string? ModelName) Resolve(string sessionId) => (null, null);
    }
}

/// <summary>
/// Resolves a launching session's lane/model from the session catalog when
/// one is registered; hosts without the catalog fall back to a resolver that
/// returns no lane and no model.
/// </summary>
public sealed class SessionCatalogActionRouteResolver(WorkspaceSessionCatalog sessions) : ICodingActionSessionRouteResolver
{
    public (string? LaneName, string? ModelName) Resolve(string sessionId)
    {
        // A blank session id returns nothing without querying the catalog.
        if (string.IsNullOrWhiteSpace(sessionId))
            return (null, null);

        // Blocks on the async lookup because the resolver contract is synchronous.
        var info = sessions.ObserveAsync(sessionId).GetAwaiter().GetResult();
        var lane = info?.LaneName;
        string? model = null;
        // The lane can be set while the model stays null when ModelChoices has no entry for that
        // lane.
        if (info is not null && !string.IsNullOrEmpty(lane) && info.ModelChoices.TryGetValue(lane, out var chosen))
            model = chosen;
        return (lane, model);
    }
}
