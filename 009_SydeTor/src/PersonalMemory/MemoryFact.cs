namespace SydeTor.PersonalMemory;

/// <summary>Who a memory rests on: the person said it, or it was inferred from what they did.</summary>
public enum MemoryAuthority
{
    UserStated,
    Inferred
}

/// <summary>Where a memory was seen (<c>chat-turn</c>, <c>memory-control</c>, ...), in which conversation, when, and the words it came from.</summary>
public sealed record MemoryEvidence(string SourceKind, DateTimeOffset ObservedAt, string? ConversationId = null, string? Quote = null);

/// <summary>
/// One remembered fact about the person. <see cref="Version"/> grows with every change, so edits
/// made against an older copy are refused. A suppressed fact stays listed but is never recalled.
/// </summary>
public sealed record MemoryFact
{
    public required string Id { get; init; }

    public required string Text { get; init; }

    /// <summary>What the fact is about, for example <c>preference</c>, <c>profile</c> or <c>project</c>.</summary>
    public string Kind { get; init; } = "preference";

    public long Version { get; init; } = 1;

    public bool Suppressed { get; init; }

    /// <summary>A fact that must never leave this computer in recalled context.</summary>
    public bool Sensitive { get; init; }

    public MemoryAuthority Authority { get; init; } = MemoryAuthority.UserStated;

    /// <summary>0 to 1: how sure the capture was.</summary>
    public double Confidence { get; init; } = 1;

    /// <summary>A short stable handle ("m1", "m2", ...) shown to the person and the model.</summary>
    public string Reference { get; init; } = "";

    public IReadOnlyList<MemoryEvidence> Evidence { get; init; } = [];

    /// <summary>Earlier wordings, oldest first, kept when the text is edited.</summary>
    public IReadOnlyList<string> History { get; init; } = [];

    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>When the fact stops applying, or null for never.</summary>
    public DateTimeOffset? ExpiresAt { get; init; }
}

/// <summary>One scope's memories: the facts, fingerprints of forgotten ones (never learned again unless asked) and a revision counter.</summary>
public sealed record PersonalMemoryDocument
{
    public static PersonalMemoryDocument Empty { get; } = new();

    public IReadOnlyList<MemoryFact> Facts { get; init; } = [];

    public IReadOnlyList<string> Forgotten { get; init; } = [];

    public long Revision { get; init; }

    /// <summary>The revision the last consolidation saw; a higher <see cref="Revision"/> means work is pending.</summary>
    public long ConsolidatedRevision { get; init; }

    public int NextReference { get; init; } = 1;
}

public enum MemoryEditOutcome
{
    Applied,
    Conflict,
    NotFound,
    Refused
}

/// <summary>The result of a change to one memory; <see cref="Detail"/> explains a refusal.</summary>
public sealed record MemoryEditResult(MemoryEditOutcome Outcome, MemoryFact? Fact = null, string? Detail = null)
{
    public bool Succeeded => Outcome == MemoryEditOutcome.Applied;
}

/// <summary>The result of offering one memory: stored, already known, or refused with a reason.</summary>
public sealed record MemoryCaptureResult(bool Captured, bool Duplicate, MemoryFact? Fact = null, string? Reason = null);
