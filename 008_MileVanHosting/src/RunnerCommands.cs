/*
 * Resolves a task's checkout into a command binding, then starts checkout preparations and
 * reviewed project commands against that binding. ResolveAsync checks the catalog session against
 * the runner's current workspace, the managed worktree folder, pending integrations and permission
 * rules before it builds the binding. StartPreparationAsync reads the inputs, checks the caller's
 * version and that a usable test command exists, and then starts the work while holding the
 * runner's gate. StartProjectAsync checks the reviewed command again just before launch, and it
 * resumes the shell only while the gate is held.
 */
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Agent.Catalog;
using SydeTor.Agent.Procedures;
using SydeTor.Abstractions;
using SydeTor.Coding;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Ide;
using SydeTor.Coding.Commands;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Projects;
using SydeTor.Coding.Routing;
using SydeTor.Coding.Tools.BackgroundShell;
using SydeTor.Missions;
using SydeTor.PersonalMemory;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace MileVan.Hosting;

public sealed partial class ConversationRunner
{
    private sealed partial class RunnerCommands : ITaskProjectCommandControl, ITaskCommandControl, ITaskTerminalControl, ITaskCheckoutPreparation
    {
        private async Task<(Guid LeaseId, Task<CheckoutPreparationResult> Result)> StartPreparationAsync(
            TaskCommandBinding binding, long version,
            IReadOnlyList<string> selected, CancellationToken ct, Func<bool>? grant, string? directory)
        {
            // A non-null grant callback marks an agent start. The same callback goes to OwnerStore
            // and is asked again under the lock.
            var agent = grant is not null;
            var input = await ReadPreparationInputsAsync(binding, directory, agent, ct).ConfigureAwait(false);
            var procedure = new CheckoutPreparation(new OwnerStore(this, binding, input, agent, grant), input.Key);
            var state = await procedure.ReadAsync(input.Compatibility, ct).ConfigureAwait(false);
            // Optimistic check: if the caller saw version 3 but the stored state is now at 4, the
            // start is refused and no lease or admission is taken.
            if (state.Version != version || state.NeedsInspection)
                throw new InvalidOperationException("Refresh or inspect this preparation before starting.");

            // At least one test-purpose command must pass CheckoutPreparation.Eligible. Commands
            // for any other purpose do not satisfy this check.
            if (!input.Commands.Any(c => c.Candidate.Purpose == ProjectCommandPurpose.Test &&
                CheckoutPreparation.Eligible(c)))
                throw new InvalidOperationException("Save a supported reviewed test command with a TRX or JUnit report.");
            // An agent key re-validates on this same path.  Materialize only after
            // ownership, the current version, and a saved reviewed command pass.
            lock (_runner._gate)
            {
                // A null grant passes this check. Only an explicit false from the callback denies
                // the start.
                if (_runner._disposed || (grant?.Invoke() == false))
                    throw new InvalidOperationException("The preparation owner is unavailable.");
                ct.ThrowIfCancellationRequested();
                // TryEnterTurn returns null while the host is restarting, so no turn is admitted.
                var admission = _runner._runAdmission.TryEnterTurn() ??
                    throw new InvalidOperationException("The host is restarting.");
                // The first start, when the count goes from 0 to 1, creates a fresh completion
                // source. RunContinuationsAsynchronously stops its waiters from running on the
                // thread that completes it.
                if (_runner._commandStarts++ == 0)
                    _runner._commandsAdmitted = new(TaskCreationOptions.RunContinuationsAsynchronously);
                try
                {
                    // On success, the admission moves into the started work and is not released
                    // here.
                    var started = _preparations.Start(input.Directory, _closing.Token,
                        (publish, cancel) => PreparePreparationAsync(binding, version, input, agent,
                        selected, grant, publish, admission, cancel));
                    _preparationOwner = binding;
                    return started;
                }
                catch
                {
                    // The order undoes what this method took: the admission, the lease for this
                    // owner generation, and the start count. When the count drops back to zero,
                    // waiters on _commandsAdmitted are released.
                    admission.Dispose();
                    OwnerStore.ReleaseLease(binding, _runner._taskOwner.Generation);
                    if (--_runner._commandStarts == 0) _runner._commandsAdmitted!.TrySetResult();
                    throw;
                }
            }
        }

