using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using SydeTor.Agent.Abstractions;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Runtime;
using SydeTor.Coding.Checkpoints;
using SydeTor.Coding.Routing;
using SydeTor.Coding.Tools;
using SydeTor.Missions;

namespace SydeTor.Coding;

/// <summary>Registers the coding harness: options, lanes, the tool catalog and its coding tools, and the turn orchestrator.</summary>
public static class CodingServiceCollectionExtensions
{
    /// <summary>
    /// Adds the coding options (<paramref name="configure"/>) and lane options (<paramref name="configureLanes"/>),
    /// the capability catalog with the coding tools (registered when the host starts), the turn context,
    /// active workspaces and permissions, the profile and workspace resolvers, the configured lanes as
    /// the lane source (a later registration may replace it), the catalog lifetime, the turn orchestrator, the turn checkpoints that undo reads, the working-tree changes reader of the change review and the file primitives on the coding tools' workspace rule.
    /// </summary>
    public static IServiceCollection AddSydeTorCoding(
        this IServiceCollection services,
        Action<CodingOptions> configure,
        Action<CodingLaneOptions>? configureLanes = null)
    {
        services.AddOptions<CodingOptions>().Configure(configure);
        services.AddOptions<CodingLaneOptions>().Configure(configureLanes ?? (_ => { }));
        services.TryAddSingleton<ICapabilityCatalog, CapabilityCatalog>();
        services.TryAddSingleton<ICurrentTurnContextAccessor, AsyncLocalCurrentTurnContextAccessor>();
        services.TryAddSingleton<ActiveCodingWorkspaces>();
        services.TryAddSingleton<ActiveCodingPermissions>();
        services.TryAddSingleton<IProfileResolver, CodingProfileResolver>();
        services.TryAddSingleton<ICodingWorkspaceResolver, OptionsCodingWorkspaceResolver>();
        services.TryAddSingleton<ISandboxPathResolver>(sp =>
            new SandboxPathResolver(sp.GetRequiredService<IOptions<CodingOptions>>().Value.RepositoryRoot ?? Directory.GetCurrentDirectory()));
        services.TryAdd(ServiceDescriptor.Singleton<ICodingLaneSource, OptionsCodingLaneSource>());
        services.TryAddSingleton<CodingCatalogLifetime>();
        services.TryAddSingleton<CodingModelCatalog>();
        services.TryAddSingleton<ICodingTurnOrchestrator, CodingTurnOrchestrator>();
        services.TryAddSingleton<TurnCheckpointService>();
        services.TryAddSingleton<WorkingTreeChangesReader>();
        services.TryAddSingleton(sp => new WorkspaceFileTools(sp.GetRequiredService<ISandboxPathResolver>(), new CodingToolWorkspace(
            sp.GetRequiredService<IOptions<CodingOptions>>(), sp.GetService<ICurrentTurnContextAccessor>(), sp.GetService<IOptions<SandboxOptions>>()?.Value).Resolve));
        foreach (var tool in new[]
                 {
                     typeof(EditFileTool), typeof(GrepTool), typeof(GlobTool), typeof(GitStatusTool), typeof(GitDiffTool),
                     typeof(GitCommitTool), typeof(GitLogTool), typeof(CredentialsListTool), typeof(HarnessDeclineTool),
                     typeof(NotebookReadTool), typeof(NotebookEditTool), typeof(ShellExecTool),
                 })
            services.TryAddSingleton(tool);
        services.AddHostedService<CodingToolRegistrar>();
        return services;
    }
}
