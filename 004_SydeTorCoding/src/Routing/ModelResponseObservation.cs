namespace SydeTor.Coding.Routing;

/// <summary>
/// One remembered outcome of a model on a request: which provider and model answered a task (by
/// fingerprint) and how that answer ended. A correction supersedes an earlier row of the same
/// request and model.
/// </summary>
public sealed record ModelResponseObservation
{
    public required string Id { get; init; }

    /// <summary>The memory scope (for example a repository) the row belongs to.</summary>
    public required string ScopeId { get; init; }

    public required string Provider { get; init; }

    public required string Model { get; init; }

    /// <summary>SHA-256 hex of the normalised task text.</summary>
    public required string TaskFingerprint { get; init; }

    public ModelResponseOutcome Outcome { get; init; }

    /// <summary>What the outcome rests on, for example <c>acceptance</c> or <c>refusal</c>.</summary>
    public required string EvidenceKind { get; init; }

    public DateTime ObservedUtc { get; init; }

    /// <summary>Id of the earlier row this one corrects, or null.</summary>
    public string? SupersedesId { get; init; }

    public int SchemaVersion { get; init; } = 1;
}
