namespace SydeTor.Abstractions.Context;

/// <summary>
/// One piece of retrieved evidence in a context pack: its text, what kind of evidence it is, the
/// sources it cites and the signals the trimmer and auditor rank it by.
/// </summary>
public sealed record ContextItem
{
    /// <summary>Stable id, unique within a pack; lanes are deduplicated by it.</summary>
    public required string Id { get; init; }

    /// <summary>Evidence kind, such as <c>message-evidence</c>, <c>user-memory</c> or <c>workspace-file</c>.</summary>
    public required string Kind { get; init; }

    /// <summary>The evidence text handed to the model.</summary>
    public required string Text { get; init; }

    /// <summary>Ids of the <see cref="ContextSource"/> records this item is attributable to.</summary>
    public IReadOnlyList<string> SourceIds { get; init; } = [];

    /// <summary>Free-form tags such as <c>thread-sibling</c> or <c>semantic</c>.</summary>
    public IReadOnlyList<string> Tags { get; init; } = [];

    /// <summary>Query relevance from 0 to 1.</summary>
    public double Relevance { get; init; }

    /// <summary>Confidence in the item's content from 0 to 1.</summary>
    public double Confidence { get; init; }

    /// <summary>Whether the item asks for or records an action.</summary>
    public bool IsActionable { get; init; }

    /// <summary>Whether the user confirmed the item.</summary>
    public bool IsUserConfirmed { get; init; }

    /// <summary>When the evidence was observed or recorded.</summary>
    public DateTimeOffset? ObservedAt { get; init; }

    /// <summary>When the fact the item states takes effect.</summary>
    public DateTimeOffset? EffectiveAt { get; init; }

    /// <summary>When the fact the item states stops applying.</summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>Temporal standing of the item, such as <c>current</c>, <c>superseded</c> or <c>contested</c>.</summary>
    public string? TemporalStatus { get; init; }
}
