namespace SydeTor.Coding.Projects;

/// <summary>How one preparation run is started.</summary>
public sealed class CheckoutPreparationOptions
{
    /// <summary>Stops the run.</summary>
    public CancellationToken Token { get; init; }

    /// <summary>True when an agent asked for the run; it then also stops with the agent's turn.</summary>
    public bool AgentOperation { get; init; }

    /// <summary>Candidate ids to run as given, skipping planning; null to plan.</summary>
    public IReadOnlyList<string>? ExactChoices { get; init; }

    /// <summary>Checked before each command; false refuses to go on.</summary>
    public Func<bool>? Authorize { get; init; }

    /// <summary>Receives each step.</summary>
    public IProgress<CheckoutPreparationActivity>? Progress { get; init; }
}
