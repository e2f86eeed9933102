using System.Text.Json;
using SydeTor.Agent.Continual;

namespace SydeTor.Coding.Goals;

/// <summary>Goal transitions that rest on receipts with an uncertain outcome.</summary>
public static class MissionTransitions
{
    /// <summary>Whether the receipt's outcome is uncertain and no host resolution settled it yet.</summary>
    public static bool NeedsInspection(ContinualToolReceipt receipt) =>
        receipt.HostResolution is null && ContinualReceiptResolutionPolicy.IsUncertain(receipt);

    /// <summary>
    /// Records that the owner reviewed the uncertain receipts named by <paramref name="targets"/> and chose
    /// to continue without replaying them. The review becomes a completed read-only receipt, and each
    /// target is settled as not done, bound to it. The goal must await the outcome, hold no live lease and
    /// belong to no mission; every target must be distinct, uncertain and match its fingerprint. The goal
    /// is queued once nothing else needs inspection.
    /// </summary>
    public static bool TryConfirmReviewedReceipts(
        ContinualObjectiveSnapshot goal,
        IReadOnlyList<CodingGoalReviewedReceiptTarget> targets,
        string? note,
        byte[] noteHash,
        DateTimeOffset now,
        out ContinualObjectiveSnapshot? confirmed)
    {
        confirmed = null;
        if (goal.Mission is not null || goal.Status != ContinualObjectiveStatus.AwaitingOutcome ||
            goal.LeaseExpiresAtUtc > now || targets is null || targets.Count == 0 ||
            targets.DistinctBy(target => (target.Attempt, target.ToolCallId)).Count() != targets.Count)
            return false;
        var matched = new List<(ContinualToolReceipt Receipt, string Fingerprint)>();
        foreach (var target in targets)
        {
            var receipt = goal.Receipts.FirstOrDefault(r => r.Attempt == target.Attempt && r.ToolCallId == target.ToolCallId);
            if (receipt is null || !NeedsInspection(receipt)) return false;
            var fingerprint = ContinualReceiptResolutionPolicy.Fingerprint(receipt);
            if (!string.Equals(fingerprint, target.ReceiptSha256, StringComparison.OrdinalIgnoreCase)) return false;
            matched.Add((receipt, fingerprint));
        }

        var evidence = "Owner reviewed the unresolved prior actions and confirmed continuation without replaying them." +
            (note is null ? "" : " Note: " + note);
        var verifiedAt = matched.Select(m => m.Receipt.CompletedAtUtc ?? m.Receipt.StartedAtUtc).Append(now).Max();
        var sequence = goal.LastEventSequence + 1;
        var review = new ContinualToolReceipt(goal.Id, goal.AttemptCount, sequence, "human-review-" + Guid.NewGuid().ToString("N"),
            "host.human-outcome-review", ContinualToolReceiptState.Completed, ContinualSideEffectClass.ReadOnly,
            JsonSerializer.Serialize(new { targets, noteSha1 = Convert.ToHexStringLower(noteHash) }), evidence, false,
            verifiedAt, verifiedAt)
        {
            WasDispatched = true,
            LocalProcessCompleted = true,
        };
        var binding = new ContinualReceiptObservationBinding(review.Attempt, review.ToolCallId,
            ContinualReceiptResolutionPolicy.Fingerprint(review));
        var receipts = goal.Receipts.Select(prior =>
        {
            var match = matched.FirstOrDefault(m => m.Receipt.Attempt == prior.Attempt && m.Receipt.ToolCallId == prior.ToolCallId);
            return match.Receipt is null ? prior : prior with
            {
                HostResolution = new ContinualReceiptResolution(goal.Id, prior.Attempt, prior.ToolCallId, match.Fingerprint,
                    ContinualReceiptResolutionOutcome.NotDone, "sydetor.coding.human-reviewed-outcome/v1", evidence, [binding], verifiedAt),
            };
        }).Append(review).ToArray();
        if (matched.Any(m => !ContinualReceiptResolutionPolicy.IsResolved(
                receipts.Single(r => r.Attempt == m.Receipt.Attempt && r.ToolCallId == m.Receipt.ToolCallId), receipts)))
            return false;
        var stillUncertain = receipts.Any(r => ContinualReceiptResolutionPolicy.NeedsInspection(r, receipts));
        confirmed = goal with
        {
            Receipts = receipts,
            Status = stillUncertain ? ContinualObjectiveStatus.AwaitingOutcome : ContinualObjectiveStatus.Queued,
            LastFailure = stillUncertain ? goal.LastFailure : null,
            ConsecutiveNoProgress = 0,
            NextAttemptAtUtc = stillUncertain ? null : now,
            LeaseOwner = null,
            LeaseToken = null,
            LeaseExpiresAtUtc = null,
            CurrentToolName = null,
            LastEventSequence = sequence,
            LastProgressAtUtc = now,
            UpdatedAtUtc = now,
            Version = goal.Version + 1,
        };
        return true;
    }
}
