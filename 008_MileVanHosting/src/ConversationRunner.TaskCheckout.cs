/*
 * Connects a conversation's task to its checkout: it publishes a local control endpoint for editor
 * companions, reads test evidence freshness, watch roots and stored artifacts, and checks that
 * undo checkpoints and UI mutations still target the recorded worktree. Test evidence reads share
 * one fence: confirm the acceptance result is still current, resolve the workspace, read, then
 * resolve again and discard the read unless the evidence is still current and the root and
 * worktree are unchanged. The nested RunnerCommands builds checkout-preparation inputs from local
 * preferences, task policy and stored project commands. It hashes the policy JSON and the commands
 * into a key, so later calls can tell when anything that was reviewed has changed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using SydeTor.Agent.Catalog;
using SydeTor.Coding;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Projects;
using SydeTor.Coding.Commands;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Routing;
using MileVan.Hosting.Extensions;
using MileVan.Hosting.Projects;
using SydeTor.Coding.TaskControl;
using SydeTor.Coding.Tools.BackgroundShell;

namespace MileVan.Hosting;

public sealed partial class ConversationRunner : IDisposable, IAsyncDisposable
{
    /// <summary>Whether this task's endpoint is published for editor companions.</summary>
    public bool HasPublishedDesktopControl
    {
        // Read under _gate because PublishDesktopControlAsync assigns the endpoint inside the same
        // lock.
        get { lock (_gate) return _desktopEndpoint is not null; }
    }

    /// <summary>
    /// Publishes at most one endpoint per runner. Slow work (workspace resolution, starting task
    /// control) runs outside the lock. The lock is taken only to re-check state and to install the
    /// endpoint.
    /// </summary>
    public async Task PublishDesktopControlAsync(
        CancellationToken ct = default,
        string? discoveryDirectory = null)
    {
        // Fast path that skips the work when the endpoint is already set. The check is repeated
        // under the lock because two callers can both pass it.
        if (HasPublishedDesktopControl)
            return;
        CodingWorkspace? laneWorkspace = null;
        // Nothing is published until the task has an owner and is ready. A missing workspace also
        // ends the call without error.
        if (_taskOwner is not null && _taskReady)
        {
            laneWorkspace = await ResolveSessionWorkspaceAsync(ct).ConfigureAwait(false);
            if (laneWorkspace is null)
                return;
        }
        else return;
        // alreadyRestored: true is passed because the workspace was resolved just above.
        var control = await StartTaskControlAsync(laneWorkspace.FullRoot, ct, alreadyRestored: true).ConfigureAwait(false);
        var endpoint = new LocalTaskControlServer(
            control, discoveryDirectory ?? HeadlessTaskHost.DiscoveryDirectory, _logger);
        lock (_gate)
        {
            // A dispose that ran during the awaits above wins, so no endpoint is installed on a
            // disposed runner.
            if (_disposed)
                return;
            if (_desktopEndpoint is not null)
                return;
            // Started synchronously inside the lock, so the endpoint is running before it becomes
            // visible through _desktopEndpoint.
            endpoint.StartAsync().GetAwaiter().GetResult();
            _desktopEndpoint = endpoint;
            _desktopControl = control;
        }
    }

    /// <summary>
    /// Returns a RunId-to-freshness map. When the evidence is stale, the workspace is missing, or
    /// the binding moved during the read, every run is marked Unavailable instead of throwing.
    /// Expected IO, access and state errors are treated the same way.
    /// </summary>
    public Task<IReadOnlyDictionary<Guid, CodingTestFreshness>> ReadTestEvidenceFreshnessAsync(
        CodingAcceptanceResult expected,
        CancellationToken ct = default) =>
        Task.Run(async () =>
        {
            var items = expected.Checks.Select(c => c.TestEvidence).OfType<CodingTestEvidence>().ToArray();
            // With no evidence items this returns an empty map, because ReadFenceUnavailable
            // builds one entry per distinct RunId.
            if (items.Length == 0 || !IsCurrentTestEvidence(expected))
                return ReadFenceUnavailable(items);
            try
            {
                var resolver = _services.GetService<ICodingWorkspaceResolver>();
                var workspace = resolver is null
                    ? null
                    : await resolver.ResolveAsync(ConversationId, ct).ConfigureAwait(false);
                if (workspace is null)
                    return ReadFenceUnavailable(items);
                var statuses = await CodingTestEvidenceSource
                    .CheckFreshnessAsync(workspace.FullRoot, items, ct)
                    .ConfigureAwait(false);
                // Second resolution for the fence. If the task switched worktrees while freshness
                // was computed, the statuses describe the wrong checkout. The resolver is known to
                // be non-null here because a null resolver returned earlier.
                var after = await resolver!.ResolveAsync(ConversationId, ct).ConfigureAwait(false);
                return IsCurrentTestEvidence(expected) && SameBinding(workspace, after)
                    ? statuses
                    : ReadFenceUnavailable(items);
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                return ReadFenceUnavailable(items);
            }
        }, ct);

    /// <summary>
    /// Same fence as the freshness read. Every failure or stale case yields an empty list, so
    /// callers cannot tell "no roots" apart from "unavailable".
    /// </summary>
    public Task<IReadOnlyList<CodingTestWatchTarget>> ReadTestEvidenceWatchRootsAsync(
        CodingAcceptanceResult expected,
        CancellationToken ct = default) =>
        Task.Run(async () =>
        {
            if (!IsCurrentTestEvidence(expected))
                return Array.Empty<CodingTestWatchTarget>();
            try
            {
                var resolver = _services.GetService<ICodingWorkspaceResolver>();
                var workspace = resolver is null
                    ? null
                    : await resolver.ResolveAsync(ConversationId, ct).ConfigureAwait(false);
                if (workspace is null)
                    return Array.Empty<CodingTestWatchTarget>();
                var roots = await CodingTestEvidenceSource.ReadWatchRootsAsync(workspace.FullRoot, ct)
                    .ConfigureAwait(false);
                var after = await resolver!.ResolveAsync(ConversationId, ct).ConfigureAwait(false);
                return IsCurrentTestEvidence(expected) && SameBinding(workspace, after)
                    ? roots
                    : Array.Empty<CodingTestWatchTarget>();
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                return Array.Empty<CodingTestWatchTarget>();
            }
        }, ct);

    /// <summary>
    /// Report and command output share ReadTestArtifactAsync; only the output flag differs.
    /// </summary>
    public Task<byte[]> ReadTestReportAsync(
        CodingAcceptanceResult expected,
        Guid runId,
        CancellationToken ct = default) =>
        ReadTestArtifactAsync(expected, runId, output: false, ct);

    public Task<byte[]> ReadTestCommandOutputAsync(
        CodingAcceptanceResult expected,
        Guid runId,
        CancellationToken ct = default) =>
        ReadTestArtifactAsync(expected, runId, output: true, ct);

    /// <summary>
    /// Unlike the freshness and watch-root reads, every failure here throws
    /// InvalidOperationException with a user-facing message instead of returning an empty value.
    /// </summary>
    private Task<byte[]> ReadTestArtifactAsync(
        CodingAcceptanceResult expected,
        Guid runId,
        bool output,
        CancellationToken ct)
    {
        return Task.Run(async () =>
        {
            // Only a run that is listed in the caller's acceptance checks can be read. An
            // arbitrary runId is rejected before the store is touched.
            var item = expected.Checks
                .Select(check => check.TestEvidence)
                .OfType<CodingTestEvidence>()
                .FirstOrDefault(candidate => candidate.RunId == runId)
                ?? throw new InvalidOperationException("This test run is not part of the current Test checklist.");
            var resolver = _services.GetService<ICodingWorkspaceResolver>()
                ?? throw new InvalidOperationException("Local Coding workspace resolution is unavailable.");
            var workspace = await resolver.ResolveAsync(ConversationId, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException("No local Coding workspace is selected.");
            var store = _services.GetRequiredService<AttachmentStore>();
            // A null result from the store means the artifact was dropped from storage.
            var bytes = (output
                ? await store.ReadTestCommandOutputAsync(ConversationId, item, ct).ConfigureAwait(false)
                : await store.ReadTestReportAsync(ConversationId, item, ct).ConfigureAwait(false))
                ?? throw new InvalidOperationException("This test artifact is no longer kept.");
            var after = await resolver.ResolveAsync(ConversationId, ct).ConfigureAwait(false);
            // The bytes are returned only if the evidence is still current and the workspace
            // binding did not change during the read.
            return IsCurrentTestEvidence(expected) && SameBinding(workspace, after)
                ? bytes : throw new InvalidOperationException("The workspace changed while reading the test artifact.");
        }, ct);
    }

    /// <summary>
    /// Compares by reference, so a structurally equal copy of the acceptance result does not count
    /// as current. The project-command acceptance always counts. The general acceptance counts only
    /// while no edit is in progress.
    /// </summary>
    private bool IsCurrentTestEvidence(CodingAcceptanceResult expected)
    {
        lock (_gate)
            return !_disposed && (ReferenceEquals(_projectCommandAcceptance, expected) ||
                (_editActivity is null && ReferenceEquals(_acceptance, expected)));
    }

    /// <summary>
    /// Equal when the root paths match by exact string and the worktree bindings are equal (two
    /// null bindings are equal). A null after always fails. before must be non-null, which every
    /// caller here ensures.
    /// </summary>
    private static bool SameBinding(CodingWorkspace? before, CodingWorkspace? after)
    {
        return after is not null && before!.FullRoot == after.FullRoot &&
            Equals(before.TaskWorktree, after.TaskWorktree);
    }

    /// <summary>Confirm the current UI binding still matches the mutation's expected checkout.</summary>
    public async Task ValidateTaskWorkspaceAsync(TaskWorktreeBinding expected, CancellationToken ct = default)
    {
        // A null workspace gives a null binding, which never equals expected, so a missing
        // workspace also throws.
        var workspace = await ResolveSessionWorkspaceAsync(ct).ConfigureAwait(false);
        if (workspace?.TaskWorktree != expected)
            throw new TaskWorktreeUnavailableException("The task's recorded checkout changed. Reopen the task before continuing.");
    }

    private async Task<CodingWorkspace?> ResolveSessionWorkspaceAsync(CancellationToken ct)
    {
        // Resolves in a fresh DI scope, so a scoped resolver is created and disposed per call. The
        // test evidence reads use the root provider instead.
        using var scope = _services.CreateScope();
        var resolver = scope.ServiceProvider.GetService<ICodingWorkspaceResolver>();
        return resolver is null ? null : await resolver.ResolveAsync(ConversationId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when the checkpoint may be undone: either the task has no recorded worktree or
    /// the checkpoint's repository is that worktree. Otherwise it returns the message to show the
    /// user.
    /// </summary>
    private async Task<string?> CheckTaskUndoWorkspaceAsync(TurnChangesEntry entry, CancellationToken ct)
    {
        TaskWorktreeBinding? binding = null;
        var sessions = _services.GetService<WorkspaceSessionCatalog>();
        if (sessions is not null)
            binding = (await sessions.GetAsync(ConversationId, ct).ConfigureAwait(false))?.TaskWorktree;
        if (binding is null)
            return null;
        try
        {
            await TaskWorktrees.ValidateBindingAsync(binding, ct).ConfigureAwait(false);
            // Either the working root or the worktree path is accepted, because a checkpoint may
            // record either one.
            return SameTaskPath(entry.RepositoryRoot, binding.Worktree.WorkingRoot) ||
                   SameTaskPath(entry.RepositoryRoot, binding.Worktree.Path)
                ? null
                : "This checkpoint belongs to a different working folder.";
        }
        catch (TaskWorktreeUnavailableException exception) { return exception.Message; }
    }

    /// <summary>
    /// Paths are made absolute and their trailing separators removed before comparing, and the
    /// comparison ignores case only on Windows. For example, on Windows "C:\Repo\" and "c:\repo"
    /// compare equal, while on Linux "/Repo" and "/repo" do not.
    /// </summary>
    private static bool SameTaskPath(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    /// <summary>
    /// Runs the session-end hooks for this conversation with the reason "closed" and returns their
    /// feedback lines.
    /// </summary>
    private Task<IReadOnlyList<string>> SessionEndFeedbackAsync()
        => MileVanTurnHooks.SessionEndAsync(_services, ConversationId, "closed");

    /// <summary>Stops this task's shells; throws while a process tree has not exited, so closing retries.</summary>
    private void StopOwnedShells(BackgroundShellManager shells) => shells.StopAll(ConversationId);

    /// <summary>
    /// DistinctBy keeps the first item for each RunId, so duplicate runs in the checklist do not
    /// make ToDictionary throw.
    /// </summary>
    private static IReadOnlyDictionary<Guid, CodingTestFreshness> ReadFenceUnavailable(
        IEnumerable<CodingTestEvidence> items) =>
        items.DistinctBy(item => item.RunId)
            .ToDictionary(item => item.RunId, _ => CodingTestFreshness.Unavailable);

    private sealed partial class RunnerCommands : ITaskCheckoutPreparation, ITaskCommandControl, ITaskTerminalControl, ITaskProjectCommandControl
    {
        /// <summary>
        /// The binding that currently owns preparation. StopPreparationAsync compares it under
        /// _runner._gate.
        /// </summary>
        private TaskCommandBinding? _preparationOwner;
        private readonly ConversationRunner _runner;
        private readonly BackgroundShellManager _shells;
        private readonly WorkspaceSessionCatalog _catalog;
        private readonly MileVanDataPaths _paths;

        /// <summary>
        /// Builds the inputs every preparation operation works from. allowUnready relaxes the Git
        /// gate so state can still be read, but a Blocked phase is rejected in both modes. An agent
        /// caller also needs background shells to run.
        /// </summary>
        private async Task<Inputs> PreparationInputsAsync(
            TaskCommandBinding expected, string? directory, bool agent, CancellationToken ct,
            bool allowUnready = false)
        {
            var localPreferences = new AppPreferencesStore(_paths).ReadForTaskControl();
            var task = await _runner.ResolveSessionTaskAsync(ct).ConfigureAwait(false);
            var (authority, policy) = await _runner.ResolvePolicyWithAuthorityAsync(
                MileVanPermissions.ForSession(localPreferences.Mode, task),
                ct, focusRoot: expected.WorkingDirectory).ConfigureAwait(false);
            if (allowUnready && authority.Phase == TaskAuthorityPhase.Blocked)
                throw new InvalidOperationException(TaskOperationGates.ReadyMessage);
            if (!allowUnready)
                TaskOperationGates.RequireGitReadyForWork(authority.Phase);
            var (shell, prepare, _) = RequiredPreparationDecisions(policy);
            if (prepare.Verdict == CodingPermissionVerdict.Deny ||
                (agent && !shell.Runs))
                throw new InvalidOperationException("The current permissions do not authorize checkout preparation.");
            // The working folder is resolved by TaskId rather than ConversationId, and preparation
            // fails if none is selected.
            var locator = await _runner._services.GetRequiredService<ICodingWorkspaceResolver>()
                .ResolveAsync(TaskId, ct).ConfigureAwait(false) ??
                throw new InvalidOperationException("Preparation has no selected working folder.");
            // A null directory means the workspace root. The directory must already exist inside
            // the workspace.
            var resolved = CodingPath.CheckExistingDirectory(locator, directory ?? ".", ct);
            var commands = await new TaskProjectCommandStore(_paths, expected)
                .ReadAsync(resolved.RelativePath, ct).ConfigureAwait(false);
            // The resolved folder is added as a trusted write root before serializing. Only Mode,
            // Allow and Deny go into the JSON, so a change to any of them or to the stored
            // commands changes the Key.
            var source = policy.WithTrustedWriteRoot(resolved.FullPath);
            var policyJson = JsonSerializer.Serialize(new { source.Mode, source.Allow, source.Deny });
            // Compatibility holds the absolute folder path. Two inputs with the same key but
            // different folders are treated as different.
            return new Inputs(Directory: resolved.RelativePath, Compatibility: resolved.FullPath, Commands: commands,
                Key: CheckoutPreparation.ComputeKey(policyJson, commands), Authority: policyJson);
        }

        /// <summary>
        /// Independent permission check for preparation commands. It rejects an outright Deny for
        /// either background shells or preparation. For agents it also rejects a shell decision
        /// that would not run.
        /// </summary>
        private async Task<string?> PreparationAuthorityAsync(
            TaskCommandBinding binding, WorkspaceSessionInfo? task, bool agent, CancellationToken ct)
        {
            var policy = await MileVanPermissions.PolicyAsync(
                MileVanPermissions.ForSession(
                    new AppPreferencesStore(_paths).ReadForTaskControl().Mode, task),
                _runner._services, null, binding.WorkingDirectory, ct).ConfigureAwait(false);
            var shell = policy.Decide("shell.background.start", ToolSideEffect.Execute);
            var prepare = policy.Decide("project.prepare_checkout", ToolSideEffect.Execute);
            if (shell.Verdict == CodingPermissionVerdict.Deny ||
                prepare.Verdict == CodingPermissionVerdict.Deny ||
                (agent && !shell.Runs))
                throw new InvalidOperationException("This task's current permissions do not authorize preparation commands.");
            return JsonSerializer.Serialize(new { policy.Mode, policy.Allow, policy.Deny });
        }

        private Task<Inputs> ReadPreparationInputsAsync(
            TaskCommandBinding binding, string? directory, bool agent, CancellationToken ct,
            bool allowUnready = false)
        {
            // StartBoundAsync's validate callback is ignored here; callers that need a re-check
            // after their reads use ReadAgentAsync's pattern instead.
            return StartBoundAsync(binding, _ => PreparationInputsAsync(
                binding, directory, agent, ct, allowUnready), ct);
        }

        /// <summary>
        /// Gives the agent a read-only view of preparation state. The binding is validated and the
        /// grant re-checked only after all reads finish, so a change in ownership or grant during
        /// the reads makes the call throw instead of returning.
        /// </summary>
        public Task<CheckoutPreparationAgentView> ReadAgentAsync(
            TaskCommandBinding binding, string? directory, Func<bool> grant, CancellationToken ct)
        {
            return StartBoundAsync(binding, async validate =>
            {
                var input = await PreparationInputsAsync(binding, directory, false, ct).ConfigureAwait(false);
                var state = await new CheckoutPreparation(
                        FileAppProcedureStore.ForTask(_paths, binding.TaskId), input.Key)
                    .ReadAsync(input.Compatibility, ct).ConfigureAwait(false);
                // Discovery is judged against the Default permission mode, not the user's selected
                // mode.
                var policy = await MileVanPermissions.PolicyAsync(
                    CodingPermissionMode.Default, _runner._services, null,
                    binding.WorkingDirectory, ct).ConfigureAwait(false);
                await validate(ct).ConfigureAwait(false);
                if (!grant() || !policy.Decide("project.preparation", ToolSideEffect.ReadOnly).Runs)
                    throw new InvalidOperationException("The task no longer grants preparation discovery.");
                // The active revision counts as compatible only when a revision with
                // ActiveRevisionId exists and is marked compatible. Only commands that pass
                // CheckoutPreparation.Eligible are offered.
                return new CheckoutPreparationAgentView(
                    state.Version,
                    state.Revisions.Any(r => r.Id == state.ActiveRevisionId && r.Compatible),
                    state.NeedsInspection,
                    input.Commands.Where(CheckoutPreparation.Eligible)
                        .Select(c => new CheckoutPreparationChoice(
                            c.Candidate.Id, c.Candidate.SourcePath, c.Candidate.Purpose, c.Definition.ExpectedEvidence))
                        .ToArray());
            }, ct);
        }

        /// <summary>
        /// Re-derives the inputs and compares them with the baseline the user reviewed. A null
        /// grant skips the turn check, because null?.Invoke() == false is false.
        /// </summary>
        private async Task CheckPreparationAsync(TaskCommandBinding binding,
            Inputs baseline, bool agent, Func<bool>? grant, CancellationToken ct)
        {
            if (grant?.Invoke() == false)
                throw new InvalidOperationException("The current turn no longer authorizes this preparation.");
            var current = await PreparationInputsAsync(
                binding, baseline.Directory, agent, ct).ConfigureAwait(false);
            // The key covers both the permission JSON and the command set. For example, adding a
            // Deny rule or editing a stored command changes the key and forces a refresh.
            if (current.Key != baseline.Key || current.Compatibility != baseline.Compatibility)
                throw new InvalidOperationException(
                    "The reviewed commands, toolchain or task permissions changed. Refresh the preparation.");
            ct.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Read path: allowUnready lets the UI show preparation while Git is not ready, and only a
        /// Blocked phase fails.
        /// </summary>
        public async Task<CheckoutPreparationState> GetPreparationAsync(
            TaskCommandBinding binding, string? relativeDirectory, CancellationToken ct = default)
        {
            var input = await ReadPreparationInputsAsync(
                binding,
                relativeDirectory,
                agent: false,
                ct,
                allowUnready: true).ConfigureAwait(false);
            var preparations = new CheckoutPreparation(
                FileAppProcedureStore.ForTask(_paths, binding.TaskId), input.Key);
            var state = await preparations.ReadAsync(input.Compatibility, ct).ConfigureAwait(false);
            var pending = state.PendingCommand;
            // The stored pending command is matched to a live shell by invocation id. CommandRunId
            // becomes null when no matching shell is still listed for the task.
            if (pending is not null)
            {
                using (EnterOwner(false))
                {
                    var active = _shells.ListForTask(binding.TaskId)
                        .FirstOrDefault(s => s.ProjectInvocation == pending.InvocationId);
                    pending = pending with { CommandRunId = active?.Id };
                }
            }
            // Activity comes from the in-memory preparation tracker, not from the stored state.
            return state with { Activity = _preparations.Activity, PendingCommand = pending };
        }

        public async Task<CheckoutPreparationActivity?> GetPreparationActivityAsync(
            TaskCommandBinding binding,
            CancellationToken ct = default)
        {
            if (await ReadBindingAsync(ct).ConfigureAwait(false) != binding)
                throw new InvalidOperationException("The preparation owner changed.");
            return _preparations.Activity;
        }

        /// <summary>
        /// Both the owner binding and its generation must match under _runner._gate. A binding from
        /// an earlier owner generation cannot stop the current run. The work is synchronous, so a
        /// completed task is returned.
        /// </summary>
        public Task StopPreparationAsync(TaskCommandBinding binding, Guid runId,
            CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            using (EnterOwner(false))
            {
                lock (_runner._gate)
                {
                    if (binding != _preparationOwner ||
                        binding.OwnerGeneration != _runner._taskOwner.Generation)
                        throw new InvalidOperationException("The preparation owner changed.");
                    _preparations.Stop(runId);
                }
                return Task.CompletedTask;
            }
        }

        public async Task RollbackPreparationAsync(
            TaskCommandBinding binding, string? relativeDirectory, long expectedVersion,
            Guid revisionId, CancellationToken ct = default)
        {
            var input = await ReadPreparationInputsAsync(
                binding,
                relativeDirectory,
                agent: false,
                ct).ConfigureAwait(false);
            // Writes go through OwnerStore with the binding and inputs, so the rollback is tied to
            // the current owner. expectedVersion and the compatibility path are passed through
            // unchanged.
            await new CheckoutPreparation(new OwnerStore(this, binding, input), input.Key)
                .RollbackAsync(expectedVersion, revisionId, input.Compatibility, ct).ConfigureAwait(false);
        }

        public async Task InspectPreparationAsync(
            TaskCommandBinding binding, string? relativeDirectory, long expectedVersion,
            CancellationToken ct = default)
        {
            var input = await ReadPreparationInputsAsync(
                binding,
                relativeDirectory,
                agent: false,
                ct).ConfigureAwait(false);
            // Uses the same owner-bound store as rollback. The binding is also handed to
            // InspectAsync.
            await new CheckoutPreparation(new OwnerStore(this, binding, input), input.Key)
                .InspectAsync(binding, expectedVersion, input.Compatibility, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Starts a run with no extra arguments for the two null slots and returns only the run id
        /// from the result tuple.
        /// </summary>
        public async Task<Guid> StartPreparationAsync(TaskCommandBinding binding, string? relativeDirectory,
            long expectedVersion, CancellationToken ct = default) =>
            (await StartPreparationRunAsync(
                binding, relativeDirectory, expectedVersion, null, null, ct).ConfigureAwait(false)).Item1;
    }
}
