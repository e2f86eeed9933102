/*
 * Wraps a caller-supplied async delegate as a retrieval lane whose name, phase and order are fixed
 * at construction; CollectAsync hands the context and token straight to the delegate and returns
 * its task without awaiting it.
 */
using SydeTor.Abstractions.Context;

namespace SydeTor.Knowledge;

/// <summary>Adapts a delegate into a full <see cref="IContextRetrievalLane"/>; registration-ready (no HTTP assembly involvement).</summary>
public sealed class DelegateContextRetrievalLane : IContextRetrievalLane
{
    private readonly Func<ContextLaneExecutionContext, CancellationToken, Task> _work;

    public DelegateContextRetrievalLane(string name, int phase, int order,
        Func<ContextLaneExecutionContext, CancellationToken, Task> work)
    {
        // A null name throws ArgumentNullException; an empty or whitespace name throws
        // ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(work);
        Name = name;
        Phase = phase;
        Order = order;
        _work = work;
    }

    public string Name { get; }
    public int Phase { get; }
    public int Order { get; }

    public Task CollectAsync(ContextLaneExecutionContext context, CancellationToken ct = default) =>
        _work(context, ct);
}
