namespace SydeTor.Abstractions.Context;

/// <summary>Lifecycle of a personal action the assistant takes for the user.</summary>
public enum PersonalActionState
{
    Proposed = 0,
    Approved = 1,
    Leased = 2,
    UncertainExternalOutcome = 3,
    Done = 4,
    Superseded = 5,
    Cancelled = 6,
    Expired = 7
}

/// <summary>What a personal action does.</summary>
public enum PersonalActionKind
{
    Reminder = 0,
    Draft = 1,
    Task = 2
}

/// <summary>The user's grant under which actions may be dispatched for one assignment.</summary>
public sealed record PersonalActionAuthority
{
    public Guid ProfileId { get; init; }
    public Guid AssignmentId { get; init; }

    /// <summary>Bumped on every change of the grant; a stale revision blocks dispatch.</summary>
    public int Revision { get; init; }

    public bool Revoked { get; init; }

    /// <summary>Accounts the grant covers.</summary>
    public IReadOnlySet<Guid> AccountIds { get; init; } = new HashSet<Guid>();
}

/// <summary>One personal action with its lease, outcome and the evidence it came from.</summary>
public sealed record PersonalActionOperation
{
    public Guid Id { get; init; }
    public PersonalActionKind Kind { get; init; }
    public PersonalActionState State { get; init; }
    public required PersonalActionAuthority Authority { get; init; }
    public Guid SourceAccountId { get; init; }
    public string Title { get; init; } = "";
    public string Why { get; init; } = "";
    public string? Body { get; init; }
    public string? Recipient { get; init; }
    public string? Outcome { get; init; }
    public string? TargetFingerprint { get; init; }
    public int Revision { get; init; }
    public Guid? LeaseOwner { get; init; }
    public DateTimeOffset? LeaseUntil { get; init; }
    public int ConsecutiveUncertainOutcomes { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}

/// <summary>A standing assistance rule with its quiet window (UTC) and snooze.</summary>
public sealed record PersonalAssistanceRule
{
    public required PersonalActionAuthority Authority { get; init; }
    public bool Enabled { get; init; } = true;
    public DateTimeOffset? SnoozedUntil { get; init; }
    public TimeOnly? QuietStartUtc { get; init; }
    public TimeOnly? QuietEndUtc { get; init; }
}
