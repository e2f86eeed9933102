namespace SydeTor.Abstractions.Context;

/// <summary>A request for one context pack.</summary>
public sealed record ContextPackRequest
{
    /// <summary>The user's query.</summary>
    public required string Query { get; init; }

    /// <summary>What the pack is for, such as <c>coding-turn</c>.</summary>
    public string Purpose { get; init; } = "";

    /// <summary>Who reads the pack, such as a model lane.</summary>
    public string Audience { get; init; } = "";

    /// <summary>Retrieval plan; its ceilings are the effective ones.</summary>
    public ContextQueryPlan Plan { get; init; } = new();

    /// <summary>Policy envelope.</summary>
    public ContextPolicy Policy { get; init; } = new();

    /// <summary>Reference time; when set it is also an as-of boundary.</summary>
    public DateTimeOffset? Now { get; init; }

    /// <summary>Named switches, such as <c>context.discriminative-topic-gate</c> = <c>off</c>.</summary>
    public IReadOnlyDictionary<string, string> Hints { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}
