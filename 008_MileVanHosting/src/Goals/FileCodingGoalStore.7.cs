/*
 * Adds lease-checked changes for continual coding goals kept in a file-backed document: receipt
 * upserts, user pause, resume and cancel, recording repairable blockers, reconciling stale
 * in-flight receipts, and status transitions. Each method goes through either MutateAsync, which
 * passes the loaded document and an inner store, or MutateRowAsync, which passes one row whose
 * callback returns null when a guard fails and a rewritten row otherwise. Paths that delegate to
 * the inner store then reload document.Rows from store.SnapshotAll, so the document reflects what
 * the store applied. Rewritten rows bump Version by one and stamp UpdatedAtUtc.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SydeTor.Agent.Continual;
using SydeTor.Coding.Goals;
using SydeTor.Coding.SelfImprovement;

namespace MileVan.Hosting.Goals;

public sealed partial class FileCodingGoalStore : ICodingGoalStore, IContinualObjectiveStore
{
    /// <summary>
    /// Receipts are matched on the pair of Attempt and ToolCallId. Once a stored receipt has a host
    /// resolution it is never overwritten here; a repeat upsert only reports whether it matches
    /// that receipt under a still-valid lease.
    /// </summary>
    public Task<bool> UpsertReceiptAsync(
        Guid id,
        string leaseToken,
        ContinualToolReceipt receipt,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        return MutateAsync((document, store) =>
        {
            // A caller may not supply a host resolution itself, so such receipts are refused with
            // false before the document is searched.
            if (receipt.HostResolution is not null)
            {
                return Task.FromResult(false);
            }
            ContinualObjectiveSnapshot? current =
                document.Rows.FirstOrDefault(row => row.Id == id);
            ContinualToolReceipt? prior = current?.Receipts.FirstOrDefault(prior =>
                prior.Attempt == receipt.Attempt
                && prior.ToolCallId == receipt.ToolCallId);
            // The resolved receipt stays unchanged. True means the lease token matches, the lease
            // has not expired, the row is Leased, and the incoming receipt has the same
            // fingerprint. A differing receipt or a stale lease yields false.
            if (prior?.HostResolution is not null)
            {
                return Task.FromResult(current is not null
                    && current.LeaseToken == leaseToken
                    && current.LeaseExpiresAtUtc > _time.GetUtcNow()
                    && current.Status == ContinualObjectiveStatus.Leased
                    && ContinualReceiptResolutionPolicy.Fingerprint(prior)
                        == ContinualReceiptResolutionPolicy.Fingerprint(receipt));
            }
            // With no resolved prior receipt, or no matching row, the inner store decides the
            // upsert and its lease checks.
            return store.UpsertReceiptAsync(
                id,
                leaseToken,
                receipt,
                ct);
        }, ct);
    }

    /// <summary>
    /// Applies a user control to one row. Terminal rows are left alone. Resume is declined while a
    /// lease is still live. A row with no lease expiry compares false here, so it can be resumed.
    /// </summary>
    private Task<bool> ControlAsync(
        Guid id,
        CodingGoalControl control,
        DateTimeOffset now,
        CancellationToken ct)
    {
        return MutateRowAsync(id, row =>
        {
            if (ContinualObjectiveStateMachine.IsTerminal(row.Status))
            {
                return null;
            }
            if (control == CodingGoalControl.Resume
                && row.LeaseExpiresAtUtc > now)
            {
                return null;
            }
            // Any control other than Resume or Cancel maps to Paused.
            ContinualObjectiveStatus status = control switch
            {
                CodingGoalControl.Resume => ContinualObjectiveStatus.Queued,
                CodingGoalControl.Cancel => ContinualObjectiveStatus.Cancelled,
                _ => ContinualObjectiveStatus.Paused
            };
            // The payload drops host suspension and repair state. RepairObservationAfterAttempt
            // records the current AttemptCount, and LastUserControl records the old and new status
            // with the version this rewrite will carry.
            JsonObject payload = ReadPayloadObject(row);
            payload.Remove("HostSuspension");
            payload["LastUserControl"] = JsonSerializer
                .SerializeToNode(new CodingGoalUserControl(
                    row.Id,
                    control,
                    now,
                    row.Version + 1,
                    row.Status,
                    status));
            payload.Remove("RepairBlocker");
            payload.Remove("RepairContinuation");
            payload["RepairObservationAfterAttempt"] = row.AttemptCount;
            // The gate is true only for a goal with no mission, in the lanverel-code partition,
            // with the coding.goal.v1 executor, whose candidate came from an execution checkpoint
            // and has no correction fields. It then clears both the candidate and its pending
            // flag. Otherwise both are kept as they were.
            bool conservativeCompletionGate =
                row.Mission is null
                && row.PartitionKey == "lanverel-code"
                && row.ExecutorKey == "coding.goal.v1"
                && row.VerificationCandidate is
                {
                    Provenance: "execution-checkpoint"
                }
                && !ContinualVerificationCandidatePolicy
                    .HasCorrectionFields(row.VerificationCandidate);
            // All lease fields and CurrentToolName are cleared, so any control releases the lease.
            // NextAttemptAtUtc is set to now only on Resume, which lets the goal be picked up at
            // once.
            ContinualObjectiveSnapshot paused = row with
            {
                Status = status,
                ExecutorPayloadJson = payload.ToJsonString(),
                VerificationCandidate = conservativeCompletionGate
                    ? null
                    : row.VerificationCandidate,
                VerificationCandidatePending = !conservativeCompletionGate
                    && row.VerificationCandidatePending,
                NextAttemptAtUtc = control == CodingGoalControl.Resume
                    ? now
                    : null,
                ContinuationFeedback = control == CodingGoalControl.Resume
                    ? row.ContinuationFeedback == "Paused by the user."
                        ? null
                        : row.ContinuationFeedback
                    : control == CodingGoalControl.Cancel
                        ? "Cancelled by the user."
                        : "Paused by the user.",
                UpdatedAtUtc = now,
                LeaseOwner = null,
                LeaseToken = null,
                LeaseExpiresAtUtc = null,
                CurrentToolName = null,
                Version = row.Version + 1
            };
            return paused;
        }, ct);
    }

    /// <summary>Publish a structured blocker pending trusted repair.</summary>
    public Task<bool> RecordRepairableBlockerAsync(
        Guid id,
        string leaseToken,
        CodingBlocker blocker,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // Arguments are checked before any document work: a null or non-repairable blocker throws
        // immediately.
        ArgumentNullException.ThrowIfNull(blocker);
        if (!blocker.Repairable)
        {
            throw new ArgumentException("Blocker is not repairable.",
                nameof(blocker));
        }
        return MutateRowAsync(id, row =>
        {
            // The row must be queued with no lease token and no live expiry. It must have no
            // mission, sit in the lanverel-code partition, have no parent pause, dependency,
            // clarification or conflict, and have no pending verification or repair continuation.
            // Any candidate must be a checkpoint candidate without corrections that matches
            // LastOutput. The blocker must name this goal and the current work intent digest.
            if (row.Status != ContinualObjectiveStatus.Queued
                || row.LeaseToken is not null
                || row.LeaseExpiresAtUtc > now
                || row.Mission is not null
                || row.PartitionKey != "lanverel-code"
                || row.PausedByParentId is not null
                || row.ExternalDependency is not null
                || row.TargetClarification is not null
                || row.ConstraintConflict is not null
                || row.IntegrationConflict is not null
                || row.VerificationCandidatePending
                || row.CompletionVerificationPending
                || (row.VerificationCandidate is not null
                    && (row.VerificationCandidate.Provenance != "execution-checkpoint"
                        || ContinualVerificationCandidatePolicy
                            .HasCorrectionFields(row.VerificationCandidate)
                        || !ContinualVerificationCandidatePolicy.Matches(
                            row,
                            row.LastOutput ?? string.Empty)))
                || CodingGoalPayload.Read(row).RepairContinuation is not null
                || blocker.GoalId != row.Id
                || blocker.WorkIntentDigest
                    != GoalRepairLink.Intent(row, executionActive: true))
            {
                return null;
            }
            // The blocker is recomputed from the row's receipts and must agree in kind, component
            // and evidence. Its tool call ids must match in the same order, because SequenceEqual
            // is order-sensitive.
            CodingBlocker? current = CodingBlockerPolicy.FromReceipts(row, now);
            if (current is null
                || !current.Repairable
                || current.Kind != blocker.Kind
                || current.Component != blocker.Component
                || current.EvidenceId != blocker.EvidenceId
                || !current.ToolCallIds.SequenceEqual(blocker.ToolCallIds))
            {
                return null;
            }
            JsonObject payload = ReadPayloadObject(row);
            // The candidate that is cleared below is kept inside the saved blocker as
            // RetiredVerificationCandidate.
            payload["RepairBlocker"] =
                JsonSerializer.SerializeToNode(blocker with
                {
                    RetiredVerificationCandidate = row.VerificationCandidate
                });
            // Failed with a null NextAttemptAtUtc keeps the goal from being scheduled until repair
            // handling acts on the saved blocker.
            return row with
            {
                Status = ContinualObjectiveStatus.Failed,
                LastFailure = "A repeatable harness blocker is awaiting verified repair.",
                ContinuationFeedback =
                    "A repairable blocker was saved. Repair capture and verification "
                    + "are pending. Saved actions must not be repeated.",
                NextAttemptAtUtc = null,
                ExecutorPayloadJson = payload.ToJsonString(),
                VerificationCandidate = null,
                UpdatedAtUtc = now,
                Version = row.Version + 1
            };
        }, ct);
    }

    /// <summary>
    /// Mark tool receipts from earlier attempts that are still in flight as
    /// reconciled through read-only evidence gathered under the current lease,
    /// instead of running them again.
    /// </summary>
    public Task<bool> ReconcileActiveReceiptsAsync(
        Guid id,
        string leaseToken,
        DateTimeOffset now,
        string evidence,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // The evidence must be at least 24 characters after trimming; shorter text throws
        // ArgumentOutOfRangeException.
        ArgumentOutOfRangeException.ThrowIfLessThan(evidence.Trim().Length, 24);
        return MutateAsync((document, store) =>
        {
            int index = document.Rows.FindIndex(row => row.Id == id);
            if (index < 0)
            {
                return Task.FromResult(false);
            }
            ContinualObjectiveSnapshot row = document.Rows[index];
            // A live, matching, Leased lease is required. At least one completed, non-error,
            // read-only receipt from the current attempt must exist to back the evidence.
            if (row.LeaseToken != leaseToken || row.LeaseExpiresAtUtc <= now
                || row.Status != ContinualObjectiveStatus.Leased
                || !row.Receipts.Any(receipt => receipt.Attempt == row.AttemptCount
                    && receipt.State == ContinualToolReceiptState.Completed
                    && !receipt.IsError
                    && receipt.SideEffect == ContinualSideEffectClass.ReadOnly))
                return Task.FromResult(false);
            long sequence = row.LastEventSequence;
            // Only Present receipts from earlier attempts are rewritten, numbered in list order
            // from LastEventSequence. For example, with a sequence of 10 and two stale receipts,
            // they get 11 and 12, and LastEventSequence becomes 12.
            IReadOnlyList<ContinualToolReceipt> receipts =
                row.Receipts.Select(receipt =>
                    receipt.State != ContinualToolReceiptState.Present
                    || receipt.Attempt >= row.AttemptCount
                        ? receipt
                        : receipt with
                        {
                            State = ContinualToolReceiptState.Completed,
                            Sequence = ++sequence,
                            CompletedAtUtc = now,
                            Result = "Prior outcome reconciled through read-only observations and independent "
                                + "acceptance. Do not replay this operation.\n" + evidence,
                            RecoveryJson = "{\"kind\":\"coding-goal-read-only-reconciliation\"}"
                        }).ToArray();
            // The row is written straight into the document, not through the inner store. The
            // method returns true and bumps Version even when no receipt needed reconciling.
            document.Rows[index] = row with
            {
                Receipts = receipts,
                LastEventSequence = sequence,
                UpdatedAtUtc = now,
                Version = row.Version + 1
            };
            return Task.FromResult(true);
        }, ct);
    }

    /// <summary>
    /// Routes a lease holder's transition through the inner store. It can swap the transition for a
    /// requeue when the mailbox blocks completion, and it carries any replacement payload into the
    /// saved document.
    /// </summary>
    public Task<bool> TransitionAsync(
        Guid id,
        string leaseToken,
        ContinualObjectiveTransition transition,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(transition);
        return MutateAsync(async (document, store) =>
        {
            ContinualObjectiveSnapshot? current = document.Rows.FirstOrDefault(row
                => row.Id == id);
            string? refreshedPayload = null;
            if (current is not null)
            {
                // EmailWaitTransition may rewrite the transition and supply a replacement payload.
                // That payload is applied only if the store accepts the transition.
                transition = EmailWaitTransition(
                    current,
                    transition,
                    out refreshedPayload);
            }
            // Unread user messages requeue the goal instead of letting it wait.
            if (transition.Status == ContinualObjectiveStatus.Waiting && current is not null
                && current.Mission is null
                && current.PartitionKey == "lanverel-code"
                && !FileGoalMailbox.CanComplete(_workingDirectory, current,
                    transition.LastOutput))
            {
                // The store's result is ignored and the method reports false, because the
                // requested transition was replaced. The requeue also releases the lease and
                // schedules the next attempt for now.
                await store
                    .ApplyTransitionAsync(id, leaseToken, transition with
                    {
                        Status = ContinualObjectiveStatus.Queued,
                        NextAttemptAtUtc = _time.GetUtcNow(),
                        LastFailure = null,
                        ContinuationFeedback = "User messages or their completion "
                            + "evidence changed before completion. Read the saved inbox "
                            + "and verify the current instructions at the next natural "
                            + "stopping point; continue this same goal without replaying "
                            + "actions.",
                        ReleaseLease = true
                    }, ct).ConfigureAwait(false);
                // The document is reloaded from the store so that the requeue is persisted.
                document.Rows = store.SnapshotAll().ToList();
                return false;
            }
            bool changed = await store
                .ApplyTransitionAsync(id, leaseToken, transition, ct)
                .ConfigureAwait(false);
            document.Rows = store.SnapshotAll().ToList();
            // The replacement payload goes onto the reloaded row, overriding the payload the store
            // produced, and only when the store reported a change.
            if (changed && refreshedPayload is not null)
            {
                int index = document.Rows.FindIndex(row => row.Id == id);
                document.Rows[index] = document.Rows[index] with
                {
                    ExecutorPayloadJson = refreshedPayload
                };
            }
            return changed;
        }, ct);
    }
}
