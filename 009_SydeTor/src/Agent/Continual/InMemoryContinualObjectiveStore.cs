/*
 * Keeps continual objectives as whole snapshot rows in one list, and changes a row only by
 * swapping in a new one under a single lock. Lease-bound writes go through Mutate with a callback
 * that returns the replacement row, or null to refuse, and Leased checks the caller's token
 * against a live, non-terminal lease. Claims and stops are guarded by the row's Version instead.
 * Every accepted write raises Version by one, so a caller holding an older version is refused.
 * Receipts, event sequence, lease and output fingerprint all live in the row, so each write
 * changes them together.
 */
namespace SydeTor.Agent.Continual;

/// <summary>
/// The reference store: objectives in memory, under one lock. Durable stores restore their rows into
/// it, run one operation and save what it leaves, so lease, version and retry rules are the same
/// everywhere.
/// </summary>
public sealed class InMemoryContinualObjectiveStore : IContinualObjectiveStore
{
    /// <summary>
    /// Guards every read and write of _rows; Mutate holds it across the callback, so the check and
    /// the replacement happen as one step.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Rows are replaced whole rather than edited; list order is creation or restore order, and
    /// SnapshotAll returns it that way.
    /// </summary>
    private readonly List<ContinualObjectiveSnapshot> _rows;
    /// <summary>
    /// Supplies the clock for receipt upserts, transitions and lease checks that are given no time;
    /// methods taking nowUtc or atUtc stamp rows with that value.
    /// </summary>
    private readonly TimeProvider _time;

    /// <summary>An empty store.</summary>
    public InMemoryContinualObjectiveStore(TimeProvider? time = null) : this([], time)
    {
    }

    private InMemoryContinualObjectiveStore(IEnumerable<ContinualObjectiveSnapshot> rows, TimeProvider? time)
    {
        // Copies the given rows into a new list, so later changes to the caller's sequence do not
        // reach the store.
        _rows = [.. rows];
        _time = time ?? TimeProvider.System;
    }

    /// <summary>A store that holds <paramref name="rows"/>, in their order.</summary>
    public static InMemoryContinualObjectiveStore Restore(IEnumerable<ContinualObjectiveSnapshot> rows, TimeProvider? time = null) =>
        new(rows, time);

    /// <summary>Every row, in store order.</summary>
    public IReadOnlyList<ContinualObjectiveSnapshot> SnapshotAll()
    {
        // Returns a copy, so callers can enumerate it after the lock is released.
        lock (_gate) return [.. _rows];
    }

    /// <summary>The row, or <c>null</c>.</summary>
    public ContinualObjectiveSnapshot? Snapshot(Guid id)
    {
        lock (_gate) return _rows.FirstOrDefault(row => row.Id == id);
    }

    /// <summary>Replaces the row with what <paramref name="mutation"/> returns; <c>null</c> refuses the change.</summary>
    public bool Mutate(Guid id, Func<ContinualObjectiveSnapshot, ContinualObjectiveSnapshot?> mutation)
    {
        ArgumentNullException.ThrowIfNull(mutation);
        lock (_gate)
        {
            var index = _rows.FindIndex(row => row.Id == id);
            if (index < 0) return false;
            // The callback runs inside the lock and sees the current row; no other writer can
            // change it before the result replaces it.
            var next = mutation(_rows[index]);
            // A refused change leaves the row as it was and reports false, the same result as an
            // unknown id.
            if (next is null) return false;
            _rows[index] = next;
            return true;
        }
    }

    /// <summary>
    /// Settles the receipts that earlier attempts left in flight as reconciled through
    /// <paramref name="evidence"/>, gathered read-only under the current live lease.
    /// </summary>
    public bool TryReconcile(Guid id, string leaseToken, string evidence, DateTimeOffset now)
    {
        // Blank evidence is refused before the row is looked up.
        if (string.IsNullOrWhiteSpace(evidence)) return false;
        return Mutate(id, row =>
        {
            if (!Leased(row, leaseToken)) return null;
            // Each settled receipt takes the next event sequence. For example, with
            // LastEventSequence 10 and two open receipts from earlier attempts, they get 11 and
            // 12, and the row ends at 12.
            var sequence = row.LastEventSequence;
            // Only receipts from attempts before the current AttemptCount that are not Completed
            // are rewritten; the current attempt's receipts and completed ones are kept unchanged.
            var receipts = row.Receipts.Select(receipt =>
                receipt.State == ContinualToolReceiptState.Completed || receipt.Attempt >= row.AttemptCount
                    ? receipt
                    : receipt with
                    {
                        State = ContinualToolReceiptState.Completed,
                        Sequence = ++sequence,
                        CompletedAtUtc = now,
                        Result = "Prior outcome reconciled through read-only observations. Do not replay this operation.\n" + evidence,
                    }).ToArray();
            // Version and UpdatedAtUtc move even when no receipt needed settling.
            return row with
            {
                Receipts = receipts,
                LastEventSequence = sequence,
                UpdatedAtUtc = now,
                Version = row.Version + 1,
            };
        });
    }

