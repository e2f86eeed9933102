namespace SydeTor.Agent.Continual;

/// <summary>
/// Where a continual objective stands. Several versions of the callers name one state differently;
/// those names are aliases of one value (the working state is Running, Active, Acting, Leased or
/// Attempting; Canceled and Cancelled are one).
/// </summary>
public enum ContinualObjectiveStatus
{
    /// <summary>Written but not yet queued.</summary>
    Draft,
    /// <summary>Ready for the next attempt.</summary>
    Queued,
    /// <summary>In progress: a worker holds, or may take, its lease.</summary>
    Running,
    /// <summary>Alias of <see cref="Running"/>.</summary>
    Active = Running,
    /// <summary>Alias of <see cref="Running"/>.</summary>
    Acting = Running,
    /// <summary>Alias of <see cref="Running"/>.</summary>
    Leased = Running,
    /// <summary>Alias of <see cref="Running"/>.</summary>
    Attempting = Running,
    /// <summary>Deciding how to continue after new evidence.</summary>
    Deciding,
    /// <summary>Judging an attempt's output.</summary>
    Evaluating,
    /// <summary>Continuing after a checked step.</summary>
    Continuing,
    /// <summary>Another attempt is due at <see cref="ContinualObjectiveSnapshot.NextAttemptAtUtc"/>.</summary>
    RetryScheduled,
    /// <summary>Waiting out a retry delay.</summary>
    RetryWaiting,
    /// <summary>Scheduled for a later time.</summary>
    Scheduled,
    /// <summary>Deferred by the host.</summary>
    Deferred,
    /// <summary>Waiting for the user or an event.</summary>
    Waiting,
    /// <summary>Waiting for a user answer.</summary>
    WaitingForUser,
    /// <summary>Waiting for an outside dependency.</summary>
    WaitingForDependency,
    /// <summary>Paused (by the host, a transfer or a control).</summary>
    Paused,
    /// <summary>Paused by the user.</summary>
    PausedByUser,
    /// <summary>Held; no worker may act on it.</summary>
    Suspended,
    /// <summary>Blocked on something it cannot resolve itself.</summary>
    Blocked,
    /// <summary>Blocked on an outside party.</summary>
    BlockedExternal,
    /// <summary>Needs a person.</summary>
    NeedsHuman,
    /// <summary>An uncertain tool outcome must be inspected before any further work.</summary>
    NeedsInspection,
    /// <summary>An uncertain tool outcome awaits the owner's review.</summary>
    AwaitingOutcome,
    /// <summary>An attempt was cut short.</summary>
    Interrupted,
    /// <summary>The last attempt failed; it may be retried.</summary>
    Failed,
    /// <summary>Its output awaits verification.</summary>
    PendingVerification,
    /// <summary>Being handed to another profile.</summary>
    TransferPending,
    /// <summary>Finished.</summary>
    Completed,
    /// <summary>Finished and verified.</summary>
    Verified,
    /// <summary>Cancelled.</summary>
    Cancelled,
    /// <summary>Alias of <see cref="Cancelled"/>.</summary>
    Canceled = Cancelled,
    /// <summary>Ended without finishing.</summary>
    Discontinued,
    /// <summary>Superseded by a newer objective.</summary>
    Replaced,
    /// <summary>Its execution moved to another profile.</summary>
    Relinquished,
    /// <summary>Released by its owner.</summary>
    Released,
    /// <summary>Its budget ran out.</summary>
    BudgetExhausted,
    /// <summary>Its saved state broke an invariant.</summary>
    InvariantViolation,
    /// <summary>Its state can no longer be trusted.</summary>
    Compromised,
}
