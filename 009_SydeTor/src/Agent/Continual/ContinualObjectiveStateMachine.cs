namespace SydeTor.Agent.Continual;

/// <summary>The rules of an objective's status: which states end it and which moves are allowed.</summary>
public static class ContinualObjectiveStateMachine
{
    /// <summary>Whether <paramref name="status"/> ends the objective: nothing moves it afterwards.</summary>
    public static bool IsTerminal(ContinualObjectiveStatus status) => status is
        ContinualObjectiveStatus.Completed or ContinualObjectiveStatus.Verified or ContinualObjectiveStatus.Cancelled or
        ContinualObjectiveStatus.Discontinued or ContinualObjectiveStatus.Replaced or ContinualObjectiveStatus.Relinquished or
        ContinualObjectiveStatus.Released or ContinualObjectiveStatus.BudgetExhausted or
        ContinualObjectiveStatus.InvariantViolation or ContinualObjectiveStatus.Compromised;

    /// <summary>Whether a worker may take the objective in <paramref name="status"/>.</summary>
    public static bool IsClaimable(ContinualObjectiveStatus status) => status is
        ContinualObjectiveStatus.Queued or ContinualObjectiveStatus.Running or ContinualObjectiveStatus.Deciding or
        ContinualObjectiveStatus.Evaluating or ContinualObjectiveStatus.Continuing or ContinualObjectiveStatus.RetryScheduled or
        ContinualObjectiveStatus.RetryWaiting or ContinualObjectiveStatus.Scheduled or ContinualObjectiveStatus.Failed or
        ContinualObjectiveStatus.Interrupted;

    /// <summary>
    /// Whether a worker may move an objective from <paramref name="from"/> to <paramref name="to"/>:
    /// nothing leaves a terminal state, and a worker cannot hand back an unfinished draft.
    /// </summary>
    public static bool CanTransition(ContinualObjectiveStatus from, ContinualObjectiveStatus to) =>
        !IsTerminal(from) && to != ContinualObjectiveStatus.Draft;
}
