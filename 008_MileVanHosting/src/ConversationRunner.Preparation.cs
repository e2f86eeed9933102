using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Agent.Catalog;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Permissions;
using SydeTor.Coding.Projects;
using SydeTor.Coding.Routing;
using SydeTor.Coding.TaskControl;
using SydeTor.Coding.Tools.BackgroundShell;

namespace MileVan.Hosting;

public sealed partial class ConversationRunner
{
    /// <summary>The verdict of the task's last project test command that left a report, or null before one.</summary>
    public CodingAcceptanceResult? ProjectCommandAcceptance
    {
        get { lock (_gate) return _projectCommandAcceptance; }
    }

    /// <summary>Takes a finished project command's test evidence as the task's project command verdict.</summary>
    private void PublishProjectCommandEvidence(CodingTestEvidence evidence)
    {
        var passed = evidence.Status == CodingTestRunStatus.Passed;
        var summary = evidence.Counts is { } counts
            ? $"{evidence.Status}: {counts.Passed} passed, {counts.Failed + counts.Errors} failed, {counts.Skipped} skipped."
            : $"{evidence.Status}: {evidence.Message}";
        var check = new CodingAcceptanceCheck
        {
            Name = evidence.Command is { } command ? command.Executable + " " + string.Join(' ', command.Arguments) : "Project test command",
            Passed = passed,
            Evidence = summary,
            TestEvidence = evidence,
        };
        lock (_gate)
        {
            if (_disposed) return;
            _projectCommandAcceptance = new CodingAcceptanceResult(
                passed ? CodingAcceptanceStatus.Passed : CodingAcceptanceStatus.Failed, summary, [check]);
        }
        Changed?.Invoke();
    }

    /// <summary>The task's catalog entry, or null when there is no catalog or the task is gone.</summary>
    private async Task<WorkspaceSessionInfo?> ResolveSessionTaskAsync(CancellationToken ct)
        => _services.GetService<WorkspaceSessionCatalog>() is { } catalog
            ? await catalog.GetAsync(ConversationId, ct).ConfigureAwait(false)
            : null;

    /// <summary>
    /// The permission policy of <paramref name="mode"/> for <paramref name="focusRoot"/> (else the task's working
    /// folder), with how far the checkout there lets work run: blocked by an interrupted integration or an
    /// unusable task worktree, else ready once Git has a commit there.
    /// </summary>
    private async Task<((TaskAuthorityPhase Phase, string Root) Authority, CodingPermissionPolicy Policy)>
        ResolvePolicyWithAuthorityAsync(CodingPermissionMode mode, CancellationToken ct, string? focusRoot = null)
    {
        var workspace = await ResolveSessionWorkspaceAsync(ct).ConfigureAwait(false);
        var root = focusRoot ?? workspace?.FullRoot
            ?? throw new InvalidOperationException("This task has no working folder.");
        var policy = await MileVanPermissions.PolicyAsync(mode, _services, null, root, ct).ConfigureAwait(false);
        var blocked = _services.GetService<WorkspaceSessionCatalog>() is { } catalog &&
            await catalog.ObservePendingIntegrationAsync(root, ct).ConfigureAwait(false);
        if (!blocked && workspace?.TaskWorktree is { } binding)
        {
            try { await TaskWorktrees.ValidateBindingAsync(binding, ct).ConfigureAwait(false); }
            catch (TaskWorktreeUnavailableException) { blocked = true; }
        }
        var phase = await TaskOperationGates.ReadPhaseAsync(root, blocked, ct).ConfigureAwait(false);
        return ((phase, root), policy);
    }

    private sealed partial class RunnerCommands
    {
        // The preparation run in progress (one at a time, see _preparations): its procedure, checkout, the
        // version it started at and its reviewed inputs.
        private CheckoutPreparation _procedure = null!;
        private TaskCommandBinding _workspace = null!;
        private long _version;
        private Inputs _input = null!;

