namespace SydeTor.Abstractions.Context;

/// <summary>
/// Provenance record for the evidence in a context pack: the record, file or message that one or
/// more <see cref="ContextItem"/>s cite.
/// </summary>
public sealed record ContextSource
{
    /// <summary>Id that items cite in <see cref="ContextItem.SourceIds"/>.</summary>
    public required string Id { get; init; }

    /// <summary>Source kind, such as <c>message</c>, <c>markdown</c> or <c>workspace-file</c>.</summary>
    public required string Kind { get; init; }

    /// <summary>Human-readable title (subject, file name).</summary>
    public string Title { get; init; } = "";

    /// <summary>Where the source can be opened again.</summary>
    public string? Uri { get; init; }

    /// <summary>Short quoted excerpt of the source.</summary>
    public string? Excerpt { get; init; }

    /// <summary>Id of the underlying record in its own store.</summary>
    public string? RecordId { get; init; }

    /// <summary>Account the source belongs to; checked against <see cref="ContextPolicy.AllowedSourceAccountIds"/>.</summary>
    public Guid? AccountId { get; init; }

    /// <summary>When the source was observed.</summary>
    public DateTimeOffset? ObservedAt { get; init; }

    /// <summary>Version or content hash of the source when it was read, for re-validation.</summary>
    public string? SourceVersion { get; init; }

    /// <summary>Facts (claim keys) this source supports.</summary>
    public IReadOnlyList<string> FactSupports { get; init; } = [];

    /// <summary>Temporal intent of the plan the source was collected under.</summary>
    public string? TemporalIntent { get; init; }

    /// <summary>Effective time of the plan the source was collected under.</summary>
    public DateTimeOffset? EffectiveAt { get; init; }

    /// <summary>Knowledge time of the plan the source was collected under.</summary>
    public DateTimeOffset? KnownAt { get; init; }

    /// <summary>Whether sensitive content was allowed when the source was collected.</summary>
    public bool SensitiveAccess { get; init; }
}
