using SydeTor.Coding.Routing;

namespace SydeTor.Coding.Goals;

/// <summary>How a goal turn may fall back when its lane refuses: hand-off and whether local lanes come first.</summary>
/// <param name="AllowHandOff">Whether a refused turn may move to another lane.</param>
/// <param name="PreferLocalFallbacks">Whether lanes on this computer are tried before the others.</param>
public sealed record CodingGoalFallback(bool? AllowHandOff, bool PreferLocalFallbacks);

/// <summary>Decides a goal turn's fallback, since nobody is in the room to answer a hand-off prompt.</summary>
public interface ICodingGoalFallbackPolicy
{
    /// <summary>The fallback for <paramref name="request"/>; <c>null</c> leaves it as it is.</summary>
    Task<CodingGoalFallback?> ResolveFallbackAsync(CodingTurnRequest request, CancellationToken ct = default);
}
