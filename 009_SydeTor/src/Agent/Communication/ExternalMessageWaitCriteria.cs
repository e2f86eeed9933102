namespace SydeTor.Agent.Communication;

/// <summary>Which incoming message a wait is for: one account, one sender, a time window and optional subject or thread.</summary>
/// <param name="AccountId">The mailbox account.</param>
/// <param name="Sender">The exact sender address.</param>
/// <param name="SinceUtc">The earliest receipt time that counts.</param>
/// <param name="DeadlineUtc">When the wait ends.</param>
/// <param name="SubjectContains">Text the subject must contain.</param>
/// <param name="ThreadKey">The thread the message must belong to.</param>
public sealed record ExternalMessageWaitCriteria(
    Guid AccountId,
    string Sender,
    DateTimeOffset SinceUtc,
    DateTimeOffset DeadlineUtc,
    string? SubjectContains = null,
    string? ThreadKey = null);
