namespace SydeTor.LlmRouting.Decisions;

/// <summary>The time a decision may take: a token that fires at the deadline or when the caller cancels.</summary>
public sealed class DecisionExecutionBudget : IDisposable
{
    private readonly CancellationTokenSource _source;

    private DecisionExecutionBudget(CancellationTokenSource source) => _source = source;

    /// <summary>Fires at the deadline or when <see cref="Begin"/>'s token is cancelled.</summary>
    public CancellationToken Token => _source.Token;

    /// <summary>Starts a budget of <paramref name="limit"/>.</summary>
    public static DecisionExecutionBudget Begin(TimeSpan limit, CancellationToken ct)
    {
        var source = CancellationTokenSource.CreateLinkedTokenSource(ct);
        source.CancelAfter(limit);
        return new DecisionExecutionBudget(source);
    }

    /// <inheritdoc />
    public void Dispose() => _source.Dispose();
}
