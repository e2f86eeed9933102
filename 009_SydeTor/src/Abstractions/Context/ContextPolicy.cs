namespace SydeTor.Abstractions.Context;

/// <summary>
/// Policy envelope of a context request: scope, sensitivity and the evidence ceilings. The ceilings
/// are overwritten by the normalized <see cref="ContextQueryPlan"/> before any lane runs.
/// </summary>
public sealed record ContextPolicy
{
    /// <summary>Token budget for the pack's items; zero or less means the plan's default.</summary>
    public int MaxTokens { get; init; }

    /// <summary>Most distinct sources a pack may cite; zero or less means the plan's default.</summary>
    public int MaxSources { get; init; }

    /// <summary>Whether sensitive sources may be used.</summary>
    public bool IncludeSensitive { get; init; }

    /// <summary>Accounts whose sources may be used; <c>null</c> disables the boundary.</summary>
    public IReadOnlySet<Guid>? AllowedSourceAccountIds { get; init; }

    /// <summary>Deadline for each retrieval lane; <c>null</c> means none.</summary>
    public TimeSpan? RetrievalLaneTimeout { get; init; }

    /// <summary>When set, only items whose kind starts with this prefix (ordinal) are kept.</summary>
    public string? RequiredItemKindPrefix { get; init; }
}
