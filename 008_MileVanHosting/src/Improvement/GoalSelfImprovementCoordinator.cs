/*
 * Captures stopped coding goals as self-improvement backlog items and later resumes those goals
 * once an installed fix verifies. ObserveAsync is the capture path, reached through the blocker
 * observer interface. It turns a repairable host blocker, a classified harness defect or an
 * inspection receipt into a fingerprinted item. ResumeAfterVerifiedFixAsync is the resume path,
 * and ContinueInstalledAsync wraps it by opening the goal's conversation runner. Both paths check
 * the optional supervision store, the options and the paused callback, and act only on the newest
 * goal in its conversation.
 */
using Microsoft.Extensions.Logging;
using SydeTor.Agent.Continual;
using SydeTor.Coding.Goals;
using MileVan.Hosting.Goals;
using MileVan.Hosting.Supervision;
using SydeTor.Coding.SelfImprovement;

namespace MileVan.Hosting.Improvement;

public sealed class GoalSelfImprovementCoordinator : ICodingGoalBlockerObserver
{
    private readonly SelfImprovementReporter reporter;
    private readonly ICodingGoalStore goals;
    private readonly ISelfImprovementInstalledFixVerifier installed;
    private readonly ILogger<GoalSelfImprovementCoordinator>? logger;
    /// <summary>
    /// When this returns true, both capture and resume stop without changing anything.
    /// </summary>
    private readonly Func<bool>? paused;
    private readonly GoalRepairActivationFeedback? activationFeedback;
    /// <summary>
    /// Defaults to a store over the file goal store's data paths; when none is given and the goal
    /// store is not file-based, it stays null and supervision checks are skipped.
    /// </summary>
    private readonly SupervisionStore? _supervision;
    /// <summary>
    /// Used as the first segment of each fingerprint and as the source of every reported item.
    /// </summary>
    public const string Source = "goal-harness-recovery";

    public GoalSelfImprovementCoordinator(SelfImprovementReporter reporter, ICodingGoalStore goals,
        ISelfImprovementInstalledFixVerifier installed, ILogger<GoalSelfImprovementCoordinator>? logger = null, Func<bool>? paused = null,
        GoalRepairActivationFeedback? activationFeedback = null, SupervisionStore? supervision = null)
    { this.reporter = reporter; this.goals = goals; this.installed = installed; this.logger = logger; this.paused = paused; this.activationFeedback = activationFeedback; _supervision = supervision ?? (goals as FileCodingGoalStore is { } fs ? new SupervisionStore(fs.DataPaths) : null); }

