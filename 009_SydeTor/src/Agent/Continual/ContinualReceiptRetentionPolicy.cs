using System.Security.Cryptography;
using System.Text;

namespace SydeTor.Agent.Continual;

/// <summary>Which receipts keep their full texts, and how a settled receipt's long texts shrink to an excerpt.</summary>
public static class ContinualReceiptRetentionPolicy
{
    /// <summary>
    /// What holds the whole goal: a live lease or a running status (<see cref="ContinualReceiptRetentionHold.GoalActive"/>),
    /// or a finish younger than the terminal-goal age (<see cref="ContinualReceiptRetentionHold.GoalRecent"/>).
    /// </summary>
    public static ContinualReceiptRetentionHold GoalHold(ContinualObjectiveSnapshot goal, ContinualReceiptRetentionOptions retention,
        DateTimeOffset now)
    {
        if (goal.Status == ContinualObjectiveStatus.Running || goal.LeaseExpiresAtUtc > now)
            return ContinualReceiptRetentionHold.GoalActive;
        if (ContinualObjectiveStateMachine.IsTerminal(goal.Status) && now - goal.UpdatedAtUtc < retention.TerminalGoalAge)
            return ContinualReceiptRetentionHold.GoalRecent;
        return ContinualReceiptRetentionHold.None;
    }

    /// <summary>
    /// When each closed attempt ended: its latest receipt time. Attempts before the current one are closed;
    /// the current one is closed once no worker runs it.
    /// </summary>
    public static IReadOnlyDictionary<int, DateTimeOffset> AttemptEnds(ContinualObjectiveSnapshot goal, DateTimeOffset now)
    {
        var open = goal.Status == ContinualObjectiveStatus.Running || goal.LeaseExpiresAtUtc > now;
        return goal.Receipts
            .Where(receipt => receipt.Attempt < goal.AttemptCount || !open)
            .GroupBy(receipt => receipt.Attempt)
            .ToDictionary(group => group.Key, group => group.Max(receipt => receipt.CompletedAtUtc ?? receipt.StartedAtUtc));
    }

    /// <summary>What keeps the receipt's full texts, or <see cref="ContinualReceiptRetentionHold.None"/> when it may be compacted.</summary>
    public static ContinualReceiptRetentionHold ReceiptHold(ContinualObjectiveSnapshot goal, ContinualToolReceipt receipt,
        ContinualReceiptRetentionOptions retention, DateTimeOffset now, IReadOnlyDictionary<int, DateTimeOffset> attemptEnds)
    {
        if (!attemptEnds.TryGetValue(receipt.Attempt, out var ended)) return ContinualReceiptRetentionHold.OpenAttempt;
        if (now - ended < retention.ClosedAttemptAge) return ContinualReceiptRetentionHold.RecentAttempt;
        if (ContinualReceiptResolutionPolicy.NeedsInspection(receipt, goal.Receipts) ||
            (receipt.State != ContinualToolReceiptState.Completed && receipt.HostResolution is null))
            return ContinualReceiptRetentionHold.Unsettled;
        var compactable = (receipt.Result?.Length ?? 0) > retention.MinimumTextLength ||
            (receipt.InputJson?.Length ?? 0) > retention.MinimumTextLength;
        if (!compactable && receipt.CompactedResult is null && receipt.CompactedInput is null)
            return ContinualReceiptRetentionHold.Small;
        return ContinualReceiptRetentionHold.None;
    }

    /// <summary>
    /// The receipt with each text longer than the minimum cut to its excerpt, its full length and hash kept
    /// beside it; the same instance when nothing is left to shrink.
    /// </summary>
    public static ContinualToolReceipt Compact(ContinualToolReceipt receipt, ContinualReceiptRetentionOptions retention, DateTimeOffset now)
    {
        var result = Shrink(receipt.Result, retention, now);
        var input = Shrink(receipt.InputJson, retention, now);
        if (result is null && input is null) return receipt;
        return receipt with
        {
            Result = result is null ? receipt.Result : result.Excerpt,
            CompactedResult = result ?? receipt.CompactedResult,
            InputJson = input is null ? receipt.InputJson : input.Excerpt,
            CompactedInput = input ?? receipt.CompactedInput,
        };
    }

    /// <summary>The SHA-256 (lowercase hex) of a text's UTF-8 bytes, as compacted texts record it.</summary>
    public static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    private static ContinualCompactedText? Shrink(string? text, ContinualReceiptRetentionOptions retention, DateTimeOffset now)
    {
        if (text is null || text.Length <= retention.MinimumTextLength) return null;
        // The excerpt keeps whole characters up to the byte budget, never half a surrogate pair.
        var length = 0;
        var bytes = 0;
        while (length < text.Length)
        {
            var step = char.IsHighSurrogate(text[length]) && length + 1 < text.Length ? 2 : 1;
            var size = Encoding.UTF8.GetByteCount(text.AsSpan(length, step));
            if (bytes + size > retention.ExcerptBytes) break;
            bytes += size;
            length += step;
        }
        return new ContinualCompactedText(text[..length], Encoding.UTF8.GetByteCount(text), Hash(text), now);
    }
}
