using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Agent.Continual;
using SydeTor.Coding.Goals;

namespace MileVan.Hosting.Goals;

/// <summary>
/// The store operations that the public members of <see cref="FileCodingGoalStore"/> name: each runs inside
/// one store access, on the loaded document and the in-memory contract restored from it.
/// </summary>
public sealed partial class FileCodingGoalStore
{
    /// <summary>
    /// A conversation holds at most one goal that is not finished, and a deleted conversation can never get
    /// a new one; a retried start with the same key joins the live goal.
    /// </summary>
    private static Task<ContinualObjectiveSnapshot> CreateOrJoinCoreAsync(Document document, InMemoryContinualObjectiveStore store,
        ContinualObjectiveStart start, DateTimeOffset nowUtc, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(start);
        StorageIds.Validate(start.ConversationId, "conversationId");
        if (document.DeletedConversations.Contains(start.ConversationId, StringComparer.Ordinal))
            throw new InvalidOperationException("This conversation was deleted; its goal cannot be recreated.");
        var active = document.Rows.FirstOrDefault(row => row.ConversationId == start.ConversationId &&
            !ContinualObjectiveStateMachine.IsTerminal(row.Status));
        if (active is not null && active.IdempotencyKey != start.IdempotencyKey)
            throw new InvalidOperationException("This conversation already has a goal. Pause, resume or cancel that goal first.");
        return store.CreateOrJoinAsync(start, nowUtc, ct);
    }

    /// <summary>
    /// Stores a receipt under the lease, but never one that brings its own host resolution, and never over a
    /// receipt that a host resolution settled: a replay of that receipt only reports whether it matches.
    /// </summary>
    private Task<bool> UpsertReceiptCoreAsync(Document document, InMemoryContinualObjectiveStore store, Guid id, string leaseToken,
        ContinualToolReceipt receipt, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        if (receipt.HostResolution is not null) return Task.FromResult(false);
        var current = document.Rows.FirstOrDefault(row => row.Id == id);
        var prior = current?.Receipts.FirstOrDefault(candidate =>
            candidate.Attempt == receipt.Attempt && candidate.ToolCallId == receipt.ToolCallId);
        if (prior?.HostResolution is not null)
            return Task.FromResult(current!.LeaseToken == leaseToken && current.LeaseExpiresAtUtc > _time.GetUtcNow() &&
                current.Status == ContinualObjectiveStatus.Running &&
                ContinualReceiptResolutionPolicy.Fingerprint(prior) == ContinualReceiptResolutionPolicy.Fingerprint(receipt));
        return store.UpsertReceiptAsync(id, leaseToken, receipt, ct);
    }

    /// <summary>
    /// Applies a worker's transition. A goal that waits on email is parked or woken instead; a goal that
    /// would wait while its inbox holds unread messages is requeued, and the transition reports false.
    /// </summary>
    private async Task<bool> ApplyTransitionCoreAsync(Document document, InMemoryContinualObjectiveStore store, Guid id, string leaseToken,
        ContinualObjectiveTransition transition, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(transition);
        var current = document.Rows.FirstOrDefault(row => row.Id == id);
        string? refreshedPayload = null;
        if (current is not null) transition = EmailWaitTransition(current, transition, out refreshedPayload);
        if (transition.Status == ContinualObjectiveStatus.Waiting && current is not null && current.Mission is null &&
            FileGoalMailbox.HasPending(paths, id))
        {
            await store.ApplyTransitionAsync(id, leaseToken, transition with
            {
                Status = ContinualObjectiveStatus.Queued,
                NextAttemptAtUtc = _time.GetUtcNow(),
                LastFailure = null,
                ContinuationFeedback = "User messages arrived before completion. Read the saved inbox and verify the current " +
                    "instructions at the next natural stopping point; continue this same goal without replaying actions.",
                ReleaseLease = true,
            }, ct).ConfigureAwait(false);
            document.Rows = [.. store.SnapshotAll()];
            return false;
        }
        var changed = await store.ApplyTransitionAsync(id, leaseToken, transition, ct).ConfigureAwait(false);
        document.Rows = [.. store.SnapshotAll()];
        if (changed && refreshedPayload is not null)
        {
            var index = document.Rows.FindIndex(row => row.Id == id);
            document.Rows[index] = document.Rows[index] with { ExecutorPayloadJson = refreshedPayload };
        }
        return changed;
    }

