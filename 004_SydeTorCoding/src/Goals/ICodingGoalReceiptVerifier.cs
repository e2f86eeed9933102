using SydeTor.Agent.Continual;

namespace SydeTor.Coding.Goals;

/// <summary>Checks a goal's saved tool receipts before its output is judged complete.</summary>
public interface ICodingGoalReceiptVerifier
{
    /// <summary>What the receipts leave unproven, as guidance for the next attempt; <c>null</c> when they hold.</summary>
    Task<string?> VerifyAsync(ContinualObjectiveSnapshot goal, CancellationToken ct = default);
}
