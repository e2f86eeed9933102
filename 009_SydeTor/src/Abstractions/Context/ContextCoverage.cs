namespace SydeTor.Abstractions.Context;

/// <summary>What retrieval covered for a pack: its lanes, collections and the gaps left.</summary>
public sealed record ContextCoverage
{
    /// <summary><c>complete</c>, <c>partial</c>, <c>empty</c> or <c>contested</c>.</summary>
    public string Status { get; init; } = "empty";

    /// <summary>Why retrieval stopped short, if it did.</summary>
    public string? StopReason { get; init; }

    public DateTimeOffset CollectedAt { get; init; }
    public IReadOnlyList<ContextLaneAttempt> Attempts { get; init; } = [];
    public IReadOnlyList<ContextCollectionFreshness> Collections { get; init; } = [];
    public IReadOnlyList<string> Gaps { get; init; } = [];

    /// <summary>Whether the pack may support an answer that something does not exist.</summary>
    public bool SupportsAbsence { get; init; }

    /// <summary>Outcome of live source re-validation: <c>validated</c>, <c>changed</c>, or <c>null</c> when none ran.</summary>
    public string? SourceValidation { get; init; }
}

/// <summary>One retrieval lane's attempt: its status, candidate count and failure reason.</summary>
public sealed record ContextLaneAttempt
{
    public required string Lane { get; init; }

    /// <summary><c>completed</c>, <c>empty</c>, <c>partial</c>, <c>timed-out</c>, <c>failed</c> or a lane's own reason.</summary>
    public required string Status { get; init; }

    public int Candidates { get; init; }
    public int Round { get; init; }
    public string? Reason { get; init; }
}

/// <summary>How fresh one searched collection is.</summary>
public sealed record ContextCollectionFreshness
{
    public required string Collection { get; init; }

    /// <summary><c>current</c>, <c>stale</c>, <c>indexing</c> or <c>unavailable</c>.</summary>
    public required string Status { get; init; }

    public DateTimeOffset? UpdatedAt { get; init; }
}

/// <summary>Answer of an <see cref="IContextCollectionFreshnessProvider"/>.</summary>
public sealed record ContextCollectionFreshnessReport
{
    public IReadOnlyList<ContextCollectionFreshness> Collections { get; init; } = [];

    /// <summary>Attempts of the metadata lookups themselves, added to the pack's attempts.</summary>
    public IReadOnlyList<ContextLaneAttempt>? MetadataAttempts { get; init; }
}