    /// <summary>
    /// Compacts one goal's settled receipts, saves them, then rewrites its body log when enough of it is
    /// dead; <c>null</c> when the goal is gone.
    /// </summary>
    private async Task<GoalReceiptCompactionResult?> AppliedCompactAsync(Document document, Guid goalId,
        GoalReceiptCompactionOptions options, DateTimeOffset now, CancellationToken ct)
    {
        var index = document.Rows.FindIndex(row => row.Id == goalId);
        if (index < 0) return null;
        var goal = document.Rows[index];
        var log = LogPath(goal.Id);
        var before = File.Exists(log) ? new FileInfo(log).Length : 0;
        var holds = new Dictionary<ContinualReceiptRetentionHold, int>();
        var goalHold = ContinualReceiptRetentionPolicy.GoalHold(goal, options.Retention, now);
        if (goalHold != ContinualReceiptRetentionHold.None)
            return new GoalReceiptCompactionResult(goalId, goalHold, 0, 0, before, before, false, holds);

        var receipts = goal.Receipts.ToArray();
        var attemptEnds = ContinualReceiptRetentionPolicy.AttemptEnds(goal, now);
        var compacted = 0;
        long saved = 0;
        for (var r = 0; r < receipts.Length; r++)
        {
            var receipt = receipts[r];
            var hold = ContinualReceiptRetentionPolicy.ReceiptHold(goal, receipt, options.Retention, now, attemptEnds);
            if (hold != ContinualReceiptRetentionHold.None)
            {
                Count(holds, hold);
                continue;
            }
            var next = ContinualReceiptRetentionPolicy.Compact(receipt, options.Retention, now);
            if (ReferenceEquals(next, receipt))
            {
                Count(holds, ContinualReceiptRetentionHold.AlreadyCompact);
                continue;
            }
            if (next.CompactedResult is { } result && receipt.CompactedResult is null) saved += result.ByteLength;
            if (next.CompactedInput is { } input && receipt.CompactedInput is null) saved += input.ByteLength;
            receipts[r] = next;
            compacted++;
        }

        if (compacted > 0)
        {
            document.Rows[index] = goal with { Receipts = receipts };
            Journal(document, new GoalCompactionRun(now, goal.Id, compacted, saved, before, before, Describe(options.Retention)));
            // The compacted rows are saved first: saving drops their texts from the log's live set.
            await SaveAsync(document, ct).ConfigureAwait(false);
        }

        var after = before;
        var vacuumed = false;
        if (before > 0 && ShouldVacuum(document, goal.Id, before, options, out var retained))
        {
            var rewritten = Vacuum(document, goal.Id, log, retained);
            if (rewritten >= 0)
            {
                vacuumed = true;
                after = rewritten;
                if (compacted > 0)
                    document.CompactionRuns[^1] = document.CompactionRuns[^1] with { LogBytesAfter = after };
                else
                    Journal(document, new GoalCompactionRun(now, goal.Id, 0, 0, before, after, Describe(options.Retention)));
                document.Dirty = true;
            }
        }
        return new GoalReceiptCompactionResult(goalId, ContinualReceiptRetentionHold.None, compacted, saved, before, after, vacuumed, holds);
    }

