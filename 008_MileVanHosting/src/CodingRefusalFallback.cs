using SydeTor.Coding.Routing;

namespace MileVan.Hosting;

/// <summary>
/// Where a declined request would go: the state of the local-model fallback, why, and when one is
/// configured the lane and exact artifact that would take the request.
/// </summary>
public sealed record CodingRefusalFallback(
    CodingRefusalFallbackState State,
    string Explanation,
    CodingLane? Lane = null,
    string? ArtifactDigest = null,
    string? ClassificationEvidence = null,
    DateTimeOffset? CheckedAt = null)
{
    /// <summary>No inventory check has run yet.</summary>
    public static CodingRefusalFallback Unchecked { get; } = new(
        CodingRefusalFallbackState.Unchecked,
        "The installed local models have not been checked yet.");

    /// <summary>Nothing in the setup points to a local fallback model.</summary>
    public static CodingRefusalFallback NotConfigured { get; } = new(
        CodingRefusalFallbackState.NotConfigured,
        "No abliterated local model is configured as a fallback.");

    /// <summary>The lane that comes before the fallback in the hand-off order, when it is not the fallback itself.</summary>
    public CodingLane? EarlierRoute { get; init; }

    /// <summary>The Off result when model handoff is off, or the lanes allow one lane a request, else null.</summary>
    public static CodingRefusalFallback? WhenOff(CodingLaneSet lanes, bool handOffEnabled) =>
        handOffEnabled && lanes.MaxLanesPerRequest > 1
            ? null
            : new(CodingRefusalFallbackState.Off, "Model handoff is off, so a declined request is not passed to another model.");
}
