namespace SydeTor.Coding.Supervision;

/// <summary>
/// The durable supervision record of one profile: the control (mode, generation, adopted goals,
/// external controller), the pinned installed artifact, the pulsing host and watchdog, restart
/// bookkeeping and the recorded events.
/// </summary>
public sealed record SupervisionState
{
    /// <summary>Raised by every write.</summary>
    public long Revision { get; init; }
    /// <summary>The profile folder the record belongs to.</summary>
    public string? ProfileRoot { get; init; }
    /// <summary>Raised by every control change; writers name the generation they read.</summary>
    public long Generation { get; init; }
    public SupervisionMode Mode { get; init; }
    public IReadOnlyList<SupervisedGoal> Goals { get; init; } = [];
    /// <summary>SHA-256 of the imported handoff manifest.</summary>
    public string? HandoffDigest { get; init; }
    /// <summary>The controller that supervised before; it must release before takeover.</summary>
    public string? ExternalOwner { get; init; }
    public bool ExternalOwnerReleased { get; init; }
    public SupervisorExit Exit { get; init; }
    /// <summary>The single-use token of a restart the watchdog is making.</summary>
    public string? RestartToken { get; init; }
    /// <summary>The token a restarted app presents to be admitted.</summary>
    public string? StartupToken { get; init; }
    /// <summary>Recovery stopped for inspection.</summary>
    public bool RecoveryHeld { get; init; }
    /// <summary>Restarts made without sustained healthy operation since.</summary>
    public int Restarts { get; init; }
    public DateTimeOffset? NextRestartAt { get; init; }
    /// <summary>The app process that pulses.</summary>
    public SupervisorHost? Host { get; init; }
    public string? Executable { get; init; }
    public string? ExecutableHash { get; init; }
    public string? BundleSealHash { get; init; }
    public string? WatchdogExecutable { get; init; }
    public string? WatchdogHash { get; init; }
    public string? SigningIdentifier { get; init; }
    public string? SigningTeam { get; init; }
    public bool WatchdogRegistered { get; init; }
    /// <summary>The generation the watchdog last acknowledged.</summary>
    public long? WatchdogGeneration { get; init; }
    public SupervisorHost? WatchdogHost { get; init; }
    /// <summary>The watchdog's last acknowledgment.</summary>
    public DateTimeOffset? WatchdogAt => WatchdogHost?.PulseAt;
    /// <summary>The attention condition the person was last notified of.</summary>
    public string? AttentionNotifiedKey { get; init; }
    /// <summary>The latest event's text.</summary>
    public string? Status { get; init; }
    /// <summary>Recorded events, oldest first, bounded.</summary>
    public IReadOnlyList<string> Events { get; init; } = [];
    public IReadOnlyList<SupervisionGoalObservation> GoalObservations { get; init; } = [];
}
