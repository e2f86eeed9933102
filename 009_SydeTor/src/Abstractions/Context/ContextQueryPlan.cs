namespace SydeTor.Abstractions.Context;

/// <summary>
/// Immutable retrieval plan for one request: the evidence ceilings, the temporal scope and the claim
/// slots an answer must fill. <see cref="KnowledgeQueryPlanPolicy.Normalize"/> settles it before
/// any lane runs.
/// </summary>
public sealed record ContextQueryPlan
{
    /// <summary>Most distinct sources; zero or less takes the policy's value.</summary>
    public int MaximumSources { get; init; }

    /// <summary>Token ceiling; zero or less takes the policy's value.</summary>
    public int MaximumTokens { get; init; }

    /// <summary>Inclusive lower bound of an explicit time window.</summary>
    public DateTimeOffset? From { get; init; }

    /// <summary>Inclusive upper bound of an explicit time window.</summary>
    public DateTimeOffset? To { get; init; }

    /// <summary>Temporal intent such as <c>current</c>, <c>as-of</c> or <c>history</c>.</summary>
    public string? TemporalIntent { get; init; }

    /// <summary>The time the answer is about.</summary>
    public DateTimeOffset? EffectiveAt { get; init; }

    /// <summary>The knowledge time: what was known by then.</summary>
    public DateTimeOffset? KnownAt { get; init; }

    /// <summary>
    /// Claim slots the answer needs; a slot is filled by an item tagged <c>claim-slot:NAME</c>.
    /// </summary>
    public IReadOnlyList<string> ClaimSlots { get; init; } = [];
}
