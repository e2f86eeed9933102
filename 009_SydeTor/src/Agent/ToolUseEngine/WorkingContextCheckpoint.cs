using SydeTor.Abstractions.Context;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// A saved, compacted working context: the messages a model is sent instead of the full transcript,
/// with the sources and authority that make it valid and the time it may be reused until.
/// </summary>
public sealed record WorkingContextCheckpoint
{
    public int SchemaVersion { get; init; } = 1;
    public required WorkingContextIdentity Identity { get; init; }

    /// <summary>Each save advances the generation by one; a save against a stale generation is refused.</summary>
    public long Generation { get; init; }

    public required WorkingContextAuthority Authority { get; init; }

    /// <summary>The <see cref="WorkingContextRetentionPolicy.Version"/> the checkpoint was saved under.</summary>
    public int RetentionPolicyVersion { get; init; }

    public DateTimeOffset CreatedAtUtc { get; init; }
    public DateTimeOffset ExpiresAtUtc { get; init; }

    /// <summary>The compacted messages.</summary>
    public IReadOnlyList<ChatMessage> Messages { get; init; } = [];

    /// <summary>The transcript turns the compacted messages stand for.</summary>
    public IReadOnlySet<Guid> CoveredTurnIds { get; init; } = new HashSet<Guid>();

    /// <summary>Every source the messages rest on was recorded, so the checkpoint can be re-proved.</summary>
    public bool SourceProofComplete { get; init; }

    /// <summary>The context packs the messages were built from.</summary>
    public IReadOnlyList<ContextPack> SourcePacks { get; init; } = [];

    /// <summary>Other sources the messages rest on, by id, with the state observed when saved.</summary>
    public IReadOnlyDictionary<string, string> ObservedStates { get; init; } = new Dictionary<string, string>();
}
