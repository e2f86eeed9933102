namespace SydeTor.Knowledge;

/// <summary>One sourced statement of a tracked state (such as a bill's "paid" or "open").</summary>
/// <param name="Id">Assertion id.</param>
/// <param name="SourceId">Source the assertion was read from.</param>
/// <param name="Value">Raw state value; see <see cref="KnowledgeStateResolver.NormalizeValue"/>.</param>
/// <param name="Authority">Rank of the source; only the highest rank competes.</param>
/// <param name="EffectiveAt">When the state took effect.</param>
/// <param name="RecordedAt">When the assertion was recorded.</param>
/// <param name="CorrectsSourceId">Source whose earlier assertions this one corrects.</param>
public sealed record KnowledgeStateAssertion(
    Guid Id,
    string SourceId,
    string? Value,
    int Authority,
    DateTimeOffset EffectiveAt,
    DateTimeOffset RecordedAt,
    string? CorrectsSourceId = null);

/// <summary>The resolved state: the assertions that survived and the normalized value.</summary>
public sealed record KnowledgeStateResolution(IReadOnlySet<Guid> AssertionIds, string Value);