    /// <inheritdoc />
    public Task<ContinualObjectiveSnapshot> CreateOrJoinAsync(ContinualObjectiveStart start, DateTimeOffset nowUtc, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(start);
        ArgumentException.ThrowIfNullOrWhiteSpace(start.IdempotencyKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(start.ObjectiveText);
        lock (_gate)
        {
            // A start with the same partition, conversation and idempotency key returns the
            // existing row as it stands, whatever its status and whatever else the new start
            // carries.
            var joined = _rows.FirstOrDefault(row => row.PartitionKey == start.PartitionKey &&
                row.ConversationId == start.ConversationId && row.IdempotencyKey == start.IdempotencyKey);
            if (joined is not null) return Task.FromResult(joined);
            // SequenceId is one more than the highest present, starting at 1; a 500-character
            // objective gets its first 300 characters as the summary.
            var created = new ContinualObjectiveSnapshot
            {
                Id = Guid.NewGuid(),
                SequenceId = _rows.Count == 0 ? 1 : _rows.Max(row => row.SequenceId) + 1,
                PartitionKey = start.PartitionKey,
                ConversationId = start.ConversationId,
                IdempotencyKey = start.IdempotencyKey,
                ExecutorKey = start.ExecutorKey,
                ObjectiveText = start.ObjectiveText,
                ObjectiveSummary = start.ObjectiveText.Length <= 300 ? start.ObjectiveText : start.ObjectiveText[..300],
                ExecutorPayloadJson = start.ExecutorPayloadJson,
                Model = start.Model,
                Authority = start.Authority,
                Status = ContinualObjectiveStatus.Queued,
                Version = 1,
                NextAttemptAtUtc = nowUtc,
                CreatedAtUtc = nowUtc,
                UpdatedAtUtc = nowUtc,
            };
            _rows.Add(created);
            return Task.FromResult(created);
        }
    }

    /// <inheritdoc />
    public Task<ContinualObjectiveSnapshot?> GetAsync(Guid id, CancellationToken ct = default) => Task.FromResult(Snapshot(id));

    /// <inheritdoc />
    public Task<ContinualObjectiveSnapshot?> GetLatestForConversationAsync(string partitionKey, string conversationId, CancellationToken ct = default)
    {
        // Newest by creation time; rows created at the same instant are ordered by their last
        // update.
        lock (_gate)
            return Task.FromResult(_rows
                .Where(row => row.PartitionKey == partitionKey && row.ConversationId == conversationId)
                .OrderByDescending(row => row.CreatedAtUtc).ThenByDescending(row => row.UpdatedAtUtc)
                .FirstOrDefault());
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<ContinualObjectiveSnapshot>> GetDueAsync(DateTimeOffset nowUtc, int take, CancellationToken ct = default)
    {
        // A row is due when its next attempt time has come, its status is claimable, no parent
        // pauses it and no lease is live. A null NextAttemptAtUtc never compares as reached, so
        // such rows are skipped, and a negative take returns an empty list.
        lock (_gate)
            return Task.FromResult<IReadOnlyList<ContinualObjectiveSnapshot>>(_rows
                .Where(row => row.NextAttemptAtUtc <= nowUtc && ContinualObjectiveStateMachine.IsClaimable(row.Status) &&
                    row.PausedByParentId is null && !(row.LeaseExpiresAtUtc > nowUtc))
                .OrderBy(row => row.NextAttemptAtUtc).ThenBy(row => row.SequenceId)
                .Take(Math.Max(0, take)).ToArray());
    }

    /// <inheritdoc />
    public Task<ContinualObjectiveLease?> TryClaimAsync(Guid id, long expectedVersion, string ownerId, DateTimeOffset nowUtc,
        DateTimeOffset leaseExpiresAtUtc, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerId);
        // A lease that would already be expired is refused without touching the row.
        if (leaseExpiresAtUtc <= nowUtc) return Task.FromResult<ContinualObjectiveLease?>(null);
        var token = Guid.NewGuid().ToString("N");
        // Set from inside the callback, because Mutate reports only whether the change was kept.
        ContinualObjectiveSnapshot? claimed = null;
        Mutate(id, row =>
        {
            // A live lease of another worker, a moved version or a status that takes no worker refuses the claim.
            if (row.Version != expectedVersion || !ContinualObjectiveStateMachine.IsClaimable(row.Status) ||
                row.PausedByParentId is not null || row.LeaseExpiresAtUtc > nowUtc)
                return null;
            // Opens a new attempt: the raised AttemptCount is the only attempt UpsertReceiptAsync
            // then accepts, and it marks older receipts as earlier for TryReconcile. Clearing
            // NextAttemptAtUtc keeps GetDueAsync from returning the row again.
            return claimed = row with
            {
                Status = ContinualObjectiveStatus.Running,
                AttemptCount = row.AttemptCount + 1,
                LeaseOwner = ownerId,
                LeaseToken = token,
                LeaseExpiresAtUtc = leaseExpiresAtUtc,
                NextAttemptAtUtc = null,
                CurrentToolName = null,
                UpdatedAtUtc = nowUtc,
                Version = row.Version + 1,
            };
        });
        // The lease carries the new token, the attempt number and the claimed row.
        return Task.FromResult(claimed is null
            ? null
            : new ContinualObjectiveLease(id, token, ownerId, claimed.AttemptCount, leaseExpiresAtUtc, claimed));
    }

    /// <inheritdoc />
    public Task<bool> HeartbeatAsync(Guid id, string leaseToken, DateTimeOffset nowUtc, DateTimeOffset leaseExpiresAtUtc, CancellationToken ct = default) =>
        Task.FromResult(leaseExpiresAtUtc > nowUtc && Mutate(id, row =>
            Leased(row, leaseToken, nowUtc) ? row with { LeaseExpiresAtUtc = leaseExpiresAtUtc } : null));

    /// <inheritdoc />
    public Task<bool> UpsertReceiptAsync(Guid id, string leaseToken, ContinualToolReceipt receipt, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        return Task.FromResult(Mutate(id, row =>
        {
            // The receipt must belong to this objective and to the attempt the lease opened.
            if (!Leased(row, leaseToken) || receipt.ObjectiveId != id || receipt.Attempt != row.AttemptCount) return null;
            var receipts = row.Receipts.ToList();
            // Attempt and ToolCallId identify a receipt: a match is replaced whole, otherwise the
            // receipt is appended.
            var index = receipts.FindIndex(prior => prior.Attempt == receipt.Attempt && prior.ToolCallId == receipt.ToolCallId);
            if (index >= 0) receipts[index] = receipt;
            else receipts.Add(receipt);
            // The time comes from the store's clock, not from the receipt's own timestamps.
            var now = _time.GetUtcNow();
            // LastEventSequence never moves backwards. A completed receipt clears the current tool
            // and counts as progress; any other state names its tool as the one running.
            return row with
            {
                Receipts = receipts,
                LastEventSequence = Math.Max(row.LastEventSequence, receipt.Sequence),
                CurrentToolName = receipt.State == ContinualToolReceiptState.Completed ? null : receipt.ToolName,
                LastProgressAtUtc = receipt.State == ContinualToolReceiptState.Completed ? now : row.LastProgressAtUtc,
                UpdatedAtUtc = now,
                Version = row.Version + 1,
            };
        }));
    }

    /// <inheritdoc />
    public Task<bool> RecordProgressAsync(Guid id, string leaseToken, long sequence, string toolName, string status,
        DateTimeOffset atUtc, CancellationToken ct = default) =>
        Task.FromResult(Mutate(id, row => !Leased(row, leaseToken) || sequence <= row.LastEventSequence
            ? null
            : row with
            {
                LastEventSequence = sequence,
                CurrentToolName = status == "completed" ? null : toolName,
                LastProgressAtUtc = atUtc,
                ConsecutiveNoProgress = 0,
                UpdatedAtUtc = atUtc,
                Version = row.Version + 1,
            }));

    /// <inheritdoc />
    public Task<bool> ApplyTransitionAsync(Guid id, string leaseToken, ContinualObjectiveTransition transition, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(transition);
        return Task.FromResult(Mutate(id, row =>
        {
            // Besides a live lease, the state machine must allow the move from the current status.
            if (!Leased(row, leaseToken) || !ContinualObjectiveStateMachine.CanTransition(row.Status, transition.Status)) return null;
            var now = _time.GetUtcNow();
            // A terminal status always releases the lease, even when the transition does not ask
            // for it.
            var release = transition.ReleaseLease || ContinualObjectiveStateMachine.IsTerminal(transition.Status);
            // With no new output the previous fingerprint is kept; otherwise it is the lowercase
            // hex SHA-256 of the output's UTF-8 bytes.
            var fingerprint = transition.LastOutput is null
                ? row.LastOutputFingerprint
                : Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(transition.LastOutput)));
            // An attempt that repeats its last output, or says it made none, counts as no progress.
            var noProgress = !transition.MadeProgress || (transition.LastOutput is not null && fingerprint == row.LastOutputFingerprint);
            // For example, with ConsecutiveNoProgress at 2, a transition that claims progress but
            // repeats the last output gets the same fingerprint, so the count becomes 3 and
            // LastProgressAtUtc stays. A null ContinuationFeedback or LastOutput keeps the old
            // value, but LastFailure is always overwritten, so a null clears it.
            return row with
            {
                Status = transition.Status,
                NextAttemptAtUtc = ContinualObjectiveStateMachine.IsTerminal(transition.Status) ? null : transition.NextAttemptAtUtc,
                ContinuationFeedback = transition.ContinuationFeedback ?? row.ContinuationFeedback,
                LastFailure = transition.LastFailure,
                LastOutput = transition.LastOutput ?? row.LastOutput,
                LastOutputFingerprint = fingerprint,
                ConsecutiveNoProgress = noProgress ? row.ConsecutiveNoProgress + 1 : 0,
                LastProgressAtUtc = noProgress ? row.LastProgressAtUtc : now,
                LeaseOwner = release ? null : row.LeaseOwner,
                LeaseToken = release ? null : row.LeaseToken,
                LeaseExpiresAtUtc = release ? null : row.LeaseExpiresAtUtc,
                CurrentToolName = null,
                UpdatedAtUtc = now,
                Version = row.Version + 1,
            };
        }));
    }

    /// <inheritdoc />
    public Task<bool> SaveVerificationCandidateAsync(Guid id, string leaseToken, string output, DateTimeOffset atUtc, CancellationToken ct = default) =>
        Task.FromResult(!string.IsNullOrWhiteSpace(output) && Mutate(id, row => !Leased(row, leaseToken)
            ? null
            : row with
            {
                VerificationCandidate = new ContinualVerificationCandidate(output, atUtc, "execution-checkpoint"),
                VerificationCandidatePending = true,
                UpdatedAtUtc = atUtc,
                Version = row.Version + 1,
            }));

    /// <inheritdoc />
    public Task<bool> TryStopAsync(Guid id, long expectedVersion, string reason, DateTimeOffset nowUtc, CancellationToken ct = default) =>
        Task.FromResult(Mutate(id, row => row.Version != expectedVersion || ContinualObjectiveStateMachine.IsTerminal(row.Status)
            ? null
            : row with
            {
                Status = ContinualObjectiveStatus.Cancelled,
                LastFailure = reason,
                ContinuationFeedback = reason,
                NextAttemptAtUtc = null,
                LeaseOwner = null,
                LeaseToken = null,
                LeaseExpiresAtUtc = null,
                CurrentToolName = null,
                UpdatedAtUtc = nowUtc,
                Version = row.Version + 1,
            }));

    /// <summary>
    /// A null LeaseExpiresAtUtc never compares as later, so a row without a lease is never leased.
    /// Expiry must be strictly after now, and a terminal row holds no lease even when its token
    /// matches.
    /// </summary>
    private bool Leased(ContinualObjectiveSnapshot row, string leaseToken, DateTimeOffset? now = null) =>
        row.LeaseToken is not null && row.LeaseToken == leaseToken && row.LeaseExpiresAtUtc > (now ?? _time.GetUtcNow()) &&
        !ContinualObjectiveStateMachine.IsTerminal(row.Status);
}
