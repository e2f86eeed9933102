namespace SydeTor.Agent.Continual;

/// <summary>Why a goal, or one of its receipts, keeps its full texts through a compaction pass.</summary>
public enum ContinualReceiptRetentionHold
{
    /// <summary>Nothing holds it: it may be compacted.</summary>
    None,
    /// <summary>The goal is still working (running, waiting, paused or leased).</summary>
    GoalActive,
    /// <summary>The goal finished more recently than the terminal-goal age.</summary>
    GoalRecent,
    /// <summary>The receipt belongs to an attempt that is still open.</summary>
    OpenAttempt,
    /// <summary>The receipt's attempt closed more recently than the closed-attempt age.</summary>
    RecentAttempt,
    /// <summary>The receipt is not settled (pending, dispatched or unresolved).</summary>
    Unsettled,
    /// <summary>The receipt's texts are no longer than the minimum length.</summary>
    Small,
    /// <summary>The receipt was compacted before and nothing is left to shrink.</summary>
    AlreadyCompact,
}
