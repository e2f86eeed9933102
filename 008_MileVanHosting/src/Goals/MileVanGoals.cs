/*
 * Registers the goal subsystem with dependency injection: file-backed stores, mailbox and ledgers,
 * hosted goal tools, receipt compaction as an idle maintenance step, outcome inspectors, and the
 * orchestrator that uses them. Each file-backed class is registered as itself and behind its
 * interface, and both resolve to one shared instance. The orchestrator is built by hand from these
 * registrations, so each service it requires must be registered before it is first resolved.
 */
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Communication;
using SydeTor.Agent.Continual;
using SydeTor.Coding.Goals;
using BlockerObserver = SydeTor.Coding.Goals.ICodingGoalBlockerObserver;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MileVan.Hosting.Goals;

public static class MileVanGoals
{
    public static IServiceCollection AddMileVanGoals(this IServiceCollection services)
    {
        // TryAddSingleton adds a registration only when the type has none yet, so a store the host
        // registered earlier is kept. The interface factory on the next line returns this same
        // instance rather than a second one.
        services.TryAddSingleton<FileCodingGoalStore>();
        services.TryAddSingleton<ICodingGoalStore>(provider => provider.GetRequiredService<FileCodingGoalStore>());

        services.TryAddSingleton<FileGoalMailbox>();
        services.TryAddSingleton<IGoalMailbox>(provider => provider.GetRequiredService<FileGoalMailbox>());

        services.TryAddSingleton<FileGoalResults>();
        services.TryAddSingleton<IGoalResultLedger>(provider => provider.GetRequiredService<FileGoalResults>());

        services.TryAddSingleton<FileGoalReports>();
        services.TryAddSingleton<IGoalReportLedger>(provider => provider.GetRequiredService<FileGoalReports>());

        services.AddHostedService<GoalReplyToolRegistration>();
        services.AddHostedService<GoalEmailTools>();
        services.TryAddSingleton<CodingGoalRuntimeState>();
        services.TryAddSingleton<ICodingGoalRequestPolicy, MileVanGoalRequestPolicy>();
        // Configuration and logging are optional here: without an ILoggerFactory the logger is
        // null, and Read gets the configuration or null.
        services.TryAddSingleton(provider =>
        {
            var configuration = provider.GetService<IConfiguration>();
            var loggerFactory = provider.GetService<ILoggerFactory>();
            var logger = loggerFactory?.CreateLogger<GoalReceiptCompactionOptions>();
            return GoalReceiptCompactionOptions.Read(configuration, logger);
        });
        services.TryAddSingleton<GoalReceiptCompaction>();
        // AddSingleton appends to whatever maintenance steps exist, and the factory returns the
        // GoalReceiptCompaction singleton, so the step and direct consumers share one instance.
        services.AddSingleton<IIdleMaintenanceStep>(provider => provider.GetRequiredService<GoalReceiptCompaction>());
        // TryAddEnumerable skips an entry only if the same interface and implementation pair is
        // already present, so each inspector type appears at most once while different ones
        // accumulate. The catalog passed in may be null.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ICodingGoalOutcomeInspector, OwnHostProcessCompletionInspector>(provider =>
            new OwnHostProcessCompletionInspector(provider.GetService<ICapabilityCatalog>())));
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ICodingGoalOutcomeInspector, LegacyShellLaunchOutcomeInspector>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ICodingGoalOutcomeInspector, OwnHostComputerActionInspector>(provider =>
            new OwnHostComputerActionInspector(provider.GetService<ICapabilityCatalog>())));
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ICodingGoalOutcomeInspector, OwnHostDesktopActionInspector>(provider =>
            new OwnHostDesktopActionInspector(provider.GetService<ICapabilityCatalog>())));
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ICodingGoalOutcomeInspector, InProcessToolCompletionInspector>(provider =>
            new InProcessToolCompletionInspector(provider.GetService<ICapabilityCatalog>())));
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ICodingGoalOutcomeInspector, CrmRateLimitOutcomeInspector>());
        // Services fetched with GetRequiredService throw on first resolution if absent, while
        // GetService ones arrive as null. The acceptance object is created here from the scope
        // factory instead of being resolved.
        services.TryAddSingleton(provider => new CodingGoalOrchestrator(
            provider.GetRequiredService<SydeTor.Coding.Routing.ICodingTurnOrchestrator>(),
            provider.GetRequiredService<ICodingGoalStore>(),
            new MileVanGoalAcceptance(provider.GetRequiredService<IServiceScopeFactory>()),
            provider.GetRequiredService<CodingGoalRuntimeState>(),
            requestPolicy: provider.GetRequiredService<ICodingGoalRequestPolicy>(),
            capabilityCatalog: provider.GetService<ICapabilityCatalog>(),
            receiptVerifier: provider.GetService<ICodingGoalReceiptVerifier>(),
            mailbox: provider.GetRequiredService<IGoalMailbox>(),
            outcomeInspectors: provider.GetServices<ICodingGoalOutcomeInspector>(),
            blockerObserver: provider.GetService<BlockerObserver>(),
            hostLifetime: provider.GetService<ICodingGoalHostLifetime>(),
            runtimeHandoff: provider.GetService<ICodingGoalRuntimeHandoff>()));


        // Returns the same collection so calls can be chained.
        return services;
    }
}
