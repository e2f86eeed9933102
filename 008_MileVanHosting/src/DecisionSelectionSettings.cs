using SydeTor.Abstractions.LlmRouting.Decisions;

namespace MileVan.Hosting;

/// <summary>
/// Persisted policy for brokered model selection. The revision guards against concurrent edits;
/// the candidate set is validated before save.
/// </summary>
public sealed record DecisionSelectionSettings
{
    /// <summary>Bumped by every save.</summary>
    public long Revision { get; init; }

    /// <summary>Brokered selection runs before fresh requests.</summary>
    public bool Enabled { get; init; }

    /// <summary>Delegated routine tasks may be routed to a cheaper worker model.</summary>
    public bool AutoDelegateRoutineTasks { get; init; }

    /// <summary>The deciding model.</summary>
    public DecisionConnection Connection { get; init; } = new();

    /// <summary>The models to choose from.</summary>
    public IReadOnlyList<ModelDecisionCandidate> Candidates { get; init; } = [];
}
