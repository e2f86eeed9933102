using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MileVan.Hosting.Agents;
using SydeTor.Coding.Ide;

namespace MileVan.Hosting;

public static partial class HeadlessTaskHost
{
    /// <summary>
    /// Wires a host for an editor task's checkout without starting it or probing models. The host's runner
    /// source is the task owner that <see cref="SetRunner"/> names, so the debugger and checkout preparation
    /// reach that runner.
    /// </summary>
    public static Task<WorkspaceHost> PrepareWorkspaceAsync(
        MileVanDataPaths paths,
        IdeCompanionTask task,
        IConfiguration configuration,
        CancellationToken ct,
        Action<IServiceCollection>? configureServices = null)
        => WorkspaceHost.PrepareAsync(new MileVanHostOptions
        {
            RepositoryRoot = task.WorkingRoot,
            DataPaths = paths,
            Configuration = configuration,
            ConfigureServices = services =>
            {
                services.AddSingleton<TaskOwnerRunnerSource>();
                services.AddSingleton<IConversationRunnerSource>(sp => sp.GetRequiredService<TaskOwnerRunnerSource>());
                configureServices?.Invoke(services);
            },
        }, null, ct, discoverModels: false);

    /// <summary>Names <paramref name="runner"/> as the task owner of a host that <see cref="PrepareWorkspaceAsync"/> wired.</summary>
    public static void SetRunner(WorkspaceHost host, ConversationRunner runner)
        => host.Services.GetRequiredService<TaskOwnerRunnerSource>().Runner = runner;

    /// <summary>The one runner an editor task's host serves; other conversations have none here.</summary>
    private sealed class TaskOwnerRunnerSource : IConversationRunnerSource
    {
        public volatile ConversationRunner? Runner;

        public Task<ConversationRunner?> GetRunnerAsync(string conversationId, CancellationToken ct = default)
            => Task.FromResult(TryGetRunner(conversationId));

        public ConversationRunner? TryGetRunner(string conversationId)
            => Runner is { } runner && runner.ConversationId == conversationId ? runner : null;
    }
}
