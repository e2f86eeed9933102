namespace SydeTor.Agent.Continual;

/// <summary>The status that a worker moves its leased objective to at the end of a step or attempt.</summary>
/// <param name="Status">The new status.</param>
/// <param name="NextAttemptAtUtc">When the next attempt is due; <c>null</c> for none.</param>
/// <param name="ReleaseLease">Whether the worker gives up its lease.</param>
public sealed record ContinualObjectiveTransition(
    ContinualObjectiveStatus Status,
    DateTimeOffset? NextAttemptAtUtc = null,
    bool ReleaseLease = true)
{
    /// <summary>Guidance saved for the next attempt.</summary>
    public string? ContinuationFeedback { get; init; }

    /// <summary>Why the attempt failed, if it did.</summary>
    public string? LastFailure { get; init; }

    /// <summary>The attempt's final output.</summary>
    public string? LastOutput { get; init; }

    /// <summary>Whether the attempt moved the objective forward.</summary>
    public bool MadeProgress { get; init; } = true;
}