    /// <summary>
    /// The goal after a user control, or <c>null</c> to refuse it: a finished goal takes none, and Resume or
    /// Continue wait for a live lease to lapse. Every control records itself, drops a host suspension and any
    /// saved repair state, and drops a checkpoint candidate that carries no correction.
    /// </summary>
    private static ContinualObjectiveSnapshot? ApplyControl(ContinualObjectiveSnapshot row, CodingGoalControl control, DateTimeOffset now)
    {
        if (ContinualObjectiveStateMachine.IsTerminal(row.Status)) return null;
        var resumes = control is CodingGoalControl.Resume or CodingGoalControl.Continue;
        if (resumes && row.LeaseExpiresAtUtc > now) return null;
        var status = control switch
        {
            CodingGoalControl.Resume or CodingGoalControl.Continue => ContinualObjectiveStatus.Queued,
            CodingGoalControl.Cancel => ContinualObjectiveStatus.Cancelled,
            CodingGoalControl.Discontinue => ContinualObjectiveStatus.Discontinued,
            _ => ContinualObjectiveStatus.Paused,
        };
        var payload = ReadPayloadObject(row);
        payload.Remove("HostSuspension");
        payload["LastUserControl"] = JsonSerializer.SerializeToNode(
            new CodingGoalUserControl(row.Id, control, now, row.Version + 1, row.Status, status));
        payload.Remove("RepairBlocker");
        payload.Remove("RepairContinuation");
        payload["RepairObservationAfterAttempt"] = row.AttemptCount;
        var dropCandidate = row.Mission is null && row.VerificationCandidate is { Provenance: "execution-checkpoint", Correction: null };
        return row with
        {
            Status = status,
            ExecutorPayloadJson = payload.ToJsonString(),
            VerificationCandidate = dropCandidate ? null : row.VerificationCandidate,
            VerificationCandidatePending = !dropCandidate && row.VerificationCandidatePending,
            NextAttemptAtUtc = resumes ? now : null,
            ContinuationFeedback = resumes
                ? row.ContinuationFeedback == "Paused by the user." ? null : row.ContinuationFeedback
                : control == CodingGoalControl.Cancel ? "Cancelled by the user."
                : control == CodingGoalControl.Discontinue ? "Cleared by the user." : "Paused by the user.",
            UpdatedAtUtc = now,
            LeaseOwner = null,
            LeaseToken = null,
            LeaseExpiresAtUtc = null,
            CurrentToolName = null,
            Version = row.Version + 1,
        };
    }

    /// <summary>
    /// The goal parked until a verified repair of <paramref name="blocker"/> is installed, or <c>null</c>:
    /// the blocker must be repairable and belong to this goal's current work intent, and the goal must be
    /// unfinished, unleased and no mission step.
    /// </summary>
    private static ContinualObjectiveSnapshot? ParkForRepair(ContinualObjectiveSnapshot row, CodingBlocker blocker, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(blocker);
        if (!blocker.Repairable || blocker.GoalId != row.Id || blocker.WorkIntentDigest != GoalRepairLink.Intent(row, executionActive: true) ||
            ContinualObjectiveStateMachine.IsTerminal(row.Status) || row.LeaseExpiresAtUtc > now || row.Mission is not null ||
            CodingGoalPayload.Read(row).RepairContinuation is not null)
            return null;
        var payload = ReadPayloadObject(row);
        payload["RepairBlocker"] = JsonSerializer.SerializeToNode(blocker with { RetiredVerificationCandidate = row.VerificationCandidate });
        return row with
        {
            Status = ContinualObjectiveStatus.Failed,
            LastFailure = "A repeatable harness blocker is awaiting verified repair.",
            ContinuationFeedback = "A repairable blocker was saved. Repair capture and verification are pending. Saved actions must not be repeated.",
            NextAttemptAtUtc = null,
            ExecutorPayloadJson = payload.ToJsonString(),
            VerificationCandidate = null,
            VerificationCandidatePending = false,
            LeaseOwner = null,
            LeaseToken = null,
            LeaseExpiresAtUtc = null,
            CurrentToolName = null,
            UpdatedAtUtc = now,
            Version = row.Version + 1,
        };
    }

    /// <summary>The goal with <paramref name="ownership"/> saved in its payload.</summary>
    private static ContinualObjectiveSnapshot WithOwnership(ContinualObjectiveSnapshot row, CodingGoalTransferOwnership ownership) =>
        row with { ExecutorPayloadJson = CodingGoalTransferPolicy.WithOwnership(row.ExecutorPayloadJson, ownership) };

    /// <summary>
    /// Whether the staged goal still stands as its source acknowledged it: the acknowledged digests agree and
    /// its inbox holds no message that the source did not see.
    /// </summary>
    private Task<bool> AcknowledgesCurrentAsync(Document document, ContinualObjectiveSnapshot transferred, CodingGoalTransferOwnership ownership) =>
        Task.FromResult(ownership.AcknowledgedSnapshotDigest == transferred.AcknowledgedSnapshotDigest &&
            !document.DeletedConversations.Contains(transferred.ConversationId) &&
            !FileGoalMailbox.HasPending(paths, transferred.Id));

