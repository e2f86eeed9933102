using SydeTor.Agent.Continual;

namespace SydeTor.Coding.Goals;

/// <summary>How a goal's status reads to its owner.</summary>
public static class CodingGoalStatus
{
    /// <summary>The owner-facing label of <paramref name="status"/>.</summary>
    public static string Label(ContinualObjectiveStatus status) => status switch
    {
        ContinualObjectiveStatus.Draft => "Not started",
        ContinualObjectiveStatus.Queued => "Queued",
        ContinualObjectiveStatus.Running => "Working",
        ContinualObjectiveStatus.Deciding or ContinualObjectiveStatus.Continuing => "Continuing",
        ContinualObjectiveStatus.Evaluating or ContinualObjectiveStatus.PendingVerification => "Checking results",
        ContinualObjectiveStatus.RetryScheduled or ContinualObjectiveStatus.RetryWaiting or ContinualObjectiveStatus.Deferred => "Waiting to retry",
        ContinualObjectiveStatus.Scheduled => "Scheduled",
        ContinualObjectiveStatus.Waiting or ContinualObjectiveStatus.WaitingForUser or ContinualObjectiveStatus.NeedsHuman => "Needs your input",
        ContinualObjectiveStatus.WaitingForDependency or ContinualObjectiveStatus.BlockedExternal => "Waiting on something outside",
        ContinualObjectiveStatus.Paused or ContinualObjectiveStatus.PausedByUser or ContinualObjectiveStatus.Suspended => "Paused",
        ContinualObjectiveStatus.Blocked => "Blocked",
        ContinualObjectiveStatus.NeedsInspection or ContinualObjectiveStatus.AwaitingOutcome => "Outcome needs checking",
        ContinualObjectiveStatus.Interrupted => "Interrupted",
        ContinualObjectiveStatus.Failed or ContinualObjectiveStatus.InvariantViolation or ContinualObjectiveStatus.Compromised => "Needs attention",
        ContinualObjectiveStatus.TransferPending => "Moving to another profile",
        ContinualObjectiveStatus.Completed => "Completed",
        ContinualObjectiveStatus.Verified => "Verified complete",
        ContinualObjectiveStatus.Cancelled => "Cancelled",
        ContinualObjectiveStatus.Discontinued => "Discontinued",
        ContinualObjectiveStatus.Replaced => "Replaced",
        ContinualObjectiveStatus.Relinquished or ContinualObjectiveStatus.Released => "Handed over",
        ContinualObjectiveStatus.BudgetExhausted => "Budget used up",
        _ => status.ToString(),
    };
}
