/*
 * Serves the configured CodingLaneOptions as lanes, rebuilding the set on every call, and returns
 * the same set for every conversation.
 */
using Microsoft.Extensions.Options;

namespace SydeTor.Coding.Routing;

/// <summary>The lanes as configured (CodingLanes), with nothing discovered added.</summary>
public sealed class OptionsCodingLaneSource(IOptions<CodingLaneOptions> options) : ICodingLaneSource
{
    public CodingLaneSet GetLanes() => CodingLaneSet.From(options.Value);

    /// <summary>
    /// Both async lookups ignore the conversation id and complete synchronously.
    /// </summary>
    public ValueTask<CodingLaneSet> GetAdmissionLanesAsync(string conversationId, CancellationToken ct = default) =>
        ValueTask.FromResult(GetLanes());

    public ValueTask<CodingLaneSet> GetLanesAsync(string conversationId, CancellationToken ct = default) =>
        ValueTask.FromResult(GetLanes());
}