    /// <summary>
    /// Carries the source's last user control over to the committed goal: a pause made at the source is
    /// re-bound to the committed row's version, so the destination honours it as its own.
    /// </summary>
    private static void mergeSourceControl(Document document, ContinualObjectiveSnapshot committed)
    {
        if (CodingGoalPayload.Read(committed).LastUserControl is not { } control || control.GoalVersion == committed.Version) return;
        var payload = ReadPayloadObject(committed);
        payload["LastUserControl"] = JsonSerializer.SerializeToNode(control with
        {
            GoalId = committed.Id,
            GoalVersion = committed.Version,
            ResultingStatus = committed.Status,
        });
        var index = document.Rows.FindIndex(row => row.Id == committed.Id);
        document.Rows[index] = committed with { ExecutorPayloadJson = payload.ToJsonString() };
    }

    /// <summary>
    /// The source goal once its execution moved: relinquished with no lease and no next attempt, its own
    /// armed email waits closed as history, and the transfer recorded as relinquished.
    /// </summary>
    private static ContinualObjectiveSnapshot PrepareRelinquished(ContinualObjectiveSnapshot row, CodingGoalTransferSnapshot snapshot,
        string ownerIdentity)
    {
        var ownership = CodingGoalTransferPolicy.Ownership(row) ?? throw new InvalidOperationException("The goal has no transfer ownership.");
        var payload = JsonNode.Parse(CodingGoalTransferPolicy.WithOwnership(row.ExecutorPayloadJson,
            ownership with { State = "Relinquished" }))!.AsObject();
        payload["EmailWaits"] = JsonSerializer.SerializeToNode(CodingGoalPayload.Read(row).EmailWaits.Select(wait =>
            wait.OwnerProfileIdentity != ownerIdentity || wait.Acknowledged || wait.State != "Armed"
                ? wait
                : wait with { State = "Transferred", Acknowledged = true }).ToArray());
        payload["EmailWaitParked"] = false;
        payload["EmailWakePending"] = false;
        return row with
        {
            ExecutorPayloadJson = payload.ToJsonString(),
            Status = ContinualObjectiveStatus.Relinquished,
            NextAttemptAtUtc = null,
            LeaseOwner = null,
            LeaseToken = null,
            LeaseExpiresAtUtc = null,
            CurrentToolName = null,
            Version = row.Version + 1,
            UpdatedAtUtc = snapshot.ExportedAtUtc > row.UpdatedAtUtc ? snapshot.ExportedAtUtc : row.UpdatedAtUtc,
            ContinuationFeedback = "Execution ownership was transferred to another profile. This source conversation is retired and must not resume or replay work.",
        };
    }