        /// <summary>The decisions a preparation needs: starting its commands, preparing, and reading the preparation.</summary>
        private static (CodingPermissionDecision Shell, CodingPermissionDecision Prepare, CodingPermissionDecision Read)
            RequiredPreparationDecisions(CodingPermissionPolicy policy)
            => (policy.Decide("shell.background.start", ToolSideEffect.Execute),
                policy.Decide("project.prepare_checkout", ToolSideEffect.Execute),
                policy.Decide("project.preparation", ToolSideEffect.ReadOnly));

        /// <summary>
        /// Starts a preparation of <paramref name="directory"/> at <paramref name="version"/>: planned when
        /// <paramref name="selected"/> is null, else running exactly those commands; a grant marks an agent's run.
        /// Returns the run id and the run's result.
        /// </summary>
        public Task<(Guid RunId, Task<CheckoutPreparationResult> Result)> StartPreparationRunAsync(
            TaskCommandBinding binding, string? directory, long version, IReadOnlyList<string>? selected,
            Func<bool>? grant, CancellationToken ct)
            => StartPreparationAsync(binding, version, selected!, ct, grant, directory);

        /// <summary>
        /// The body of one started preparation: holds the task's preparation lease while it runs, and gives back the
        /// lease, the turn admission and the command start when it ends however it ends.
        /// </summary>
        private async Task<CheckoutPreparationResult> PreparePreparationAsync(
            TaskCommandBinding binding, long version, Inputs input, bool agent, IReadOnlyList<string>? selected,
            Func<bool>? grant, Action<CheckoutPreparationActivity> publish, IDisposable admission, CancellationToken cancel)
        {
            try
            {
                OwnerStore.AcquireLease(binding);
                lock (_runner._gate)
                {
                    _procedure = new CheckoutPreparation(new OwnerStore(this, binding, input, agent, grant), input.Key);
                    _workspace = binding;
                    _version = version;
                    _input = input;
                }
                return await PrepareCheckoutAsync(new CheckoutPreparationOptions
                {
                    Token = cancel,
                    AgentOperation = agent,
                    ExactChoices = selected,
                    Authorize = grant,
                    Progress = new ActivityProgress(publish),
                }).ConfigureAwait(false);
            }
            finally
            {
                OwnerStore.ReleaseLease(binding, binding.OwnerGeneration);
                admission.Dispose();
                lock (_runner._gate)
                    if (--_runner._commandStarts == 0) _runner._commandsAdmitted!.TrySetResult();
            }
        }

        /// <summary>Hands each preparation step to the run tracker as it happens.</summary>
        private sealed class ActivityProgress(Action<CheckoutPreparationActivity> publish) : IProgress<CheckoutPreparationActivity>
        {
            public void Report(CheckoutPreparationActivity value) => publish(value);
        }

        private sealed partial class OwnerStore
        {
            /// <summary>The owner generation preparing each task, across the task's owners in this process.</summary>
            private static readonly ConcurrentDictionary<string, Guid> Leases = new(StringComparer.Ordinal);

            /// <summary>Takes the task's preparation lease for the binding's owner; another owner's run refuses it.</summary>
            public static void AcquireLease(TaskCommandBinding binding)
            {
                var holder = Leases.GetOrAdd(binding.TaskId, binding.OwnerGeneration);
                if (holder != binding.OwnerGeneration)
                    throw new InvalidOperationException("An earlier owner of this task is still preparing its checkout.");
            }

            /// <summary>Gives back the task's lease when <paramref name="generation"/> holds it.</summary>
            public static void ReleaseLease(TaskCommandBinding binding, Guid generation)
                => Leases.TryRemove(new KeyValuePair<string, Guid>(binding.TaskId, generation));

            /// <summary>The preparation inputs as they read now, to compare with the baseline.</summary>
            private Task<Inputs> SnapshotAsync(CancellationToken ct)
                => _commands.PreparationInputsAsync(_binding, _baseline.Directory, _agent, ct);
        }
    }
}
