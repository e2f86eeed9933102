/*
 * Applies guarded state changes to goal rows in a file-backed store, each method handing Access a
 * callback that receives the loaded document and edits its Rows list in place, with notify set to
 * true. One method records an owner's review of receipts awaiting inspection, another takes over a
 * goal whose source store has relinquished it, another shrinks stored receipts and may rewrite the
 * goal's log file, and the last applies a caller-supplied mutation. Rows are matched by Id, and
 * where a version is expected, a mismatch makes the call return false or null without changing the
 * row.
 */
using System.Text.Json;
using SydeTor.Agent.Continual;
using SydeTor.Coding.Goals;

namespace MileVan.Hosting.Goals;

public sealed partial class FileCodingGoalStore : ICodingGoalStore, IContinualObjectiveStore
{
    /// <summary>
    /// Marks each targeted receipt as reviewed with outcome NotDone, appends one read-only receipt
    /// that records the review, and requeues the goal once nothing else needs inspection; any
    /// failed check returns false and leaves the row unchanged.
    /// </summary>
    public async Task<bool> ReviewReceiptOutcomeAsync(
        Guid id,
        IReadOnlyList<CodingGoalReviewedReceiptTarget> targets,
        long expectedVersion,
        string? note,
        DateTimeOffset now,
        CancellationToken ct = default)
    {
        if (id == Guid.Empty || targets is null || targets.Count == 0)
            return false;

        return await Access(
            (document, _) =>
            {
                if (targets is null || targets.Count == 0)
                    return Task.FromResult(false);
                var index = document.Rows.FindIndex(row => row.Id == id);
                if (index < 0)
                    return Task.FromResult(false);
                var current = document.Rows[index];
                // The store's own clock is read once here and used for every time check, the lease
                // test and verifiedAt, while the caller's now only stamps UpdatedAtUtc and
                // LastProgressAtUtc.
                DateTimeOffset clock = _time.GetUtcNow();
                // Rejects a stale version, a goal with a mission, any status other than
                // AwaitingOutcome, a lease that is still live, and a caller time ahead of the
                // store clock; for example a lease expiring at 10:05 checked at 10:00 blocks the
                // review.
                if (current.Version != expectedVersion ||
                    current.Mission is not null ||
                    current.Status != ContinualObjectiveStatus.AwaitingOutcome ||
                    (current.LeaseToken is not null &&
                     current.LeaseExpiresAtUtc > clock) ||
                    now > clock)
                    return Task.FromResult(false);

                // DistinctBy keeps the first target for each (Attempt, ToolCallId) pair, so two
                // targets both naming attempt 3 and tool call "a" leave one entry, and the length
                // check below then rejects the whole call.
                CodingGoalReviewedReceiptTarget[] ordered = targets
                    .DistinctBy(target => (target.Attempt, target.ToolCallId))
                    .ToArray();
                if (ordered.Length != targets.Count)
                    return Task.FromResult(false);

                Dictionary<(int Attempt, string ToolCallId), (ContinualToolReceipt Receipt, string Fingerprint)> matched = new();
                foreach (CodingGoalReviewedReceiptTarget target in ordered)
                {
                    // SingleOrDefault throws, rather than returning null, if two stored receipts
                    // share the same attempt and tool call id.
                    ContinualToolReceipt? receipt = current.Receipts.SingleOrDefault(
                        r => r.Attempt == target.Attempt &&
                             r.ToolCallId == target.ToolCallId);
                    // Each target must name an existing receipt of this goal that the policy still
                    // says needs inspection.
                    if (receipt is null ||
                        receipt.ObjectiveId != id ||
                        !ContinualReceiptResolutionPolicy.NeedsInspection(
                            receipt,
                            current.Receipts))
                        return Task.FromResult(false);
                    // The stored receipt's fingerprint is compared with the target's ReceiptSha256
                    // ignoring case, so upper- or lower-case hex both match; a mismatch rejects
                    // the entire review.
                    string fingerprint = ContinualReceiptResolutionPolicy.Fingerprint(receipt);
                    if (!string.Equals(
                            fingerprint,
                            target.ReceiptSha256,
                            StringComparison.OrdinalIgnoreCase))
                        return Task.FromResult(false);
                    matched[(target.Attempt, target.ToolCallId)] = (receipt, fingerprint);
                }

                // The owner's note goes through the credential-scrubbing sanitizer before it is
                // placed in the evidence text; a blank result leaves the base sentence alone.
                var sanitizer = new CredentialScrubbingContinualObjectiveTextSanitizer();
                string? cleanNote = sanitizer.Sanitize(note, 500);
                string evidenceText = string.IsNullOrWhiteSpace(cleanNote)
                    ? "Owner reviewed the unresolved prior actions and confirmed continuation without replaying them."
                    : "Owner reviewed the unresolved prior actions and confirmed continuation without replaying them. Note: " + cleanNote;
                // verifiedAt becomes the latest of the store clock and each matched receipt's
                // completion time, or its start time if it never completed; with the clock at
                // 10:00 and a receipt completed at 10:02, verifiedAt is 10:02.
                DateTimeOffset verifiedAt = clock;
                foreach (var match in matched.Values)
                {
                    DateTimeOffset observedAt = match.Receipt.CompletedAtUtc ?? match.Receipt.StartedAtUtc;
                    if (verifiedAt < observedAt) verifiedAt = observedAt;
                }
                // The new receipt takes the next event sequence, which is also written back as the
                // row's LastEventSequence.
                long eventSequence = current.LastEventSequence + 1;
                // The review receipt uses the goal's current attempt count, a fresh tool call id,
                // the JSON of the deduplicated targets as input and the evidence text as result,
                // with both timestamps set to verifiedAt.
                ContinualToolReceipt resolutionReceipt = new(
                    id,
                    current.AttemptCount,
                    eventSequence,
                    "human-review-" + Guid.NewGuid().ToString("N"),
                    "host.human-outcome-review",
                    ContinualToolReceiptState.Completed,
                    ContinualSideEffectClass.ReadOnly,
                    JsonSerializer.Serialize(ordered, Json),
                    evidenceText,
                    false,
                    verifiedAt,
                    verifiedAt)
                {
                    WasDispatched = true,
                    LocalProcessCompleted = true
                };
                string resolutionFingerprint =
                    ContinualReceiptResolutionPolicy.Fingerprint(resolutionReceipt);
                // The binding links every resolution to the review receipt by attempt, tool call
                // id and fingerprint, so each resolution points at the receipt appended below.
                ContinualReceiptObservationBinding binding = new(
                    resolutionReceipt.Attempt,
                    resolutionReceipt.ToolCallId,
                    resolutionFingerprint);
                // Only matched receipts gain a HostResolution; the others are kept as they are,
                // and the review receipt is appended last.
                ContinualToolReceipt[] updatedReceipts = current.Receipts
                    .Select(prior =>
                    {
                        if (!matched.TryGetValue((prior.Attempt, prior.ToolCallId), out var match))
                            return prior;
                        ContinualReceiptResolution resolution = new(
                            id,
                            prior.Attempt,
                            prior.ToolCallId,
                            match.Fingerprint,
                            ContinualReceiptResolutionOutcome.NotDone,
                            "sydetor.coding.human-reviewed-outcome/v1",
                            evidenceText,
                            new[] { binding },
                            verifiedAt);
                        return prior with { HostResolution = resolution };
                    })
                    .Append(resolutionReceipt)
                    .ToArray();
                // Each matched receipt is checked against the updated list before anything is
                // stored; if the policy does not count one as resolved, false is returned and the
                // row stays as it was.
                foreach ((int attempt, string toolCallId) in matched.Keys)
                {
                    ContinualToolReceipt resolved = updatedReceipts.Single(
                        r => r.Attempt == attempt && r.ToolCallId == toolCallId);
                    if (!ContinualReceiptResolutionPolicy.IsResolved(
                            resolved,
                            updatedReceipts))
                        return Task.FromResult(false);
                }
                // Receipts outside this review can still need inspection; if any does, the goal
                // stays AwaitingOutcome and keeps LastFailure, otherwise it becomes Queued and
                // LastFailure is cleared.
                bool continueRequested = updatedReceipts.Any(
                    r => ContinualReceiptResolutionPolicy.NeedsInspection(
                        r,
                        updatedReceipts));
                // The lease, scheduled retry and current tool are cleared, the no-progress counter
                // reset and Version raised by one, so later callers must use the new version.
                document.Rows[index] = current with
                {
                    Receipts = updatedReceipts,
                    Status = continueRequested
                        ? ContinualObjectiveStatus.AwaitingOutcome
                        : ContinualObjectiveStatus.Queued,
                    LastFailure = continueRequested ? current.LastFailure : null,
                    ConsecutiveNoProgress = 0,
                    NextAttemptAtUtc = null,
                    LeaseOwner = null,
                    LeaseToken = null,
                    LeaseExpiresAtUtc = null,
                    CurrentToolName = null,
                    Version = current.Version + 1,
                    UpdatedAtUtc = now,
                    LastProgressAtUtc = now,
                    LastEventSequence = eventSequence
                };
                return Task.FromResult(true);
            },
            notify: true,
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes ownership of a transferred goal in this store only after the source store shows a
    /// matching relinquishment, then rewrites the local row for this destination; returns null when
    /// the local row is missing, stale, still staged or cannot be imported.
    /// </summary>
    public async Task<ContinualObjectiveSnapshot> NormalizeTransferredAsync(
        CodingGoalTransferSnapshot snapshot,
        FileCodingGoalStore source,
        CancellationToken ct = default)
    {
        ContinualObjectiveSnapshot? current = await source.GetAsync(snapshot.Goal.Id, ct).ConfigureAwait(false);
        CodingGoalTransferOwnership? ownership = current is null
            ? null
            : CodingGoalTransferPolicy.Ownership(current);
        // Throws unless the source row exists, is TransferPending and is marked Relinquished with
        // the same transfer id, snapshot digest and a destination profile digest computed from
        // this store's RootDirectory; a missing source row fails the status test.
        if (current?.Status != ContinualObjectiveStatus.TransferPending ||
            ownership?.State != "Relinquished" ||
            ownership.TransferId != snapshot.TransferId ||
            ownership.SnapshotDigest != snapshot.Digest ||
            ownership.DestinationProfileDigest !=
                CodingGoalTransferPolicy.ProfileDigest(_options.RootDirectory))
            throw new InvalidOperationException(
                "Verified source relinquishment is required before destination ownership.");

        return await Access(
            (document, _) =>
            {
                int index = document.Rows.FindIndex(row => row.Id == snapshot.Goal.Id);
                // A version differing from the one recorded in the snapshot means the local row
                // changed after export, so nothing is written.
                if (index < 0 || document.Rows[index].Version != snapshot.Goal.Version)
                    return Task.FromResult<ContinualObjectiveSnapshot?>(null);
                ContinualObjectiveSnapshot current = document.Rows[index];
                if (CodingGoalTransferPolicy.Ownership(current)?.State == "Staged")
                    return Task.FromResult<ContinualObjectiveSnapshot?>(null);
                // Receipts are imported first because the imported status is derived from them;
                // either one coming back null aborts the takeover.
                ContinualToolReceipt[]? receipts = ImportedReceipts(snapshot, current);
                ContinualObjectiveStatus? status = ImportedStatus(snapshot, receipts);
                if (receipts is null || status is null)
                    return Task.FromResult<ContinualObjectiveSnapshot?>(null);
                ContinualObjectiveEmailWake[] emailWakes = ImportedEmailWakes(
                    snapshot.Goal,
                    current,
                    status.Value);
                // Mission, lease, retry schedule and memory-extraction progress are cleared, the
                // conversation and partition come from the destination, both timestamps take the
                // export time, and Version rises by one.
                ContinualObjectiveSnapshot normalized = current with
                {
                    Mission = null,
                    ConversationId = CodingGoalTransferPolicy
                        .IngressOwnership(snapshot.Destination, _options.RootDirectory)
                        .ConversationId,
                    PartitionKey = snapshot.Destination.PartitionKey,
                    Status = status.Value,
                    LeaseOwner = null,
                    LeaseToken = null,
                    LeaseExpiresAtUtc = null,
                    NextAttemptAtUtc = null,
                    Receipts = receipts,
                    EmailWakes = emailWakes,
                    MemoryExtractionCompletedSequence = null,
                    MemoryExtractionProgress = null,
                    Version = current.Version + 1,
                    UpdatedAtUtc = snapshot.ExportedAtUtc,
                    LastProgressAtUtc = snapshot.ExportedAtUtc
                };
                document.Rows[index] = normalized;
                return Task.FromResult<ContinualObjectiveSnapshot?>(normalized);
            },
            notify: true,
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Compacts eligible receipts of one goal, saves the document if any changed, and may then
    /// rewrite the goal's log file, reporting counts, holds and log sizes before and after.
    /// </summary>
    public async Task<GoalReceiptCompactionResult> CompactReceiptsAsync(
        Guid goalId,
        GoalReceiptCompactionOptions? options,
        DateTimeOffset now,
        CancellationToken ct = default)
    {
        // An empty id returns an all-zero result without touching the document.
        if (goalId == Guid.Empty)
            return new GoalReceiptCompactionResult(Guid.Empty, 0, 0, 0, 0, 0);
        options ??= GoalReceiptCompactionOptions.Default;
        // When the callback returns null because the goal is missing, the fallback at the end
        // returns a zero result carrying the requested id.
        return await Access(
            async (document, _) =>
            {
                int index = document.Rows.FindIndex(row => row.Id == goalId);
                if (index < 0)
                    return null;

                ContinualObjectiveSnapshot goal = document.Rows[index];
                string? path = LogPath(goal.Id);
                // The log size before compaction is 0 when no log file exists, which also skips
                // the vacuum step below.
                long before = File.Exists(path) ? new FileInfo(path).Length : 0;
                Dictionary<ContinualReceiptRetentionHold, int> holds = new();
                // A hold on the whole goal stops everything and reports that hold with before and
                // after sizes equal and an empty hold tally.
                ContinualReceiptRetentionHold goalHold =
                    ContinualReceiptRetentionPolicy.GoalHold(goal, now);
                if (goalHold != ContinualReceiptRetentionHold.None)
                {
                    return new GoalReceiptCompactionResult(
                        goalId,
                        goalHold,
                        0,
                        0,
                        before,
                        before,
                        false,
                        holds);
                }

                // Working on an array copy keeps the row's receipts unchanged until the row is
                // replaced below.
                ContinualToolReceipt[] receipts = goal.Receipts.ToArray();
                // Attempt end times are computed once and shared by every per-receipt hold check.
                IReadOnlyDictionary<int, DateTimeOffset> attemptEnds =
                    ContinualReceiptRetentionPolicy.AttemptEnds(goal);
                int compacted = 0;
                long savedCharacters = 0;
                for (int r = 0; r < receipts.Length; r++)
                {
                    ContinualToolReceipt receipt = receipts[r];
                    ContinualReceiptRetentionHold hold =
                        ContinualReceiptRetentionPolicy.ReceiptHold(
                            goal,
                            receipt,
                            options.Retention,
                            now,
                            attemptEnds);
                    if (hold != ContinualReceiptRetentionHold.None)
                    {
                        Count(holds, hold);
                        continue;
                    }
                    // Compact returning the same instance means the receipt was already compact;
                    // it is tallied under AlreadyCompact rather than counted as compacted.
                    ContinualToolReceipt next =
                        ContinualReceiptRetentionPolicy.Compact(
                            receipt,
                            options.Retention,
                            now);
                    if (ReferenceEquals(next, receipt))
                    {
                        Count(
                            holds,
                            ContinualReceiptRetentionHold.AlreadyCompact);
                        continue;
                    }
                    // Sizes are added only for a result or input that was not compacted before, so
                    // compacting a receipt twice does not count it twice.
                    if (next.CompactedResult is { } result &&
                        receipt.CompactedResult is null)
                        savedCharacters += result.ByteLength;
                    if (next.CompactedInput is { } input &&
                        receipt.CompactedInput is null)
                        savedCharacters += input.ByteLength;
                    receipts[r] = next;
                    compacted++;
                }

                // The row, journal entry and save happen only when at least one receipt changed;
                // the entry records the before size for both log sizes until a vacuum corrects it.
                if (compacted > 0)
                {
                    document.Rows[index] = goal with { Receipts = receipts };
                    Journal(document, new GoalCompactionRun(
                        now,
                        goal.Id,
                        compacted,
                        savedCharacters,
                        before,
                        before,
                        Describe(options.Retention)));
                    await SaveAsync(document, ct).ConfigureAwait(false);
                }

                long after = before;
                bool vacuumed = false;
                // ShouldVacuum decides whether to rewrite the log and also returns the bodies that
                // must be kept; Vacuum gives back the new size, and a negative value means the
                // file was not rewritten.
                if (before > 0 && ShouldVacuum(
                        document,
                        goal.Id,
                        before,
                        options,
                        out Dictionary<string, BodyReference> liveBodies))
                {
                    long rewritten = Vacuum(document, goal.Id, path!, liveBodies);
                    if (rewritten >= 0)
                    {
                        vacuumed = true;
                        after = rewritten;
                        // After a compaction the last journal entry is this call's, so its after
                        // size is patched; otherwise a new entry with zero counts records the
                        // vacuum.
                        if (compacted > 0)
                        {
                            document.CompactionRuns[^1] =
                                document.CompactionRuns[^1] with
                                {
                                    LogBytesAfter = after
                                };
                        }
                        else
                        {
                            Journal(document, new GoalCompactionRun(
                                now,
                                goal.Id,
                                0,
                                0,
                                before,
                                after,
                                Describe(options.Retention)));
                        }
                        // The vacuum branch sets Dirty instead of calling SaveAsync as the
                        // compaction branch does.
                        document.Dirty = true;
                    }
                }

                return new GoalReceiptCompactionResult(
                    goalId,
                    ContinualReceiptRetentionHold.None,
                    compacted,
                    savedCharacters,
                    before,
                    after,
                    vacuumed,
                    holds);
            },
            notify: true,
            ct).ConfigureAwait(false) ?? new GoalReceiptCompactionResult(
                goalId,
                ContinualReceiptRetentionHold.None,
                0,
                0,
                0,
                0);
    }

    /// <summary>
    /// Applies a caller-supplied mutation to one row under an expected version, storing whatever
    /// the mutation returns without changing Version itself; false means the row was missing,
    /// stale, staged, not current or the mutation declined.
    /// </summary>
    public async Task<bool> UpdateAsync(
        Guid id,
        long expectedVersion,
        bool requireCurrentGoal,
        Func<ContinualObjectiveSnapshot, ContinualObjectiveSnapshot?> mutation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(mutation);
        return await Access(
            (document, _) =>
            {
                int index = document.Rows.FindIndex(row => row.Id == id);
                if (index < 0 || document.Rows[index].Version != expectedVersion)
                    return Task.FromResult(false);
                ContinualObjectiveSnapshot current = document.Rows[index];
                if (CodingGoalTransferPolicy.Ownership(current)?.State == "Staged")
                    return Task.FromResult(false);
                if (requireCurrentGoal)
                {
                    // With requireCurrentGoal, the goal must be the newest in its conversation and
                    // partition by creation time, ties broken by update time; if goals were
                    // created at 09:00 and 10:00, updating the 09:00 one returns false.
                    ContinualObjectiveSnapshot? first = document.Rows
                        .Where(row => row.ConversationId == current.ConversationId &&
                            row.PartitionKey == current.PartitionKey)
                        .OrderByDescending(row => row.CreatedAtUtc)
                        .ThenByDescending(row => row.UpdatedAtUtc)
                        .FirstOrDefault();
                    if (first?.Id != id) return Task.FromResult(false);
                }
                ContinualObjectiveSnapshot? updated = mutation(current);
                // A null result from the mutation leaves the row unchanged and returns false.
                if (updated is null) return Task.FromResult(false);
                document.Rows[index] = updated;
                return Task.FromResult(true);
            },
            notify: true,
            ct).ConfigureAwait(false);
    }
}