    /// <summary>
    /// Lets an activated transferred goal run: only with fresh admission evidence, while this profile owns it
    /// actively with no lease, and when the armed email waits are exactly the admitted scopes.
    /// </summary>
    private Task<ContinualObjectiveSnapshot> ResumeOwnedAsync(Document document, int index, Guid id, long expectedVersion,
        string transferId, CodingGoalTransferAdmission admission, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(admission.QuiescenceEvidence) || admission.QuiescenceEvidence.Length > 4000 ||
            string.IsNullOrWhiteSpace(admission.DependencyEvidence) || admission.DependencyEvidence.Length > 4000 ||
            admission.EmailScopes is null || admission.EmailScopes.Count > 32)
            throw new InvalidOperationException("Fresh host and exact dependency admission are required for restart continuation.");
        var current = document.Rows[index];
        var ownership = CodingGoalTransferPolicy.Ownership(current);
        var payload = CodingGoalPayload.Read(current);
        var armed = payload.EmailWaits.Where(wait => wait.State == "Armed" && !wait.Acknowledged).ToArray();
        if (current.Id != id || current.Version != expectedVersion || document.DeletedConversations.Contains(current.ConversationId) ||
            ownership?.TransferId != transferId || ownership.State != "Active" ||
            ownership.DestinationProfileDigest != CodingGoalTransferPolicy.ProfileDigest(paths.RootDirectory) ||
            current.LeaseToken is not null || current.LeaseOwner is not null || current.LeaseExpiresAtUtc is not null ||
            ContinualObjectiveStateMachine.IsTerminal(current.Status) || armed.Length != admission.EmailScopes.Count ||
            armed.Any(wait => wait.OwnerProfileIdentity != EmailOwnerProfileIdentity || !admission.EmailScopes.Contains(
                new CodingGoalEmailTransferScope(wait.Id, wait.App, wait.ProfileIdentity, wait.Criteria.AccountId, wait.Intent))))
            throw new InvalidOperationException("The exact transferred goal or its admitted dependency scope changed before restart continuation.");
        var node = ReadPayloadObject(current);
        node["LastUserControl"] = JsonSerializer.SerializeToNode(new CodingGoalUserControl(id, CodingGoalControl.Resume, now,
            current.Version + 1, current.Status, ContinualObjectiveStatus.Running));
        var resumed = current with
        {
            ExecutorPayloadJson = node.ToJsonString(),
            Status = ContinualObjectiveStatus.Running,
            NextAttemptAtUtc = now,
            Version = current.Version + 1,
            UpdatedAtUtc = now,
        };
        // The waits follow the resumed intent, so the wakeups admitted here still match.
        var intent = CodingGoalEmailWait.IntentFor(resumed);
        node["EmailWaits"] = JsonSerializer.SerializeToNode(payload.EmailWaits.Select(wait =>
            wait.Acknowledged || wait.State != "Armed" ? wait : wait with { Intent = intent }).ToArray());
        resumed = resumed with { ExecutorPayloadJson = node.ToJsonString() };
        document.Rows[index] = resumed;
        return Task.FromResult(resumed);
    }

    /// <summary>
    /// Recovers a goal whose worker left it in an email wait: once no live lease holds it, a pending notice
    /// wakes it (running, due now) and an armed wait that suspends when idle parks it (waiting for the dependency, no next
    /// attempt). A goal already in that state, finished, blocked or paused by a parent is left alone.
    /// </summary>
    public Task<bool> RecoverEmailWaitAsync(Guid id, CancellationToken ct = default) => Access((document, _) =>
    {
        var index = document.Rows.FindIndex(row => row.Id == id);
        if (index < 0) return Task.FromResult(false);
        var row = document.Rows[index];
        var now = _time.GetUtcNow();
        if (ContinualObjectiveStateMachine.IsTerminal(row.Status) ||
            row.Status is not (ContinualObjectiveStatus.Running or ContinualObjectiveStatus.WaitingForDependency or ContinualObjectiveStatus.WaitingForUser) ||
            row.LeaseExpiresAtUtc > now || row.Mission is not null || row.PausedByParentId is not null ||
            row.ExternalDependency is not null || row.TargetClarification is not null || row.ConstraintConflict is not null ||
            row.IntegrationConflict is not null)
            return Task.FromResult(false);
        var payload = CodingGoalPayload.Read(row);
        var waits = payload.EmailWaits.Where(w => w.OwnerProfileIdentity == EmailOwnerProfileIdentity &&
            w.Intent == CodingGoalEmailWait.IntentFor(row)).ToArray();
        var wake = waits.Any(CodingGoalEmailWait.HasNotice);
        var park = !wake && waits.Any(w => w.State == "Armed" && w.SuspendWhenIdle);
        if ((!wake && !park) ||
            (wake && payload.EmailWakePending && row.Status == ContinualObjectiveStatus.Running && row.LeaseToken is null && row.NextAttemptAtUtc is not null) ||
            (park && payload.EmailWaitParked && row.Status == ContinualObjectiveStatus.WaitingForDependency && row.LeaseToken is null))
            return Task.FromResult(false);
        var node = ReadPayloadObject(row);
        node["EmailWaitParked"] = !wake;
        node["EmailWakePending"] = wake;
        document.Rows[index] = row with
        {
            ExecutorPayloadJson = node.ToJsonString(),
            Status = wake ? ContinualObjectiveStatus.Running : ContinualObjectiveStatus.WaitingForDependency,
            NextAttemptAtUtc = wake ? now : null,
            LeaseOwner = null,
            LeaseToken = null,
            LeaseExpiresAtUtc = null,
            CurrentToolName = null,
            Version = row.Version + 1,
            UpdatedAtUtc = now,
        };
        return Task.FromResult(true);
    }, true, ct, false);
}
