namespace SydeTor.Agent.Continual;

/// <summary>
/// Where continual objectives are kept. Every write names the lease or version it read, so two workers
/// cannot both act on one objective.
/// </summary>
public interface IContinualObjectiveStore
{
    /// <summary>Creates the objective, or returns the one that a start with the same key created.</summary>
    Task<ContinualObjectiveSnapshot> CreateOrJoinAsync(ContinualObjectiveStart start, DateTimeOffset nowUtc, CancellationToken ct = default);

    /// <summary>The objective, or <c>null</c>.</summary>
    Task<ContinualObjectiveSnapshot?> GetAsync(Guid id, CancellationToken ct = default);

    /// <summary>The newest objective of the conversation, or <c>null</c>.</summary>
    Task<ContinualObjectiveSnapshot?> GetLatestForConversationAsync(string partitionKey, string conversationId, CancellationToken ct = default);

    /// <summary>Up to <paramref name="take"/> objectives whose next attempt is due, earliest first.</summary>
    Task<IReadOnlyList<ContinualObjectiveSnapshot>> GetDueAsync(DateTimeOffset nowUtc, int take, CancellationToken ct = default);

    /// <summary>Opens an attempt under a new lease; <c>null</c> when the version moved or the objective is not claimable.</summary>
    Task<ContinualObjectiveLease?> TryClaimAsync(Guid id, long expectedVersion, string ownerId, DateTimeOffset nowUtc,
        DateTimeOffset leaseExpiresAtUtc, CancellationToken ct = default);

    /// <summary>Extends a live lease.</summary>
    Task<bool> HeartbeatAsync(Guid id, string leaseToken, DateTimeOffset nowUtc, DateTimeOffset leaseExpiresAtUtc, CancellationToken ct = default);

    /// <summary>Records or updates one tool call's receipt under the lease.</summary>
    Task<bool> UpsertReceiptAsync(Guid id, string leaseToken, ContinualToolReceipt receipt, CancellationToken ct = default);

    /// <summary>Records a step of progress under the lease; an old sequence is refused.</summary>
    Task<bool> RecordProgressAsync(Guid id, string leaseToken, long sequence, string toolName, string status,
        DateTimeOffset atUtc, CancellationToken ct = default);

    /// <summary>Moves the leased objective to a new status.</summary>
    Task<bool> ApplyTransitionAsync(Guid id, string leaseToken, ContinualObjectiveTransition transition, CancellationToken ct = default);

    /// <summary>Saves an output as a possible final answer under the lease.</summary>
    Task<bool> SaveVerificationCandidateAsync(Guid id, string leaseToken, string output, DateTimeOffset atUtc, CancellationToken ct = default);

    /// <summary>Cancels the objective at <paramref name="expectedVersion"/>.</summary>
    Task<bool> TryStopAsync(Guid id, long expectedVersion, string reason, DateTimeOffset nowUtc, CancellationToken ct = default);
}
