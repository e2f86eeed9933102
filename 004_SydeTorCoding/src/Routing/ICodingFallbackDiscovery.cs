/*
 * Contract for finding fallback lanes, given the configured lanes, those already tried, and
 * context.
 */
namespace SydeTor.Coding.Routing;

public interface ICodingFallbackDiscovery
{
    Task<CodingFallbackDiscoveryResult> DiscoverAsync(
        IReadOnlyList<CodingLane> configured,
        IReadOnlyList<CodingLane> tried,
        CodingFallbackContext context,
        CancellationToken ct);
}
