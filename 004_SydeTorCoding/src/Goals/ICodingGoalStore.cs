using SydeTor.Agent.Continual;

namespace SydeTor.Coding.Goals;

/// <summary>The coding goals' store: the continual-objective contract plus the user's and the repair loop's controls.</summary>
public interface ICodingGoalStore : IContinualObjectiveStore
{
    /// <summary>Applies a user control at <paramref name="expectedVersion"/>.</summary>
    Task<bool> ControlAsync(Guid id, long expectedVersion, CodingGoalControl control, DateTimeOffset now, CancellationToken ct = default);

    /// <summary>Parks the goal at <paramref name="expectedVersion"/> until a repair for <paramref name="blocker"/> is installed.</summary>
    Task<bool> TryParkForRepairAsync(Guid id, long expectedVersion, CodingBlocker blocker, DateTimeOffset now, CancellationToken ct = default);

    /// <summary>Resumes a goal parked for repair once the fix is installed.</summary>
    Task<bool> TryResumeAfterRepairAsync(GoalRepairLink baseline, string repairItemId, string installedFixEvidence,
        DateTimeOffset now, CancellationToken ct = default);

    /// <summary>Removes the conversation's goals; it can never have a goal again.</summary>
    Task DeleteConversationAsync(string conversationId, CancellationToken ct = default);
}
