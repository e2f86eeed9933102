using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Agent.Runtime;
using SydeTor.Coding;
using SydeTor.Coding.Memory;
using SydeTor.Coding.Routing;
using SydeTor.PersonalMemory;

namespace MileVan.Hosting.Memory;

/// <summary>
/// Wires personal memory into the desktop host: the file-backed per-user store, the manual
/// memory tools, the capture service, and idle/startup consolidation.
/// </summary>
public static class MileVanPersonalMemoryRegistration
{
    public const string ConfigurationSection = "PersonalMemory";

    /// <summary>
    /// The write gate is per-PROCESS, not per-host.
    /// </summary>
    /// <remarks>
    /// More than one host may live in one process; a second gate would let them write over the
    /// same on-disk store underneath each other, so every host shares this instance.
    /// </remarks>
    public static PersonalMemoryWriteGate SharedGate { get; } = new();

    /// <summary>
    /// Integration settings, readable before the DI graph is touched. An absent section leaves
    /// the defaults in force.
    /// </summary>
    public static PersonalMemoryOptions BindOptions(IConfiguration? configuration)
    {
        var options = new PersonalMemoryOptions();
        // A missing section binds nothing, so every default stays.
        configuration?.GetSection(ConfigurationSection).Bind(options);
        return options;
    }

    /// <summary>
    /// Point personal-memory extraction at a configured coding lane. An explicit
    /// <c>PersonalMemory:RouteProvider</c>/<c>RouteModel</c> pair always wins; otherwise the
    /// default lane, or the lane with the lowest priority, fills both.
    /// </summary>
    public static PersonalMemoryOptions WithDefaultRoute(PersonalMemoryOptions options, CodingLaneOptions? lanes)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Both values must be set to win. A provider without a model, or the reverse, is
        // overwritten by the lane's pair.
        if (!string.IsNullOrWhiteSpace(options.RouteProvider)
            && !string.IsNullOrWhiteSpace(options.RouteModel))
        {
            return options;
        }

        if (lanes is null || lanes.Lanes.Count == 0)
        {
            return options;
        }

        // A routable lane means BOTH a provider and a model, and no native lane.
        var routable = lanes.Lanes.Where(l => !l.IsNative
            && !string.IsNullOrWhiteSpace(l.Provider)
            && !string.IsNullOrWhiteSpace(l.Model)).ToList();
        // The default lane matches case-insensitively, but only among routable lanes. A
        // non-routable default falls back to the lowest Priority, and ties keep list order.
        var chosen = routable.FirstOrDefault(l => string.Equals(l.Name, lanes.DefaultLane, StringComparison.OrdinalIgnoreCase))
                     ?? routable.OrderBy(l => l.Priority).FirstOrDefault();
        if (chosen is null)
        {
            return options;
        }

