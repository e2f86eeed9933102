namespace SydeTor.Agent.Continual;

/// <summary>One saved state of a continual objective: what it works on, where it stands, its lease and its receipts.</summary>
public sealed record ContinualObjectiveSnapshot
{
    /// <summary>The objective's id.</summary>
    public required Guid Id { get; init; }

    /// <summary>Its creation order within the store.</summary>
    public long SequenceId { get; init; }

    /// <summary>The product area that owns it.</summary>
    public required string PartitionKey { get; init; }

    /// <summary>The conversation it works in.</summary>
    public required string ConversationId { get; init; }

    /// <summary>The key of the start request that created it.</summary>
    public required string IdempotencyKey { get; init; }

    /// <summary>The executor that runs its attempts.</summary>
    public required string ExecutorKey { get; init; }

    /// <summary>The objective in full.</summary>
    public required string ObjectiveText { get; init; }

    /// <summary>The objective's first 300 characters.</summary>
    public string ObjectiveSummary { get; init; } = "";

    /// <summary>The executor's own saved state.</summary>
    public string? ExecutorPayloadJson { get; init; }

    /// <summary>The model the objective was started on, when one was chosen.</summary>
    public string? Model { get; init; }

    /// <summary>Who the objective works for.</summary>
    public ContinualObjectiveAuthority Authority { get; init; } = ContinualObjectiveAuthority.User;

    /// <summary>Where it stands.</summary>
    public ContinualObjectiveStatus Status { get; init; }

    /// <summary>Raised by every write; writers name the version they read.</summary>
    public long Version { get; init; }

    /// <summary>How many attempts were claimed.</summary>
    public int AttemptCount { get; init; }

    /// <summary>The tool calls of its attempts.</summary>
    public IReadOnlyList<ContinualToolReceipt> Receipts { get; init; } = [];

    /// <summary>The worker that holds the lease.</summary>
    public string? LeaseOwner { get; init; }

    /// <summary>The token of the current lease.</summary>
    public string? LeaseToken { get; init; }

    /// <summary>When the current lease lapses.</summary>
    public DateTimeOffset? LeaseExpiresAtUtc { get; init; }

    /// <summary>When the next attempt is due.</summary>
    public DateTimeOffset? NextAttemptAtUtc { get; init; }

    /// <summary>The tool that the current attempt is running.</summary>
    public string? CurrentToolName { get; init; }

    /// <summary>Why the last attempt failed.</summary>
    public string? LastFailure { get; init; }

    /// <summary>Guidance for the next attempt.</summary>
    public string? ContinuationFeedback { get; init; }

    /// <summary>The last attempt's final output.</summary>
    public string? LastOutput { get; init; }

    /// <summary>A hash of the last output, to see repeats.</summary>
    public string? LastOutputFingerprint { get; init; }

    /// <summary>How many attempts in a row made no progress.</summary>
    public int ConsecutiveNoProgress { get; init; }

    /// <summary>An output saved as a possible final answer.</summary>
    public ContinualVerificationCandidate? VerificationCandidate { get; init; }

    /// <summary>Whether the candidate awaits verification.</summary>
    public bool VerificationCandidatePending { get; init; }

    /// <summary>Whether a completion awaits verification.</summary>
    public bool CompletionVerificationPending { get; init; }

    /// <summary>The mission that owns it, when it is one step of a mission.</summary>
    public string? Mission { get; init; }

    /// <summary>An outside dependency that blocks it.</summary>
    public string? ExternalDependency { get; init; }

    /// <summary>A question about its target that blocks it.</summary>
    public string? TargetClarification { get; init; }

    /// <summary>A conflict between its constraints that blocks it.</summary>
    public string? ConstraintConflict { get; init; }

    /// <summary>A conflict with other work that blocks it.</summary>
    public string? IntegrationConflict { get; init; }

    /// <summary>The parent objective that paused it.</summary>
    public Guid? PausedByParentId { get; init; }

    /// <summary>Whether a person holds it.</summary>
    public bool IsManualHold { get; init; }

    /// <summary>The session whose incident blocks retries.</summary>
    public string? RetryBlockSessionId { get; init; }

    /// <summary>The incident that blocks retries.</summary>
    public int? RetryBlockIncidentIndex { get; init; }

    /// <summary>The digest of the transfer snapshot that its source acknowledged.</summary>
    public string? AcknowledgedSnapshotDigest { get; init; }

    /// <summary>The last event sequence recorded.</summary>
    public long LastEventSequence { get; init; }

    /// <summary>When it was created.</summary>
    public DateTimeOffset CreatedAtUtc { get; init; }

    /// <summary>When it last changed.</summary>
    public DateTimeOffset UpdatedAtUtc { get; init; }

    /// <summary>When it last made progress.</summary>
    public DateTimeOffset? LastProgressAtUtc { get; init; }
}