    /// <summary>
    /// Returns true only when a goal was scheduled or resumed, the opened runner holds that same
    /// goal, and the runner is either already running or accepts the continuation; a null runner or
    /// goal yields false.
    /// </summary>
    public async Task<bool> ContinueInstalledAsync(Guid goalId, Func<string, CancellationToken, Task<ConversationRunner?>> open, CancellationToken ct = default)
    {
        var scheduled = await ResumeAfterVerifiedFixAsync(goalId, ct).ConfigureAwait(false);
        if (scheduled is null) return false;
        var runner = await open(scheduled.ConversationId, ct).ConfigureAwait(false);
        return runner?.Goal?.Id == scheduled.Id && (runner.IsGoalRunning || await runner.TryContinueAfterInstalledRepairAsync(ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Cancellation is rethrown only when this token requested it; any other exception is logged
    /// and swallowed, so a failed capture never propagates to the observer's caller.
    /// </summary>
    async Task ICodingGoalBlockerObserver.ObserveAsync(ContinualObjectiveSnapshot goal, CancellationToken ct)
    {
        try { await ObserveAsync(goal, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception exception) { logger?.LogWarning(exception, "Could not capture the saved blocker for goal {Goal}.", goal.Id); }
    }

    public async Task<SelfImprovementItem?> ObserveAsync(ContinualObjectiveSnapshot goal, CancellationToken ct = default)
    {
        if (_supervision is not null && !await _supervision.AllowsRepairAsync(goal.Id, ct).ConfigureAwait(false)) return null;
        if (!reporter.Options.Enabled || goal.Mission is not null || goal.PartitionKey != "lanverel-code" || paused?.Invoke() == true) return null;
        var current = await goals.GetAsync(goal.Id, ct).ConfigureAwait(false);
        // Reloading and comparing version, intent and failure digests keeps a stale snapshot from
        // filing an item for work that has since changed.
        if (current is null || current.Version != goal.Version || GoalRepairLink.Intent(current) != GoalRepairLink.Intent(goal) || GoalRepairLink.Failure(current) != GoalRepairLink.Failure(goal)) return null;
        // Only the newest goal in the conversation may be captured.
        if ((await goals.GetLatestForConversationAsync(goal.PartitionKey, goal.ConversationId, ct).ConfigureAwait(false))?.Id != goal.Id) return null;
        var payload = CodingGoalPayload.Read(goal);
        if (payload.LocalInferenceOnly) return null;
        // A paused goal already holding a repair continuation is waiting to resume, so nothing new
        // is filed.
        var pendingContinuation = payload.RepairContinuation is not null && goal.Status == ContinualObjectiveStatus.Paused;
        if (pendingContinuation) return null;
        // A persisted blocker wins over one derived from the goal's receipts.
        var blocked = payload.RepairBlocker ?? CodingBlockerPolicy.FromReceipts(goal, DateTimeOffset.UtcNow);
        if (payload.RepairBlocker is { } persisted && (persisted.GoalId != goal.Id || persisted.WorkIntentDigest != GoalRepairLink.Intent(goal, true))) return null;
        // Feature blockers need CaptureFeatureRequests; every other case, including no blocker,
        // needs CaptureDefects.
        if ((blocked?.Kind == CodingBlockerKind.HarnessFeature ? !reporter.Options.CaptureFeatureRequests : !reporter.Options.CaptureDefects)) return null;
        if (blocked is null && CodingBlockerPolicy.Hold(goal.LastFailure) is not null) return null;
        if (blocked is not null)
        {
            // The blocker is stamped with this goal and its intent digest before parking, so the
            // persisted-blocker check above accepts it on later passes.
            blocked = blocked with { GoalId = goal.Id, WorkIntentDigest = GoalRepairLink.Intent(goal, true) };
            if (goal.Status == ContinualObjectiveStatus.Paused && reporter.Options.AutoApplyGoalRepairs)
            {
                // Parking is version-checked; if it fails, the goal is left alone. On success the
                // reread goal and its stored blocker replace the local copies.
                if (!await goals.TryParkForRepairAsync(goal.Id, goal.Version, blocked, DateTimeOffset.UtcNow, ct).ConfigureAwait(false)) return null;
                if (await goals.GetAsync(goal.Id, ct).ConfigureAwait(false) is not { } parked) return null;
                goal = parked;
                blocked = CodingGoalPayload.Read(goal).RepairBlocker ?? blocked;
            }
        }
        // Only Blocked, Failed or NeedsInspection goals with a non-blank failure text go on.
        if (goal.Status is not (ContinualObjectiveStatus.Blocked or ContinualObjectiveStatus.Failed or ContinualObjectiveStatus.NeedsInspection) ||
            string.IsNullOrWhiteSpace(goal.LastFailure)) return null;
        var defect = DefectClassifier.FromErrorText(goal.LastFailure);
        var inspection = goal.Status == ContinualObjectiveStatus.NeedsInspection && goal.Receipts.Any(MissionTransitions.NeedsInspection);
        // A classified defect, an inspection receipt or a repairable blocker is required, and a
        // non-repairable blocker stops capture even when a defect was classified.
        if (defect is null && !inspection && blocked?.Repairable != true) return null;
        if (blocked is not null && !blocked.Repairable) return null;
        var link = GoalRepairLink.From(goal, DateTimeOffset.UtcNow);
        // SHA-256 over source, goal id, intent digest and a cause (kind:component for blockers,
        // else the defect fingerprint or a fixed fallback), as 64 lowercase hex characters; the
        // same goal, intent and cause always give the same key, which deduplicates reports.
        var fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{Source}\n{goal.Id:D}\n{link.IntentDigest}\n{(blocked is null ? defect?.Fingerprint ?? "outcome-inspection-contract" : blocked.Kind + ":" + blocked.Component)}"))).ToLowerInvariant();
        // Expects at most one backlog item per fingerprint.
        var existing = (await reporter.Backlog.ListAsync(ct).ConfigureAwait(false)).SingleOrDefault(i => i.Fingerprint == fingerprint);
        existing ??= await reporter.ReportAsync(new(blocked?.Kind == CodingBlockerKind.HarnessFeature ? SelfImprovementKind.FeatureRequest : SelfImprovementKind.Defect, blocked is not null ? $"Goal blocked: {blocked.Kind} in {blocked.Component}" : inspection ? "Goal recovery needs an outcome inspection contract" : "Goal stopped on a harness defect", "A saved goal stopped before achieving its objective. Reproduce the harness failure using synthetic inputs, repair the generic contract and verify it with independent tests. The original conversation retains all tool receipts. Do not send messages, repeat commands from the original goal, clear uncertain receipts, replace its objective, or resume paused/cancelled work. A code change alone never proves an external operation's outcome. Continue the same goal only after the repaired build is verified and all effect holds are independently resolved." + (blocked is null ? "" : $" Host blocker: {blocked.Kind}; component {blocked.Component}; evidence {blocked.EvidenceId}. Exact tool receipts remain in the originating goal."),
            fingerprint, Source, goal.ConversationId, blocked, link), ct).ConfigureAwait(false);
        if (existing is null) return null;
        if (existing.GoalRepair is not { } previous)
            return await reporter.Backlog.UpdateAsync(existing.Id, fresh => fresh.GoalRepair is null ? fresh with { GoalRepair = link } : null, ct: ct).ConfigureAwait(false);
        // Only Detected or InstalledAwaitingResume items linked to an older version of this goal
        // with the same intent count a new occurrence; every other item is returned as is.
        switch (existing.Stage) { case SelfImprovementStage.Detected or SelfImprovementStage.InstalledAwaitingResume when previous.GoalVersion < goal.Version && previous.IntentDigest == link.IntentDigest: break; default: return existing; }
        // A recurrence is an installed item whose fix still verifies, so the failure returned
        // despite the fix and the item goes back to Detected.
        var recurring = existing.Stage == SelfImprovementStage.InstalledAwaitingResume && await installed.VerifyAsync(existing, ct).ConfigureAwait(false) is not null;
        // The update is revision-checked against the listed item; on a conflict the current stored
        // item is returned instead.
        try { return await reporter.Backlog.UpdateAsync(existing.Id, fresh => fresh with { GoalRepair = link, Occurrences = fresh.Occurrences + 1, LastSeenUtc = DateTime.UtcNow, Stage = recurring ? SelfImprovementStage.Detected : fresh.Stage, Note = recurring ? "The same harness failure recurred after this fix was installed; another verified repair is queued." : fresh.Note }, existing.Revision, ct).ConfigureAwait(false); }
        catch (SelfImprovementConflictException) { return await reporter.Backlog.GetAsync(existing.Id, ct).ConfigureAwait(false); }
    }

    public async Task<ContinualObjectiveSnapshot?> ResumeAfterVerifiedFixAsync(Guid goalId, CancellationToken ct = default)
    {
        // A local function, so options and the pause flag are re-read after each await.
        bool Allowed() => reporter.Options.Enabled && reporter.Options.AutoApplyGoalRepairs && paused?.Invoke() != true;
        if (_supervision is not null && !await _supervision.AllowsRepairAsync(goalId, ct).ConfigureAwait(false)) return null;
        // Feedback is requeued before the goal is loaded, even if resumption later fails.
        if (activationFeedback is not null) await activationFeedback.RequeueAsync(goalId, ct).ConfigureAwait(false);
        var current = await goals.GetAsync(goalId, ct).ConfigureAwait(false);
        if (current is null || !Allowed()) return null;
        if ((await goals.GetLatestForConversationAsync(current.PartitionKey, current.ConversationId, ct).ConfigureAwait(false))?.Id != current.Id) return null;
        // Candidates are items linked to this goal and waiting in InstalledAwaitingResume.
        foreach (var item in (await reporter.Backlog.ListAsync(ct).ConfigureAwait(false)).Where(i => i.GoalRepair is { } link && link.GoalId == goalId && i.Stage == SelfImprovementStage.InstalledAwaitingResume))
        {
            var activation = CodingGoalPayload.Read(current).RepairContinuation;
            // Scheduled means the goal is paused, unleased and already carries a continuation
            // naming this item, this goal version and matching intent digests.
            var scheduled = current.Status == ContinualObjectiveStatus.Paused && current.LeaseToken is null && activation is not null &&
                activation.RepairItemId == item.Id && activation.GoalVersion == current.Version &&
                activation.IntentDigest == GoalRepairLink.Intent(current) && activation.IntentDigest == item.GoalRepair.IntentDigest;
            if (!scheduled && !item.GoalRepair.CanResume(current, DateTimeOffset.UtcNow)) continue;
            // An item is skipped when its installed fix yields no evidence or repair is no longer
            // allowed.
            if (await installed.VerifyAsync(item, ct).ConfigureAwait(false) is not { } evidence || !Allowed()) continue;
            if (_supervision is not null && !await _supervision.AllowsRepairAsync(goalId, ct).ConfigureAwait(false)) continue;
            // A scheduled goal is returned without a second resume call.
            if (scheduled) return current;
            // On a failed resume the loop tries the next matching item.
            if (await goals.TryResumeAfterRepairAsync(item.GoalRepair, item.Id, evidence, DateTimeOffset.UtcNow, ct).ConfigureAwait(false))
            {
                logger?.LogInformation("Resuming goal {Goal} after verified installed repair {Item}.", goalId, item.Id);
                return await goals.GetAsync(goalId, ct).ConfigureAwait(false);
            }
        }
        return null;
    }
}
