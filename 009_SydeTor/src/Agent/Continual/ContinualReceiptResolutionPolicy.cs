using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SydeTor.Agent.Continual;

/// <summary>Which receipts leave an uncertain outcome, and when a host resolution settles one.</summary>
public static class ContinualReceiptResolutionPolicy
{
    /// <summary>
    /// The SHA-256 (lowercase hex) of what identifies a receipt's call: objective, attempt, call, tool,
    /// side effect, the hash of its input (kept through compaction), start time and dispatch. The outcome fields are left out, so a settled
    /// receipt keeps the fingerprint it was settled under.
    /// </summary>
    public static string Fingerprint(ContinualToolReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        var identity = JsonSerializer.Serialize(new object?[]
        {
            receipt.ObjectiveId, receipt.Attempt, receipt.ToolCallId, receipt.ToolName, receipt.SideEffect.ToString(),
            receipt.CompactedInput?.Sha256 ?? (receipt.InputJson is null ? null : ContinualReceiptRetentionPolicy.Hash(receipt.InputJson)), receipt.StartedAtUtc, receipt.WasDispatched,
        });
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(identity)));
    }

    /// <summary>
    /// Whether the receipt's outcome is uncertain: a dispatched call that acts beyond reading and never
    /// recorded completion, and that no host resolution has settled.
    /// </summary>
    public static bool IsUncertain(ContinualToolReceipt receipt) =>
        receipt.State != ContinualToolReceiptState.Completed &&
        receipt.SideEffect != ContinualSideEffectClass.ReadOnly &&
        (receipt.WasDispatched || receipt.State == ContinualToolReceiptState.Dispatched);

    /// <summary>Whether the receipt still needs inspection among the objective's <paramref name="receipts"/>.</summary>
    public static bool NeedsInspection(ContinualToolReceipt receipt, IReadOnlyList<ContinualToolReceipt> receipts) =>
        IsUncertain(receipt) && !IsResolved(receipt, receipts);

    /// <summary>Whether <paramref name="resolution"/> is for exactly this receipt as it stands.</summary>
    public static bool Matches(ContinualToolReceipt receipt, ContinualReceiptResolution resolution) =>
        resolution.ObjectiveId == receipt.ObjectiveId &&
        resolution.Attempt == receipt.Attempt &&
        resolution.ToolCallId == receipt.ToolCallId &&
        string.Equals(resolution.ReceiptFingerprint, Fingerprint(receipt), StringComparison.OrdinalIgnoreCase) &&
        !string.IsNullOrWhiteSpace(resolution.Evidence) &&
        resolution.VerifiedAtUtc >= receipt.StartedAtUtc;

    /// <summary>
    /// Whether the receipt carries a resolution that matches it and whose every observation is a
    /// completed, error-free, read-only receipt of the same objective with the bound fingerprint.
    /// </summary>
    public static bool IsResolved(ContinualToolReceipt receipt, IReadOnlyList<ContinualToolReceipt> receipts)
    {
        if (receipt.HostResolution is not { } resolution || !Matches(receipt, resolution) ||
            resolution.Observations.Count == 0) return false;
        return resolution.Observations.All(binding => receipts.Any(observed =>
            observed.Attempt == binding.Attempt && observed.ToolCallId == binding.ToolCallId &&
            observed.ObjectiveId == receipt.ObjectiveId &&
            observed.State == ContinualToolReceiptState.Completed && !observed.IsError &&
            observed.SideEffect == ContinualSideEffectClass.ReadOnly &&
            string.Equals(Fingerprint(observed), binding.ReceiptFingerprint, StringComparison.OrdinalIgnoreCase)));
    }
}
