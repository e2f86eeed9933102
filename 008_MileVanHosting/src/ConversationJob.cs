/*
 * Holds the execution state of one conversation as an immutable record whose init-only properties
 * System.Text.Json can write and read back. A change means making a new instance, for example with
 * a `with` expression. Only ReadBaseline is left out of the serialized form.
 */
namespace MileVan.Hosting;

using System.Text.Json.Serialization;
using SydeTor.Abstractions.Collaboration;
using SydeTor.Agent.Runtime;
using SydeTor.Coding.Files;
using SydeTor.Coding.Routing;

/// <summary>Serializable per-conversation execution state. Rich context remains transparent text in turns.</summary>
public sealed record ConversationJob
{
    public bool PlanMode { get; init; }
    public long PlanRevision { get; init; }
    public Guid? LastPlanCommand { get; init; }
    public DateTime ProposalPlanUpdatedUtc { get; init; }
    public string? ProposalId { get; init; }
    public string? ProposalText { get; init; }
    /// <summary>
    /// Marked to be skipped by the JSON serializer, so ReadBaseline comes back null after a save
    /// and load round trip.
    /// </summary>
    [JsonIgnore]
    internal string? ReadBaseline { get; init; }
    /// <summary>
    /// Unset collections start as empty arrays rather than null.
    /// </summary>
    public IReadOnlyList<RouteSwitchReceipt> RouteSwitches { get; init; } = Array.Empty<RouteSwitchReceipt>();
    public string? RouteSwitchTurnId { get; init; }
    public bool LocalInferenceOnly { get; init; }
    /// <summary>
    /// State is free text with no check against a fixed set of values, and it starts as "Idle".
    /// </summary>
    public string State { get; init; } = "Idle";
    public bool IsGoal { get; init; }
    public TurnAssistanceOptions? Assistance { get; init; }
    public bool OpinionsObtained { get; init; }
    public string? ActiveLane { get; init; }
    public string? ActiveModel { get; init; }
    public DateTime? StartedUtc { get; init; }
    /// <summary>
    /// Defaults to the time the instance is built, and a `with` copy keeps the old value unless it
    /// is set again.
    /// </summary>
    public DateTime UpdatedUtc { get; init; } = DateTime.UtcNow;
    public string? Request { get; init; }
    public CodingContinuationContext? Continuation { get; init; }
    public IReadOnlyList<CodingAttachment> Attachments { get; init; } = Array.Empty<CodingAttachment>();
    public bool QueuePaused { get; init; }
    public TimeSpan Elapsed { get; init; }
    public int CompletedToolCalls { get; init; }
    public long? ReportedTokens { get; init; }
    public decimal? ReportedCostUsd { get; init; }
    public CodingAcceptanceResult? Acceptance { get; init; }
    public IReadOnlyList<ConversationRunner.QueuedTurn> Queue { get; init; } = Array.Empty<ConversationRunner.QueuedTurn>();
    public IReadOnlyList<SavedTranscriptEntry> Entries { get; init; } = Array.Empty<SavedTranscriptEntry>();
}
