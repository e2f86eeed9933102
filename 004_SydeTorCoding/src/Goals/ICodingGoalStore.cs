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

    /// <summary>Replaces the objective (and, when given, its attachments) at <paramref name="expectedVersion"/>; the goal is queued again.</summary>
    Task<bool> UpdateAsync(Guid id, long expectedVersion, string objective, DateTimeOffset now, CancellationToken ct = default,
        IReadOnlyList<SydeTor.Coding.Files.CodingAttachment>? attachments = null);

    /// <summary>Settles the receipts that earlier attempts left in flight through read-only <paramref name="evidence"/>, under the live lease.</summary>
    Task<bool> ReconcileAsync(Guid id, string leaseToken, string evidence, DateTimeOffset now, CancellationToken ct = default);

    /// <summary>Every saved goal.</summary>
    Task<IReadOnlyList<ContinualObjectiveSnapshot>> ListAsync(CancellationToken ct = default);

    /// <summary>Removes the conversation's goals; it can never have a goal again.</summary>
    Task DeleteConversationAsync(string conversationId, CancellationToken ct = default);
}
