namespace SydeTor.Coding;

/// <summary>
/// Server-owned limits for one continuous coding conversation. The harness enforces
/// these as circuit breakers, not as an alternate design or acceptance path.
/// </summary>
public sealed record CodingExecutionLimits
{
    /// <summary>
    /// Wall-clock cap for one interaction, shared across its agentic turns. Zero or
    /// infinite means unlimited. If a host wants a finite circuit breaker it is a
    /// break of the WHOLE interaction: exceeding it ends the current request rather
    /// than starting another turn inside the same basket.
    /// </summary>
    public TimeSpan Timeout { get; init; } = System.Threading.Timeout.InfiniteTimeSpan;

    /// <summary>
    /// Hard ceiling on accepted <b>tool calls</b> within one interaction. Counts calls
    /// actually started, not turns with no calls, so a read-only turn and a context
    /// compaction do not consume it. Zero or negative means unlimited.
    /// </summary>
    public int MaxToolCalls { get; init; } = 0;

    /// <summary>
    /// Ceiling on loop iterations for one interaction. This is what replaces the old
    /// fifteen-iteration ceiling: a single interaction may run this many model calls
    /// before the harness stops it, while ordinary turns still carry their own cap.
    /// Zero or negative means unlimited. Infinite <see cref="Timeout"/> therefore
    /// requires a finite iteration ceiling (or an explicit tool-call ceiling).
    /// </summary>
    public int MaxIterations { get; init; } = 0;

    /// <summary>
    /// Ceiling on total real tokens across the whole agentic turn. Zero or negative
    /// means unlimited.
    /// </summary>
    public long MaxCumulativeTokens { get; init; } = 0;

    /// <summary>These limits with <see cref="MaxIterations"/> set to <paramref name="maxIterations"/>.</summary>
    public CodingExecutionLimits WithMaxIterations(int maxIterations) => this with { MaxIterations = maxIterations };
}
