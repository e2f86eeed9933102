/*
 * Gates resuming a task after a crash. When data paths are registered, it recovers the control
 * journal first. It then throws TaskRecoveryRequiredException if a non-read-only tool call started
 * and is still pending, if earlier background shell workers are not confirmed stopped, or if an
 * earlier task worker in the resolved workspace is not confirmed stopped. Each check is skipped
 * when its service is not registered. The first failing check throws, so the snapshot fence
 * recovery at the end runs only when all checks pass.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SydeTor.Agent;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Coding;
using SydeTor.Coding.Tools.BackgroundShell;

namespace MileVan.Hosting;

/// <summary>
/// Checks made before a task resumes after a crash: its control journal is recovered,
/// and resuming is refused while a started tool, a background shell or a task worker
/// from a previous run may still be active.
/// </summary>
public static class TaskOwnerRecovery
{
    public static async Task CheckAsync(
        IServiceProvider services, string taskId, CancellationToken ct)
    {
        if (services.GetService<MileVanDataPaths>() is { } paths)
        {
            new FileTaskControlJournal(paths, taskId)
                .Recover(new FileConversationJobStore(paths));
        }
        // Pending calls that never started, and started read-only calls, do not block resuming.
        if (services.GetService<IPendingToolCallJournal>() is { } pendingJournal
            && (await pendingJournal.LoadAsync(taskId, ct).ConfigureAwait(false))
               .Any(pending => pending.StartedUtc is not null
                               && pending.SideEffect != ToolSideEffect.ReadOnly))
        {
            throw new TaskRecoveryRequiredException(
                "A previous tool started and its journal is still open. Inspect its result before resuming.");
        }
        // The workspace resolver is taken from this scope rather than the root provider, and the
        // scope is disposed when the method returns.
        using var scope = services.CreateScope();
        if (services.GetService<BackgroundShellOwnership>() is { } ownership
            && !await ownership.PreviousWorkersStoppedAsync(
                    taskId,
                    services.GetRequiredService<ILoggerFactory>()
                        .CreateLogger("TaskOwnership"),
                    ct).ConfigureAwait(false))
        {
            throw new TaskRecoveryRequiredException(
                "A previous background shell could still be running. Check it before resuming.");
        }
        // If no resolver is registered, or it resolves no workspace, the worker check is skipped.
        if (scope.ServiceProvider.GetService<ICodingWorkspaceResolver>()
            is { } resolver
            && await resolver.ResolveAsync(taskId, ct).ConfigureAwait(false)
               is { } workspace
            && !await CodingTaskWorkerRecovery.StoppedAsync(
                    workspace.FullRoot,
                    taskId,
                    services.GetRequiredService<ILoggerFactory>()
                        .CreateLogger("TaskOwnership"),
                    ct).ConfigureAwait(false))
        {
            throw new TaskRecoveryRequiredException(
                "A previous task worker could still be running. Check the worker before resuming.");
        }
        // The fence is recovered only when file ownership is registered, the task is bound to it,
        // and a session catalog is available.
        if (services.GetService<FileTaskOwnership>() is { } refreshOwnership
            && refreshOwnership.IsBound(taskId)
            && services.GetService<WorkspaceSessionCatalog>() is { } catalog)
        {
            await catalog.RecoverTaskSnapshotFenceAsync(taskId, ct).ConfigureAwait(false);
        }
    }
}
