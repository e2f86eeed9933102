using SydeTor.Agent.Continual;

namespace SydeTor.Coding.Goals;

/// <summary>What an inspector concluded about an uncertain tool outcome, without replaying the call.</summary>
/// <param name="Outcome">How the call turned out.</param>
/// <param name="Evidence">What shows it.</param>
public sealed record CodingGoalOutcomeInspection(ContinualReceiptResolutionOutcome Outcome, string Evidence);

/// <summary>Settles one kind of uncertain goal receipt from evidence the host holds.</summary>
public interface ICodingGoalOutcomeInspector
{
    /// <summary>Names the inspector and its rules' version; it is recorded with each resolution.</summary>
    string Identity { get; }

    /// <summary>The inspector's conclusion about <paramref name="target"/>; <c>null</c> when it does not apply.</summary>
    Task<CodingGoalOutcomeInspection?> InspectAsync(ContinualObjectiveSnapshot goal, ContinualToolReceipt target, CancellationToken ct = default);
}
