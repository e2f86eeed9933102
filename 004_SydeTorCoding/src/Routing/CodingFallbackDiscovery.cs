namespace SydeTor.Coding.Routing;

/// <summary>
/// Opt-in fallback lane discovery (Coding:FallbackDiscovery): when the configured lanes are spent,
/// look for other models from the named providers within a price ceiling.
/// </summary>
public sealed class CodingFallbackDiscoveryOptions
{
    public bool Enabled { get; set; }

    /// <summary>Whether outcomes of discovered models are remembered to rank later candidates.</summary>
    public bool RememberResponses { get; set; } = true;

    /// <summary>Providers discovery may draw from.</summary>
    public List<string> Providers { get; set; } = [];

    /// <summary>Model id prefixes ranked first (for example <c>qwen/</c>).</summary>
    public List<string> PreferredModelNamespaces { get; set; } = [];

    /// <summary>Most candidates one discovery returns (1–10).</summary>
    public int MaxCandidates { get; set; } = 3;

    /// <summary>Ceiling on a candidate's input price, USD per million tokens; zero means no ceiling.</summary>
    public decimal MaxInputPricePerMillionUsd { get; set; }

    /// <summary>Ceiling on a candidate's output price, USD per million tokens; zero means no ceiling.</summary>
    public decimal MaxOutputPricePerMillionUsd { get; set; }
}

/// <summary>Why discovery is asked for more lanes: the request and how the last lane ended.</summary>
public sealed record CodingFallbackContext(
    string ConversationId,
    string UserMessage,
    LaneOutcomeKind LastOutcome);

/// <summary>Lanes discovery found, best first, with a note of how they were chosen.</summary>
public sealed record CodingFallbackDiscoveryResult(
    IReadOnlyList<CodingLane> Lanes,
    string? Note = null);
