using SydeTor.Agent.Continual;

namespace SydeTor.Coding.Goals;

/// <summary>Told when a goal stops on a failure, so the host can file a repair for it.</summary>
public interface ICodingGoalBlockerObserver
{
    /// <summary>Looks at <paramref name="goal"/> as its failed attempt left it.</summary>
    Task ObserveAsync(ContinualObjectiveSnapshot goal, CancellationToken ct = default);
}