        // The same instance passed in is changed and returned.
        options.RouteProvider = chosen.Provider;
        options.RouteModel = chosen.Model;
        return options;
    }

    public static IServiceCollection AddMileVanPersonalMemory(
        this IServiceCollection services,
        MileVanDataPaths paths,
        IConfiguration? configuration)
    {
        // TryAdd keeps any store a host registered earlier.
        services.TryAddSingleton<IPersonalMemoryStore>(_ => new FilePersonalMemoryStore(paths));
        // Every host receives the one static gate instance.
        services.TryAddSingleton(SharedGate);

        // Availability and turn context are per HOST.
        services.TryAddSingleton<IPersonalMemoryAvailability>(sp => new MileVanMemoryAvailability(
            sp.GetService<AppPreferencesStore>()));
        services.TryAddSingleton<MileVanMemoryTurns>(sp => new MileVanMemoryTurns(
            MileVanMemoryScope.ForCurrentUser(),
            sp.GetService<TimeProvider>()));
        // The same MileVanMemoryTurns instance backs the turn-context provider, so tools,
        // capture and maintenance share one turn state.
        services.TryAddSingleton<IPersonalMemoryTurnContextProvider>(sp =>
            sp.GetRequiredService<MileVanMemoryTurns>());

        // The route lane resolves at FIRST USE, never at host build.
        services.TryAddSingleton(sp =>
        {
            var options = BindOptions(configuration);
            var lanes = sp.GetService<IOptions<CodingLaneOptions>>()?.Value;
            return WithDefaultRoute(options, lanes);
        });

        // This comes after the host's own TryAdd registrations, so any TryAdd of the same types
        // made inside it leaves the host's choices in place.
        services.AddSwarmPersonalMemory();

        services.TryAddSingleton(sp => new MileVanMemoryTools(
            sp.GetRequiredService<IPersonalMemoryStore>(),
            sp.GetRequiredService<PersonalMemoryOptions>(),
            sp.GetRequiredService<IPersonalMemoryAvailability>(),
            sp.GetRequiredService<IPersonalMemoryTurnContextProvider>(),
            sp.GetRequiredService<PersonalMemoryWriteGate>(),
            sp.GetService<ILoggerFactory>(),
            sp.GetService<TimeProvider>()));

        services.TryAddSingleton<MileVanMemoryCapture>();

        services.TryAddSingleton<MileVanDreamingOptions>(_ =>
        {
            var options = new MileVanDreamingOptions();
            configuration?.GetSection($"{ConfigurationSection}:Dreaming").Bind(options);
            return options;
        });
        // Built as one singleton so the hosted service below is the same instance that callers and
        // tests resolve.
        services.TryAddSingleton(sp => new MileVanMemoryMaintenance(
            sp.GetRequiredService<IServiceScopeFactory>(),
            sp.GetRequiredService<MileVanMemoryTurns>(),
            sp.GetRequiredService<PersonalMemoryOptions>(),
            sp.GetRequiredService<MileVanDreamingOptions>(),
            sp.GetService<ILogger<MileVanMemoryMaintenance>>(),
            sp.GetService<TimeProvider>(),
            sp.GetServices<IIdleMaintenanceStep>()));

        // Resolving the singleton here avoids a second maintenance loop with its own generation
        // state.
        services.AddHostedService(sp => sp.GetRequiredService<MileVanMemoryMaintenance>());
        services.AddHostedService<MileVanMemoryToolRegistration>();

        // RepoMemory — the second recall surface: its proposal store, plus enrollment on both
        // injector lists so coding turns actually receive the memories.
        services.TryAddSingleton<IRepoMemoryProposalStore>(_ => new FileRepoMemoryProposalStore(paths));

        // The two injectors those names enroll: the memories recalled for the turn's words in its scope (none in a
        // temporary chat), and the repository memory entries a person applied.
        services.AddKeyedSingleton<IContextInjector>("personal-memory", (sp, _) => new ContextInjector(async (request, ct) =>
            sp.GetRequiredService<MileVanMemoryTurns>().Resolve(request) is { Incognito: false } turn
            && await sp.GetRequiredService<PersonalMemoryService>().RecallAsync(turn.Scope, request.UserMessage, ct: ct).ConfigureAwait(false) is { Count: > 0 } facts
                ? "What you remember about the person:\n" + string.Join("\n", facts.Select(f => "- " + f.Text))
                : null));
        services.AddKeyedSingleton<IContextInjector>("repoMemory", (sp, _) => new ContextInjector(async (request, ct) =>
            sp.GetRequiredService<ActiveCodingWorkspaces>().Get(request.ConversationId) is { } workspace
            && (await sp.GetRequiredService<IRepoMemoryProposalStore>().ListAsync(workspace.FullRoot, includeClosed: true, ct).ConfigureAwait(false))
                .Where(p => p.Status == RepoMemoryProposalStatus.Applied).ToList() is { Count: > 0 } entries
                ? "Repository memory:\n" + string.Join("\n", entries.Select(e => "- " + e.Entry.Trim()))
                : null));

        // PostConfigure runs after every Configure and after binding, so these names survive
        // whatever configuration supplies.
        services.PostConfigure<CodingOptions>(coding =>
        {
            AddName(coding.AdditionalInjectorNames, "repoMemory");
            AddName(coding.AdditionalInjectorNames, "personal-memory");
            // The coding lane loop's injector surface is a separate list.
            AddName(coding.NativeLaneInjectorNames, "personal-memory");
            AddName(coding.NativeLaneInjectorNames, "repoMemory");
        });

        return services;
    }

    private static void AddName(List<string> names, string name)
    {
        // The comparison is case-insensitive, so a name already configured in another case, or a
        // repeated registration, adds no duplicate.
        if (!names.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            names.Add(name);
        }
    }
}
