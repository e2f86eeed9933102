/*
 * Requeues goal repairs whose automatic installation was rejected after a build failure, once the
 * previous app is shown to be running again. For each installed repair binding for this app root,
 * it reads the expected activation status, loads the goal-repair link and its goal, and checks
 * that repairs may run. It then asks the verifier whether the previous app is the current process.
 * A failed check clears that status entry. A passed check moves the backlog item from Verifying
 * back to Queued with the activation failure attached, and the method returns how many items it
 * moved.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MileVan.Hosting.Goals;
using SydeTor.Agent.Continual;
using SydeTor.Coding.Goals;
using SydeTor.Coding.SelfImprovement;

namespace MileVan.Hosting.Improvement;

/// <summary>
/// Converts a host-proven activation failure back into the explicit repair-queue recovery path:
/// the verified app remains exactly as relaunch restored it, while the failure is recorded so a
/// new repair for the original goal can be queued without silently editing the goal or mission.
/// </summary>
public sealed class GoalRepairActivationFeedback
{
    private readonly MileVanDataPaths _paths;
    private readonly ISelfImprovementBacklog _backlog;
    private readonly ICodingGoalStore _goals;
    private readonly Func<SelfImprovementOptions> _options;
    private readonly Func<bool>? _paused;
    private readonly IFailedRepairActivationVerifier _verifier;

    public GoalRepairActivationFeedback(MileVanDataPaths paths, ISelfImprovementBacklog backlog,
        ICodingGoalStore goals, Func<SelfImprovementOptions> options, Func<bool>? paused = null,
        IFailedRepairActivationVerifier? verifier = null)
    {
        _paths = paths; _backlog = backlog; _goals = goals; _options = options; _paused = paused;
        // Without an injected verifier, the check compares the current process against the
        // previous artifact root and its hashes.
        _verifier = verifier ?? new PreviousAppActivationVerifier();
    }

    /// <summary>
    /// The options delegate is called on each read, so changed settings apply to later bindings in
    /// the same pass; a null pause delegate counts as not paused.
    /// </summary>
    private bool Allowed => _options().Enabled && _options().AutoApplyGoalRepairs && _paused?.Invoke() != true;

    /// <summary>Requeues every prepared repair or only the named one whose failed attempt still proves activation.</summary>
    public Task<int> RequeueAsync(Guid? goalId = null, CancellationToken ct = default)
        => Task.Run(() => RequeueCoreAsync(goalId, ct), ct);

    private async Task<int> RequeueCoreAsync(Guid? goalId, CancellationToken ct)
    {
        int requeued = 0;
        var bindings = await InstalledRepairBindingStore.LoadAsync(_paths.InstalledRepairBindingsFilePath, ct)
            .ConfigureAwait(false);
        // A null binding or a repeated binding id ends the whole pass with zero, and no binding is
        // handled.
        if (bindings.Any(b => b is null) || bindings.GroupBy(b => b.Id).Any(g => g.Count() != 1))
            return 0;
        foreach (var binding in bindings)
        {
            ct.ThrowIfCancellationRequested();
            // Bindings installed for a different app root are skipped, so only this host's repairs
            // are touched.
            if (!SamePath(binding.AppRoot, _paths.RootDirectory)) continue;
            var expected = await RepairActivationStatusStore.GetExpectedAsync(
                _paths.RepairActivationStatusFilePath, binding.Id, ct).ConfigureAwait(false);
            var status = expected.HasValue ? expected.Value.Status : null;
            // Only a RepairBuildFailed status whose result is exactly "rejected" (ordinal), with a
            // non-zero target process id and a previous artifact root, qualifies.
            if (status is null || status.Phase != RelaunchPhase.RepairBuildFailed || !string.Equals(status.Result, "rejected", StringComparison.Ordinal) ||
                status.TargetProcessId == 0 || string.IsNullOrWhiteSpace(status.PreviousArtifactRoot)) continue;
            // The link file is read from InstallRoot, or RootDirectory when that is null, at
            // self-improvement/goal-repairs/<binding id>.json.
            var baseline = GoalRepairLinkStore.Load(Path.Combine(_paths.InstallRoot ?? _paths.RootDirectory,
                "self-improvement", "goal-repairs", binding.Id + ".json"));
            var rows = await _goals.ListAsync(ct).ConfigureAwait(false);
            // The linked goal must be the only match in the store and still resumable at the
            // current UTC time.
            if (!Allowed || baseline is null || rows.SingleOrDefault(g => g.Id == baseline.GoalId) is not { } goal || !baseline.CanResume(goal, DateTimeOffset.UtcNow))
                continue;
            if (!await _verifier.VerifyAsync(status, ct).ConfigureAwait(false))
            {
                // A status the verifier rejects is cleared only if it still matches the expected
                // entry read above.
                await RepairActivationStatusStore.ClearMatchingAsync(_paths.RepairActivationStatusFilePath, expected!,
                    ct).ConfigureAwait(false);
                continue;
            }
            // The goal filter runs after verification, so a status can be cleared even when a
            // different goal was requested.
            if (goalId is { } requested && requested != baseline.GoalId) continue;
            var failure = new SelfImprovementActivationFailure(status.AttemptId!, binding.Commit,
                status.BuildExitCode!.Value, status.FailurePhase!, status.FinishedUtc!.Value,
                $"Automatic installation of verified commit {binding.Commit} failed during {status.FailurePhase} (exit {status.BuildExitCode}). " +
                "The host verified the original app was restored/running. Reproduce this build/installation failure and verify a new fix; the original goal and uncertain tool receipts remain unchanged.");
            // The update changes the item only while it is still Verifying, bound to this same
            // binding, and not yet marked with this attempt. Otherwise the delegate returns null.
            var item = await _backlog.UpdateAsync(baseline.ItemId, fresh => fresh is
                { Stage: SelfImprovementStage.Verifying } verifying &&
                RelaunchInstalledFixVerifier.Binding(verifying) == binding &&
                verifying.ActivationFailure?.AttemptId != status.AttemptId ? verifying with
                {
                    Stage = SelfImprovementStage.Queued, Owner = null,
                    ActivationFailure = failure,
                    Note = "Automatic installation failed; the previous verified app is running and another repair is queued.",
                } : null, expectedRevision: null, ct).ConfigureAwait(false);
            // The counter only grows when the returned item is Queued and carries this attempt's
            // failure.
            if (item?.Stage == SelfImprovementStage.Queued && item.ActivationFailure?.AttemptId == status.AttemptId)
                requeued++;
        }
        return requeued;
    }

    /// <summary>
    /// Both paths are made absolute first; the comparison ignores case on Windows only.
    /// </summary>
    private static bool SamePath(string first, string second)
        => Path.GetFullPath(first).Equals(Path.GetFullPath(second), OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}

/// <summary>Real fresh-process activation proof; tests can supply a deterministic verifier.</summary>
internal sealed class PreviousAppActivationVerifier : IFailedRepairActivationVerifier
{
    /// <summary>
    /// The previous app runs from its own root when the status names one; a relaunch status
    /// without one restored it in place, at the artifact root.
    /// </summary>
    public Task<bool> VerifyAsync(RelaunchStatus failedStatus, CancellationToken ct = default)
        => RelaunchInstalledFixVerifier.MatchesCurrentProcessAsync(failedStatus.PreviousArtifactRoot ?? failedStatus.ArtifactRoot!, failedStatus.PreviousArtifactHashes, failedStatus.StartedUtc, ct);
}
