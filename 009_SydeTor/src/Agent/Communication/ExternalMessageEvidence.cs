namespace SydeTor.Agent.Communication;

/// <summary>A message that a provider reported for a wait: where it came from and when, never its body.</summary>
/// <param name="AccountId">The mailbox account.</param>
/// <param name="MessageId">The provider's message id, the source reference to fetch it by.</param>
/// <param name="Sender">Its sender.</param>
/// <param name="ReceivedAtUtc">When it arrived.</param>
/// <param name="ThreadKey">Its thread.</param>
/// <param name="Subject">Its subject.</param>
public sealed record ExternalMessageEvidence(
    Guid AccountId,
    string MessageId,
    string Sender,
    DateTimeOffset ReceivedAtUtc,
    string? ThreadKey = null,
    string? Subject = null);