        private async Task<(WorkspaceSessionInfo Session, TaskCommandBinding Binding)> ResolveAsync(
            CancellationToken ct)
        {
            // Containment is checked before any catalog or workspace lookup.
            _shells.CheckContainment();
            var session = await _catalog.ObserveAsync(TaskId, ct).ConfigureAwait(false) ??
                throw new InvalidOperationException("This task was deleted.");
            var workspace = await _runner.ResolveSessionWorkspaceAsync(ct).ConfigureAwait(false);
            // The fallback order is the task worktree root, then the session working root, then
            // the repository root.
            var directory = session.TaskWorktree?.Worktree.WorkingRoot ??
                session.WorkingRoot ?? session.RepositoryRoot;
            // A missing workspace, a different worktree, or a different path all mean the task's
            // folder moved since it was opened.
            if (workspace == null || workspace.TaskWorktree != session.TaskWorktree ||
                !SameTaskPath(directory, workspace.FullRoot))
            {
                throw new InvalidOperationException("This task's working folder changed. Reopen the task.");
            }
            var managed = SandboxPathResolver.ResolvePhysicalPath(_paths.WorktreesDirectory);
            var physical = SandboxPathResolver.ResolvePhysicalPath(workspace.FullRoot);
            // A separator is appended to the prefix so that a sibling such as "worktrees2" does
            // not count as inside "worktrees". Paths are compared case-insensitively only on
            // Windows.
            var isManaged = physical.StartsWith(Path.TrimEndingDirectorySeparator(managed) + Path.DirectorySeparatorChar,
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
            var workingRoot = workspace.FullRoot;
            // The profile root directory is passed only for unmanaged paths, and the normalized
            // result replaces workingRoot.
            var shape = CodingWorkspacePolicy.ValidateShape(workingRoot, isManaged ?
                [] : [_paths.RootDirectory]);
            if (!shape.IsValid)
                throw new InvalidOperationException(shape.Error);
            workingRoot = shape.NormalizedPath!;
            if (session.TaskWorktree?.Ownership == TaskWorktreeOwnership.Managed && !isManaged)
                throw new InvalidOperationException("This task's managed worktree is outside the profile's worktree folder.");
            if (await _catalog.ObservePendingIntegrationAsync(workingRoot, ct).ConfigureAwait(false))
                throw new InvalidOperationException("Review the interrupted checkout integration before running a command.");
            // Policy is built in read-only mode. Only an explicit Deny for a background shell with
            // network side effects blocks the command.
            var policy = await MileVanPermissions.PolicyAsync(CodingPermissionMode.ReadOnly, _runner._services,
                repositoryRoot: workingRoot, ct: ct).ConfigureAwait(false);
            if (policy.Decide("shell.background.start", ToolSideEffect.ShellNetwork).Verdict ==
                CodingPermissionVerdict.Deny)
                throw new InvalidOperationException("Permission rules for this checkout block background commands.");
            // The binding records the current owner generation and a creation identity of
            // workingRoot, which later steps use to recognise this exact checkout.
            return (session, new(
                TaskId, _runner._taskOwner.Generation, workingRoot, session.CreatedUtc,
                session.RepositoryRoot, session.WorkingRoot, session.TaskWorktree,
                TaskCreationIdentity.Capture(workingRoot)));
        }
        private Task<BackgroundShellInfo> StartProjectAsync(TaskCommandBinding binding,
            TaskProjectCommandRevision expected, Func<CancellationToken, Task>? validatePreparation, CancellationToken ct,
            Guid? invocation = null) =>
            StartBoundAsync(binding, async validate =>
            {
                var store = new TaskProjectCommandStore(_paths, binding);
                // Fails if the stored revision is no longer the one the caller reviewed.
                var reviewed = store.RequireCurrent(expected, expected.Candidate);
                return await _shells.StartProjectAsync(binding, reviewed,
                    async token =>
                    {
                        // Just before launch, this callback runs the bound validation first, then
                        // the store check again, then the optional preparation check.
                        await validate(token).ConfigureAwait(false);
                        store.RequireCurrent(reviewed, reviewed.Candidate);
                        if (validatePreparation != null) await validatePreparation(token).ConfigureAwait(false);
                    }, resume =>
                    {
                        // Resuming under the gate means the task cannot close between the disposed
                        // and cancellation checks and the actual resume.
                        lock (_runner._gate)
                        {
                            if (_runner._disposed)
                                throw new InvalidOperationException("The task closed before the command started.");
                            ct.ThrowIfCancellationRequested();
                            resume();
                        }
                    },
                    _runner.PublishProjectCommandEvidence, _runner._services.GetService<ICodingTestReportArtifacts>(),
                    Path.Combine(_paths.SessionsDirectory, "test-report-scratch"), ct, invocation).ConfigureAwait(false);
            }, ct);

    }
}
