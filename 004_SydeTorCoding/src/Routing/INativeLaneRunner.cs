using SydeTor.Agent.Runtime;
using SydeTor.Coding.Files;
using A = SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Coding.Routing;

/// <summary>
/// Runs a turn on a native lane: a provider's own CLI agent, which brings its own agent loop and
/// tools, driven headless and read back as turn events.
/// </summary>
public interface INativeLaneRunner
{
    /// <summary>Whether this runner drives the lane's provider.</summary>
    bool Supports(CodingLane lane);

    /// <summary>The model catalog provider whose models this runner's lanes offer, or null.</summary>
    string? ModelCatalogProvider { get; }

    /// <summary>Whether the runner can launch under <paramref name="containment"/> here.</summary>
    bool SupportsContainment(NativeLaneContainment containment);

    IAsyncEnumerable<TurnEvent> RunAsync(NativeLaneTurn turn, CancellationToken ct = default);
}

/// <summary>One turn handed to a native lane: the conversation, its messages, where it runs and how it is contained.</summary>
public sealed record NativeLaneTurn
{
    /// <summary>Turn id to report under; null lets the runner make one.</summary>
    public string? TurnId { get; init; }

    public required string ConversationId { get; init; }

    public required CodingLane Lane { get; init; }

    /// <summary>Checkout the CLI works in.</summary>
    public required string RepositoryRoot { get; init; }

    /// <summary>The conversation's messages, the new ones last.</summary>
    public IReadOnlyList<A.ChatMessage> Messages { get; init; } = [];

    /// <summary>How many of <see cref="Messages"/> (from the end) are new this turn.</summary>
    public int NewMessageCount { get; init; }

    public IReadOnlyList<CodingAttachment> Attachments { get; init; } = [];

    /// <summary>Task run the turn belongs to, passed to the CLI's environment.</summary>
    public string? TaskRunId { get; init; }

    /// <summary>A cancellation owned by the caller beside the enumeration's own token.</summary>
    public CancellationToken? ExternalCancellation { get; init; }

    /// <summary>Containment for this turn; null uses the configured default.</summary>
    public NativeLaneContainment? Containment { get; init; }

    /// <summary>True once the caller's external cancellation was requested.</summary>
    public bool IsCancellationRequested => ExternalCancellation?.IsCancellationRequested == true;

    /// <summary>The containment the launch uses: the turn's own, else the configured default, else none.</summary>
    public NativeLaneContainment EffectiveContainment(NativeAgentOptions native) =>
        Containment ?? native.DefaultContainment ?? NativeLaneContainment.None;
}
