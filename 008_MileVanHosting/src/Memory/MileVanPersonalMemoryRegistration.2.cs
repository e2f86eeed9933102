using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MileVan.Hosting.Chat;
using MileVan.Hosting.Preferences;
using SydeTor.Coding;
using SydeTor.Coding.Memory;
using SydeTor.Coding.Routing;
using SydeTor.PersonalMemory;
using System;
using System.Linq;

namespace MileVan.Hosting.Memory;

/// <summary>
/// Host integration for user-taught facts in general chat: the store, the per-user availability gate, the turn
/// scope, the agent tools, background capture and consolidation, and the repository-memory proposal store.
/// </summary>
/// <remarks>
/// <see cref="PersonalMemoryOptions.RouteProvider"/>/<see cref="PersonalMemoryOptions.RouteModel"/> may be left
/// unset: <see cref="WithDefaultRoute"/> fills them from the configured coding lanes.
/// </remarks>
public static class MileVanPersonalMemoryRegistration
{
    /// <summary>
    /// Process-wide write gate, so every composition in one process registers the same instance.
    /// </summary>
    public static PersonalMemoryWriteGate SharedGate { get; } = new();

    /// <summary>Configuration section name, shared by the binding below and the docs that reference it.</summary>
    public const string ConfigurationSection = "PersonalMemory";

    /// <summary>Creates <see cref="PersonalMemoryOptions"/> and binds the <c>PersonalMemory</c> section onto it
    /// when a configuration is given; otherwise returns the defaults.</summary>
    public static PersonalMemoryOptions BindOptions(IConfiguration? configuration)
    {
        // Defaults stay in place for any key the section omits.
        var options = new PersonalMemoryOptions();
        if (configuration is not null)
        {
            configuration.GetSection(ConfigurationSection).Bind(options);
        }

        return options;
    }

    /// <summary>
    /// Fills <see cref="PersonalMemoryOptions.RouteProvider"/>/<see cref="PersonalMemoryOptions.RouteModel"/>
    /// from the coding lanes when either is missing. No effect when both are already set.
    /// </summary>
    /// <remarks>
    /// Only lanes that are not native and name both a provider and a model are considered. The lane named by
    /// <see cref="CodingLaneOptions.DefaultLane"/> wins; otherwise the lane with the lowest priority value.
    /// </remarks>
    public static PersonalMemoryOptions WithDefaultRoute(PersonalMemoryOptions options, CodingLaneOptions? lanes)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Both must be set to skip; one set and one blank still lets a lane overwrite both.
        if (!string.IsNullOrWhiteSpace(options.RouteProvider) && !string.IsNullOrWhiteSpace(options.RouteModel))
        {
            return options;
        }

        if (lanes is not { Lanes.Count: > 0 })
        {
            return options;
        }

        var configured = lanes.Lanes.Where(l => !l.IsNative && !string.IsNullOrWhiteSpace(l.Provider) && !string.IsNullOrWhiteSpace(l.Model)).ToList();
        // Lane name match ignores case; if the default lane is native or incomplete, it falls to
        // lowest priority.
        var target = configured.FirstOrDefault(l => string.Equals(l.Name, lanes.DefaultLane, StringComparison.OrdinalIgnoreCase))
            ?? configured.OrderBy(l => l.Priority).FirstOrDefault();
        if (target is null)
        {
            return options;
        }

        options.RouteProvider = target.Provider;
        options.RouteModel = target.Model;
        return options;
    }

    /// <summary>
    /// Registers <see cref="FilePersonalMemoryStore"/>, <see cref="SharedGate"/>,
    /// <see cref="MileVanMemoryAvailability"/>, <see cref="MileVanMemoryTurns"/>, <see cref="PersonalMemoryOptions"/>
    /// (bound and defaulted), <see cref="MileVanMemoryTools"/>, capture, consolidation and the tool registration.
    /// </summary>
    /// <param name="configuration">Optional configuration source for <see cref="PersonalMemoryOptions"/>.
    /// Route fields it omits are resolved by <see cref="WithDefaultRoute"/>.</param>
    public static IServiceCollection AddMileVanPersonalMemory(
        this IServiceCollection services,
        MileVanDataPaths paths,
        IConfiguration? configuration)
    {
        services.TryAddSingleton<IPersonalMemoryStore>(_ => new FilePersonalMemoryStore(paths));
        // The same static instance in every container, so separate compositions share one write
        // gate.
        services.TryAddSingleton(SharedGate);

        services.TryAddSingleton<IPersonalMemoryAvailability>(sp =>
            new MileVanMemoryAvailability(sp.GetService<AppPreferencesStore>()));

        services.TryAddSingleton(sp => new MileVanMemoryTurns(
            MileVanMemoryScope.ForCurrentUser(),
            sp.GetService<TimeProvider>()));
        // Forwards to the same MileVanMemoryTurns singleton, so the tools and capture see one
        // turn state.
        services.TryAddSingleton<IPersonalMemoryTurnContextProvider>(sp => sp.GetRequiredService<MileVanMemoryTurns>());

        // Built lazily so the coding lanes are read from the built container, after their own
        // configuration.
        services.TryAddSingleton(sp => WithDefaultRoute(
            BindOptions(configuration),
            sp.GetService<IOptions<CodingLaneOptions>>()?.Value));
        services.AddSwarmPersonalMemory(null);

        services.TryAddSingleton(sp => new MileVanMemoryTools(
            sp.GetRequiredService<IPersonalMemoryStore>(),
            sp.GetRequiredService<PersonalMemoryOptions>(),
            sp.GetRequiredService<IPersonalMemoryAvailability>(),
            sp.GetRequiredService<IPersonalMemoryTurnContextProvider>(),
            sp.GetRequiredService<PersonalMemoryWriteGate>(),
            sp.GetService<ILoggerFactory>(),
            sp.GetService<TimeProvider>()));

        services.TryAddSingleton<MileVanMemoryCapture>();

        // Dreaming's clock: idle-wait windows and the time-decay sweep interval, from
        // <c>PersonalMemory:Dreaming</c>; code defaults when absent.
        services.TryAddSingleton(_ =>
        {
            var dreaming = new MileVanDreamingOptions();
            configuration?.GetSection("PersonalMemory:Dreaming").Bind(dreaming);
            return dreaming;
        });
        services.TryAddSingleton<MileVanMemoryMaintenance>();
        // Hosted through the singleton so tests and tooling resolving MileVanMemoryMaintenance
        // get the running instance.
        services.AddHostedService(sp => sp.GetRequiredService<MileVanMemoryMaintenance>());

        // The agent tools need the catalog, which does not exist until services are built; a hosted service runs
        // after that and before any turn.
        services.AddHostedService<MileVanMemoryToolRegistration>();

        // Store for the proposals the repository-memory tools record.
        services.TryAddSingleton<IRepoMemoryProposalStore>(_ => new FileRepoMemoryProposalStore(paths));

        // Add both memory injectors to the additional and native-lane injector lists, keeping names already present.
        services.PostConfigure<CodingOptions>(coding =>
        {
            // Runs after all Configure calls, so operator-set names are already present and are
            // not duplicated.
            AddName(coding.AdditionalInjectorNames, "repoMemory");
            AddName(coding.AdditionalInjectorNames, "personal-memory");
            AddName(coding.NativeLaneInjectorNames, "personal-memory");
            AddName(coding.NativeLaneInjectorNames, "repoMemory");
        });

        return services;
    }

    private static void AddName(System.Collections.Generic.List<string> names, string name)
    {
        // Case-insensitive, so an operator's differently cased name counts as present.
        if (!names.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            names.Add(name);
        }
    }
}
