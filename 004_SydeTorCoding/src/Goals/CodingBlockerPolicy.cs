using System.Security.Cryptography;
using System.Text;
using SydeTor.Agent.Continual;

namespace SydeTor.Coding.Goals;

/// <summary>
/// Reads a stopped goal's receipts for a repeatable harness failure, and its failure text for a hold that
/// no harness repair removes.
/// </summary>
public static class CodingBlockerPolicy
{
    /// <summary>How many failing calls in a row, of one tool with one error, make a blocker.</summary>
    public const int RepeatedFailures = 2;

    private static readonly string[] MissingCapability =
        ["unknown tool", "no such tool", "tool not found", "not supported", "is not available", "not implemented"];

    private static readonly string[] Holds =
        ["paused by the user", "cancelled by the user", "permission", "denied", "api key", "credential", "budget",
         "quota", "rate limit", "too many requests", "payment", "unauthorized", "forbidden", "network", "timed out"];

    /// <summary>
    /// The blocker that the goal's last completed calls show: the same tool failing with the same error
    /// <see cref="RepeatedFailures"/> times in a row; <c>null</c> when they show none.
    /// </summary>
    public static CodingBlocker? FromReceipts(ContinualObjectiveSnapshot goal, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(goal);
        var completed = goal.Receipts
            .Where(receipt => receipt.State == ContinualToolReceiptState.Completed && receipt.StartedAtUtc <= now)
            .OrderBy(receipt => receipt.Sequence)
            .ToArray();
        if (completed.Length < RepeatedFailures) return null;
        var last = completed[^1];
        if (!last.IsError || string.IsNullOrWhiteSpace(last.Result)) return null;
        var run = completed.Reverse()
            .TakeWhile(receipt => receipt.IsError && receipt.ToolName == last.ToolName && receipt.Result == last.Result)
            .Reverse()
            .ToArray();
        if (run.Length < RepeatedFailures) return null;
        var kind = MissingCapability.Any(text => last.Result.Contains(text, StringComparison.OrdinalIgnoreCase))
            ? CodingBlockerKind.HarnessFeature
            : CodingBlockerKind.HarnessDefect;
        var evidence = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Join("\n", run.Select(ContinualReceiptResolutionPolicy.Fingerprint)))));
        return new CodingBlocker(goal.Id, GoalRepairLink.Intent(goal, executionActive: true), kind, last.ToolName, evidence,
            [.. run.Select(receipt => receipt.ToolCallId)], Repairable: Hold(last.Result) is null);
    }

    /// <summary>
    /// The hold that <paramref name="failure"/> names (the user's control, a permission, a credential, a budget
    /// or the network), which waits for a person or the outside world rather than a repair; <c>null</c> for none.
    /// </summary>
    public static string? Hold(string? failure) =>
        string.IsNullOrWhiteSpace(failure)
            ? null
            : Holds.FirstOrDefault(text => failure.Contains(text, StringComparison.OrdinalIgnoreCase));
}
