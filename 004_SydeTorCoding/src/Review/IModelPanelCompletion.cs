using SydeTor.Coding.Routing;

namespace SydeTor.Coding.Review;

/// <summary>
/// One-shot text completion on a specific lane -- the panel's only need from the model tier.
/// Defined here (the review shell) rather than in SydeTor.Coding.Routing so the panel can be
/// exercised without a Swarm, and so production and test completers share one signature.
///
/// A completion is allowed to fail or time out; the panel treats that as a reviewer error and
/// can never approve on its behalf. maxTokens is a ceiling, not a target: a verdict is a few
/// lines, and a runaway completion is a latency failure, not a quality one.
/// </summary>
public interface IModelPanelCompletion
{
    /// <summary>
    /// Per the summary, a thrown or timed-out call counts as a reviewer error and never as an
    /// approval; maxTokens caps the reply's length.
    /// </summary>
    Task<string> CompleteAsync(CodingLane lane, string prompt, int maxTokens, CancellationToken ct);
}
