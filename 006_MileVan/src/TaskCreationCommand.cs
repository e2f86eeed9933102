/*
 * Runs one task-creation command for a workspace, writes its result to output as a single JSON
 * line, and returns the process exit code. It builds a host, activates the workspace's IDE session
 * from the session catalog file in the data directory, binds a runtime workspace to that session,
 * and gives the resulting task service to the companion-tasks object. The Prepare action only
 * previews. A given existing checkout is inspected against the listed branches. Any other action
 * creates a task. A preparation failure that carries recovery data is written as JSON, and its
 * message goes to the error writer with exit code 1.
 */
using System.Text.Json;
using SydeTor.Abstractions.Processes;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Ide;
using MileVan.Hosting;

namespace MileVan;

internal static class TaskCreationCommand
{
    /// <summary>
    /// Web defaults serialize property names in camelCase and read them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    internal static async Task<int> RunAsync(
        CliOptions cli,
        MileVanDataPaths paths,
        TextWriter output,
        TextWriter error,
        CancellationToken ct = default)
    {
        MileVanHost host = await MileVanHostFactory
            .CreateAsync(paths, _ => null)
            .ConfigureAwait(false);
        WorkspaceSessionCatalog sessions = new(
            host,
            Path.Combine(cli.DataDirectory!, "ide-sessions.json"));
        WorkspaceSessionInfo session = await sessions
            .ActivateAsync(cli.Workspace!, ct)
            .ConfigureAwait(false);
        CodingWorkspaceRuntimeBinding workspace = new(
            paths,
            session.HostWorkspaceRoot,
            session,
            established: true);
        TaskWorkspaceService service = new(workspace);
        // Prepare and create use a fresh Guid when no conversation id was given.
        Guid conversationId =
            cli.ConversationId ?? Guid.NewGuid();
        IdeCompanionTasks companionTasks = new(
            sessions,
            service);
        if (cli.Action == IdeTaskCreationAction.Prepare)
        {
            TaskCreationPreview preview = await companionTasks
                .PrepareTaskCreationAsync(
                    cli.Workspace!,
                    conversationId,
                    ct)
                .ConfigureAwait(false);
            // Reports the conversation id exactly as given on the command line, so a generated id
            // comes back as null rather than as the Guid used for preparation.
            TaskCreationPreview returned = preview with
            {
                ConversationId = cli.ConversationId,
            };
            await output.WriteLineAsync(
                JsonSerializer.Serialize(returned, Json))
                .ConfigureAwait(false);
            return 0;
        }

        if (cli.ExistingCheckout is not null)
        {
            IReadOnlyList<TaskBranch> branches = await service
                .ListBranchManagementAsync(ct).ConfigureAwait(false);
            // First throws InvalidOperationException unless some branch matches both the starting
            // ref and the base commit. The commit is compared case-insensitively, so the same hash
            // in upper or lower case still matches.
            TaskBranch branch = branches.First(item =>
                item.Ref == cli.StartingBranch &&
                string.Equals(item.Commit, cli.BaseCommit, StringComparison.OrdinalIgnoreCase));
            IReadOnlyList<TaskCreationCheckout> checkouts = await companionTasks
                .ListTaskCreationCheckoutsAsync(
                    cli.Workspace!,
                    branch,
                    ct).ConfigureAwait(false);
            // Both paths go through PhysicalPathIdentity.Resolve before comparison, not as raw
            // strings. First throws if no listed checkout matches.
            TaskCreationCheckout selected = checkouts.First(item =>
                PhysicalPathIdentity.Resolve(item.Path) ==
                PhysicalPathIdentity.Resolve(cli.ExistingCheckout));
            // No task is created on this path. The preview carries the current execution state,
            // every branch, the checkout inventory stamped with the current UTC time, and an
            // inspection of the selected checkout.
            await output.WriteLineAsync(
                JsonSerializer.Serialize(
                    new TaskCreationPreview(
                        await service.GetExecutionStateAsync(ct)
                            .ConfigureAwait(false),
                        branches,
                        new TaskCreationCheckoutInventory(
                            checkouts,
                            DateTimeOffset.UtcNow),
                        new TaskCreationInspection(selected)),
                    Json)).ConfigureAwait(false);
            return 0;
        }

        // Only preparation failures that carry recovery data are handled below; every other
        // exception propagates to the caller.
        try
        {
            IdeCompanionTask task = await companionTasks
                .CreateTaskAsync(
                    cli.Workspace!,
                    new IdeTaskCreationRequest(
                        conversationId,
                        cli.Title,
                        cli.StartingBranch,
                        IdeTaskEnvironment.Prepare(
                            cli.ExistingCheckout,
                            cli.NewBranch)),
                    ct)
                .ConfigureAwait(false);
            await output.WriteLineAsync(
                JsonSerializer.Serialize(
                    task.ToTaskCreationPreview(),
                    Json)).ConfigureAwait(false);
            return 0;
        }
        catch (TaskPreparationFailedException caught) when (
            caught.Recovery is not null)
        {
            // Output still gets a JSON preview, with recovery data instead of CLI details, so a
            // reader of stdout can act on the failure.
            await output.WriteLineAsync(
                JsonSerializer.Serialize(
                    new TaskCreationPreview(
                        await service.GetExecutionStateAsync(ct)
                            .ConfigureAwait(false),
                        Cli: null,
                        PreparationRecovery: caught.Recovery),
                    Json)).ConfigureAwait(false);
            await error.WriteLineAsync(
                caught.Message).ConfigureAwait(false);
            return 1;
        }
    }
}
