namespace SydeTor.Coding.Routing;

/// <summary>
/// A lane source that can bind a requested switch to one exact installed model artifact, so a
/// person's explicit route switch runs on the artifact it names and not on whatever the tag now points to.
/// </summary>
public interface ICodingArtifactSwitchSource
{
    /// <summary>
    /// The lane bound to <paramref name="model"/> on <paramref name="provider"/>, under the requested
    /// <paramref name="laneName"/>; null when this source has no such artifact.
    /// </summary>
    Task<CodingLane?> GetExplicitArtifactLaneAsync(
        string conversationId,
        string laneName,
        string provider,
        string model,
        CancellationToken ct);
}
