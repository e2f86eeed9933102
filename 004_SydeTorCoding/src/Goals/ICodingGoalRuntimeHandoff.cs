using SydeTor.Agent.Continual;
using SydeTor.Coding.Routing;

namespace SydeTor.Coding.Goals;

/// <summary>Lets the host take a running goal back between attempts (for instance to apply saved settings) and continue it later.</summary>
public interface ICodingGoalRuntimeHandoff
{
    /// <summary>Whether the host takes <paramref name="goal"/> now; it then continues it with <paramref name="request"/>.</summary>
    bool TryYield(CodingTurnRequest request, ContinualObjectiveSnapshot goal);
}
