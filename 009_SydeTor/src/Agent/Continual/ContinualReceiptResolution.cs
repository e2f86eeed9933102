namespace SydeTor.Agent.Continual;

/// <summary>How an uncertain tool outcome turned out.</summary>
public enum ContinualReceiptResolutionOutcome
{
    /// <summary>The action took effect.</summary>
    Done,
    /// <summary>The action did not take effect.</summary>
    NotDone,
    /// <summary>The action failed.</summary>
    Failed,
}

/// <summary>A read-only observation that a resolution rests on: another receipt of the same objective.</summary>
/// <param name="Attempt">The observing receipt's attempt.</param>
/// <param name="ToolCallId">The observing receipt's call id.</param>
/// <param name="ReceiptFingerprint">Its <see cref="ContinualReceiptResolutionPolicy.Fingerprint"/>.</param>
public sealed record ContinualReceiptObservationBinding(int Attempt, string ToolCallId, string ReceiptFingerprint);

/// <summary>The host's settlement of one uncertain receipt, bound to the receipt's fingerprint.</summary>
/// <param name="ObjectiveId">The objective.</param>
/// <param name="Attempt">The settled receipt's attempt.</param>
/// <param name="ToolCallId">The settled receipt's call id.</param>
/// <param name="ReceiptFingerprint">The fingerprint of the receipt as it was settled.</param>
/// <param name="Outcome">How it turned out.</param>
/// <param name="Method">Who or what settled it.</param>
/// <param name="Evidence">What shows it.</param>
/// <param name="Observations">The receipts that observed it.</param>
/// <param name="VerifiedAtUtc">When it was settled.</param>
public sealed record ContinualReceiptResolution(
    Guid ObjectiveId,
    int Attempt,
    string ToolCallId,
    string ReceiptFingerprint,
    ContinualReceiptResolutionOutcome Outcome,
    string Method,
    string Evidence,
    IReadOnlyList<ContinualReceiptObservationBinding> Observations,
    DateTimeOffset VerifiedAtUtc);
