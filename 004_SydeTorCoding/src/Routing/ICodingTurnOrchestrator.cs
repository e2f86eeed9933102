/*
 * Contract that lists lanes, resolves one by name to a nullable lane, and streams turn events.
 */
using SydeTor.Agent.Runtime;

namespace SydeTor.Coding.Routing;

public interface ICodingTurnOrchestrator
{
    IReadOnlyList<CodingLane> Lanes { get; }
    CodingLane? ResolveLane(string name);
    IAsyncEnumerable<TurnEvent> RunAsync(
        CodingTurnRequest request,
        CancellationToken ct = default);
}
